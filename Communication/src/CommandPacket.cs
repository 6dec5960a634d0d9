/*
 * Carries one command as read-only data: a non-empty name, a parameter array, an exception flag
 * and three byte indexes for controller, channel and device. Every constructor ends in the
 * six-argument one, which checks the name and the parameters and stores them. The shorter
 * overloads set the indexes to 0 and the flag to false. Equals compares all six values, with the
 * parameters compared element by element.
 */
using System;
using System.Diagnostics;

namespace Communication
{
    [DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, Parameters = {Parameters.Length}")]
    public sealed class CommandPacket
    {
        readonly string __CommandName;
        readonly byte __ControllerIndex;
        readonly byte __ChannelIndex;
        readonly byte __DeviceIndex;
        readonly object[] __Parameters;
        readonly bool __IsException;

        /// <summary>
        /// Takes the name and exception flag from the given packet and replaces its indexes and
        /// parameters. The params keyword lets callers list parameters inline.
        /// </summary>
        public CommandPacket(CommandPacket commandPacket, byte controllerIndex, byte channelIndex, byte deviceIndex, params object[] parameters)
            : this(commandPacket.CommandName, controllerIndex, channelIndex, deviceIndex, commandPacket.IsException, parameters)
        {
            if (commandPacket == null)
                throw new ArgumentNullException("commandPacket");
        }

        public CommandPacket(string commandName)
            : this(commandName, 0, 0, 0, false, new object[] { })
        {
        }

        public CommandPacket(string commandName, object[] parameters)
            : this(commandName, 0, 0, 0, false, parameters)
        {
        }

        public CommandPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex)
            : this(commandName, controllerIndex, channelIndex, deviceIndex, false, new object[] { })
        {
        }

        /// <summary>
        /// An empty or null name throws ArgumentException and a null array throws
        /// ArgumentNullException. The array is stored as given, so later changes the caller makes
        /// to it show through Parameters.
        /// </summary>
        public CommandPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex, bool isException, object[] parameters)
        {
            if (String.IsNullOrEmpty(commandName))
                throw new ArgumentException(null, "commandName");

            if (parameters == null)
                throw new ArgumentNullException("parameters");

            __CommandName = commandName;
            __IsException = isException;
            __Parameters = parameters;
            __ControllerIndex = controllerIndex;
            __ChannelIndex = channelIndex;
            __DeviceIndex = deviceIndex;
        }

        public byte ControllerIndex
        {
            get { return __ControllerIndex; }
        }

        public byte ChannelIndex
        {
            get { return __ChannelIndex; }
        }

        public byte DeviceIndex
        {
            get { return __DeviceIndex; }
        }

        public string CommandName
        {
            get { return __CommandName; }
        }

        public object[] Parameters
        {
            get { return __Parameters; }
        }

        public bool IsException
        {
            get { return __IsException; }
        }

        /// <summary>
        /// Checks in this order: name, parameter count, each parameter through object.Equals (null
        /// matches null, boxed values compare by value), then the flag and the three indexes.
        /// Example: two packets named 'Get' with parameters {1}, indexes 0,0,0 and no exception
        /// flag are equal even though they hold different arrays.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            CommandPacket p = (CommandPacket)obj;

            if (!(__CommandName == null ? p.__CommandName == null : __CommandName.Equals(p.__CommandName)))
                return false;

            if (__Parameters.Length != p.__Parameters.Length)
                return false;

            for (int i = 0; i < __Parameters.Length; i++)
            {
                object parameter = __Parameters[i];
                object otherParameter = p.__Parameters[i];
                if (!object.Equals(parameter, otherParameter))
                    return false;
            }

            if (__IsException != p.__IsException)
                return false;

            if (__ControllerIndex != p.__ControllerIndex || __ChannelIndex != p.__ChannelIndex || __DeviceIndex != p.__DeviceIndex)
                return false;

            return true;
        }
    }
}
