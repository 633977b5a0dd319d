/*
 * Runs one process-wide UDP endpoint for talking to the configured server. The Client property
 * creates the handler, whose constructor binds a socket to a free local port and prepares a
 * background thread, and then starts that thread. The thread receives datagrams, keeps only those
 * whose source matches the server address from UniversalSettings, parses them into Packet and
 * raises the static PacketReceived. Outgoing packets, such as the PingLogin from KeepAlive, leave
 * through the same socket to Constants.UdpServicePort. CloseUdp ends the loop by clearing the
 * listening flag and closing the socket.
 */
using System.Linq;
using log4net;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    public class UdpClientHandler
    { 
        public static event EventHandler<Packet> PacketReceived;
        private UdpClient udpClient;
        private static readonly ILog log = LogManager.GetLogger(typeof(UdpClientHandler));
        private Thread receiver;
        private bool listening;

        private static UdpClientHandler _client;
        public static UdpClientHandler Client
        {
            get
            {
                if (_client == null)
                {
                    _client = new UdpClientHandler();
                    _client.Start();
                }
                return _client;
            }
        }

        public UdpClientHandler()
        {
            SetupUdp();
            SetupReceiverThread();
        }

        /// <summary>
        /// Run this only once, because a second call makes Thread.Start throw. A handler made with
        /// new but never started can send but does not receive.
        /// </summary>
        public void Start()
        {
            listening = true;
            receiver.Start();
        }

        private void SetupUdp()
        {
            udpClient = new UdpClient
            {
                EnableBroadcast = true,
                DontFragment = true,
                ExclusiveAddressUse = false
            };
            // Port 0 lets the OS pick a free port; sends leave from this socket too, so that port
            // is the source the server sees.
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        private void SetupReceiverThread()
        {
            receiver = new Thread(ReceiverThreadProc) { IsBackground = true, Name = "UDP Receiver" };
        }

        private void ReceiverThreadProc()
        {
            try
            {
                while (listening)
                {
                    byte[] data = null;
                    var endPoint = new IPEndPoint(IPAddress.Any, 0);

                    try
                    {
                        data = udpClient.Receive(ref endPoint);

                        if (data == null)
                        {
                            continue;
                        }
                        if (!IsFromServer(endPoint.Address))
                        {
                            log.Debug("Ignoring message from " + endPoint);
                            continue;
                        }
                        var packet = new Packet(data);
                        // Handlers run on this thread with a null sender, so a slow handler delays
                        // the next receive.
                        PacketReceived?.Invoke(null, packet);
                    }
                    catch (Exception e)
                    {
                        // Short datagrams, DNS failures in IsFromServer and handler exceptions are
                        // logged and the loop goes on; after CloseUdp, Receive fails here and the
                        // cleared flag ends the loop.
                        log.Warn("Problem receiving message", e);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Receiving thread encountered an issue", e);
            }
        }

        private static bool IsFromServer(IPAddress source)
        {
            var host = UniversalSettings.FennoNoAddress;
            // With no configured address nothing is accepted; a host name is resolved on every
            // call and any of its addresses matches.
            if (string.IsNullOrEmpty(host) || source == null)
            {
                return false;
            }
            if (IPAddress.TryParse(host, out var serverAddress))
            {
                return serverAddress.Equals(source);
            }
            return Dns.GetHostAddresses(host).Any(x => x.Equals(source));
        }

        public void CloseUdp()
        {
            if (udpClient == null)
            {
                return;
            }
            log.Debug("Closing udp client");
            // Cleared before Close, because Close is what makes the blocked Receive fail and
            // return to the flag check.
            listening = false;
            try
            {
                udpClient.Close();
            }
            catch (SocketException e)
            {
                log.Error("Error closing udp client", e);
            }
        }

        private void Send(byte[] message)
        {
            IPAddress fennonoAddress;
            if (!IPAddress.TryParse(UniversalSettings.FennoNoAddress, out fennonoAddress))
            {
                // Only IPv4 addresses fit the IPv4 socket that new UdpClient() opens. The first
                // one is used, while IsFromServer accepts packets from any resolved address.
                var ipAddresses = Dns.GetHostEntry(UniversalSettings.FennoNoAddress).AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToArray();
                if (!ipAddresses.Any())
                {
                    throw new UdpConnectionException("Could not resolve address");
                }
                // there can be problem with multiple IP addresses
                fennonoAddress = ipAddresses.First();
            }

            Send(fennonoAddress, Constants.UdpServicePort, message);
        }

        private void Send(IPAddress dest, int port, byte[] message)
        {
            // Null or empty messages and a missing client are skipped silently; a SocketException
            // is only logged.
            if (message == null || message.Length == 0)
            {
                return;
            }
            if (udpClient == null)
            {
                return;
            }
            try
            {
                udpClient.Send(message, message.Length, new IPEndPoint(dest, port));
            }
            catch (SocketException e)
            {
                log.Warn("Problem sending message", e);
            }
        }

        public void KeepAlive(string userName)
        {
            Send((new Packet
                  {
                      UserName = userName,
                      PacketType = Packet.MessageTypes.PingLogin,
                      Message = Constants.Hostname
                  }).ToByte());
        }
    }
}
