using System;

namespace Communication.Tcp
{
    public class NotConnectedGatewayException: Exception
    {
        public NotConnectedGatewayException()
        {
        }

        public NotConnectedGatewayException(String message) : base(message)
        {
        }
    }
}
