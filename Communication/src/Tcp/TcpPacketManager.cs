/*
 * Wraps one process-wide TcpPacketGateway: it serializes DataPackets with BinaryDataFormatter,
 * sends them and deserializes the answers. Initialize must be called first; it creates the static
 * gateway, and Instance throws InvalidOperationException until then. The send/receive,
 * information, GPIO and notify paths each take their own lock, so calls on one path run one at a
 * time while calls on different paths may overlap. Listen subscribes to the gateway's DataReceived
 * and republishes each incoming payload, deserialized, as NotificationReceived.
 */
namespace Communication.Tcp
{
    using System;

    /// <summary>
    /// This class manages TCP packet sending and receiving
    /// </summary>
    public sealed class TcpPacketManager
    {
        /// <summary>
        /// Created eagerly and never replaced; only the static gateway changes, so a second
        /// Initialize swaps the gateway under the same instance.
        /// </summary>
        private static readonly TcpPacketManager __Instance = new TcpPacketManager();
        private static TcpPacketGateway __TcpPacketGateway;

        /// <summary>
        /// One lock per gateway path; the packet and raw-byte methods for a path share its lock.
        /// </summary>
        private readonly object __SendReceiveLockObject;
        private readonly object __NotifyLockObject;
        private readonly object __GPIOLockObject;
        private readonly object __InformationLockObject;

        #region Constructors

        #region Public static properties

        #region Instance

        /// <summary>
        /// Gets the instance of the TCP packet manager.
        /// </summary>
        /// <returns>TCP packet manager control instance.</returns>
        public static TcpPacketManager Instance
        {
            get
            {
                if (!IsInitialized()) throw new InvalidOperationException();
                return __Instance;
            }
        }

        #endregion

        #endregion

        #region Private methods

        private TcpPacketManager()
        {
            __SendReceiveLockObject = new object();
            __NotifyLockObject = new object();
            __GPIOLockObject = new object();
            __InformationLockObject = new object();
        }

        private static bool IsInitialized()
        {
            return !(__TcpPacketGateway == null);
        }

        #endregion

        #endregion

        #region Events

        public event CommandReceivedEventHandler NotificationReceived;

        #endregion

        #region Public static methods

