namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// One row of the server CSV: the server used by machines in Subnet (CIDR notation).
    /// </summary>
    public class ServerInfo
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Subnet { get; set; }
    }
}
