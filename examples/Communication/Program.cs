// Does the host program's part: talks to a unit (the stand-in, stubs/UnitStandIn, on this machine)
// at the address given as first argument (127.0.0.1 by default), then finds it by discovery.
using System;
using System.Threading;
using Communication;
using Logger;

class Program
{
    static void Main(string[] args)
    {
        Log.Init(new LogConsoleWriter());
        var router = new CommandPacketRouter(args.Length > 0 ? args[0] : "127.0.0.1");
        router.ConnectToServer();

        var answer = router.Send(new CommandPacket(Commands.GET_SERVER_VERSION, new object[] { "example", 1, 2.5 }));
        Console.WriteLine("Command answer: " + answer.CommandName + " (" + string.Join(", ", answer.Parameters) + ")");

        var serializer = new QuickCommandSerializer();
        var quickCommand = new CommandPacket(Commands.SCSI_PLAN_READING_IN_CACHE, new object[] { true });
        var quickAnswer = serializer.ToCommonAnswer(router.SendQuickCommand(serializer.TransformToBytes(quickCommand)));
        Console.WriteLine("Quick command answer: " + quickAnswer.CommandName + " " + quickAnswer.Parameters[0]);

        Console.WriteLine("Ping 42: " + router.Ping(42));
        router.Stop();

        var units = new MultipleCommandPacketRouter(new string[0]);
        var found = new ManualResetEvent(false);
        units.UnitFound += unit => { Console.WriteLine("Unit found by discovery: " + unit.IpAddress); found.Set(); };
        units.Initialize();
        if (!found.WaitOne(5000))
            Console.WriteLine("No unit found by discovery");
        units.Stop();
    }
}
