using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.EthernetUnitsDiscovery;
using Communication;
using Communication.Services;
using Communication.Tcp;
using Stubs;
using Xunit;

// The unit's ports and TcpPacketManager's one gateway are shared: these tests run one at a time, each against its own stand-in.
[Collection("Unit stand-in")]
public class CommunicationTests : IDisposable
{
    readonly UnitStandIn __Unit = new UnitStandIn(IPAddress.Loopback);

    public CommunicationTests()
    {
        __Unit.Start();
    }

    public void Dispose()
    {
        __Unit.Stop();
    }

    /// <summary>
    /// If the limit passes, Wait returns false and the test fails instead of hanging; an exception
    /// thrown inside the task comes out of Wait as an AggregateException, so failed assertions in
    /// the body still fail the test.
    /// </summary>
    static void Within(int seconds, Action test)
    {
        var run = Task.Run(test);
        Assert.True(run.Wait(TimeSpan.FromSeconds(seconds)), "timed out");
    }

    static void WithRouter(int seconds, Action<CommandPacketRouter> test)
    {
        Within(seconds, () =>
        {
            var router = new CommandPacketRouter("127.0.0.1");
            router.ConnectToServer();
            try
            {
                test(router);
            }
            finally
            {
                // Stop runs in finally, so the router is shut down even when the body throws;
                // afterwards it must report that it is disconnected.
                router.Stop();
            }
            Assert.False(router.IsConnected);
        });
    }

    /// <summary>
    /// Puts each routed notification in a blocking queue that the tests wait on; it answers
    /// COM_WRITE with COM_DATA_RECEIVED carrying the same parameters and returns null for anything
    /// else.
    /// </summary>
    class NotificationHandler : IServerNotificationHandler
    {
        public readonly BlockingCollection<CommandPacket> Received = new BlockingCollection<CommandPacket>();

        public CommandPacket Route(CommandPacket command)
        {
            Received.Add(command);
            return command.CommandName == Commands.COM_WRITE ? new CommandPacket(Commands.COM_DATA_RECEIVED, command.Parameters) : null;
        }
    }

    [Fact]
    public void RouterSendsCommandsAndQuickCommandsAndPings()
    {
        var serializer = new QuickCommandSerializer();
        WithRouter(20, router =>
        {
            // The answer keeps the command name, the indices and the parameters that were sent.
            var answer = router.Send(new CommandPacket(Commands.IDENTIFY_DEVICE, 1, 2, 3, false, new object[] { "disk", 7 }));
            Assert.Equal(new object[] { Commands.IDENTIFY_DEVICE, (byte)1, (byte)2, (byte)3 }, new object[] { answer.CommandName, answer.ControllerIndex, answer.ChannelIndex, answer.DeviceIndex });
            Assert.Equal(new object[] { "disk", 7 }, answer.Parameters);
            Assert.Equal(new object[] { (byte)5 }, router.SendToGPIO(new CommandPacket(Commands.GPIO_BEGIN_OPERATION, new object[] { (byte)5 })).Parameters);

            // Quick commands go and come back as byte arrays, so the serializer builds each
            // request and parses each answer on this side.
            var status = router.SendQuickCommand(serializer.TransformToBytes(new CommandPacket(Commands.READ_STATUS, new object[] { (byte)0x80, (byte)0x50 })));
            Assert.Equal(new object[] { (byte)0x80, (byte)0x50 }, serializer.TransformBytesToReadStatusCommand(status).Parameters);
            var written = router.SendQuickCommandToGPIO(serializer.TransformToBytes(new CommandPacket(Commands.GPIO_BULK_WRITE, new object[] { 0, 512 })));
            Assert.Equal(new object[] { 0, 512 }, serializer.TransformToGPIOBulkWriteCommand(written).Parameters);

            Assert.Equal(new object[] { "version" }, router.GetInformation(new CommandPacket(Commands.GET_SERVER_INFORMATION, new object[] { "version" })).Parameters);
            // Ping returns the number it was sent.
            Assert.Equal(42, router.Ping(42));
            Assert.True(router.IsConnected);
        });
    }

    // The unit hands the notification back; the handler's answer goes to the unit, which hands it back once too.
    static void AssertNotificationRouted(CommandPacketRouter router, NotificationHandler handler)
    {
        router.Notify(new CommandPacket(Commands.COM_WRITE, new object[] { new byte[] { 1, 2 } }));

        CommandPacket notification;
        Assert.True(handler.Received.TryTake(out notification, 10000));
        Assert.Equal(Commands.COM_WRITE, notification.CommandName);
        Assert.True(handler.Received.TryTake(out notification, 10000));
        Assert.Equal(Commands.COM_DATA_RECEIVED, notification.CommandName);
        Assert.Equal(new object[] { new byte[] { 1, 2 } }, notification.Parameters);
        // The handler returned null for COM_DATA_RECEIVED, so no third notification may follow
        // within half a second.
        Assert.False(handler.Received.TryTake(out notification, 500));
    }

