/*
 * Holds the minimal user identity, a login name and a full name, and serves as the base for the
 * full user record.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class UserBasicInfo
    {
        public UserBasicInfo()
        {
        }

        [JsonProperty (PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty (PropertyName = "fullname")]
        public string Fullname { get; set; }
    }
}
