/*
 * Represents a print job read from the server, plus display strings built from its raw fields:
 * paper name, duplex Yes/No, readable data size and a price range. Texts come from
 * SessionManager.LanguageController, and price formatting uses SessionManager.CurrentServerInfo,
 * so these getters depend on session state when they are read. Price holds the min/max range and
 * records whether a session existed when it was built. JobFinish and Reset raise JobCompleted and
 * JobReseted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class Job
    {
        /// <summary>
        /// The numeric values are compared against the raw int in Paper, so they must match the
        /// server's codes.
        /// </summary>
        public enum PaperTypes
        {
            A4 = 5,
            A3 = 6,
            A5 = 14,
            B4 = 15,
            B5 = 16,
            Folio = 17,
            Ledger = 18,
            Legal = 19,
            Letter = 20,
            Statement = 21
        }

        public event EventHandler JobCompleted;
        public event EventHandler JobReseted;

        public enum RequiredAction
        {
            Project, UserList
        }

        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("date")]
        public string Date { get; set; }
        [JsonProperty("dateTime")]
        public DateTime? DateSql { get; set; }
        [JsonProperty("favorite")]
        public bool Fav { get; set; }

        public Price PriceRange { get; set; }
        [JsonProperty("cost")]
        public decimal Cost { get; set; }

        private static readonly string[] SizeSuffix = { "B", "KB", "MB", "GB", "TB" };

        [JsonIgnore]
        public string PaperFormat
        {
            get
            {
                // A Paper value of -1 shows the "MultipleValues" translation instead of a size
                // name.
                if (Paper == -1)
                    return SessionManager.LanguageController.GetTranslation("MultipleValues");

                // For example, Paper 5 gives "A4", while Paper 7 has no member and gives the
                // unknown-paper translation.
                var text = Enum.IsDefined(typeof(PaperTypes), Paper) ? ((PaperTypes) Paper).ToString() : SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText");
                
                return text ?? "";
            }
        }
        [JsonProperty("duplex")]
        public bool? Duplex { get; set; }
        [JsonIgnore]
        public string IsDuplex
        {
            get
            {


                // A null Duplex shows "MultipleValues", in the same way Paper -1 does.
                if (!Duplex.HasValue)
                    return SessionManager.LanguageController.GetTranslation("MultipleValues");

                if (!Duplex.Value)
                    return SessionManager.LanguageController.GetTranslation("No");

                else
                    return SessionManager.LanguageController.GetTranslation("Yes");
            }
        }
        [JsonProperty("color")]
        public bool Color { get; set; }
        [JsonProperty("pageCount")]
        public int PageCount { get; set; }
        [JsonProperty("colorCount")]
        public int ColorCount { get; set; }
        [JsonProperty("copies")]
        public int Copies { get; set; }
        [JsonProperty("paper")]
        public int Paper { get; set; }
        [JsonProperty("dataSize")]
        public int DataSize { get; set; }
        [JsonIgnore]
        public string JobSize
        {
            get
            {
                int order = 0;
                double len = DataSize;
                double len1 = DataSize;
                // Divides by 1024 once per suffix step. For example, 1536 gives order 1 and 1.5,
                // shown as "1.5 KB". The largest int value stops at "GB", and negative sizes stay
                // in "B".
                while (order < SizeSuffix.Length && len1 >= 1024)
                {
                    order++;
                    len = len1 / 1024;
                    len1 = len1 / 1024;
                }
                return string.Format("{0:0.##} {1}", len, SizeSuffix[order]);
            }
        }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("rcvStatus")]
        public int RcvStatus { get; set; }

        [JsonProperty("site")]
        public string Site { get; set; }

        [JsonProperty("project")]
        public Project Project { get; set; }

        [JsonProperty("expireDateTime")]
        public string ExpireDateSql { get; set; }

        [JsonProperty("owner")]
        public JobOwner Owner { get; set; }

        [JsonIgnore]
        public string Machine { get; set; }

        [JsonIgnore]
        public string QueueName { get; set; }

        [JsonIgnore]
        public string Etag { get; set; }

        /// <summary>
        /// Not read from or written to JSON. It starts as an empty list on every instance.
        /// </summary>
        [JsonIgnore]
        public List<RequiredAction> RequiredActions = new List<RequiredAction>();

        [JsonIgnore]
        public string Price
        {
            get
            {
                // Empty when there is no range or both ends are zero, which also makes ShowPrice
                // false.
                if (PriceRange == null || (PriceRange.Min.Equals(0.00) && PriceRange.Max.Equals(0.00))) return string.Empty;
                // Shows "..." while the range was built without a session. That text is non-empty,
                // so ShowPrice is still true.
                if (!PriceRange.IsActual) return "...";
                var strPrice = new StringBuilder();

                strPrice.Append(FormatPrice(PriceRange.Min));
                // The upper end is added only when it exceeds the lower. For example, Min 2 and
                // Max 5 with precision 2 and currency "EUR" give "2.00 EUR - 5.00 EUR" in en-US
                // formatting.
                if (PriceRange.Max > PriceRange.Min)
                {
                    strPrice.Append(" - " + FormatPrice(PriceRange.Max));
                }

                return strPrice.ToString();
            }
        }

        [JsonIgnore]
        public bool ShowPrice
        {
            get { return !String.IsNullOrEmpty(Price); }
        }

        [JsonProperty("paymentAccount")]
        public string PaymentAccount { get; set; }

        public void JobFinish()
        {
            JobCompleted?.Invoke(this, EventArgs.Empty);
        }
        public void Reset()
        {
            JobReseted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Just for tests
        /// </summary>
        /// <returns></returns>
        internal EventHandler[] GetAndClearJobCompletedInvocationList()
        {
            var del = JobCompleted;
            var handlers = del?.GetInvocationList().OfType<EventHandler>().ToArray() ?? new EventHandler[] { };

            foreach (var handler in handlers)
            {
                JobCompleted -= handler;
            }
            return handlers;
        }
        /// <summary>
        /// Just for tests
        /// </summary>
        /// <returns></returns>
        internal void SetJobCompletedInvocationList(EventHandler[] handlers)
        {
            foreach (var handler in handlers)
            {
                JobCompleted += handler;
            }
        }

        internal static string FormatPrice(double value)
        {
            // Uses "N" formatting with the server's currency precision, or 2 when there is no
            // server info. Group and decimal separators follow the current culture.
            var formatPrice = value.ToString($"N{ SessionManager.CurrentServerInfo?.CurrencyPrecision ?? 2 }");
            var currency = SessionManager.CurrentServerInfo?.Currency;
            // The currency is appended after a space only when the server info supplies one.
            return formatPrice + (currency == null ? "" : $" { currency }");
        }
    }

    public class Price
    {
        public Price()
        {
            // IsActual reflects whether a session existed when the object was built, including
            // during JSON deserialization. CheckActuality must be called again to update it later.
            CheckActuality();
        }

        [JsonIgnore]
        public bool IsActual { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }

        public void CheckActuality()
        {
            IsActual = (SessionManager.CurrentSession != null);
        }
    }
}
