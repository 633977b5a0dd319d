namespace FennoNo.SmartJobManager.Library.ServerSelection
{
    /// <summary>
    /// Picks the server for this machine from a list of servers by subnet.
    /// </summary>
    public interface IServerSelectionService
    {
        /// <summary>
        /// Loads the server list from the encrypted CSV file.
        /// </summary>
        void Initialize(string serverConfigCsvFile);

        /// <summary>
        /// Returns the server whose subnet holds one of the addresses, or null.
        /// </summary>
        ServerInfo SelectServer(string[] ipAddresses);
    }
}
