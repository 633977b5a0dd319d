/*
 * Adds a JSON "id" integer to the fields inherited from CreditInfo.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class CreditPaymentSession : CreditInfo
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
    }
}
