/*
 * Shapes for reading account data from server JSON with Newtonsoft.Json. An AccountsModel holds
 * on/off flags for credit and quota and a list of Account entries, and each Account holds its
 * Limits and RechargeProviders. Each JsonProperty name binds a property to its JSON key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class AccountsModel
    {
        public AccountsModel()
        {
        }

        [JsonProperty(PropertyName = "credit")]
        public EnabledModel Credit {get; set; }

        [JsonProperty(PropertyName = "quota")]
        public EnabledModel Quota { get; set; }

        [JsonProperty("accounts")]
        public List<Account> Accounts { get; set; }
    }

    public class EnabledModel
    {
        public EnabledModel()
        {
        }

        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; }
    }

    public class Account
    {
        public Account()
        {
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("minCredit")]
        public int MinCredit { get; set; }

        [JsonProperty("limits")]
        public Limits Limits { get; set; }

        [JsonProperty("rechargeProviders")]
        public List<RechargeProvider> RechargeProviders { get; set; }

        /// <summary>
        /// Stays null when the JSON has no "groupId", so a missing group can be told apart from
        /// group 0.
        /// </summary>
        [JsonProperty("groupId")]
        public int? GroupId { get; set; } = null;

    }

    /// <summary>
    /// Unlike the int members, the nullable members stay null when their key is absent, so a
    /// missing limit reads as null rather than 0.
    /// </summary>
    public class Limits
    {
        public Limits()
        {

        }

        [JsonProperty("price")]
        public double? Price { get; set; }

        [JsonProperty("minCredit")]
        public int MinCredit { get; set; }

        /// <summary>
        /// With Populate and DefaultValue(0), Json.NET sets DenyAccess to 0 when "denyAccess" is
        /// missing from the JSON.
        /// </summary>
        [JsonProperty("denyAccess",DefaultValueHandling = DefaultValueHandling.Populate)]
        [System.ComponentModel.DefaultValue(0)]
        public int DenyAccess { get; set; }

        [JsonProperty("total")]
        public int? Total { get; set; }

        [JsonProperty("color")]
        public int? Color { get; set; }

        [JsonProperty("mono")]
        public int? Mono { get; set; }

        [JsonProperty("scan")]
        public int? Scan { get; set; }
    }

    public class RechargeProvider
    {
        public RechargeProvider()
        {
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }


    }
}
