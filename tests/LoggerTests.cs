using System;
using System.IO;
using Logger;
using Xunit;

public class LoggerTests
{
    [Fact]
    public void LogWritesThroughTheFileWriterItIsHanded()
    {
        string file = Path.GetTempFileName();
        Log.Init(new LogFileWriter(file));
        Log.WriteLine("Test", LogSeverity.Message, "unit {0} at {1}", 7, "127.0.0.1");
        Log.Init(null);
        Assert.Equal("unit 7 at 127.0.0.1" + Environment.NewLine, File.ReadAllText(file));
    }
}
