using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// This machine's IPv4 addresses, kept current from the system's address change notice.
    /// </summary>
    public static class NetworkManager
    {
        /// <summary>
        /// Raised with a null sender after IpAddresses has changed.
        /// </summary>
        public static event EventHandler IpAddressChanged;

        public static string[] IpAddresses { get; private set; } = ReadIpAddresses();

        static NetworkManager()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            var addresses = ReadIpAddresses();
            if (addresses.SequenceEqual(IpAddresses))
            {
                return;
            }

            IpAddresses = addresses;
            IpAddressChanged?.Invoke(null, EventArgs.Empty);
        }

        private static string[] ReadIpAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(x => x.Address.ToString())
                .ToArray();
        }
    }
}
