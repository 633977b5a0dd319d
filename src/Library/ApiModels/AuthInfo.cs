/*
 * Holds the login credentials sent to the server. The serialized "type" is computed from which
 * credential fields are filled, not stored.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class AuthInfo
    {
        public AuthInfo()
        {
        }

        [JsonProperty (PropertyName = "type")]
        public LoginInfoType Type
        {
            get
            {
                // Checks in priority order: user or password, then PIN, then card. For example,
                // with Pin "1234" and a Card both set, the result is Pin. With all four empty, it
                // is Unknown.
                if (!string.IsNullOrEmpty(User) || !string.IsNullOrEmpty(this.Pwd))
                    return LoginInfoType.UserPass;
                else if (!string.IsNullOrEmpty(this.Pin))
                    return LoginInfoType.Pin;
                else if (!string.IsNullOrEmpty(this.Card))
                        return LoginInfoType.Card;
                

                return LoginInfoType.Unknown;
            }
        }

        [JsonProperty (PropertyName = "card")]
        public string Card { get; set; }

        [JsonProperty (PropertyName = "user")]
        public string User { get; set; }

        [JsonProperty (PropertyName = "pwd")]
        public string Pwd { get; set; }

        [JsonProperty (PropertyName = "pin")]
        public string Pin { get; set; }
    }
}
