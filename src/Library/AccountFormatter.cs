using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// Texts for the balances and the account choice. The localized texts are handed in, so this
    /// class has no resources of its own.
    /// </summary>
    public class AccountFormatter
    {
        /// <summary>
        /// What a quota counter counts, by the number the server sends in "counter".
        /// </summary>
        private enum QuotaCounters
        {
            Total,
            Mono,
            Color,
            Cost,
            Scan
        }

        private const string ExternalAccountReference = "externalAccount";

        private readonly string _totalLimit;
        private readonly string _monoLimit;
        private readonly string _colorLimit;
        private readonly string _scanLimit;
        private readonly string _totalPagesName;
        private readonly string _monoPagesName;
        private readonly string _colorPagesName;
        private readonly string _quotaCostBalance;
        private readonly string _scanPagesName;
        private readonly string _creditBalance;
        private readonly string _creditBalanceExternal;
        private readonly string _costQuotaDescription;
        private readonly string _pagesQuotaDescription;
        private readonly string _lastXDaysCostQuotaDescription;
        private readonly string _lastXDaysPagesQuotaDescription;

        public AccountFormatter(string totalLimit, string monoLimit, string colorLimit, string scanLimit,
            string creditSpent, string quotaSpent, string totalPagesName, string monoPagesName, string colorPagesName,
            string quotaCostBalance, string scanPagesName, string creditBalance, string creditBalanceExternal,
            string second, string seconds, string minute, string minutes, string hour, string hours,
            string day, string days, string month, string months,
            string costQuotaDescription, string pagesQuotaDescription,
            string lastXDaysCostQuotaDescription, string lastXDaysPagesQuotaDescription)
        {
            this._totalLimit = totalLimit;
            this._monoLimit = monoLimit;
            this._colorLimit = colorLimit;
            this._scanLimit = scanLimit;
            this._totalPagesName = totalPagesName;
            this._monoPagesName = monoPagesName;
            this._colorPagesName = colorPagesName;
            this._quotaCostBalance = quotaCostBalance;
            this._scanPagesName = scanPagesName;
            this._creditBalance = creditBalance;
            this._creditBalanceExternal = creditBalanceExternal;
            this._costQuotaDescription = costQuotaDescription;
            this._pagesQuotaDescription = pagesQuotaDescription;
            this._lastXDaysCostQuotaDescription = lastXDaysCostQuotaDescription;
            this._lastXDaysPagesQuotaDescription = lastXDaysPagesQuotaDescription;
        }

        public string GetCreditName(Account account)
        {
            return account.Reference == ExternalAccountReference ? this._creditBalanceExternal : this._creditBalance;
        }

        public string GetCreditBalance(CreditInfo creditInfo)
        {
            return Job.FormatPrice(creditInfo.Balance.Amount);
        }

        /// <summary>
        /// The credit left on a credit account, as money.
        /// </summary>
        public string GetCredit(Account account)
        {
            return Job.FormatPrice(account.Limits.Price.GetValueOrDefault());
        }

        public bool IsCreditLimitReached(Account account)
        {
            return account.Limits.Price <= account.MinCredit;
        }

        /// <summary>
        /// The limits left on a quota or cost-center account, each with its text; limits the server
        /// did not send are left out.
        /// </summary>
        public string GetQuota(Account account)
        {
            var limits = new List<string>();
            AddLimit(limits, this._totalLimit, account.Limits.Total);
            AddLimit(limits, this._monoLimit, account.Limits.Mono);
            AddLimit(limits, this._colorLimit, account.Limits.Color);
            AddLimit(limits, this._scanLimit, account.Limits.Scan);
            if (account.Limits.Price.HasValue)
            {
                limits.Add($"{this._quotaCostBalance}: {Job.FormatPrice(account.Limits.Price.Value)}");
            }

            return string.Join(", ", limits);
        }

        /// <summary>
        /// Reached when any limit the server sent is at or below zero.
        /// </summary>
        public bool IsQuotaLimitReached(Account account)
        {
            var limits = account.Limits;
            return limits.Total <= 0 || limits.Mono <= 0 || limits.Color <= 0 || limits.Scan <= 0 || limits.Price <= 0;
        }

        public bool IsPrintDisabledWhenQuotaLimitReached(Account account)
        {
            return account.Limits.DenyAccess != 0;
        }

        public string GetQuotaCounterName(Quota quota)
        {
            switch ((QuotaCounters)quota.Counter)
            {
                case QuotaCounters.Mono:
                    return this._monoPagesName;
                case QuotaCounters.Color:
                    return this._colorPagesName;
                case QuotaCounters.Cost:
                    return this._quotaCostBalance;
                case QuotaCounters.Scan:
                    return this._scanPagesName;
                default:
                    return this._totalPagesName;
            }
        }

        /// <summary>
        /// Value against limit plus boost, e.g. "110 / 120"; money for a cost counter.
        /// </summary>
        public string GetQuotaBalance(Quota quota)
        {
            var limit = quota.CounterLimit + quota.TotalBoost;
            if (IsCost(quota))
            {
                return $"{Job.FormatPrice(quota.CounterValue)} / {Job.FormatPrice(limit)}";
            }

            return $"{quota.CounterValue} / {limit}";
        }

        /// <summary>
        /// What the counter counts: everything, or the last Period days when Period is set.
        /// </summary>
        public string GetQuotaTooltip(Quota quota)
        {
            if (quota.Period > 0)
            {
                var description = IsCost(quota) ? this._lastXDaysCostQuotaDescription : this._lastXDaysPagesQuotaDescription;
                return string.Format(description, GetQuotaCounterName(quota), quota.Period);
            }

            return IsCost(quota) ? this._costQuotaDescription : this._pagesQuotaDescription;
        }

        private static bool IsCost(Quota quota)
        {
            return (QuotaCounters)quota.Counter == QuotaCounters.Cost;
        }

        private static void AddLimit(List<string> limits, string text, int? limit)
        {
            if (limit.HasValue)
            {
                limits.Add($"{text}: {limit.Value}");
            }
        }
    }
}
