using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.ApiCaller;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    /// <summary>
    /// The balance request for one account type. BalanceInfo is dynamic, so callers must check its
    /// runtime type.
    /// </summary>
    public class AccountBalanceInfo
    {
        /// <summary>
        /// Account type - COST_CENTER_FOR_PROJECTS, COST_CENTER_FOR_JOB, COST_CENTER_FOR_PULLING
        /// </summary>
        public string AccountType { get; }
        /// <summary>
        /// Accounts to load balance for, could be 1 or multiple, depending on "AccountType"
        /// </summary>
        public List<Account> Accounts { get; }
        /// <summary>
        /// Can be either Quota or CreditPaymentSession
        /// </summary>
        public dynamic BalanceInfo { get; }

        /// <summary>
        /// Stores the arguments as given, without checking for null.
        /// </summary>
        public AccountBalanceInfo(string accountType, List<Account> accounts, dynamic balanceInfo)
        {
            AccountType = accountType;
            Accounts = accounts;
            BalanceInfo = balanceInfo;
        }
    }
}