    [Fact]
    public void NotificationsReachTheHandlerAndItsAnswerGoesBackToTheUnit()
    {
        var handler = new NotificationHandler();
        WithRouter(20, router =>
        {
            router.SetNotificationHandler(handler);
            AssertNotificationRouted(router, handler);
        });
    }

    [Fact]
    public void ExceptionAnswerIsRaised()
    {
        WithRouter(20, router =>
        {
            // An unknown command comes back as an exception answer and is raised as
            // CommunicationException, with the unit's text behind a fixed prefix.
            var error = Assert.Throws<CommunicationException>(() => router.Send(new CommandPacket("NO_SUCH_COMMAND")));
            Assert.Equal("[DSEthernet] Unknown command 'NO_SUCH_COMMAND'", error.Message);
        });
    }

    [Fact]
    public void UnitGoingAwayRaisesServerConnectionLost()
    {
        WithRouter(20, router =>
        {
            __Unit.Stop();
            Assert.Throws<ServerConnectionLostException>(() => router.Send(new CommandPacket(Commands.IDENTIFY_DEVICE)));
            Assert.Throws<ServerConnectionLostException>(() => router.Ping(1));
            Assert.Throws<ServerConnectionLostException>(() => router.Send(new CommandPacket(Commands.IDENTIFY_DEVICE)));
        });
    }

    [Fact]
    public void ConnectingWhereNoUnitListensRaisesCommunicationException()
    {
        Within(20, () =>
        {
            var router = new CommandPacketRouter("127.0.0.3");
            Assert.Throws<CommunicationException>(() => router.ConnectToServer());
            Assert.False(router.IsConnected);
        });
    }

