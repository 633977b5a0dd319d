/*
 * Checks project search, favourite marking and balance conversion against the primary server's
 * test data through the shared API caller. The constructor connects the machine session with no
 * jobs and sets the invariant culture, so amounts format with a dot, as in "7.50 EUR".
 */
using System;
using System.Globalization;
using System.Linq;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.UI;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    [Collection("Program")]
    public class ProjectAndBalanceTests
    {
        public ProjectAndBalanceTests(ProgramFixture fixture)
        {
            fixture.ConnectWithNoJobs();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        [Fact]
        public void ProjectsAreSearchedByCodeNameOrBothAndMarkedFavourite()
        {
            // Returns only project names, in the server's order, with a limit of 15 that is above
            // the three projects.
            string[] Find(string text, SearchMode mode, SearchProperty property) =>
                ApiCallerAccessor.Caller.GetProjects(15, text, mode, property).Result.Select(x => x.Name).ToArray();

            Assert.Equal(3, ApiCallerAccessor.Caller.GetProjects(15).Result.Count);
            // Research's code holds "200" after its start, so Contains finds it and StartsWith
            // does not.
            Assert.Equal(new[] { "Research" }, Find("200", SearchMode.Contains, SearchProperty.Code));
            Assert.Empty(Find("200", SearchMode.StartsWith, SearchProperty.Code));
            Assert.Equal(new[] { "Marketing" }, Find("mark", SearchMode.StartsWith, SearchProperty.Name));
            // Matching ignores case: "p-" picks two of the three projects.
            Assert.Equal(new[] { "Marketing", "Research" }, Find("p-", SearchMode.StartsWith, SearchProperty.CodeOrName));
            Assert.Equal(new[] { "O'Neil print" }, Find("o'neil", SearchMode.Contains, SearchProperty.CodeOrName));
            // A limit of 1 cuts the result to the first match, although Research's name also
            // contains "e".
            Assert.Equal(new[] { "Marketing" }, ApiCallerAccessor.Caller.GetProjects(1, "e", SearchMode.Contains, SearchProperty.Name).Result.Select(x => x.Name));

            // The favourite set on project 2 must show on the project found by "P-200". It is
            // cleared again, so the server data stays as it was for later tests.
            Assert.True(ApiCallerAccessor.Caller.UpdateProject(2, true).Result.Favorite);
            Assert.True(ApiCallerAccessor.Caller.GetProjects(15, "P-200").Result.Single().Favorite);
            Assert.False(ApiCallerAccessor.Caller.UpdateProject(2, false).Result.Favorite);
            // The server's refusal (a project it no longer has) reaches the caller.
            Assert.ThrowsAny<AggregateException>(() => ApiCallerAccessor.Caller.UpdateProject(99, true).Result);
        }

        [Fact]
        public void BalancesAndAccountsOfTheSessionUserAreConverted()
        {
            // Refreshes the session user's accounts from the server before they are read below.
            ApiCallerAccessor.Caller.UpdateCurrentUserAccounts().Wait();
            var convertor = new AccountConvertor();
            var user = SessionManager.CurrentSession.User;

            // ConvertBalance yields a sequence for each balance, flattened here. The third entry
            // is a quota balance with its own sub items.
            var balances = user.Balances.SelectMany(convertor.ConvertBalance).ToList();
            var accounts = user.Accounts.Select(convertor.ConvertAccount).ToList();

            Assert.Equal(new[] { "credit", "External balance", "Monthly" }, balances.Select(x => x.Name));
            Assert.Equal("7.50 EUR", balances[1].Balance);
            var quota = ((QuotaBalanceViewModel)balances[2]).SubItems;
            Assert.Equal(new[] { "40 / 110", "12.50 EUR / 10.00 EUR" }, quota.Select(x => x.Balance));
            Assert.Equal("cost/balance = Cost of completed jobs from the last 7 days.", quota[1].Tooltip);
            // Only the third account reports its limit as reached.
            Assert.Equal(new[] { false, false, true }, accounts.Select(x => x.IsLimitReached));
            Assert.Equal("total limit: 0, color limit: 20", accounts[2].Balance);
        }
    }
}
