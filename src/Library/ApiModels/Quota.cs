/*
 * Holds one quota record mapped to and from JSON: an id and name, a counter value and counter
 * limit, a validity window, boost, period, warning level, target, group id and two deny flags.
 * Json.NET maps each camelCase JSON name to the property tagged with it and parses validFrom and
 * validTill into DateTime values. A field missing from the JSON leaves its property at the type
 * default, such as zero, false or DateTime.MinValue.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class Quota
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
        [JsonProperty(PropertyName = "counterValue")]
        public double CounterValue { get; set; }
        [JsonProperty(PropertyName = "counterLimit")]
        public double CounterLimit { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "validFrom")]
        public DateTime ValidFrom { get; set; }
        [JsonProperty(PropertyName = "validTill")]
        public DateTime ValidTill { get; set; }
        [JsonProperty(PropertyName = "counter")]
        public int Counter { get; set; }
        [JsonProperty(PropertyName = "totalBoost")]
        public double TotalBoost { get; set; }
        [JsonProperty(PropertyName = "period")]
        public int Period { get; set; }
        /// <summary>
        /// The deny flags are plain values here; nothing in this class acts on them.
        /// </summary>
        [JsonProperty(PropertyName = "denyAccess")]
        public bool DenyAccess { get; set; }
        [JsonProperty(PropertyName = "denyPrecision")]
        public bool DenyPrecision { get; set; }
        [JsonProperty(PropertyName = "warningLevel")]
        public double WarningLevel { get; set; }
        [JsonProperty(PropertyName = "target")]
        public int Target { get; set; }
        [JsonProperty(PropertyName = "quotaGroupId")]
        public int QuotaGroupId { get; set; }
    }
}