    [Fact]
    public void UnitFoundByDiscoveryAnswersUnlessFilteredOut()
    {
        Within(30, () =>
        {
            var router = new MultipleCommandPacketRouter(new[] { Commands.SCSI_PLAN_READING_IN_CACHE });
            // The 10.* filter shuts out the loopback unit, so after 1.5 s in which it could be
            // discovered none is available, and sends to it, both an ordinary command and the
            // command given to the constructor, raise MissingGatewayException.
            router.UpdateIPFilter("10.*");
            router.Initialize();
            try
            {
                Thread.Sleep(1500);
                Assert.Empty(router.AvailableUnits);
                Assert.Throws<MissingGatewayException>(() => router.Send(new FoundEthernetUnit("127.0.0.1"), new CommandPacket(Commands.IDENTIFY_DEVICE)));
                Assert.Throws<MissingGatewayException>(() => router.Send(new FoundEthernetUnit("127.0.0.1"), new CommandPacket(Commands.SCSI_PLAN_READING_IN_CACHE, new object[] { true })));

                // Widening the filter lets the unit in; the loop polls until it is both listed and
                // connected, bounded by the 30 s limit of Within.
                router.UpdateIPFilter("127.0.0.*");
                var unit = router.AvailableUnits.FirstOrDefault();
                while (unit == null || !router.IsConnected(unit))
                {
                    Thread.Sleep(100);
                    unit = router.AvailableUnits.FirstOrDefault();
                }
                Assert.Equal("127.0.0.1", unit.IpAddress);
                Assert.Equal(new object[] { "disk" }, router.Send(unit, new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { "disk" })).Parameters);
                Assert.Equal(new object[] { true }, router.Send(unit, new CommandPacket(Commands.SCSI_PLAN_READING_IN_CACHE, new object[] { true })).Parameters);
                // Through this router an unknown command raises ErrorOnUnitException rather than
                // CommunicationException.
                Assert.Throws<ErrorOnUnitException>(() => router.Send(unit, new CommandPacket("NO_SUCH_COMMAND")));
            }
            finally
            {
                router.Stop();
            }
        });
    }

    [Fact]
    public void UnitFoundByDiscoveryAnswersAPing()
    {
        Within(30, () =>
        {
            var manager = new MultipleTcpPacketManager();
            manager.Listen();
            try
            {
                var unit = new FoundEthernetUnit("127.0.0.1");
                // A freshly built FoundEthernetUnit serves as the map key, so units built from the
                // same address compare equal.
                while (!manager.UnitToGatewayMap.ContainsKey(unit) || !manager.UnitToGatewayMap[unit].IsConnected)
                    Thread.Sleep(100);
                Assert.Equal(42, manager.Ping(unit, 42));
            }
            finally
            {
                manager.Stop();
            }
        });
    }

    [Fact]
    public void UnitClosingInTheMiddleOfAnAnswerRaisesServerConnectionLost()
    {
        var listeners = new[] { 3333, 4444, 5555 }.Select(port => new TcpListener(IPAddress.Parse("127.0.0.4"), port)).ToArray();
        Array.ForEach(listeners, listener => listener.Start());
        try
        {
            Within(20, () =>
            {
                var router = new CommandPacketRouter("127.0.0.4");
                router.ConnectToServer();
                using (var unit = listeners[1].AcceptSocket())
                {
                    unit.Send(new byte[] { 10, 0, 0, 0, 0, 1, 2 }); // an answer of 10 bytes, of which 2 come
                    // Shutting down the send side ends the stream before the announced length has
                    // arrived, so the ping fails with ServerConnectionLostException.
                    unit.Shutdown(SocketShutdown.Send);
                    Assert.Throws<ServerConnectionLostException>(() => router.Ping(1));
                }
                router.Stop();
            });
        }
        finally
        {
            // The listeners are stopped outside Within, so they close even if the body timed out.
            Array.ForEach(listeners, listener => listener.Stop());
        }
    }

    [Fact]
    public void FirmwareScriptsRunAgainstTheUnit()
    {
        string zip = Path.GetTempFileName();
        using (var archive = new Ionic.Zip.ZipFile())
        {
            archive.AddEntry("firmware.bin", new byte[] { 1, 2, 3 });
            archive.Save(zip);
        }
        var handler = new NotificationHandler();
        WithRouter(30, router =>
        {
            router.SetNotificationHandler(handler);
            ServerScriptCaller.UpdateFirmwareWithOldMethod(router, zip);
            Assert.Equal(42, router.Ping(42));
            Assert.Equal(File.ReadAllBytes(zip), __Unit.Firmware);

            // The newer method takes two calls, start and then finish; the connection survives,
            // and notifications still reach the handler set before the update.
            Assert.True(ServerScriptCaller.UpdateFirmwareStart(router, zip));
            ServerScriptCaller.UpdateFirmwareFinish(router);
            Assert.True(router.IsConnected);
            Assert.Equal(42, router.Ping(42));
            AssertNotificationRouted(router, handler);
        });
        File.Delete(zip);
        // Version 1.0.1 counts as a unit with the old update command, and 1.1.0 does not.
        Assert.True(ServerScriptCaller.IsServerWithOldUpdateFirmwareCommand("1.0.1"));
        Assert.False(ServerScriptCaller.IsServerWithOldUpdateFirmwareCommand("1.1.0"));
    }

    [Fact]
    public void UnitMovesToItsNewAddressAndTheRouterFollows()
    {
        WithRouter(30, router =>
        {
            ServerScriptCaller.UpdateDiskSenseIP(router, "127.0.0.2");
            Assert.Equal("127.0.0.2", router.CurrentIP);
            Assert.True(router.IsConnected);
            Assert.Equal(42, router.Ping(42));
        });
    }

    /// <summary>
    /// A class of this test assembly, mapped below under its full name to the remote name
    /// unit.Drive.
    /// </summary>
    public class Drive
    {
        public string Model { get; set; }
    }

    [Fact]
    public void ClassOfTheCallersAssemblyIsDecodedUnderItsMappedName()
    {
        // the test host is the program here: its folder is the SDK's, so the caller's assembly is named relative to it
        var startup = new Uri(System.Windows.Forms.Application.StartupPath + "/");
        // MakeRelativeUri escapes characters such as spaces, so the relative path is unescaped
        // before it is passed to AddAssembly.
        CommunicationClassMapping.AddAssembly(Uri.UnescapeDataString(startup.MakeRelativeUri(new Uri(typeof(Drive).Assembly.Location)).ToString()));
        CommunicationClassMapping.AddClassMapping(typeof(Drive).FullName, "unit.Drive");
        WithRouter(20, router =>
        {
            // The Drive goes out under unit.Drive and comes back decoded as a Drive with its Model
            // set.
            var answer = router.Send(new CommandPacket(Commands.IDENTIFY_DEVICE, new object[] { new Drive { Model = "disk" } }));
            Assert.Equal("disk", ((Drive)answer.Parameters[0]).Model);
        });
    }
}
