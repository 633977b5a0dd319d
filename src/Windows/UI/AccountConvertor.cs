/*
 * Turns account and balance data into view models for the UI, using one AccountFormatter built
 * from localized Resources strings. ConvertAccount maps a single account by its type string.
 * ConvertBalance lazily yields either one credit entry or one entry per quota group, each with a
 * row per quota. Type strings that are not supported throw ArgumentException.
 */
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Windows.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoNo.SmartJobManager.Windows.UI
{
	public class AccountConvertor
	{
		private readonly AccountFormatter _accountFormatter;

		public AccountConvertor()
		{
			// Each Resources property is read once here, in the UI culture current at
			// construction, and those strings are what the formatter receives.
			_accountFormatter = new AccountFormatter(
				Resources.TotalLimit,
				Resources.MonoLimit,
				Resources.ColorLimit,
				Resources.ScanLimit,
				Resources.CreditSpent,
				Resources.QuotaSpent,
				Resources.TotalPagesName,
				Resources.MonoPagesName,
				Resources.ColorPagesName,
				Resources.QuotaCostBalance,
				Resources.ScanPagesName,
				Resources.CreditBalance,
				Resources.CreditBalanceExternal,
				Resources.Second,
				Resources.Seconds,
				Resources.Minute,
				Resources.Minutes,
				Resources.Hour,
				Resources.Hours,
				Resources.Day,
				Resources.Days,
				Resources.Month,
				Resources.Months,
				Resources.CostQuotaDescription,
				Resources.PagesQuotaDescription,
				Resources.LastXDaysCostQuotaDescription,
				Resources.LastXDaysPagesQuotaDescription
			);
		}

		public AccountViewModel ConvertAccount(Account account)
		{
			// Type is matched case-sensitively, and "quota" and "costCenter" share one path.
			switch (account.Type)
			{
				case "credit":
					return new AccountViewModel(
						account.Reference,
						account.Name,
						_accountFormatter.GetCredit(account),
						_accountFormatter.IsCreditLimitReached(account)
					);
				case "quota":
				case "costCenter":
					// For these accounts the limit counts as reached only when the quota is
					// exhausted and the account also disables printing once the limit is reached.
					return new AccountViewModel(
						account.Reference,
						account.Name,
						_accountFormatter.GetQuota(account),
						_accountFormatter.IsQuotaLimitReached(account) && _accountFormatter.IsPrintDisabledWhenQuotaLimitReached(account)
					);
				default:
					throw new ArgumentException($@"Value {account.Type} is not supported.", nameof(Account.Type));
			}
		}

		/// <summary>
		/// Because this is an iterator, nothing runs until the result is enumerated, including the
		/// type check and its exception.
		/// </summary>
		public IEnumerable<BalanceViewModel> ConvertBalance(AccountBalanceInfo accountBalanceInfo)
		{
			switch (accountBalanceInfo.AccountType)
			{
                case "credit":
                    // The cast throws if BalanceInfo does not match the type string, and Single()
                    // below throws unless exactly one account is listed.
                    var creditInfo = (CreditInfo) accountBalanceInfo.BalanceInfo;

                    // Credit counts as positive only when the amount is above zero, so a zero
                    // balance is not positive.
                    yield return new CreditBalanceViewModel(
                        _accountFormatter.GetCreditName(accountBalanceInfo.Accounts.Single()),
                        _accountFormatter.GetCreditBalance(creditInfo),
                        null,
                        creditInfo.Balance.Amount > 0);
					break;
				case "quota":
					// Quotas that share a QuotaGroupId become one entry, in first-seen order,
					// named after the group's first quota. The group row has no balance or tooltip
					// of its own, and its quotas become sub-rows.
					var quotaGroups = ((QuotaInfo) accountBalanceInfo.BalanceInfo).Quotas.GroupBy(quota => quota.QuotaGroupId);

					foreach (var quotaGroup in quotaGroups)
					{
						var name = quotaGroup.First().Name;

						yield return new QuotaBalanceViewModel(
							name,
							null,
							null,
							false,
							quotaGroup.Select(ConvertQuota).ToList());
					}

					break;
				default:
					throw new ArgumentException($@"Value {accountBalanceInfo.AccountType} is not supported.", nameof(AccountBalanceInfo.AccountType));
			}
		}

		private BalanceViewModel ConvertQuota(Quota quota)
		{
			// Remaining is limit plus boost minus counter. For example, limit 100 and boost 20
			// with counter 115 leave 5, which is positive, while counter 120 leaves 0, which is
			// not.
			return new BalanceViewModel(
				_accountFormatter.GetQuotaCounterName(quota),
				_accountFormatter.GetQuotaBalance(quota),
				_accountFormatter.GetQuotaTooltip(quota),
				quota.CounterLimit + quota.TotalBoost - quota.CounterValue > 0);
		}
	}

	/// <summary>
	/// Group row whose per-quota details are held in SubItems.
	/// </summary>
	public class QuotaBalanceViewModel : BalanceViewModel
	{
		public QuotaBalanceViewModel(string name,
		                             string balance,
		                             string tooltip,
		                             bool isBalancePositive,
		                             List<BalanceViewModel> subItems) : base(name, balance, tooltip, isBalancePositive)
		{
			SubItems = subItems;
		}

		public List<BalanceViewModel> SubItems { get; }
	}

	public class CreditBalanceViewModel : BalanceViewModel
	{
		public CreditBalanceViewModel(string name,
                                      string balance,
                                      string tooltip,
                                      bool isBalancePositive) : base(name, balance, tooltip, isBalancePositive)
        {
        }
    }
}
