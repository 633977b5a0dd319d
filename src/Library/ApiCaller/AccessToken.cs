/*
 * Holds a token reply body, with the token text under "access_token" and its lifetime under
 * "expires_in", and prints both joined by " : ".
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    internal class AccessToken
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessTokenString { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }

        public override string ToString()
        {
            return AccessTokenString + " : " + ExpiresIn;
        }
    }
}
