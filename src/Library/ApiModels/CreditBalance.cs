/*
 * Holds a single numeric amount mapped to the JSON field "amount".
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class CreditBalance
    {
        [JsonProperty(PropertyName = "amount")]
        public double Amount { get; set; }
    }
}
