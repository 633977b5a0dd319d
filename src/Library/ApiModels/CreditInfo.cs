/*
 * Wraps the credit balance object read from the server's "balance" key.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class CreditInfo
    {
        public CreditInfo()
        {
        }

        [JsonProperty (PropertyName = "balance")]
        public CreditBalance Balance { get; set; }
    }
}
