/*
 * Receives a client record from JSON: Json.NET fills the name, id, secret, scope and server
 * version from their snake_case fields, leaving absent ones null.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class ClientsResponse
    {
        [JsonProperty("client_name")]
        public string ClientName { get; set; }
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
        [JsonProperty("scope")]
        public string Scope { get; set; }
        [JsonProperty("server_version")]
        public string ServerVersion { get; set; }
    }
}
