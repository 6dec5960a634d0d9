/*
 * Client side of a framed TCP protocol with one server host, using up to four sockets. The
 * send/receive and GPIO sockets carry request-reply exchanges, the notify socket carries messages
 * the server pushes, and the information socket is opened for a single exchange and then closed.
 * Each message is a fixed-size header holding the payload length and a one-byte checksum, followed
 * by the payload. SendHeader and SendData write it; ReceiveHeader, ReceiveData and
 * CheckAcceptedData read it back and verify it. ConnectToServer must run before Send, SendToGPIO,
 * Notify or Listen, and ConnectToInformationSocket must run before SendInformation.
 */
using Common;

using Logger;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Communication.Tcp
{
    internal class TcpPacketGateway
    {
        #region Consts

        /// <summary>
        /// Prepended to log lines written by DisconnectSocket.
        /// </summary>
        protected const string LOG_MESSAGE_PREFIX = "[Communication] ";

        protected const int RECEIVE_TIMEOUT = 3000000; // 50 minutes
        protected const int SEND_TIMEOUT = 300000;  // 5 minutes
        /// <summary>
        /// Receive timeout in milliseconds for the GPIO socket, set in ConnectToServer. The
        /// information socket gets a fixed 10000 ms in ConnectToInformationSocket, and the notify
        /// socket gets no receive timeout.
        /// </summary>
        protected const int GPIO_RECEIVE_TIMEOUT = 45000; // 45 seconds
        
        #endregion

        #region Private Fields

        protected readonly string __ServerHost;

        readonly ushort __GPIOPort;
        protected readonly ushort __SendRecievePort;
        readonly ushort __NotifyPort;
        readonly ushort __InformationPort;

        protected ListenThreadJob __ListenNotifyThreadJob = null;
        
        /// <summary>
        /// Each socket owns one header buffer and one data buffer that are reused for every
        /// message, so two exchanges must not run on the same socket at once. WaitForAnswer picks
        /// the pair by socket identity.
        /// </summary>
        protected readonly byte[] __SendReceiveHeader;
        readonly byte[] __NotifyHeader;
        readonly byte[] __GPIOHeader;
        readonly byte[] __InformationHeader;
        
        protected readonly byte[] __SendReceiveData;
        readonly byte[] __NotifyData;
        readonly byte[] __GPIOData;
        readonly byte[] __InformationData;

        protected Socket __SendReceiveSocket = null;
        Socket __NotifySocket = null;
        Socket __GPIOSocket = null;
        Socket __InformationSocket = null;
        /// <summary>
        /// Never changed from true, so the notify socket is always opened, listened on and required
        /// by IsConnected.
        /// </summary>
        readonly bool __CreateNotificationConnection = true;

        /// <summary>
        /// Holds the socket only while ConnectSocket is connecting, so that StopConnectionAttempt
        /// on another thread can close it.
        /// </summary>
        protected Socket __ConnectionAttemptSocket = null;

        /// <summary>
        /// Raised on the listening thread, with the payload passed both as sender and inside the
        /// event arguments.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;
        #endregion

        #region .ctor

        /// <summary>
        /// A port of zero selects the matching default from CommunicationConstants, and the
        /// information port always uses its default. The buffers are allocated once here and reused
        /// for the gateway's whole lifetime.
        /// </summary>
        internal TcpPacketGateway(string host, ushort gpioPort, ushort sendReceivePort, ushort notifyPort)
        {
            if (String.IsNullOrEmpty(host))
                throw new ArgumentException(null, "host");

            if(gpioPort == 0)
                gpioPort = CommunicationConstants.DEFAULT_GPIO_PORT;
            if (sendReceivePort == 0)
                sendReceivePort = CommunicationConstants.DEFAULT_SEND_RECEIVE_PORT;
            if (notifyPort == 0)
                notifyPort = CommunicationConstants.DEFAULT_NOTIFY_PORT;

            __GPIOHeader = new byte[TcpPacketHeader.Size];
            __SendReceiveHeader = new byte[TcpPacketHeader.Size];
            __NotifyHeader = new byte[TcpPacketHeader.Size];
            __InformationHeader = new byte[TcpPacketHeader.Size];
            __GPIOData = new byte[CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE];
            __SendReceiveData = new byte[CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE];
            __NotifyData = new byte[CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE];
            __InformationData = new byte[CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE];

            __ServerHost = host;
            __GPIOPort = gpioPort;
            __SendRecievePort = sendReceivePort;
            __NotifyPort = notifyPort;
            __InformationPort = CommunicationConstants.DEFAULT_INFORMATION_PORT;
        }
        #endregion

        internal bool IsConnected
        {
            get
            {               
                // Requires the send/receive, GPIO and notify sockets to be connected; the
                // information socket is not checked. Socket.Connected reflects the last operation,
                // so it can stay true after the peer is gone until a read or write fails.
                return __SendReceiveSocket != null && __SendReceiveSocket.Connected &&
                                   __GPIOSocket != null && __GPIOSocket.Connected &&
                                   (!__CreateNotificationConnection || (__NotifySocket != null && __NotifySocket.Connected));
            }
        }

        internal string ServerHost
        {
            get
            {
                return __ServerHost;
            }
        }

        #region Private Methods
        #region Data & Header Processing
        /// <summary>
        /// Bytes 0–3 of the header hold data.Length in BitConverter's machine byte order, and byte
        /// 4 holds the checksum. Example: a 10-byte payload on a little-endian machine gives 0A 00
        /// 00 00 followed by the checksum.
        /// </summary>
        void CreateHeader(byte[] data, byte[] headerBuffer)
        {
            byte crc32 = Crc32Calculator.ProcessSimpleSum(data);
            byte[] length = BitConverter.GetBytes(data.Length);

            Array.Copy(length, 0, headerBuffer, 0, length.Length);
            headerBuffer[length.Length] = crc32;
        }

        void SendHeader(Socket socket, byte[] headerBuffer, byte[] data)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            // On a disconnected socket the send silently does nothing instead of failing.
            if (!socket.Connected)
                return;

            CreateHeader(data, headerBuffer);

            try
            {
                // Socket failures are rethrown as ServerConnectionLostException, so callers handle
                // a single exception type for a lost link.
                socket.Send(headerBuffer, headerBuffer.Length, SocketFlags.None);
            }
            catch (SocketException exception)
            {
                throw new ServerConnectionLostException(exception.Message);
            }
            catch (TcpCommunicationException exception)
            {
                throw new ServerConnectionLostException(exception.Message);
            }
        }

        TcpPacketHeader ReceiveHeader(Socket socket, byte[] headerBuffer)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            TcpPacketHeader result = TcpPacketHeader.Empty;
            int headerLength = TcpPacketHeader.Size;

            try
            {
                int readBytes = 0;
                // The loop repeats only while a read returns at most one byte, and a read of zero
                // bytes means the peer closed. A read of two or more bytes that is still shorter
                // than the header ends the loop and then fails the size check below.
                while (readBytes <= 1)
                {
                    CheckSocketConnection(socket);
                    readBytes = socket.Receive(headerBuffer, headerLength, SocketFlags.None);
                    if (readBytes < headerLength && readBytes > 0)
                    {
                        socket.Send(new byte[] { 5 });
                    }
                    else if (readBytes == 0)
                    {
                        throw new ServerConnectionLostException("Socket with port "
                                                        + (socket.RemoteEndPoint as IPEndPoint)?.Port
                                                        + " lost connection");
                    }
                }

                if (readBytes != headerLength)
                    throw new TcpCommunicationException("readBytes != size");

                byte[] dataLength = new byte[4];
                Array.Copy(headerBuffer, 0, dataLength, 0, dataLength.Length);

                // Reads back the layout that CreateHeader writes: the length from bytes 0–3 and
                // the checksum from byte 4.
                int length = BitConverter.ToInt32(dataLength, 0);
                byte crc32 = headerBuffer[dataLength.Length];

                result = new TcpPacketHeader(length, crc32);
            }
            catch (IOException exception)
            {
                throw new ServerConnectionLostException(exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Runs before every read. Apart from the socket's own state, losing any socket that
        /// IsConnected requires aborts reads on every socket except the information one; a dropped
        /// GPIO socket, for example, also stops send/receive and notify reads.
        /// </summary>
        protected virtual void CheckSocketConnection(Socket socket)
        {
            if (!socket.Connected)
                throw new ServerConnectionLostException("Socket with port "
                                                        + (socket.RemoteEndPoint as IPEndPoint)?.Port
                                                        + " lost connection");

            if (!IsConnected && socket != __InformationSocket)
                throw new ServerConnectionLostException("Server connection was lost");
        }

        /// <summary>
        /// Copies the payload through dataBuffer in chunks of at most DATA_TRANSFER_BUFFER_SIZE
        /// bytes. Example: a payload two and a half buffers long goes out as two full chunks and
        /// then a half chunk. An empty payload still runs one pass that sends zero bytes.
        /// </summary>
        void SendData(Socket socket, byte[] dataBuffer, byte[] data)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            if (!socket.Connected)
                return;

            try
            {
                int sentBytes = 0;
                do
                {
                    int toSent = (data.Length - sentBytes) > CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE
                                    ? CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE
                                    : data.Length - sentBytes;
                    
                    Array.Copy(data, sentBytes, dataBuffer, 0, toSent);

                    socket.Send(dataBuffer, toSent, SocketFlags.Partial);
                    sentBytes += toSent;

                    if (sentBytes > data.Length)
                        throw new TcpCommunicationException("sentBytes > __LastHeaderLength");

                } while (sentBytes < data.Length);
            }
            catch (SocketException exception)
            {
                throw new ServerConnectionLostException(exception.Message);
            }
        }

        /// <summary>
        /// Reads exactly header.Length bytes, taking at most one buffer per receive. Each chunk is
        /// copied out of the shared dataBuffer before the next receive overwrites it, and a receive
        /// of zero bytes means the peer closed. An IOException discards what was read and returns
        /// an empty array instead of throwing.
        /// </summary>
        byte[] ReceiveData(Socket socket, byte[] dataBuffer, TcpPacketHeader header)
        {
            if (TcpPacketHeader.Empty.Equals(header))
                throw new ArgumentNullException("header");

            if (socket == null)
                throw new ArgumentNullException("socket");

            List<byte> resultBytes = new List<byte>(header.Length);
            int readBytes = 0;
            try
            {
                do
                {
                    CheckSocketConnection(socket);
                    int left = header.Length - readBytes;
                    int toRead = (left) > CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE ? CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE : left;
                    int currentRead = socket.Receive(dataBuffer, toRead, SocketFlags.Partial);
                    if (currentRead == 0)
                        throw new ServerConnectionLostException("Server connection was lost");
                    readBytes += currentRead;

                    byte[] buffer = new byte[currentRead];
                    Array.Copy(dataBuffer, 0, buffer, 0, currentRead);
                    resultBytes.AddRange(buffer);
                } while (readBytes < header.Length);

                if (resultBytes.Count != header.Length)
                    throw new TcpCommunicationException("Reading bytes error");
            }
            catch (IOException)
            {
                resultBytes.Clear();
            }

            return resultBytes.ToArray();
        }

        void ListenForNotifications()
        {
            if (__CreateNotificationConnection)
                ListenInternal(__NotifySocket, __NotifyHeader, __NotifyData, true);
        }
       
        /// <summary>
        /// Waits for a header, reads its payload and verifies the checksum. With raiseEvent false,
        /// or with no DataReceived subscriber, it returns that payload. Otherwise it raises the
        /// event and loops for the next message, so a listening call returns only after the handler
        /// is removed or an exception ends it. A SocketException is wrapped with the original kept
        /// as the inner exception.
        /// </summary>
        byte[] ListenInternal(Socket socket, byte[] headerBuffer, byte[] dataBuffer, bool raiseEvent)
        {
            byte[] resultBytes = null;
            try
            {
                TcpPacketHeader header = TcpPacketHeader.Empty;
                while (true)
                {
                    while (TcpPacketHeader.Empty.Equals(header))
                        header = ReceiveHeader(socket, headerBuffer);

                    resultBytes = ReceiveData(socket, dataBuffer, header);

                    CheckAcceptedData(resultBytes, header);
                    header = TcpPacketHeader.Empty;

                    if (!raiseEvent || DataReceived == null)
                        break;

                    DataReceived(resultBytes, new DataReceivedEventArgs(resultBytes));
                }
            }
            catch (SocketException exception)
            {
                throw new ServerConnectionLostException(exception.Message, exception);
            }

            return resultBytes;
        }

        #endregion

        /// <summary>
        /// Shuts down both directions before closing. A socket that is null or not connected is
        /// left alone, and socket errors are only logged.
        /// </summary>
        protected void DisconnectSocket(Socket socket)
        {
            try
            {
                if (socket != null && socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                }
            }
            catch (SocketException exception)
            {
               
                Logger.Log.WriteLine(MethodBase.GetCurrentMethod().DeclaringType.Name, LogSeverity.Error,
                    LOG_MESSAGE_PREFIX + exception.Message);
            }
        }

        /// <summary>
        /// Builds a new IPv4 TCP socket with NoDelay set and stores it into the caller's field
        /// through ref. The host must be a literal IP address, because IPAddress.Parse does not
        /// resolve host names and its FormatException is not wrapped here. The send timeout is
        /// applied only after Connect succeeds.
        /// </summary>
        protected void ConnectSocket(ref Socket socket, ushort port)
        {
            if (socket != null && socket.Connected)
                socket.Disconnect(true);

            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.ExclusiveAddressUse = false;
                socket.DontFragment = true;
                socket.NoDelay = true;
                IPAddress address = IPAddress.Parse(__ServerHost);
                if (address == null)
					throw new TcpCommunicationException("Unable to parse host IP");

				IPEndPoint endPoint = new IPEndPoint(address, port);
				// Published before the blocking Connect so that StopConnectionAttempt can close
				// it, and cleared after success.
				__ConnectionAttemptSocket = socket;
				socket.Connect(endPoint);
				socket.SendTimeout = SEND_TIMEOUT;
            }
            catch (SocketException exception)
            {
                throw new TcpCommunicationException("Unable to connect to the server: " + exception.Message);
            }
			__ConnectionAttemptSocket = null;
        }

        /// <summary>
        /// A mismatch throws TcpCommunicationException, which ListenInternal lets propagate to its
        /// caller.
        /// </summary>
        protected void CheckAcceptedData(byte[] byteData, TcpPacketHeader header)
        {
            byte computedCrc32 = Crc32Calculator.ProcessSimpleSum(byteData);
            if (computedCrc32 != header.Crc32)
                throw new TcpCommunicationException("computedCrc32 != header.Crc32");
        }

        #endregion

        #region  Internal (Protected) Methods

        /// <summary>
        /// Needs a subscriber, because the listening loop ends as soon as none is attached. Any
        /// running job is stopped first, ignoring its errors, so repeated calls leave a single
        /// listener. A new job starts only once ConnectToServer has created the notify socket.
        /// </summary>
        internal void Listen()
        {
            if (DataReceived == null)
                throw new TcpCommunicationException("DataReceived() is null");

            if (__ListenNotifyThreadJob != null && __ListenNotifyThreadJob.State != ManageableThreadJobState.Stopped)
            {
                try
                {
                    __ListenNotifyThreadJob.Stop();
                }
                catch (Exception) { }
            }

            if (__NotifySocket != null && __CreateNotificationConnection)
            {
                __ListenNotifyThreadJob = new ListenThreadJob(this);
                __ListenNotifyThreadJob.Start();
            }

        }

        /// <summary>
        /// Writes one message on the send/receive socket and then blocks until one reply message is
        /// read, each receive waiting up to RECEIVE_TIMEOUT; the reply payload is returned.
        /// </summary>
        internal virtual byte[] Send(byte[] byteData)
        {
            if (byteData == null)
                throw new ArgumentNullException("byteData");

            SendWithoutAnswer(byteData);
            return WaitForAnswer(__SendReceiveSocket);
        }

        /// <summary>
        /// Makes one exchange and then disconnects, so ConnectToInformationSocket must be called
        /// again before each use.
        /// </summary>
        internal virtual byte[] SendInformation(byte[] byteData)
        {
            if (byteData == null)
                throw new ArgumentNullException("byteData");

            SendHeader(__InformationSocket, __InformationHeader, byteData);
            SendData(__InformationSocket, __InformationData, byteData);

            byte[] result = WaitForAnswer(__InformationSocket);

            DisconnectSocket(__InformationSocket);

            return result;
        }

        /// <summary>
        /// Same request-reply pattern on the GPIO socket, where reads time out after
        /// GPIO_RECEIVE_TIMEOUT.
        /// </summary>
        internal virtual byte[] SendToGPIO(byte[] byteData)
        {
            if (byteData == null)
                throw new ArgumentNullException("byteData");

            SendHeader(__GPIOSocket, __GPIOHeader, byteData);
            SendData(__GPIOSocket, __GPIOData, byteData);

            return WaitForAnswer(__GPIOSocket);
        }

        internal virtual void SendWithoutAnswer(byte[] byteData)
        {
            if (byteData == null)
                throw new ArgumentNullException("byteData");

            SendHeader(__SendReceiveSocket, __SendReceiveHeader, byteData);
            SendData(__SendReceiveSocket, __SendReceiveData, byteData);
        }

        /// <summary>
        /// Compares the socket by reference against the four fields to choose its buffers; any
        /// other socket throws NotSupportedException.
        /// </summary>
        internal virtual byte[] WaitForAnswer(Socket socket)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            byte[] headerBuffer;
            byte[] dataBuffer;

            if (socket == __SendReceiveSocket)
            {
                headerBuffer = __SendReceiveHeader;
                dataBuffer = __SendReceiveData;
            }
            else if (socket == __NotifySocket)
            {
                headerBuffer = __NotifyHeader;
                dataBuffer = __NotifyData;
            }
            else if (socket == __GPIOSocket)
            {
                headerBuffer = __GPIOHeader;
                dataBuffer = __GPIOData;
            }
            else if (socket == __InformationSocket)
            {
                headerBuffer = __InformationHeader;
                dataBuffer = __InformationData;
            }
            else
            {
                throw new NotSupportedException(socket.ToString());
            }

            return ListenInternal(socket, headerBuffer, dataBuffer, false);
        }

        /// <summary>
        /// Stops the listening job first, then closes the three long-lived sockets. The information
        /// socket is left to SendInformation, which closes it after each exchange.
        /// </summary>
        internal virtual void Stop()
        {
            if (__ListenNotifyThreadJob != null)
                __ListenNotifyThreadJob.Stop();
            __ListenNotifyThreadJob = null;

            DisconnectSocket(__SendReceiveSocket);
            DisconnectSocket(__NotifySocket);
            DisconnectSocket(__GPIOSocket);
        }

        /// <summary>
        /// Pushes one message on the notify socket without waiting for a reply.
        /// </summary>
        internal virtual void Notify(byte[] byteData)
        {
            if (byteData == null)
                throw new ArgumentNullException("byteData");

            SendHeader(__NotifySocket, __NotifyHeader, byteData);
            SendData(__NotifySocket, __NotifyData, byteData);
        }

        /// <summary>
        /// Connects in the order GPIO, send/receive, notify. If a later connect throws, the sockets
        /// already opened stay open.
        /// </summary>
        internal virtual void ConnectToServer()
        {
            ConnectSocket(ref __GPIOSocket, __GPIOPort);
            __GPIOSocket.ReceiveTimeout = GPIO_RECEIVE_TIMEOUT;

            ConnectSocket(ref __SendReceiveSocket, __SendRecievePort);
            __SendReceiveSocket.ReceiveTimeout = RECEIVE_TIMEOUT;
            
            if (__CreateNotificationConnection)
                ConnectSocket(ref __NotifySocket, __NotifyPort);
        }

        internal virtual void ConnectToInformationSocket()
        {
            ConnectSocket(ref __InformationSocket, __InformationPort);
            __InformationSocket.ReceiveTimeout = 10000;
        }

        /// <summary>
        /// Intended for use from another thread; closing the socket ends a blocking Connect inside
        /// ConnectSocket with an exception.
        /// </summary>
        internal void StopConnectionAttempt()
        {
            if (__ConnectionAttemptSocket != null)
                __ConnectionAttemptSocket.Close();
        }
        #endregion

        #region Nested Classes

        /// <summary>
        /// Runs ListenForNotifications once on its own thread. A lost connection ends it quietly.
        /// On Stop the thread is aborted, and JobProc resets the abort so the thread returns
        /// normally.
        /// </summary>
        [ManageableJobStopableAttribute()]
        internal class ListenThreadJob : ManagableThreadJob
        {
            readonly TcpPacketGateway __Gateway;

            internal ListenThreadJob(TcpPacketGateway gateway)
            {
                if (gateway == null)
                    throw new ArgumentNullException("gateway");

                this.__Gateway = gateway;
            }

            protected override void JobProc(object Context)
            {
                try
                {                    
                    __Gateway.ListenForNotifications();
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                }
                catch (ServerConnectionLostException)
                {
                }
            }

            internal void Start()
            {
                Start(null);
            }

            public override void Stop()
            {
                this.__TargetThread.Abort();
                base.Stop();
            }
        }

        #endregion
    }
}
