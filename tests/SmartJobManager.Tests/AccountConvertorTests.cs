/*
 * Checks how AccountConvertor turns server balance and account data into view-model rows. Credit
 * balances become named money rows, quota counters become grouped rows with "used / limit" text
 * and tooltips, and single accounts become limit text with a flag for whether printing is blocked.
 * Each test builds its input in memory and reads only the returned rows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Windows.UI;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    /// <summary>
    /// Joins the Program collection with the other test classes, which the assembly already runs
    /// one at a time.
    /// </summary>
    [Collection("Program")]
    public class AccountConvertorTests
    {
        public AccountConvertorTests()
        {
            // Money text is compared with a dot as the decimal separator, as in "12.50"; under a
            // culture that uses a comma, these checks would fail.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        }

        [Fact]
        public void CreditBalancesAreNamedByAccountAndFormattedAsMoney()
        {
            var convertor = new AccountConvertor();
            var credit = new AccountBalanceInfo("credit", new List<Account> { new Account { Reference = "credit", Type = "credit" } },
                new CreditInfo { Balance = new CreditBalance { Amount = 12.5 } });
            // Same type as the first row, but the reference is externalAccount and the amount is
            // 0. The test expects the fixed name "External balance" and a non-positive flag.
            var external = new AccountBalanceInfo("credit", new List<Account> { new Account { Reference = "externalAccount", Type = "credit" } },
                new CreditInfo { Balance = new CreditBalance { Amount = 0 } });

            var creditRow = convertor.ConvertBalance(credit).Single();
            var externalRow = convertor.ConvertBalance(external).Single();

            Assert.IsType<CreditBalanceViewModel>(creditRow);
            Assert.Equal("credit", creditRow.Name);
            Assert.StartsWith("12.50", creditRow.Balance);
            Assert.True(creditRow.IsBalancePositive);
            Assert.Equal("External balance", externalRow.Name);
            Assert.False(externalRow.IsBalancePositive);
        }

        [Fact]
        public void QuotaBalancesAreGroupedWithCounterNamesAndDescriptions()
        {
            // The test expects Counter 0, 3 and 2 to name the rows "total prints", "cost/balance"
            // and "color prints". It expects rows grouped by QuotaGroupId in first-seen order:
            // Monthly, then Colour.
            var quotas = new QuotaInfo
            {
                Quotas = new List<Quota>
                {
                    new Quota { Name = "Monthly", QuotaGroupId = 1, Counter = 0, CounterValue = 110, CounterLimit = 100, TotalBoost = 20 },
                    new Quota { Name = "Monthly", QuotaGroupId = 1, Counter = 3, CounterValue = 5, CounterLimit = 5, Period = 30 },
                    new Quota { Name = "Colour", QuotaGroupId = 2, Counter = 2, CounterValue = 1, CounterLimit = 10 },
                }
            };

            var groups = new AccountConvertor().ConvertBalance(new AccountBalanceInfo("quota", new List<Account>(), quotas))
                .Cast<QuotaBalanceViewModel>().ToList();

            Assert.Equal(new[] { "Monthly", "Colour" }, groups.Select(x => x.Name));
            var pages = groups[0].SubItems[0];
            Assert.Equal("total prints", pages.Name);
            // The shown limit includes the boost: CounterLimit 100 + TotalBoost 20 = 120. 110 used
            // of 120 still counts as positive.
            Assert.Equal("110 / 120", pages.Balance);
            Assert.Equal("Pages history = Completed jobs sent", pages.Tooltip);
            Assert.True(pages.IsBalancePositive);
            var cost = groups[0].SubItems[1];
            Assert.Equal("cost/balance", cost.Name);
            Assert.StartsWith("5.00", cost.Balance);
            Assert.Equal("cost/balance = Cost of completed jobs from the last 30 days.", cost.Tooltip);
            // CounterValue 5 equals CounterLimit 5, so nothing is left and the row is not
            // positive. Period 30 becomes the day count in the tooltip.
            Assert.False(cost.IsBalancePositive);
            Assert.Equal("color prints", groups[1].SubItems.Single().Name);
        }

        [Fact]
        public void AccountsShowWhatIsLeftAndWhetherTheLimitBlocksPrinting()
        {
            var convertor = new AccountConvertor();

            // A credit account shows Limits.Price as money. A price of 3 over MinCredit 0 leaves
            // printing open; a price of 0 reaches the limit.
            var credit = convertor.ConvertAccount(new Account { Type = "credit", Reference = "c", Name = "Credit", MinCredit = 0, Limits = new Limits { Price = 3 } });
            var creditSpent = convertor.ConvertAccount(new Account { Type = "credit", Reference = "c", Name = "Credit", MinCredit = 0, Limits = new Limits { Price = 0 } });
            // Only the limits that are set are listed. Color 0 with DenyAccess 1 is expected to
            // block, Mono 4 with DenyAccess 1 is not, and a costCenter account at price 0 is not
            // blocked.
            var quota = convertor.ConvertAccount(new Account { Type = "quota", Reference = "q", Name = "Quota", Limits = new Limits { Total = 10, Color = 0, DenyAccess = 1 } });
            var quotaAllowed = convertor.ConvertAccount(new Account { Type = "costCenter", Reference = "cc", Name = "Center", Limits = new Limits { Price = 0 } });
            var quotaLeft = convertor.ConvertAccount(new Account { Type = "quota", Reference = "q", Name = "Quota", Limits = new Limits { Mono = 4, DenyAccess = 1 } });

            Assert.StartsWith("3.00", credit.Balance);
            Assert.False(credit.IsLimitReached);
            Assert.True(creditSpent.IsLimitReached);
            Assert.Equal("total limit: 10, color limit: 0", quota.Balance);
            Assert.True(quota.IsLimitReached);
            Assert.False(quotaAllowed.IsLimitReached);
            Assert.Equal("mono limit: 4", quotaLeft.Balance);
            Assert.False(quotaLeft.IsLimitReached);
        }
    }
}
