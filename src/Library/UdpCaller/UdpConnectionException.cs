/*
 * Signals a UDP connection problem; UdpClientHandler throws it when the server name resolves to no
 * IPv4 address. Every constructor forwards to Exception, the protected one for serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    [Serializable]
    public class UdpConnectionException : Exception
    {
        public UdpConnectionException()
        {
        }

        public UdpConnectionException(string message)
            : base(message)
        {
        }

        public UdpConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UdpConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
