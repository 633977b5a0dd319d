/*
 * Wraps the list of quota entries read from the server's "quotas" key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class QuotaInfo
    {
        public QuotaInfo ()
        {
        }

        [JsonProperty (PropertyName = "quotas")]
        public List<Quota> Quotas { get; set; }
    }
}
