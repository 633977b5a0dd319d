/*
 * Loads a list of servers from an encrypted CSV file and picks the one whose subnet contains one
 * of the machine's IP addresses. Initialize must run before SelectServer, because the lookup walks
 * the Servers list that Initialize fills. Addresses are tried in the order given, and for each
 * address the servers are tried in file order, so the first address that matches anything decides
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using CsvHelper;
using CsvHelper.Configuration;
using log4net;
using System.Net.NetworkInformation;
namespace FennoNo.SmartJobManager.Library.ServerConfiguration
{
    /// <summary>
    /// In case multiple subnets are matched, the first match wins
    /// </summary>
    public class ServerSelectionService : FennoNo.SmartJobManager.Library.ServerSelection.IServerSelectionService
    {
        public IReadOnlyList<ServerInfo> Servers { get; private set; }

        private static readonly ILog _log = LogManager.GetLogger(typeof(ServerSelectionService));

        public void Initialize(string serverConfigCsvFile)
        {
            // The whole file is read into memory and decrypted with the shared entropy value; a
            // read or decrypt failure propagates to the caller.
            using (StringReader sr = new StringReader(File.ReadAllText(serverConfigCsvFile).Decrypt(UniversalSettings.Entropy)))
            {
                // Header names are lower-cased and trimmed before matching, so the case of column
                // names and spaces around them do not matter.
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = ",",
                    IgnoreBlankLines = true,
                    TrimOptions = TrimOptions.Trim,
                    PrepareHeaderForMatch = (header, index) => header.ToLower().Trim()
                };

                using (var csv = new CsvReader(sr,config))
                {
                    Servers = csv.GetRecords<ServerInfo>().ToList();
                }
            }
        }

        public ServerInfo SelectServer(string[] ipAddresses)
        {
            foreach (var ipAddressStr in ipAddresses)
            {
                var server = GetServer(ipAddressStr);
                if (server != null)
                {
                    return server;
                }
            }

            return null;
        }

        private ServerInfo GetServer(string ipAddressStr)
        {

            // IPAddress.Parse throws on a malformed string, which aborts the whole SelectServer
            // call instead of skipping that address.
            var ipAddress = IPAddress.Parse(ipAddressStr);
            foreach (var serverInfo in Servers)
            {
                var ipNetwork = System.Net.IPNetwork.Parse(serverInfo.Subnet);
                if (ipNetwork.Contains(ipAddress))
                {
                    _log.Info($"Matched ip address {ipAddress} to subnet {ipNetwork}");
                    return serverInfo;
                }
                else
                {
                    _log.Info($"Not matched ip address {ipAddress} to subnet {ipNetwork}");
                }
            }
            _log.Info($"No match for ip address {ipAddress}");
            return null;
        }
    }
}
