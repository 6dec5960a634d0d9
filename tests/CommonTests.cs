/*
 * Exercises the Common library: a thread job that reports progress, pauses, resumes and stops;
 * memory segments and the views cut from them; hex, IP, TCP-port, zip and Python helpers; hash
 * combining; and wildcard matching. The job tests drive a CountingJob subclass whose loop raises a
 * callback on each step, and they watch its state and completion status from the test thread. One
 * job test runs a separate thread that owns a Windows Forms control, so the worker's callback has
 * to wait for that thread while the test pumps messages. Each of the other tests builds its own
 * inputs and checks the results and the exceptions thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Xunit;

public class CommonTests
{
    /// <summary>
    /// A job that counts from 1 to Limit on its worker thread and raises OnProgress with each
    /// count; the tests use it to observe pausing, stopping and normal completion.
    /// </summary>
    [ManageableJobStopable, ManageableJobPausable]
    class CountingJob : ManagableThreadJob
    {
        public delegate void ProgressProc(CountingJob Job, int Done);
        public event ProgressProc OnProgress = null;
        /// <summary>
        /// Defaults to int.MaxValue, so the job runs until it is stopped; tests set a small value
        /// to see it finish on its own.
        /// </summary>
        public int Limit = int.MaxValue;
        public void Start() { Start(null); }
        /// <summary>
        /// Exposes the base class's thread so tests can set IsBackground and inspect its
        /// ThreadState during the run.
        /// </summary>
        public Thread Worker { get { return __TargetThread; } }
        protected override void JobProc(object Context)
        {
            // IsStopping is checked once per step, so a Stop takes effect after the current
            // callback and sleep; with Limit 3 the loop runs done = 1, 2, 3 and then ends.
            for (int done = 1; done <= Limit && !IsStopping; done++)
            {
                // The pause test expects no new count while the job is paused, and that relies on
                // this bracket around the callback.
                EnterPausableSection();
                SyncronizedCall(OnProgress, this, done);
                LeavePausableSection();
                // One millisecond per step keeps the count slow enough for the tests to pause and
                // stop it mid-run.
                Thread.Sleep(1);
            }
        }
    }

    [Fact]
    public void ThreadJobReportsProgressPausesResumesAndStops()
    {
        var job = new CountingJob();
        int progress = 0;
        var finished = new ManualResetEvent(false);
        job.OnProgress += (j, done) => progress = done;
        job.OnFinish += j => finished.Set();
        job.Start();
        Assert.Equal(ManageableThreadJobState.Running, job.State);
        while (progress < 5) Thread.Sleep(1);

        job.Pause();
        Assert.Equal(ManageableThreadJobState.Paused, job.State);
        // The wait lets a callback already in progress finish before the baseline is read; 100 ms
        // later the count must not have moved.
        Thread.Sleep(50);
        int paused = progress;
        Thread.Sleep(100);
        Assert.Equal(paused, progress);

        job.Resume();
        while (progress <= paused) Thread.Sleep(1);
        // Stop is requested only once the count has moved past the paused value, which shows that
        // the resume took effect.
        job.Stop();
        // A stopped job still completes, fires OnFinish and reports Stopped rather than Normal.
        Assert.True(job.WaitCompletion(5000, false));
        Assert.True(finished.WaitOne(5000));
        Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, job.CompleteonStatus);
        // A finished job cannot be started again.
        Assert.Throws<InvalidOperationException>(() => job.Start());
    }

    [Fact]
    public void ThreadJobRunsToNormalCompletion()
    {
        var job = new CountingJob { Limit = 3 };
        int progress = 0;
        job.OnProgress += (j, done) => progress = done;
        using (var control = new System.Windows.Forms.Control())
        {
            job.SyncronizationControl = control;
            job.SyncronizationControl = null; // cleared: the callbacks run on the job's thread
        }
        // The property reads back null after being cleared, even though the control it held has
        // since been disposed.
        Assert.Null(job.SyncronizationControl);
        job.Start();
        Assert.True(job.WaitCompletion(5000, false));
        Assert.Equal(3, progress);
        Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, job.CompleteonStatus);
        // Resume on a completed job throws, just as Start does on a stopped one.
        Assert.Throws<InvalidOperationException>(() => job.Resume());
    }

    [Fact]
    public void ThreadJobSyncControlCanBeSetWhileACallbackWaitsForTheUIThread()
    {
        var job = new CountingJob { Limit = 1 };
        // The worker is a background thread so that a deadlocked callback cannot keep the test
        // process alive; Limit 1 means one callback through the control.
        job.Worker.IsBackground = true;
        int progress = 0;
        job.OnProgress += (j, done) => progress = done;
        var ui = new Thread(() =>
        {
            using (var control = new System.Windows.Forms.Control())
            {
                IntPtr handle = control.Handle; // the window is made on this thread
                job.SyncronizationControl = control;
                job.Start();
                // the worker now waits in Control.Invoke for this thread, which sets the property before it pumps
                while ((job.Worker.ThreadState & ThreadState.WaitSleepJoin) == 0) Thread.Sleep(1);
                // Assigning the control while the worker is blocked in Invoke must return without
                // waiting on the worker; if it waited, neither thread could proceed and the Join
                // below would time out.
                job.SyncronizationControl = control;
                while (!job.WaitCompletion(1, false)) System.Windows.Forms.Application.DoEvents();
            }
        });
        ui.IsBackground = true;
        ui.Start();
        // Both threads are background threads, and the 10 s Join turns a deadlock into a failed
        // assertion.
        Assert.True(ui.Join(10000));
        Assert.Equal(1, progress);
    }

    [Fact]
    public void SegmentViewsShareTheirParentsMemory()
    {
        // The parent has 1024 bytes, the view covers bytes 512–527, and a view from offset 1000
        // with no size takes the rest: 1024 − 1000 = 24 bytes.
        var parent = new Segment(1024);
        var view = new Segment(parent, 512, 16);
        var tail = new Segment(parent, 1000);
        Assert.Equal(24u, tail.Size);
        // Byte 3 of the view is byte 512 + 3 = 515 of the parent, so a write through the view
        // shows in the parent.
        Marshal.WriteByte(view.Data, 3, 0xAB);
        Assert.Equal(0xAB, Marshal.ReadByte(parent.Data, 515));

        var copy = new Segment(16);
        ((ILinearSpace)parent).ReadData(512, 16, copy);
        Assert.True(copy.IsMemEqual(view));
        // The clone has memory of its own: clearing the view's byte afterwards leaves 0xAB in the
        // clone.
        var clone = (Segment)view.Clone();
        Marshal.WriteByte(view.Data, 3, 0);
        Assert.Equal(0xAB, Marshal.ReadByte(clone.Data, 3));

        var bytes = new byte[4];
        // Reads copy bytes 2 and 3 (0 and 0xAB) into the start of the array; the rest of the array
        // stays zero.
        copy.ReadData(2, 2, bytes);
        Assert.Equal(new byte[] { 0, 0xAB, 0, 0 }, bytes);
        // Bytes 0–2 of copy are zero and byte 3 is 0xAB, so the first set bit found from bit 0
        // lies in byte 3, at bit 3 × 8 = 24.
        Assert.True(copy.BitState(3 * 8));
        ulong pos = 0;
        Assert.True(copy.FindBitFrom(0, true, ref pos));
        Assert.Equal(3 * 8ul, pos);

        // 1020 + 8 runs past the parent's 1024 bytes, 32 bytes do not fit the 16-byte destination,
        // and an 8-byte view at 1020 would end past the parent.
        Assert.Throws<SpaceAccessViolationException>(() => parent.ReadData(1020, 8, copy));
        Assert.Throws<SpaceAccessViolationException>(() => parent.ReadData(0, 32, copy));
        Assert.Throws<SpaceAccessViolationException>(() => new Segment(parent, 1020, 8));
    }

    [Fact]
    public void HelperConvertsHexStrings()
    {
        // Spaces are skipped and case is ignored, so "0A ff41" gives three bytes; an odd count of
        // hex digits, as in "ABC", raises ArgumentException.
        Assert.Equal(new byte[] { 0x0A, 0xFF, 0x41 }, Helper.ConvertHexStringToByteArray("0A ff41"));
        Assert.Equal("0A-FF-41", Helper.FormatHexString("0AFF 41", "-"));
        // These two convert between hex pairs and the ASCII characters they encode, one in each
        // direction; the character-to-hex form puts a space between the pairs.
        Assert.Equal("AB", Helper.ConvertHexStringToHexByteString("4142"));
        Assert.Equal("41 42", Helper.ConvertStringToHexByteString("AB"));
        Assert.Throws<ArgumentException>(() => Helper.ConvertHexStringToByteArray("ABC"));
        Assert.Throws<ArgumentNullException>(() => Helper.FormatHexString(null));
    }

    [Fact]
    public void HelperChecksIPAddresses()
    {
        // Only a full dotted address passes, and the regex picks an address out of longer text.
        Assert.True(Helper.IsIPAddressValid("127.0.0.1"));
        Assert.False(Helper.IsIPAddressValid("127.0.0.x"));
        Assert.False(Helper.IsIPAddressValid(""));
        Assert.Equal("10.1.2.3", Helper.GetIpAddressRegex().Match("unit at 10.1.2.3 found").Value);
    }

    [Fact]
    public void HelperProbesATCPPort()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var ep = (IPEndPoint)listener.LocalEndpoint;
        Assert.True(Helper.CheckTCPPortAvaliable(ep, 2000));
        using (var probe = listener.AcceptTcpClient())
        {
            // The timeout keeps the read from hanging if the check had left its connection open.
            probe.ReceiveTimeout = 2000;
            Assert.Equal(0, probe.GetStream().Read(new byte[1], 0, 1)); // the check closed its connection
        }
        listener.Stop();
        // Once the listener is stopped the port refuses connections, so the check reports false; a
        // zero timeout and a null endpoint are rejected before any connection is tried.
        Assert.False(Helper.CheckTCPPortAvaliable(ep, 2000));
        Assert.Throws<ArgumentOutOfRangeException>(() => Helper.CheckTCPPortAvaliable(ep, 0));
        Assert.Throws<ArgumentNullException>(() => Helper.CheckTCPPortAvaliable(null, 10));
    }

    [Fact]
    public void HelperReadsOneFileFromAZip()
    {
        // GetTempFileName creates an empty file; deleting it leaves a free name for the zip to be
        // saved under.
        string zip = Path.GetTempFileName();
        File.Delete(zip);
        using (var z = new Ionic.Zip.ZipFile())
        {
            z.AddEntry("version.txt", System.Text.Encoding.ASCII.GetBytes("1.0.1"));
            z.AddEntry("other.txt", "x");
            z.Save(zip);
        }
        Assert.Equal("1.0.1", Helper.ReadFileFromZip(zip, "version.txt"));
        // A missing entry gives null, while a missing archive raises ArgumentNullException.
        Assert.Null(Helper.ReadFileFromZip(zip, "missing.txt"));
        Assert.Throws<ArgumentNullException>(() => Helper.ReadFileFromZip(zip + ".none", "version.txt"));
    }

    [Fact]
    public void HelperRunsAPythonScript()
    {
        string script = Path.GetTempFileName();
        // The script reads the two injected variables and assigns result, which the helper
        // returns: "disk".upper() + str(21 * 2) gives DISK42.
        File.WriteAllText(script, "result = name.upper() + str(count * 2)\n");
        var vars = new Dictionary<string, object> { { "name", "disk" }, { "count", 21 } };
        Assert.Equal("DISK42", Helper.RunPythonScript(vars, "result", script));
        // A variable with an empty name is rejected.
        Assert.Throws<ArgumentException>(() => Helper.RunPythonScript(new Dictionary<string, object> { { "", 1 } }, "result", script));
    }

    [Fact]
    public void HashHelperCombinesInOrderOrRegardlessOfOrder()
    {
        // The params form matches the array form for the same values, and order changes the
        // result; the order-free method gives the same hash for any order.
        Assert.Equal(HashHelper.GetHashCode(1, 2), HashHelper.GetHashCode(new[] { 1, 2 }));
        Assert.NotEqual(HashHelper.GetHashCode(new[] { 1, 2 }), HashHelper.GetHashCode(new[] { 2, 1 }));
        Assert.Equal(HashHelper.GetHashCodeForOrderNoMatterCollection(new[] { 1, 2, 3 }),
                     HashHelper.GetHashCodeForOrderNoMatterCollection(new[] { 3, 1, 2 }));
    }

    [Fact]
    public void WildcardMatchesStarAndQuestionMark()
    {
        // ? stands for exactly one character, so the two-digit "10" fails; * takes the rest of the
        // text, and a dot in the pattern matches only a dot.
        var w = new Wildcard("192.168.?.*");
        Assert.Matches(w, "192.168.1.177");
        Assert.DoesNotMatch(w, "192.168.10.177");
        Assert.DoesNotMatch(new Wildcard("a.b"), "aXb");
    }
}
