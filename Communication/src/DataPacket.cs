/*
 * Immutable answer record holding a command name, three routing indexes (controller, channel,
 * device), an exception flag and an array of DataValue results. The constructor requires a
 * non-empty name and a non-null array. Equals compares every field and hands each result to
 * DataValue.Equals.
 */
using System;
using System.Diagnostics;

namespace Communication
{
    /// <summary>
    /// Object of this class is used by client for conversion
    /// binary data received from server into usefull data
    /// </summary>
    [DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, DataValues = {DataValues.Length}")]
    public sealed class DataPacket
    {
        readonly string __CommandName;
        readonly DataValue[] __DataValues;
        readonly Boolean __IsException;
        readonly byte __ControllerIndex;
        readonly byte __ChannelIndex;
        readonly byte __DeviceIndex;

        public DataPacket(String commandName, byte controllerIndex, byte channelIndex, byte deviceIndex, bool isException, DataValue[] dataValues)
        {
            // Empty and null names both throw ArgumentException; dataValues may be an empty array
            // but not null.
            if (String.IsNullOrEmpty(commandName))
            {
                throw (new ArgumentException(null, "commandName"));
            }

            if (dataValues == null)
            {
                throw (new ArgumentNullException("dataValues"));
            }

            __CommandName = commandName;
            __ControllerIndex = controllerIndex;
            __ChannelIndex = channelIndex;
            __DeviceIndex = deviceIndex;
            __IsException = isException;
            // The array is stored as given and DataValues returns that same reference, so changes
            // made through it change this packet and its equality.
            __DataValues = dataValues;
        }

        public byte ControllerIndex {get { return __ControllerIndex;}}
        public byte ChannelIndex { get { return __ChannelIndex; } }
        public byte DeviceIndex { get { return __DeviceIndex; } }
        public String CommandName { get { return __CommandName; } }
        public DataValue[] DataValues { get { return __DataValues; } }
        public Boolean IsException { get { return __IsException; } }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return (false);
            }
            
            // An argument that is not a DataPacket makes this cast throw InvalidCastException
            // rather than return false.
            var objT = (DataPacket)obj;
            if (__CommandName == null)
            {
                if (objT.__CommandName != null)
                {
                    return (false);
                }
            }
            else
            {
                if (__CommandName.Equals(objT.__CommandName) == false)
                {
                    return (false);
                }
            }

            // Length is checked before the element loop so that objT.__DataValues[i] stays in
            // range. Results must match position by position, so the same values in another order
            // compare unequal.
            if (__DataValues.Length != objT.__DataValues.Length)
            {
                return(false);
            }

            for (int i = 0; i < __DataValues.Length; i++)
            {
                var lhs = __DataValues[i];
                var rhs = objT.__DataValues[i];
                if (lhs.Equals(rhs) != true)
                {
                    return (false);
                }
            }

            if (__IsException != objT.__IsException)
            {
                return (false);
            }

            // All three indexes must match. The checks run from name to values to flag to indexes
            // and return false at the first difference.
            if (__ControllerIndex != objT.__ControllerIndex || __ChannelIndex != objT.__ChannelIndex || __DeviceIndex != objT.__DeviceIndex)
            {
                return (false);
            }

            return(true);
        }
    }

}
