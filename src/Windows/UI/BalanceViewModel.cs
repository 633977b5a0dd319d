/*
 * Immutable view models that the UI reads. BalanceViewModel is one labelled balance row, which the
 * quota and credit view models extend. AccountViewModel holds one account with its formatted
 * balance and limit state.
 */
namespace FennoNo.SmartJobManager.Windows.UI
{
    public class BalanceViewModel
    {
        public BalanceViewModel(string name,
                                string balance,
                                string tooltip,
                                bool isBalancePositive)
        {
            Name = name;
            Balance = balance;
            Tooltip = tooltip;
            IsBalancePositive = isBalancePositive;
        }

        public string Name { get; }
        public string Balance { get; }
        public string Tooltip { get; }

        /// <summary>
        /// AccountConvertor sets this from whether the remaining amount is above zero.
        /// </summary>
        public bool IsBalancePositive { get; }
    }

    public class AccountViewModel
    {
        public AccountViewModel(string reference,
                                string name,
                                string balance,
                                bool isLimitReached)
        {
            Reference = reference;
            Name = name;
            Balance = balance;
            IsLimitReached = isLimitReached;
        }

        public string Reference { get; }
        public string Name { get; }
        public string Balance { get; }
        /// <summary>
        /// For quota and costCenter accounts, this is true only when the quota is used up and
        /// printing is disabled once the limit is reached.
        /// </summary>
        public bool IsLimitReached { get; }
    }
}
