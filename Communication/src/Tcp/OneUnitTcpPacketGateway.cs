using System;
using System.Net;
using System.Net.Sockets;
using Common;

namespace Communication.Tcp
{
    internal class OneUnitTcpPacketGateway : TcpPacketGateway
    {
        readonly object __SendReceiveLockObject;

        internal OneUnitTcpPacketGateway(string host, ushort port)
            : base(host, 0, port, 0)
        {
            __SendReceiveLockObject = new object();
        }

        internal bool IsConnected
        {
            get
            {
                return __SendReceiveSocket != null && __SendReceiveSocket.Connected;
            }
        }

        private void SendWithoutAnswer(byte[] byteData)
        {
            base.SendWithoutAnswer(byteData);
        }

        private byte[] WaitForAnswer(Socket socket)
        {
            return base.WaitForAnswer(socket);
        }

        protected override void CheckSocketConnection(Socket socket)
        {
#if !TEST
            if (!socket.Connected)
                throw new ServerConnectionLostException("Socket with port "
                                                        + (socket.RemoteEndPoint as IPEndPoint)?.Port
                                                        + " lost connection");
#endif
        }
        
        internal override byte[] Send(byte[] byteData)
        {
            lock(__SendReceiveLockObject)
            {
                return base.Send(byteData);
            }
        }        

        internal override void ConnectToServer()
        {
            ConnectSocket(ref __SendReceiveSocket, __SendRecievePort);
            __SendReceiveSocket.ReceiveTimeout = RECEIVE_TIMEOUT;
        }

        internal override void Stop()
        {
            if (__ListenNotifyThreadJob != null)
                __ListenNotifyThreadJob.Stop();
            __ListenNotifyThreadJob = null;

            DisconnectSocket(__SendReceiveSocket);
        }

        internal override void ConnectToInformationSocket()
        {
            throw new NotSupportedException();
        }

        internal override void Notify(byte[] byteData)
        {
            throw new NotSupportedException();
        }
        
        internal override byte[] SendInformation(byte[] byteData)
        {
            throw new NotSupportedException();
        }

        internal override byte[] SendToGPIO(byte[] byteData)
        {
            throw new NotSupportedException();
        }
    }
}
