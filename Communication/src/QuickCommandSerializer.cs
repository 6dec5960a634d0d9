/*
 * Converts command packets into the byte stream sent to the server and decodes the server's
 * answers back into CommandPacket objects, all through one BinaryDataFormatter. Encoding writes
 * the base header (name, three indexes, exception flag) and then each parameter in order. Each
 * decoding method first calls DeserializeBaseData, which turns a server exception answer into a
 * CommunicationException. It then reads that command's fields with successive Take calls on the
 * same array; no offset is passed, so the order of those calls is the order of the fields in the
 * answer.
 */
using System;
using System.Collections.Generic;

namespace Communication
{
    public sealed class QuickCommandSerializer
    {
        /// <summary>
        /// The only state of the serializer. It is created once per instance and shared by every
        /// encode and decode call made on that instance.
        /// </summary>
        readonly BinaryDataFormatter __Formatter;

        public QuickCommandSerializer()
        {
            __Formatter = new BinaryDataFormatter();
        }

        /// <summary>
        /// First step of every decoder. When the flag marks an exception answer, the formatter's
        /// next name is read as the message and thrown with a "[DSEthernet] " prefix. A decoder
        /// that returns normally therefore always saw isException false.
        /// </summary>
        void DeserializeBaseData(byte[] byteData, out string command, out byte controllerIndex, out byte channelIndex, out byte deviceIndex, out bool isException)
        {
            __Formatter.DeserializeBaseData(byteData, out command, out controllerIndex, out channelIndex, out deviceIndex, out isException);
            if (isException)
            {
                string exceptionString = "[DSEthernet] ";
				exceptionString += __Formatter.DeserializeName(byteData);
                throw new CommunicationException(exceptionString);
            }
        }

        /// <summary>
        /// Appends the encoding of each parameter to result in array order. Only the listed types
        /// are accepted; any other type, or a null entry, throws before later parameters are
        /// written, while the bytes of earlier parameters stay in result.
        /// </summary>
        void SerializeParameters(object[] parameters, List<byte> result)
        {
            byte[] byteData;
            foreach (var param in parameters)
            {
                // A null entry has no type to encode, so it is rejected with paramName "One of
                // parameters".
                if (param == null)
                {
                    throw new ArgumentNullException("One of parameters");
                }

                if (param is Array)
                {
                    Type type = param.GetType();
                    Type elementType = type.GetElementType();

                    // Only arrays whose element type is byte pass this test; an sbyte[] or int[]
                    // throws NotSupportedException.
                    if (typeof(Byte).IsAssignableFrom(elementType))
                    {
                        byteData = __Formatter.SerializeByteArray((byte[])param);
                    }
                    else
                    {
                        throw new NotSupportedException("SerializeParameters: Type of elements of param");
                    }
                }
                else if (param is Byte)
                {
                    // Each scalar branch only selects the matching Serialize overload, and a boxed
                    // primitive matches just one of these type tests.
                    byteData = __Formatter.Serialize((Byte)param);
                }
                else if (param is Int16)
                {
                    byteData = __Formatter.Serialize((Int16)param);
                }
                else if (param is UInt16)
                {
                    byteData = __Formatter.Serialize((UInt16)param);
                }
                else if (param is Int32)
                {
                    byteData = __Formatter.Serialize((Int32)param);
                }
                else if (param is UInt32)
                {
                    byteData = __Formatter.Serialize((UInt32)param);
                }
                else if (param is UInt64)
                {
                    byteData = __Formatter.Serialize((UInt64)param);
                }
                else if (param is Int64)
                {
                    byteData = __Formatter.Serialize((Int64)param);
                }
                else if (param is SByte)
                {
                    byteData = __Formatter.Serialize((SByte)param);
                }
                else if (param is Decimal)
                {
                    byteData = __Formatter.Serialize((Decimal)param);
                }
                else if (param is Single)
                {
                    byteData = __Formatter.Serialize((Single)param);
                }
                else if (param is Double)
                {
                    byteData = __Formatter.Serialize((Double)param);
                }
                else if (param is String)
                {
                    byteData = __Formatter.SerializeName((String)param);
                }
                else if (param is Enum)
                {
                    // A boxed enum fails every earlier integer test (an enum boxed as its own type
                    // is not Int32), so it reaches this branch. Its runtime type is passed along
                    // with the value.
                    byteData = __Formatter.Serialize((Enum)param, param.GetType());
                }
                else if (param is Boolean)
                {
                    byteData = __Formatter.Serialize((Boolean)param);
                }
                else if (param is Char)
                {
                    byteData = __Formatter.Serialize((Char)param);
                }
                else if (param is DateTime)
                {
                    byteData = __Formatter.Serialize((DateTime)param);
                }
                else
                {
                    throw new NotSupportedException("SerializeParameters: Type of param");
                }

                // Every branch either sets byteData or throws, so byteData is always assigned
                // before it is appended.
                result.AddRange(byteData);
            }

        }

