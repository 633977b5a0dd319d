/*
 * Holds an OAuth access token and judges it valid until two seconds before its lifetime ends.
 */
using Newtonsoft.Json;
using System;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class OauthTokenModel
    {
        /// <summary>
        /// Set from the local clock when the object is constructed, which includes deserialization,
        /// not from any server time.
        /// </summary>
        private DateTime _created = DateTime.Now;

        public OauthTokenModel()
        {
        }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty ("token_type")]
        public string Type { get; set; }

        [JsonProperty ("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty ("scope")]
        public string Scope { get; set; }

        [JsonIgnore]
        public Boolean IsValid
        {
            get
            {
                var now = DateTime.Now;
                // Ends the lifetime two seconds early. For example, ExpiresIn 3600 is valid for
                // 3598 seconds after creation, and ExpiresIn 0 is invalid at once.
                var expTime = _created.AddSeconds(ExpiresIn - 2);
                return now < expTime;
            }
        }
    }
}
