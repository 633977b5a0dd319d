/*
 * Carries client name, software id, software version and scope as a JSON body, with Json.NET
 * writing each under its snake_case name.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class ClientsRequest
    {
        [JsonProperty("client_name")]
        public string ClientName { get; set; }
        [JsonProperty("software_id")]
        public string SoftwareId { get; set; }
        [JsonProperty("software_version")]
        public string SoftwareVersion { get; set; }
        [JsonProperty("scope")]
        public string Scope { get; set; }
    }
}