        /// <summary>
        /// Builds a complete request: the base header from the packet's name, indexes and flag,
        /// followed by SerializeParameters over its Parameters. ServerScriptCaller uses this
        /// overload for all its script commands, for example sending a zip file's bytes as a single
        /// byte[] parameter.
        /// </summary>
        public byte[] TransformToBytes(CommandPacket command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var result = new List<byte>();
            // The header is written first into the same list that the parameters are appended to,
            // so the request ends up as one contiguous buffer.
            __Formatter.SerializeBaseData(command.CommandName, command.ControllerIndex, command.ChannelIndex, command.DeviceIndex, command.IsException, result);
            SerializeParameters(command.Parameters, result);

            return result.ToArray();
        }

        /// <summary>
        /// Encodes a single value with no header, so the output is a payload fragment and not a
        /// full request. Only byte[] and ushort are accepted; any other type throws
        /// NotSupportedException carrying the type name.
        /// </summary>
        public byte[] TransformToBytes(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            byte[] result = null;

            // The value must be boxed exactly as ushort, so passing an int such as 5 throws even
            // though the number fits.
            if (obj is byte[])
            {
                result = __Formatter.SerializeByteArray((byte[])obj);
            }
            else if (obj is ushort)
            {
                result = __Formatter.Serialize((ushort)obj);
            }
            else
            {
                throw new NotSupportedException(obj.GetType().ToString());
            }

            return result;
        }

        /// <summary>
        /// Works like TransformToBytes(CommandPacket) but accepts fewer parameter types. byte[],
        /// UInt32 and enums are written, null throws, and any other type is skipped without error.
        /// Example: parameters { direction, 8u, "note" } write the enum and 8 and drop "note".
        /// </summary>
        public byte[] TransformProcessATACommandToBytes(CommandPacket command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var result = new List<byte>();
            __Formatter.SerializeBaseData(command.CommandName, command.ControllerIndex, command.ChannelIndex, command.DeviceIndex, command.IsException, result);

            byte[] byteData;
            foreach (var param in command.Parameters)
            {
                if (param == null)
                {
                    throw new ArgumentNullException("One of parameters");
                }

                // byte[] is matched exactly here, while SerializeParameters tests the array's
                // element type.
                if (param is byte[])
                {
                    byteData = __Formatter.SerializeByteArray((byte[])param);
                }
                else if (param is UInt32)
                {
                    byteData = __Formatter.Serialize((UInt32)param);
                }
                else if (param is Enum)
                {
                    byteData = __Formatter.Serialize((Enum)param, param.GetType());
                }
                else
                {
                    continue;
                }

                result.AddRange(byteData);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Decodes an answer laid out as base header, enum, int; the two values become
        /// Parameters[0] and [1] in that order. TransformBytesToScsiWriteCommand reads the same
        /// layout.
        /// </summary>
        public CommandPacket TransformBytesToVerifyCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            // Once this returns, isException is false, because a true flag has already thrown; the
            // value is still passed on to the packet.
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            var dataTransferDirection = __Formatter.TakeEnum(byteData);
            var numberOfSectorsToTransfer = __Formatter.TakeIntegerBytes(byteData);

            // The packet takes the name and indexes from the answer, not from the request.
            var result = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { dataTransferDirection, numberOfSectorsToTransfer }
                );

            return result;
        }

        public CommandPacket TransformBytesToScsiReadCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // Four fields are read in fixed order: option byte, CDB byte array, then two ints.
            // Reordering these calls would shift every later field.
            var optionsFlag = __Formatter.TakeByte(byteData);
            var cdbBytes = __Formatter.TakeByteArray(byteData);
            var bytesToRead = __Formatter.TakeIntegerBytes(byteData);
            var bytesRead = __Formatter.TakeIntegerBytes(byteData);

            var result = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { optionsFlag, cdbBytes, bytesToRead, bytesRead }
                );

            return result;
        }

        public CommandPacket TransformBytesToScsiWriteCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            var dataTransferDirection = __Formatter.TakeEnum(byteData);
            var numberOfSectorsToTransfer = __Formatter.TakeIntegerBytes(byteData);

            var result = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { dataTransferDirection, numberOfSectorsToTransfer }
                );

            return result;
        }

        public CommandPacket TransformBytesToReadStatusCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // Two bytes, the mask and then the received status, are kept as byte values in
            // Parameters.
            var statusToCheckMask = __Formatter.TakeByte(byteData);
            var statusReceived = __Formatter.TakeByte(byteData);

            var result = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { statusToCheckMask, statusReceived }
                );

            return result;
        }

        /// <summary>
        /// The answer itself does not say whether data follows. The caller's isDataDirectionIn
        /// decides whether a trailing byte array is read, which gives { direction, count, data }
        /// instead of { direction, count }, so the flag must match the request that was sent.
        /// </summary>
        public CommandPacket TransformBytesToProcessATACommand(byte[] byteData, bool isDataDirectionIn)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            var dataTransferDirection = __Formatter.TakeEnum(byteData);
            var numberOfSectorsToTransfer = __Formatter.TakeIntegerBytes(byteData);
            object[] param = null;

            if (isDataDirectionIn)
            {
                var dataIn = __Formatter.TakeByteArray(byteData);

                param = new object[] { dataTransferDirection, numberOfSectorsToTransfer, dataIn };
            }
            else
            {
                param = new object[] { dataTransferDirection, numberOfSectorsToTransfer };
            }

            var result = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException, param
                );

            return result;
        }

        public CommandPacket TransformToGPIOBulkReadCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // The name check runs after the exception check, so a server error on any command
            // still surfaces with its own message rather than this mismatch.
            if (commandName != Commands.GPIO_BULK_READ)
            {
                throw new CommunicationException("Expected answer on GPIO_BULK_READ but received " + commandName);
            }

            // Parameters become { byte array, int, int } in the order they are read.
            var gpioRetCode = __Formatter.TakeByteArray(byteData);
            var result = __Formatter.TakeIntegerBytes(byteData);
            var dataRead = __Formatter.TakeIntegerBytes(byteData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { gpioRetCode, result, dataRead }
                );

            return packet;
        }

        public CommandPacket TransformToGPIOBulkWriteCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // Same name check as for bulk read; this answer carries two ints and no byte array.
            if (commandName != Commands.GPIO_BULK_WRITE)
            {
                throw new CommunicationException("Expected answer on GPIO_BULK_WRITE but received " + commandName);
            }

            // Two ints only: the result code first, then the count written.
            var result = __Formatter.TakeIntegerBytes(byteData);
            var dataWritten = __Formatter.TakeIntegerBytes(byteData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException, new object[] { result, dataWritten }
                );

            return packet;
        }

        public CommandPacket TransformToFlushDiskToDiskCopyModeStateCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            if (commandName != Commands.SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE)
            {
                throw new CommunicationException("Expected answer on SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE but received " + commandName);
            }

            var result = __Formatter.TakeBoolean(byteData);
            var deviceCount = __Formatter.TakeIntegerBytes(byteData);

            // The count comes from the answer, so it is bounded before it sizes four lists.
            // Negative values and values above the total answer length throw; for example, a
            // 40-byte answer claiming 1000 devices is rejected.
            if (deviceCount < 0 || deviceCount > byteData.Length)
            {
                throw new CommunicationException("Invalid device count in answer on SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE: " + deviceCount);
            }

            // The capacities come from the validated count, so no list needs to grow during the
            // loop.
            var devices = new List<object>(deviceCount);
            var iRetStatus = new List<int>(deviceCount);
            var checksum = new List<long>(deviceCount);
            var currentState = new List<int>(deviceCount);

            // deviceInfo
            for (int c = 0; c < deviceCount; c++)
            {
                // Each device entry is read as byte, int, long, int, and the four values go to
                // parallel lists, so index c in every output array refers to the same device.
                var driveReference = __Formatter.TakeByte(byteData);
                devices.Add(driveReference);

                var iRetStatusValue = __Formatter.TakeIntegerBytes(byteData);
                iRetStatus.Add(iRetStatusValue);

                var checksumValue = __Formatter.TakeLongBytes(byteData);
                checksum.Add(checksumValue);

                var currentStateValue = __Formatter.TakeIntegerBytes(byteData);
                currentState.Add(currentStateValue);
            }

            // Parameters are { bool, object[] of boxed bytes, int[], long[], int[] }; the device
            // list is object-typed, so callers must unbox each entry as byte.
            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { result, devices.ToArray(), iRetStatus.ToArray(), checksum.ToArray(), currentState.ToArray() }
                );

            return packet;
        }     

        public CommandPacket TransformToPlanReadInCacheCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // Same single-boolean layout as ToCommonAnswer.
            var result = __Formatter.TakeBoolean(byteData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { result }
                );

            return packet;
        }

        /// <summary>
        /// Generic decoder for answers that carry only a boolean after the header;
        /// ServerScriptCaller.UpdateFirmwareStart reads Parameters[0] from it. The command name is
        /// not checked, so any answer with this layout decodes.
        /// </summary>
        public CommandPacket ToCommonAnswer(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            var result = __Formatter.TakeBoolean(byteData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { result }
                );

            return packet;
        }

        public CommandPacket TransformBytesToMediaScanFlushResultsCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            var countOfDevices = __Formatter.TakeIntegerBytes(byteData);

            // Same bound as in the flush decoder, with the command name included in the message.
            if (countOfDevices < 0 || countOfDevices > byteData.Length)
            {
                throw new CommunicationException("Invalid device count in answer on " + commandName + ": " + countOfDevices);
            }

            List<object> devices = new List<object>(countOfDevices);
            List<long> blockScan = new List<long>(countOfDevices);
            List<int> completionStatus = new List<int>(countOfDevices);

            for (int c = 0; c < countOfDevices; c++)
            {
                // Device ids are read as enums here, unlike the plain bytes of the flush answer.
                var device = __Formatter.TakeEnum(byteData);                
                devices.Add(device);

                var blockScanValue = __Formatter.TakeLongBytes(byteData);
                blockScan.Add(blockScanValue);

                var completionStatusValue = __Formatter.TakeIntegerBytes(byteData);
                completionStatus.Add(completionStatusValue);
            }
        
            // Parameters are { object[] of enums, long[], int[] }, and index c describes the same
            // device in all three.
            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { devices.ToArray(), blockScan.ToArray(), completionStatus.ToArray() }
                );

            return packet;
        }

        public CommandPacket TransformBytesToCompareBlocksCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // A whole long array is read in one call and is the only parameter.
            var blockNumbers = __Formatter.TakeLongArray(byteData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { blockNumbers }
                );

            return packet;
        }

        public CommandPacket TransformBytesToEraseWithPatternCommand(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // The pattern byte comes first, then an int count; both are kept in that order.
            var erasingPattern = __Formatter.TakeByte(byteData);
            var numberOfSectorsToTransfer = __Formatter.TakeIntegerBytes(byteData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { erasingPattern, numberOfSectorsToTransfer }
                );

            return packet;
        }

        public CommandPacket TransformToCompareBlockWithPatternCommand(byte[] responseData)
        {
            if (responseData == null)
            {
                throw new ArgumentNullException("responseData");
            }

            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            Boolean isException;
            DeserializeBaseData(responseData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            // A single long is read and becomes the only parameter.
            var blockNumber = __Formatter.TakeLongBytes(responseData);

            var packet = new CommandPacket
                (
                    commandName, controllerIndex, channelIndex, deviceIndex, isException,
                    new object[] { blockNumber }
                );

            return packet;
        }

        /// <summary>
        /// Touches only the formatter's cursor. None of the methods here call it themselves.
        /// </summary>
        public void Reset()
        {
            __Formatter.ResetCursor();
        }
    }
}
