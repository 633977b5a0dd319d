/*
 * Carries a username and client id, which Json.NET serializes under the names username and
 * clientId.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class CreatePaymentSessionRequest
    {
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
        [JsonProperty(PropertyName = "clientId")]
        public string ClientId { get; set; }
    }
}
