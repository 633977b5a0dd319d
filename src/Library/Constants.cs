using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Runtime.InteropServices;

namespace FennoNo.SmartJobManager.Library
{
    public static class Constants
    {
        public enum Brands
        {
            branoTor,
            FennoNo
        }

        public enum Platforms
        {
            Windows,
            Mac
        }

        /// <summary>
        /// This build's brand; it names the registry keys, window titles, icons and the logo.
        /// </summary>
        public static readonly string Branding = Brands.FennoNo.ToString();

        /// <summary>
        /// The ConfigurationSJM section of the application configuration: BrandLogo, BrandIcon and
        /// BrandGrayIcon, file names in the Icons folder beside the executable.
        /// </summary>
        public static NameValueCollection ConfigurationSJM => ConfigurationManager.GetSection("ConfigurationSJM") as NameValueCollection;

        /// <summary>
        /// This machine's name, sent with the job query and the keep-alive.
        /// </summary>
        public static readonly string Hostname = Dns.GetHostName();

        /// <summary>
        /// The UDP port the server listens on for keep-alives.
        /// </summary>
        public const int UdpServicePort = 5995;

        public static Platforms CurrentPlatform => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Platforms.Mac : Platforms.Windows;
    }
}