        /// <summary> Initializes this TCP packet manager. </summary>
        public static void Initialize(string host, ushort gpioPort, ushort sendReceivePort, ushort notifyPort)
        {
            // A null or empty host throws ArgumentException for "host"; the ports are not checked.
            if (string.IsNullOrEmpty(host)) throw new ArgumentException(null, "host");

            __TcpPacketGateway = new TcpPacketGateway(host, gpioPort, sendReceivePort, notifyPort);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Serialization and deserialization happen outside the lock; only the gateway round trip
        /// is held, so one thread at a time uses the send/receive path.
        /// </summary>
        public DataPacket Send(DataPacket dataPacket)
        {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var formatter = new BinaryDataFormatter();

            byte[] request = formatter.Serialize(dataPacket);
            byte[] answer = null;

            lock (__SendReceiveLockObject)
            {
                answer = __TcpPacketGateway.Send(request);
            }

            return formatter.Deserialize(answer);
        }

        public DataPacket SendInformation(DataPacket dataPacket)
        {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var formatter = new BinaryDataFormatter();

            byte[] request = formatter.Serialize(dataPacket);
            byte[] answer = null;

            lock (__InformationLockObject)
            {
                answer = __TcpPacketGateway.SendInformation(request);
            }

            return formatter.Deserialize(answer);
        }

        public DataPacket SendToGPIO(DataPacket dataPacket)
        {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var formatter = new BinaryDataFormatter();

            byte[] request = formatter.Serialize(dataPacket);
            byte[] answer = null;

            lock (__GPIOLockObject)
            {
                answer = __TcpPacketGateway.SendToGPIO(request);
            }

            return formatter.Deserialize(answer);
        }

        /// <summary> Send DataPacket to unit. </summary>
        public void SendWithoutAnswer(DataPacket dataPacket)
        {
            // Shares the send/receive lock with Send, so a one-way message is never written while
            // a round trip on that path is in progress.
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var formatter = new BinaryDataFormatter();

            byte[] request = formatter.Serialize(dataPacket);

            lock (__SendReceiveLockObject)
            {
                __TcpPacketGateway.SendWithoutAnswer(request);
            }
        }

        /// <summary> Listen to the messages from unit. </summary>
        public void Listen()
        {
            // Throws ArgumentNullException if Initialize was never called.
            if (__TcpPacketGateway == null)
            {
                throw new ArgumentNullException("__tcpPacketGateway");
            }
            // Removing before adding keeps exactly one subscription when Listen is called more
            // than once.
            __TcpPacketGateway.DataReceived -= TcpPacketGateway_DataReceived;
            __TcpPacketGateway.DataReceived += TcpPacketGateway_DataReceived;

            __TcpPacketGateway.Listen();
        }

        /// <summary> Stops listening to the control client. </summary>
        public void StopListening()
        {
            // Unsubscribes first so that nothing more is forwarded while the gateway stops.
            __TcpPacketGateway.DataReceived -= TcpPacketGateway_DataReceived;
            __TcpPacketGateway.Stop();
        }

        public bool IsConnected
        {
            get { return __TcpPacketGateway.IsConnected; }
        }

        public string CurrentIP
        {
            get { return __TcpPacketGateway.ServerHost; }
        }

        /// <summary>
        /// Static, so it reaches the lock through __Instance and skips the Instance initialization
        /// check; it sends one raw byte on the send/receive path and returns the first byte of the
        /// answer.
        /// </summary>
        public static byte Ping(byte b)
        {
            byte[] answer;

            lock (__Instance.__SendReceiveLockObject)
            {
                answer = __TcpPacketGateway.Send(new[] {b});
            }

            return answer[0];
        }

        /// <summary>
        /// One-way; its own lock keeps notifications apart from send/receive traffic.
        /// </summary>
        public void Notify(DataPacket dataPacket)
        {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var formatter = new BinaryDataFormatter();

            byte[] request = formatter.Serialize(dataPacket);

            lock (__NotifyLockObject)
            {
                __TcpPacketGateway.Notify(request);
            }
        }

        /// <summary>
        /// Raw-byte counterpart of Send, using the same lock.
        /// </summary>
        public byte[] SendQuickCommand(byte[] byteData)
        {
            if (byteData == null) throw new ArgumentNullException("byteData");

            byte[] answer;

            lock (__SendReceiveLockObject)
            {
                answer = __TcpPacketGateway.Send(byteData);
            }

            return answer;
        }

        /// <summary>
        /// Raw-byte counterpart of SendToGPIO, using the GPIO lock.
        /// </summary>
        public byte[] SendQuickCommandToGPIO(byte[] byteData)
        {
            if (byteData == null) throw new ArgumentNullException("byteData");

            byte[] answer;

            lock (__GPIOLockObject)
            {
                answer = __TcpPacketGateway.SendToGPIO(byteData);
            }

            return answer;
        }
        
        /// <summary>
        /// Raw-byte counterpart of SendWithoutAnswer, using the send/receive lock.
        /// </summary>
        public void SendQuickCommandWithoutAnswer(byte[] byteData)
        {
            if (byteData == null) throw new ArgumentNullException("byteData");

            lock (__SendReceiveLockObject)
            {
                __TcpPacketGateway.SendWithoutAnswer(byteData);
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// These pass straight to the gateway without a lock and need Initialize to have run.
        /// </summary>
        public void ConnectToServer()
        {
            __TcpPacketGateway.ConnectToServer();
        }

        public void ConnectToInformationPort()
        {
            __TcpPacketGateway.ConnectToInformationSocket();
        }

        internal void StopConnectionAttempt()
        {
            __TcpPacketGateway.StopConnectionAttempt();
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs on the thread that raises the gateway's DataReceived event. The handler is copied
        /// to a local before the null check, so an unsubscribe between the check and the call
        /// cannot leave it null.
        /// </summary>
        private void TcpPacketGateway_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.ByteData == null) throw new ArgumentNullException("e.ByteData");            

            var formatter = new BinaryDataFormatter();
            var dp = formatter.Deserialize(e.ByteData);
            var handler = NotificationReceived;
            if (handler != null)
            {
                handler(this, new CommandReceivedEventArgs(dp));
            }
        }

        #endregion
    }
}
