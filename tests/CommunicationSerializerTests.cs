/*
 * Checks the wire formats of the Communication library without a network. A round trip turns a
 * CommandPacket into a data packet, formats it to bytes and back, and rebuilds the command, so
 * every supported parameter type, nulls and shared references can be compared with the input.
 * Other tests cover class-name mapping between host and remote types, the byte layout, parsing and
 * errors of quick commands, and the CRC-32 calculator, the unique-id generator and the Java
 * integer converters. Class mappings are registered through static methods, so all tests in the
 * process share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Communication;
using Communication.Tcp;
using Xunit;

public class CommunicationSerializerTests
{
    /// <summary>
    /// Fresh adapters and formatters are used for each direction, so the result depends only on the
    /// bytes and not on state held by one instance.
    /// </summary>
    static CommandPacket RoundTrip(CommandPacket command)
    {
        var bytes = new BinaryDataFormatter().Serialize(new CommandPacketAdapter().TransformToDataPacket(command));
        return new CommandPacketAdapter().TransformToCommandPacket(new BinaryDataFormatter().Deserialize(bytes));
    }

    [Fact]
    public void CommandPacketRoundTripsEveryValueTypeThroughTheFormatter()
    {
        var shared = new[] { 7, 8 };
        // Covers each primitive type, DateTime, decimal, Guid, TimeSpan, an enum, Version, null
        // and a nested array; the same string appears twice, and the last element holds one array
        // in both of its slots.
        var values = new object[]
        {
            "text", "text", 'c', -5, (byte)200, (sbyte)-3, (short)-300, (ushort)60000, 4000000000u, -9000000000L, ulong.MaxValue, true,
            new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), 12.345m, 1.5e300, Guid.NewGuid(), 2.5f, TimeSpan.FromMinutes(3),
            DayOfWeek.Friday, new Version(1, 2, 3, 4), null, new object[] { shared, shared }
        };
        // The controller, channel and device indices and the exception flag are compared as one
        // array below, with the indices read back as bytes.
        var back = RoundTrip(new CommandPacket(Commands.IDENTIFY_DEVICE, 1, 2, 3, false, values));

        Assert.Equal(new object[] { Commands.IDENTIFY_DEVICE, (byte)1, (byte)2, (byte)3, false },
            new object[] { back.CommandName, back.ControllerIndex, back.ChannelIndex, back.DeviceIndex, back.IsException });
        Assert.Equal(values, back.Parameters);
        var graph = (object[])back.Parameters.Last();
        // Both slots must hold the same object after decoding, so the formatter keeps reference
        // identity rather than producing two copies.
        Assert.Same(graph[0], graph[1]);
    }

    [Fact]
    public void PublicFieldsAndNullFieldsAndElementsRoundTrip()
    {
        // Value tuples travel through their public fields; the second tuple has two null fields,
        // and the jagged array has a null element.
        var values = new object[] { (5, "disk"), (default(Version), default(int[])), new[] { new[] { 1 }, null } };
        Assert.Equal(values, RoundTrip(new CommandPacket(Commands.IDENTIFY_DEVICE, values)).Parameters);
    }

    [Fact]
    public void CommandPacketsWithNullParametersCompare()
    {
        // Equals must handle null parameters: matching nulls compare equal, and null against 1
        // does not.
        Assert.True(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { null, 1 }).Equals(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { null, 1 })));
        Assert.False(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { null }).Equals(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { 1 })));
    }

    [Fact]
    public void MappedClassesGoUnderTheirRemoteNames()
    {
        CommunicationClassMapping.AddClassMapping("System.Version", "unit.Version");
        Assert.Throws<InvalidOperationException>(() => CommunicationClassMapping.AddClassMapping("unit.Version", "unit.Other"));

        // Array names map through their element type, so System.Version[] goes out as
        // unit.Version[], and GetServerClass gives back the element type, Version.
        Assert.Equal("unit.Version[]", CommunicationClassMapping.GetRemoteClassName("System.Version[]"));
        Assert.Equal("System.Version", CommunicationClassMapping.GetHostClassName("unit.Version"));
        Assert.True(CommunicationClassMapping.HasClientClassName("unit.Version[]"));
        // Built-in types such as int arrays count as known without a mapping; an unmapped remote
        // name is unknown, and GetHostClassName raises CommunicationException for it.
        Assert.True(CommunicationClassMapping.HasServerClassName("System.Int32[]"));
        Assert.False(CommunicationClassMapping.HasServerClassName("unit.Disk"));
        Assert.Equal(typeof(Version), CommunicationClassMapping.GetServerClass("unit.Version[]"));
        Assert.Throws<CommunicationException>(() => CommunicationClassMapping.GetHostClassName("unit.Disk"));

        var version = new Version(5, 6);
        var dataPacket = new CommandPacketAdapter().TransformToDataPacket(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { version }));
        // The serialized bytes carry the remote name as readable UTF-8 text, and the round trip
        // turns it back into a Version equal to the original.
        Assert.Contains("unit.Version", Encoding.UTF8.GetString(new BinaryDataFormatter().Serialize(dataPacket)));
        Assert.Equal(new object[] { version }, RoundTrip(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { version })).Parameters);
    }

    [Fact]
    public void QuickCommandAnswersAreReadInTheLayoutTheWriterForms()
    {
        var serializer = new QuickCommandSerializer();
        // Serializes a command with default indices for the parsing checks below.
        Func<string, object[], byte[]> bytes = (name, parameters) => serializer.TransformToBytes(new CommandPacket(name, parameters));

        // Layout: a four-byte big-endian name length (2) and the name's bytes, indices 1, 2 and 3,
        // a zero byte for the false exception flag, then 256 as the big-endian int 0, 0, 1, 0 and
        // -2 as the big-endian short 0xFF, 0xFE.
        Assert.Equal(new byte[] { 0, 0, 0, 2, (byte)'G', (byte)'W', 1, 2, 3, 0, 0, 0, 1, 0, 0xFF, 0xFE },
            serializer.TransformToBytes(new CommandPacket(Commands.GPIO_BULK_WRITE, 1, 2, 3, false, new object[] { 256, (short)-2 })));

        // An enum parameter is written as its integer, so DayOfWeek.Monday comes back as 1.
        Assert.Equal(new object[] { 1, 8 }, serializer.TransformBytesToVerifyCommand(bytes(Commands.VERIFY_SECTORS, new object[] { DayOfWeek.Monday, 8 })).Parameters);
        var scsiRead = new object[] { (byte)1, new byte[] { 9 }, 512, 256 };
        Assert.Equal(scsiRead, serializer.TransformBytesToScsiReadCommand(bytes(Commands.SCSI_READ_SECTORS, scsiRead)).Parameters);
        var ata = new object[] { 2, 1, new byte[] { 4, 5 } };
        Assert.Equal(ata, serializer.TransformBytesToProcessATACommand(bytes(Commands.PROCESS_ATA_COMMAND, ata), true).Parameters);
        var gpioRead = new object[] { new byte[] { 1 }, 2, 3 };
        Assert.Equal(gpioRead, serializer.TransformToGPIOBulkReadCommand(bytes(Commands.GPIO_BULK_READ, gpioRead)).Parameters);
        // The second value is a count of one device, and that device's byte, int, long and int
        // entries come back grouped, one array per field.
        Assert.Equal(new object[] { true, new object[] { (byte)3 }, new[] { 4 }, new[] { 5L }, new[] { 6 } },
            serializer.TransformToFlushDiskToDiskCopyModeStateCommand(bytes(Commands.SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE, new object[] { true, 1, (byte)3, 4, 5L, 6 })).Parameters);
        // The count is 1 again; Monday comes back as 1 inside the object array, and the long and
        // the int each get an array.
        Assert.Equal(new object[] { new object[] { 1 }, new[] { 5L }, new[] { 6 } },
            serializer.TransformBytesToMediaScanFlushResultsCommand(bytes(Commands.MEDIA_SCAN_FLUSH_RESULTS, new object[] { 1, DayOfWeek.Monday, 5L, 6 })).Parameters);
        Assert.Equal(new object[] { 7L }, serializer.TransformToCompareBlockWithPatternCommand(bytes(Commands.COMPARE_BLOCK_WITH_PATTERN, new object[] { 7L })).Parameters);
    }

    [Fact]
    public void QuickCommandErrorsAreRaised()
    {
        var serializer = new QuickCommandSerializer();
        var formatter = new BinaryDataFormatter();
        var exceptionAnswer = new List<byte>();
        // Builds an exception answer by hand: the header with the exception flag set, then the
        // error text written the same way as a name.
        formatter.SerializeBaseData(Commands.READ_STATUS, 0, 0, 0, true, exceptionAnswer);
        exceptionAnswer.AddRange(formatter.SerializeName("drive not ready"));
        Assert.Equal("[DSEthernet] drive not ready", Assert.Throws<CommunicationException>(() => serializer.ToCommonAnswer(exceptionAnswer.ToArray())).Message);

        var gpioRead = serializer.TransformToBytes(new CommandPacket(Commands.GPIO_BULK_READ, new object[] { 1, 2 }));
        // Bytes of a GPIO bulk read are rejected by the bulk-write parser.
        Assert.Throws<CommunicationException>(() => serializer.TransformToGPIOBulkWriteCommand(gpioRead));
        // A count of 1000 devices with no device entries after it cannot be parsed.
        var tooManyDevices = serializer.TransformToBytes(new CommandPacket(Commands.SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE, new object[] { true, 1000 }));
        Assert.Throws<CommunicationException>(() => serializer.TransformToFlushDiskToDiskCopyModeStateCommand(tooManyDevices));
        // An empty int array cannot be written, and a null parameter raises ArgumentNullException.
        Assert.Throws<NotSupportedException>(() => serializer.TransformToBytes(new CommandPacket("X", new object[] { new int[0] })));
        Assert.Throws<ArgumentNullException>(() => serializer.TransformToBytes(new CommandPacket("X", new object[] { null })));
    }

    [Fact]
    public void ChecksumsIdsAndJavaValues()
    {
        // The expected value is the standard CRC-32 check result for the ASCII digits 1 to 9;
        // offset 2 plus count 3 runs past a 4-byte buffer.
        Assert.Equal(0xCBF43926u, Crc32Calculator.Process(Encoding.ASCII.GetBytes("123456789")));
        Assert.Throws<ArgumentOutOfRangeException>(() => Crc32Calculator.Process(new byte[4], 2, 3));

        // Ids drawn after first, on many threads at once, must all be distinct and all greater
        // than it.
        long first = UniqueIdGenerator.Get();
        var ids = Enumerable.Range(0, 1000).AsParallel().Select(i => UniqueIdGenerator.Get()).ToList();
        Assert.Equal(1000, ids.Distinct().Count());
        Assert.True(ids.All(id => id > first));

        // Each converter reinterprets a signed value's bits as unsigned, so -1 becomes the type's
        // maximum, 255 for a byte.
        Assert.Equal(uint.MaxValue, JavaTypeConverter.ToUInt(-1L));
        Assert.Equal(ushort.MaxValue, JavaTypeConverter.ToUShort(-1));
        Assert.Equal(255, JavaTypeConverter.ToByte((short)-1));
        Assert.Throws<ArgumentNullException>(() => JavaTypeConverter.ToUInt(null));
    }
}
