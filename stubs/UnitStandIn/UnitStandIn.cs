// Stand-in for the hardware unit that Communication talks to. It is not the unit's software:
// a small server on a loopback address (127.0.0.1) with the unit's ports (CommunicationConstants: 3333 GPIO,
// 4444 commands, 5555 notifications, 6666 information) that speaks the client's framing (5-byte header:
// Int32 payload length, check byte; then the payload), decodes each request with the project's own
// BinaryDataFormatter and CommandPacketAdapter and answers from its content: a one-byte ping comes back,
// a known command comes back with its name and parameters, an unknown one gets an exception answer,
// a notification sent to it on 5555 is pushed back there as its own notification. It announces itself
// to the discovery group on loopback only (TTL 0).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common.EthernetUnitsDiscovery;
using Communication;
using Communication.Tcp;

namespace Stubs
{
    public class UnitStandIn
    {
        const string DISCOVERY_GROUP = "224.2.0.5";
        const string SCRIPT_UPDATE_DISKSENSE_IP = "SCRIPT_UPDATE_DISKSENSE_IP";
        const string SCRIPT_UPDATE_FIRMWARE = "SCRIPT_UPDATE_FIRMWARE";
        const string SCRIPT_UPDATE_FIRMWARE_START = "SCRIPT_UPDATE_FIRMWARE_START";
        const string SCRIPT_UPDATE_FIRMWARE_FINISH = "SCRIPT_UPDATE_FIRMWARE_FINISH";

        // Commands the unit takes in the quick form: the scripts and those QuickCommandSerializer reads answers of.
        static readonly string[] __QuickCommands =
        {
            SCRIPT_UPDATE_DISKSENSE_IP, SCRIPT_UPDATE_FIRMWARE, SCRIPT_UPDATE_FIRMWARE_START, SCRIPT_UPDATE_FIRMWARE_FINISH,
            Commands.VERIFY_SECTORS, Commands.SCSI_READ_SECTORS, Commands.SCSI_WRITE_SECTORS, Commands.READ_STATUS,
            Commands.PROCESS_ATA_COMMAND, Commands.GPIO_BULK_READ, Commands.GPIO_BULK_WRITE, Commands.SCSI_FLUSH_DISK_TO_DISK_COPY_MODE_STATE,
            Commands.SCSI_PLAN_READING_IN_CACHE, Commands.MEDIA_SCAN_FLUSH_RESULTS, Commands.COMPARE_BLOCK_OF_SECTORS,
            Commands.SCSI_ERASE_WITH_PATTERN, Commands.COMPARE_BLOCK_WITH_PATTERN
        };

        static readonly string[] __KnownCommands = typeof(Commands).GetFields().Select(field => (string)field.GetValue(null)).ToArray();

        readonly List<Socket> __Open = new List<Socket>();
        CancellationTokenSource __Running;

        public UnitStandIn(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; private set; }

        /// <summary> The last firmware zip the unit was sent. </summary>
        public byte[] Firmware { get; private set; }

        public void Start()
        {
            __Running = new CancellationTokenSource();
            var running = __Running.Token;
            foreach (ushort port in new[] { CommunicationConstants.DEFAULT_GPIO_PORT, CommunicationConstants.DEFAULT_SEND_RECEIVE_PORT,
                                            CommunicationConstants.DEFAULT_NOTIFY_PORT, CommunicationConstants.DEFAULT_INFORMATION_PORT })
            {
                var listener = new TcpListener(Address, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                Keep(listener.Server, running);
                Run(() => Accept(listener, running));
            }
            Run(() => Announce(running));
            Console.WriteLine("Unit stand-in on " + Address);
        }

        public void Stop()
        {
            lock (__Open)
            {
                __Running.Cancel();
                foreach (var socket in __Open)
                {
                    try { socket.Shutdown(SocketShutdown.Both); }
                    catch (Exception) { } // a listening socket, or one the client has closed
                    socket.Close();
                }
                __Open.Clear();
            }
        }

        // A socket accepted after Stop is closed at once, so no stopped unit serves a client.
        bool Keep(Socket socket, CancellationToken running)
        {
            lock (__Open)
            {
                if (running.IsCancellationRequested)
                    socket.Close();
                else
                    __Open.Add(socket);
                return !running.IsCancellationRequested;
            }
        }

        static void Run(ThreadStart job)
        {
            new Thread(job) { IsBackground = true }.Start();
        }

        void Restart(IPAddress address)
        {
            lock (__Open)
            {
                if (__Running.IsCancellationRequested)
                    return; // stopped for good meanwhile
                Stop();
                Address = address;
                Start();
            }
        }

        void Announce(CancellationToken running)
        {
            using (var client = new UdpClient(new IPEndPoint(Address, 0)))
            {
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, Address.GetAddressBytes());
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
                var announcement = Encoding.ASCII.GetBytes(Address.ToString());
                var group = new IPEndPoint(IPAddress.Parse(DISCOVERY_GROUP), MulticastListener.DISCOVERY_PORT);
                do
                    client.Send(announcement, announcement.Length, group);
                while (!running.WaitHandle.WaitOne(300));
            }
        }

