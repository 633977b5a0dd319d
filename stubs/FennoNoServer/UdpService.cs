// Stand-in FennoNo server: the UDP side. It keeps each user's endpoint from their keep-alive
// (PingLogin), answers it, and sends packets to users: a 32-bit packet type, then the user name
// and the message as UTF-8, each ended by a NUL.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FennoNo.SmartJobManager.Stubs.FennoNoServer;

public class UdpService
{
    public const int RefreshJobs = 2;
    public const int PingLogin = 4;

    private readonly UdpClient _udp;
    private readonly Dictionary<string, IPEndPoint> _endpoints = new();

    public UdpService(int port)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(ReceiveAsync);
    }

    /// <summary>False when the user has sent no keep-alive yet.</summary>
    public bool Send(string userName, int packetType, string message)
    {
        IPEndPoint endpoint;
        lock (_endpoints)
        {
            if (userName == null || !_endpoints.TryGetValue(userName, out endpoint))
            {
                return false;
            }
        }

        var packet = BitConverter.GetBytes(packetType).Concat(Encoding.UTF8.GetBytes(userName + "\0")).ToList();
        if (!string.IsNullOrEmpty(message))
        {
            packet.AddRange(Encoding.UTF8.GetBytes(message + "\0"));
        }

        _udp.Send(packet.ToArray(), packet.Count, endpoint);
        return true;
    }

    private async Task ReceiveAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udp.ReceiveAsync();
            }
            catch (SocketException)
            {
                // On Windows a packet sent to an applet that has exited makes the next receive
                // report a connection reset: keep serving the others.
                continue;
            }

            if (received.Buffer.Length <= 4 || BitConverter.ToInt32(received.Buffer, 0) != PingLogin)
            {
                continue;
            }

            var userName = Encoding.UTF8.GetString(received.Buffer, 4, received.Buffer.Length - 4).Split('\0')[0];
            lock (_endpoints)
            {
                _endpoints[userName] = received.RemoteEndPoint;
            }

            Send(userName, PingLogin, null);
        }
    }
}
