/*
 * Wraps the array of users read from the server's "users" key.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class UserCollection
    {
        public UserCollection()
        {
        }

        [JsonProperty (PropertyName = "users")]
        public User[] Users { get; set; }
    }
}