        void Accept(TcpListener listener, CancellationToken running)
        {
            try
            {
                while (true)
                {
                    var socket = listener.AcceptSocket();
                    if (Keep(socket, running))
                        Run(() => Serve(socket));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(Socket socket)
        {
            try
            {
                byte[] request;
                while ((request = Receive(socket)) != null)
                {
                    byte[] answer = Answer(request);
                    if (answer != null)
                        Send(socket, answer);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            socket.Close();
        }

        static byte[] ReceiveBytes(Socket socket, int count)
        {
            var result = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = socket.Receive(result, read, count - read, SocketFlags.None)) == 0)
                    return null;
            return result;
        }

        static byte[] Receive(Socket socket)
        {
            byte[] header = ReceiveBytes(socket, TcpPacketHeader.Size);
            return header == null ? null : ReceiveBytes(socket, BitConverter.ToInt32(header, 0));
        }

        static void Send(Socket socket, byte[] payload)
        {
            var header = BitConverter.GetBytes(payload.Length).Concat(new[] { Crc32Calculator.ProcessSimpleSum(payload) });
            socket.Send(header.Concat(payload).ToArray());
        }

        byte[] Answer(byte[] request)
        {
            if (request.Length == 1)
                return request;

            var formatter = new BinaryDataFormatter();
            string name;
            byte controllerIndex, channelIndex, deviceIndex;
            bool isException;
            formatter.DeserializeBaseData(request, out name, out controllerIndex, out channelIndex, out deviceIndex, out isException);
            Console.WriteLine("Unit stand-in: " + name + ", " + request.Length + " bytes");
            bool quick = __QuickCommands.Contains(name);
            var answer = new List<byte>();
            try
            {
                if (quick)
                    return AnswerQuick(formatter, request, name, controllerIndex, channelIndex, deviceIndex);

                var adapter = new CommandPacketAdapter();
                var command = adapter.TransformToCommandPacket(formatter.Deserialize(request));
                if (!__KnownCommands.Contains(name))
                    throw new CommunicationException("Unknown command '" + name + "'");

                return formatter.Serialize(adapter.TransformToDataPacket(new CommandPacket(command, controllerIndex, channelIndex, deviceIndex, command.Parameters)));
            }
            catch (Exception e)
            {
                if (!quick)
                    return formatter.Serialize(new CommandPacketAdapter().TransformToDataPacket(
                        new CommandPacket(name, controllerIndex, channelIndex, deviceIndex, true, new object[] { e.Message })));

                formatter.SerializeBaseData(name, controllerIndex, channelIndex, deviceIndex, true, answer);
                return answer.Concat(formatter.SerializeName(e.Message)).ToArray();
            }
        }

        // A quick answer is the base data and then the request's parameters, but for the scripts.
        byte[] AnswerQuick(BinaryDataFormatter formatter, byte[] request, string name, byte controllerIndex, byte channelIndex, byte deviceIndex)
        {
            var answer = new List<byte>();
            formatter.SerializeBaseData(name, controllerIndex, channelIndex, deviceIndex, false, answer);
            var parameters = request.Skip(answer.Count);
            switch (name)
            {
                case SCRIPT_UPDATE_DISKSENSE_IP:
                    var address = IPAddress.Parse(formatter.DeserializeName(request));
                    if (IPAddress.IsLoopback(address))
                        Run(() => Restart(address));
                    return null;
                case SCRIPT_UPDATE_FIRMWARE:
                    Firmware = formatter.TakeByteArray(request);
                    return null;
                case SCRIPT_UPDATE_FIRMWARE_FINISH:
                    Run(() => Restart(Address));
                    return null;
                case SCRIPT_UPDATE_FIRMWARE_START:
                    Firmware = formatter.TakeByteArray(request);
                    parameters = formatter.Serialize(Firmware.Take(4).SequenceEqual(new byte[] { 0x50, 0x4B, 3, 4 }));
                    break;
            }
            return answer.Concat(parameters).ToArray();
        }

        static void Main()
        {
            new UnitStandIn(IPAddress.Loopback).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
