/*
 * Checks the static Log with each writer it can be given, LogCatcher's replay of held entries,
 * FileLogger's log file and TraceLog's listener. Log and LogCatcher are process-wide, so each test
 * removes what it installs (with Log.Init(null), Detach or removing the listener) before it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Logger;
using Xunit;

// Log and the jobs' static events are shared by every test: run the tests one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoggerTests
{
    [Fact]
    public void LogWritesThroughTheWriterItIsHanded()
    {
        string file = Path.GetTempFileName();
        Log.WriteLine("Test", LogSeverity.Message, "before any writer");
        Log.Init(new LogFileWriter(file));
        Log.WriteLine("Test", LogSeverity.Message, "unit {0} at {1}", 7, "127.0.0.1");
        Log.Init(null);
        Log.WriteLine("Test", LogSeverity.Message, "after the writer is taken away");
        // Only the line written while the file writer is installed reaches the file. It is
        // formatted from its arguments and carries no subsystem or severity.
        Assert.Equal("unit 7 at 127.0.0.1" + Environment.NewLine, File.ReadAllText(file));
    }

    [Fact]
    public void LogConsoleWriterPrintsTheFormattedLine()
    {
        TextWriter stdout = Console.Out;
        StringWriter captured = new StringWriter();
        Console.SetOut(captured);
        // finally restores the writer and the console even if logging throws, so later output is
        // not captured here.
        try
        {
            Log.Init(new LogConsoleWriter());
            Log.WriteLine("Test", LogSeverity.Warning, "{0} sectors", 512);
        }
        finally
        {
            Log.Init(null);
            Console.SetOut(stdout);
        }
        Assert.Equal("512 sectors" + Environment.NewLine, captured.ToString());
    }

    [Fact]
    public void LogCatcherWriterFeedsTheCatchersSubscriberAndKeepsTheLastThousand()
    {
        // Detach first, so no subscriber left by another test receives these lines.
        LogCatcher.Instance.Detach();
        Log.Init(new LogCatcherWriter());
        for (int i = 0; i < 1005; i++)
            Log.WriteLine("Disk", LogSeverity.Error, "read error {0}", i);
        var seen = new List<LogEntry>();
        LogCatcher.Instance.Attach(seen.Add);
        Log.WriteLine("Disk", LogSeverity.Warning, "live");
        Log.Init(null);
        LogCatcher.Instance.Detach();

        Assert.Equal(1001, seen.Count);
        Assert.Equal("read error 5", seen[0].Message);
        Assert.Equal("live", seen[1000].Message);
        Assert.Equal(LogSeverity.Warning, seen[1000].Severity);
        Assert.Equal("Disk", seen[1000].SubSystem);
    }

    [Fact]
    public void FileLoggerAppendsToItsLogFileAndLogsAnExceptionOnce()
    {
        string file = FileLogger.CurrentLogFileName;
        Assert.Equal(Path.Combine(Path.GetTempPath(), FileLogger.LOGS_FOLDER), Path.GetDirectoryName(file));
        // The log file may already hold lines from earlier runs, so only the text appended after
        // this length is checked.
        long before = new FileInfo(file).Length;
        FileLogger.WriteWarning("disk is slow");
        var e = new IOException("unique failure " + Guid.NewGuid());
        FileLogger.Write(e);
        FileLogger.Write(e);
        string added = File.ReadAllText(file).Substring((int)before);
        Assert.Contains("] WARNING! disk is slow", added);
        // Writing the same exception object twice leaves its error line only once. The Guid makes
        // the message unique to this run.
        Assert.Equal(added.IndexOf("ERROR! " + e.Message), added.LastIndexOf("ERROR! " + e.Message));
    }

    [Fact]
    public void TraceLogSendsTraceOutputToItsFile()
    {
        string file = Path.GetTempFileName();
        TraceLog.Init(file);
        Trace.WriteLine("traced line");
        // TraceLog.Init added its listener last, and removing it keeps later Trace output out of
        // this file.
        Trace.Listeners.RemoveAt(Trace.Listeners.Count - 1);
        Assert.Contains("traced line", File.ReadAllText(file));
    }
}
