/*
 * Runs maintenance scripts on the server through a CommandPacketRouter, encoding each request with
 * one shared QuickCommandSerializer. The address change and firmware finish follow one pattern:
 * send without an answer, stop the router, then poll until it reports a connection or the time
 * budget runs out. Firmware is sent either in one step or as UpdateFirmwareStart, which reads a
 * boolean answer, followed by UpdateFirmwareFinish.
 */
using System;
using System.IO;
using System.Threading;

namespace Communication.Services
{
    public static class ServerScriptCaller
    {
        /// <summary>
        /// Values are milliseconds as passed to Thread.Sleep; the loops allow at most 30000 / 3000
        /// = 10 firmware attempts and 30000 / 500 = 60 address attempts.
        /// </summary>
        private const int UPDATE_FIRMWARE_DELAY = 3000;
        private const int UPDATE_FIRMWARE_TIMEOUT = 30000;
        private const int UPDATE_DISKSENSE_IP_DELAY = 500;
        private const int UPDATE_DISKSENSE_IP_TIMEOUT = 30000;

        private const string SCRIPT_UPDATE_DISKSENSE_IP = "SCRIPT_UPDATE_DISKSENSE_IP";
        private const string SCRIPT_UPDATE_FIRMWARE = "SCRIPT_UPDATE_FIRMWARE"; // Old method
        private const string SCRIPT_UPDATE_FIRMWARE_START = "SCRIPT_UPDATE_FIRMWARE_START";
        private const string SCRIPT_UPDATE_FIRMWARE_FINISH = "SCRIPT_UPDATE_FIRMWARE_FINISH";

        /// <summary>
        /// One serializer instance, built once by the static constructor, is shared by every call
        /// in the process.
        /// </summary>
        private static QuickCommandSerializer __Serializer;

        static ServerScriptCaller()
        {
            __Serializer = new QuickCommandSerializer();
        }

        public static void UpdateDiskSenseIP(CommandPacketRouter router, string ipAddress)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            if (String.IsNullOrEmpty(ipAddress))
            {
                throw new ArgumentException(null, "ipAddress");
            }

            var commandPacket = new CommandPacket(SCRIPT_UPDATE_DISKSENSE_IP, new object[] { ipAddress });
            var serializedCommandPacket = __Serializer.TransformToBytes(commandPacket);

            // The request is sent without waiting for a reply. The router is then stopped and
            // given the new address before any reconnect attempt.
            router.SendQuickCommandWithoutAnswer(serializedCommandPacket);         
            router.Stop();

            router.CurrentIP = ipAddress;

            // Only sleep time is counted, not time spent inside ConnectToServer, and the first
            // attempt comes after one delay. A CommunicationException, including
            // TcpCommunicationException, just starts another round. When the budget ends the
            // method returns without error, so callers must check router.IsConnected.
            var elapsed = 0;
            while (!router.IsConnected && elapsed < UPDATE_DISKSENSE_IP_TIMEOUT)
            {
                Thread.Sleep(UPDATE_DISKSENSE_IP_DELAY);
                elapsed += UPDATE_DISKSENSE_IP_DELAY;

                try
                {
                    router.ConnectToServer();
                }
                catch (CommunicationException)
                {
                }
            }
        }

        public static void UpdateFirmwareWithOldMethod(CommandPacketRouter router, string zipFileName)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }
            if (String.IsNullOrEmpty(zipFileName))
            {
                throw new ArgumentException(null, "zipFileName");
            }
            if (!File.Exists(zipFileName))
            {
                throw new ArgumentException("File '" + zipFileName + "' doesn't exist");
            }

            // The whole file is read into memory and sent as one byte[] parameter, which
            // SerializeParameters encodes through SerializeByteArray.
            var zipFileByteData = File.ReadAllBytes(zipFileName);

            var commandPacket = new CommandPacket(SCRIPT_UPDATE_FIRMWARE, new object[] { zipFileByteData });
            var serializedCommandPacket = __Serializer.TransformToBytes(commandPacket);

            router.SendQuickCommandWithoutAnswer(serializedCommandPacket);
        }

        public static Boolean UpdateFirmwareStart(CommandPacketRouter router, string zipFileName)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }
            if (String.IsNullOrEmpty(zipFileName))
            {
                throw new ArgumentException(null, "zipFileName");
            }
            if (!File.Exists(zipFileName))
            {
                throw new ArgumentException("File '" + zipFileName + "' doesn't exist");
            }

            var zipFileByteData = File.ReadAllBytes(zipFileName);

            var commandPacket = new CommandPacket(SCRIPT_UPDATE_FIRMWARE_START, new object[] { zipFileByteData });
            var serializedCommandPacket = __Serializer.TransformToBytes(commandPacket);

            // Unlike the other script calls, this one waits for a reply. A server exception answer
            // surfaces as CommunicationException from ToCommonAnswer; otherwise the first
            // parameter is the boolean result.
            var result = router.SendQuickCommand(serializedCommandPacket);
            var deserializedCommandPacket = __Serializer.ToCommonAnswer(result);

            return (Boolean)deserializedCommandPacket.Parameters[0];
        }

        public static void UpdateFirmwareFinish(CommandPacketRouter router)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            var commandPacket = new CommandPacket(SCRIPT_UPDATE_FIRMWARE_FINISH);
            var serializedCommandPacket = __Serializer.TransformToBytes(commandPacket);

            router.SendQuickCommandWithoutAnswer(serializedCommandPacket);
            router.Stop();

            // Same polling as in UpdateDiskSenseIP, but with the firmware delay and timeout;
            // CurrentIP is left unchanged.
            var elapsed = 0;
            while (!router.IsConnected && elapsed < UPDATE_FIRMWARE_TIMEOUT)
            {
                Thread.Sleep(UPDATE_FIRMWARE_DELAY);
                elapsed += UPDATE_FIRMWARE_DELAY;

                try
                {
                    router.ConnectToServer();
                }
                catch (CommunicationException)
                {
                }
            }
        }

        /// <summary>
        /// Uses exact string comparison: only "1.0.0" and "1.0.1" give true, while null or "1.0.1 "
        /// with a trailing space give false.
        /// </summary>
        public static bool IsServerWithOldUpdateFirmwareCommand(string serverVersion)
        {
            return (serverVersion == "1.0.1" || serverVersion == "1.0.0");
        }
    }
}
