/*
 * Extends the basic user with the full server record: contact details, cards, PINs, aliases,
 * groups and credit and quota state. Nested types shape the list entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class UserFullInfo : UserBasicInfo
    {
        public class Card
        {
            public Card()
            {
            }

            /// <summary>
            /// The JSON key is "card_id", not "id".
            /// </summary>
            [JsonProperty ("card_id")]
            public string Id { get; set; }
        }

        public class PinData
        {
            public PinData()
            {
            }

            public string Pin { get; set; }
            public string Md5 { get; set; }
        }

        public class Alias
        {
            public Alias()
            {
            }

            public string Name { get; set; }
        }

        public class Group
        {
            public Group()
            {
            }

            public string Name { get; set; }
            public string Path { get; set; }
        }

        public UserFullInfo()
        {
        }

        [JsonProperty (PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty (PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty ("scanStorage")]
        public string ScanStorage { get; set; }

        [JsonProperty ("code")]
        public string Code { get; set; }

        /// <summary>
        /// The property name differs from its JSON key, "syncSource".
        /// </summary>
        [JsonProperty ("syncSource")]
        public string SyncStorage { get; set; }

        [JsonProperty ("lang")]
        public string Lang { get; set; }

        [JsonProperty ("phone")]
        public string Phone { get; set; }

        [JsonProperty ("ldapDomain")]
        public string LdapDomain { get; set; }

        [JsonProperty ("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// With no JsonProperty, Json.NET matches this by name, ignoring case.
        /// </summary>
        public string Pwd { get; set; }

        public List<Card> Cards { get; set; }

        public List<PinData> Pins { get; set; }

        public List<Alias> Aliases { get; set; }

        public List<Group> Groups { get; set; }

        public bool HasQuotaEnabled { get; set; }

        public bool HasCreditEnabled { get; set; }

        public double Credit { get; set; }

        /// <summary>
        /// Accounts and Balances are never read from or written to JSON, so they stay null unless
        /// code assigns them.
        /// </summary>
        [JsonIgnore]
        public List<ApiModels.Account> Accounts { get; set; }
        [JsonIgnore]
        public List<AccountBalanceInfo> Balances { get; set; }
    }
}
