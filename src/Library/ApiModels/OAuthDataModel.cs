/*
 * Holds the body of an OAuth token request: grant type, scope and client credentials, plus
 * optional login details and user identity.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class OAuthDataModel
    {
        public OAuthDataModel ()
        {
        }

        [JsonProperty (PropertyName = "grant_type")]
        public string GrantType { get; set; }

        [JsonProperty (PropertyName = "scope")]
        public string Scope { get; set; }

        [JsonProperty (PropertyName = "client_id")]
        public string ClientId { get; set; }

        [JsonProperty (PropertyName = "client_secret")]
        public string ClientSecret { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, login_info, user_id and username are left out of the JSON
        /// when null. The other four keys are always written, even when null.
        /// </summary>
        [JsonProperty (PropertyName = "login_info", NullValueHandling = NullValueHandling.Ignore)]
        public AuthInfo LoginInfo { get; set; }

        [JsonProperty (PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }

        [JsonProperty (PropertyName = "username", NullValueHandling = NullValueHandling.Ignore)]
        public string UserName { get; set; }
    }
}
