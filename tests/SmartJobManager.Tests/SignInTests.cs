/*
 * Exercises sign-in through the shared API caller and the static SessionManager, user listing and
 * ObjectListApiSearcher, the remembered sign-in in the registry, and sign-out. The user sessions
 * these tests create are logged out in a finally block or at the end of the test, so the next test
 * starts again on the machine session the constructor connects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using Microsoft.Win32;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    [Collection("Program")]
    public class SignInTests
    {
        private readonly ProgramFixture _fixture;

        public SignInTests(ProgramFixture fixture)
        {
            _fixture = fixture;
            _fixture.ConnectWithNoJobs();
        }

        [Fact]
        public void UserSignsInByPasswordPinOrCardAndNotWithAWrongPassword()
        {
            // Password, PIN and card are three ways to identify the same user, alice.
            var byPassword = ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { User = "alice", Pwd = "secret" }).Result;
            var byPin = ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { Pin = "1234" }).Result;
            var byCard = ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { Card = "CARD-1" }).Result;
            // .Result wraps the API error in an AggregateException; its inner
            // SmartJobManagerApiException carries the server's error code.
            var wrong = Assert.ThrowsAny<AggregateException>(() => ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { User = "alice", Pwd = "guess" }).Result);

            Assert.Equal(new[] { "alice", "alice", "alice" }, new[] { byPassword, byPin, byCard }.Select(x => x.Username));
            Assert.Equal("Credit", byCard.Accounts.Single().Name);
            Assert.Equal("invalid_grant", ((SmartJobManagerApiException)wrong.InnerException).ErrorResponse.Error);

            // The card result becomes a user session that takes over as the current session until
            // Logout.
            SessionManager.CreateUserSession(byCard, TimeSpan.Zero);
            try
            {
                Assert.Same(SessionManager.UserSession, SessionManager.CurrentSession);
                Assert.Equal("alice", SessionManager.CurrentSession.User.Username);
            }
            finally
            {
                // Runs in finally, so a failed assert never leaves alice signed in for later
                // tests.
                SessionManager.UserSession.Logout();
            }
        }

        [Fact]
        public void ANewerUserSessionOutlivesTheEndOfAnOlderOne()
        {
            var alice = ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { Pin = "1234" }).Result;
            // The older session would end after 300 ms, but it is replaced at once by a session
            // with TimeSpan.Zero. After the one-second wait the older end time has passed, and the
            // newer session must still be the user session.
            SessionManager.CreateUserSession(alice, TimeSpan.FromMilliseconds(300));
            SessionManager.CreateUserSession(alice, TimeSpan.Zero);
            var newer = SessionManager.UserSession;
            try
            {
                Thread.Sleep(1000);

                Assert.Same(newer, SessionManager.UserSession);
            }
            finally
            {
                newer.Logout();
            }
        }

        [Fact]
        public void ASessionKeepsItsUserWhenTheServerNoLongerFindsThem()
        {
            // Id 99 and "gone" are not in the server's data, so the lookup finds no user.
            SessionManager.CreateUserSession(new User { Id = 99, Username = "gone", Lang = "de" }, TimeSpan.Zero);
            var session = SessionManager.UserSession;
            try
            {
                // Runs off the test thread with a 10-second limit, so a hanging lookup fails the
                // test instead of blocking the run.
                var read = Task.Run(() =>
                {
                    session.GetUser();
                    return session.User.Username;
                });

                Assert.True(read.Wait(TimeSpan.FromSeconds(10)), "the user lookup hung");
                Assert.Equal("gone", read.Result);
            }
            finally
            {
                session.Logout();
            }
        }

        [Fact]
        public void UserListIsPagedAndFilteredAndSearched()
        {
            // Users come back in server order with the machine user first. A limit of 2 cuts the
            // list, and a limit of 50 returns all five.
            Assert.Equal(new[] { Environment.UserName, "alice" }, ApiCallerAccessor.Caller.GetUsers(2).Result.Select(x => x.Username));
            Assert.Equal(5, ApiCallerAccessor.Caller.GetUsers(50).Result.Count);
            Assert.Equal(new[] { "alice", "carol" }, ApiCallerAccessor.Caller.GetUsers(15, "ali").Result.Select(x => x.Username));
            // An unknown user yields null, not an exception.
            Assert.Null(ApiCallerAccessor.Caller.GetUser("nobody", true).Result);

            // The event fires off the test thread. SetResult would throw if the event fired a
            // second time.
            var found = new TaskCompletionSource<List<UserBasicInfo>>();
            using (var searcher = new ObjectListApiSearcher<UserBasicInfo>(() => ApiCallerAccessor.Caller.GetUsers))
            {
                searcher.SearchResultsRetrieved += (sender, users) => found.SetResult(users);
                // Upper-case "BROWN" still matches, so the search ignores case.
                searcher.Search("BROWN", SearchMode.Contains, SearchProperty.CodeOrName);

                Assert.True(found.Task.Wait(TimeSpan.FromSeconds(10)), "no search results");
                Assert.Equal("dave", found.Task.Result.Single().Username);
            }
        }

        [Fact]
        public void SearchGoesOnAfterAFailedQueryAndShowsOnlyTheNewestResults()
        {
            var results = new List<string>();
            var queries = 0;
            // Counts calls across threads: the first call throws, the second takes 1.5 seconds and
            // later calls return at once. Each call returns its own search text.
            ObjectListApiSearcher<string>.SearchFunction<string> search = async (limit, text, mode, property) =>
            {
                switch (Interlocked.Increment(ref queries))
                {
                    case 1:
                        throw new HttpRequestException("server down");
                    case 2:
                        await Task.Delay(1500);
                        break;
                }

                return new List<string> { text };
            };
            using (var searcher = new ObjectListApiSearcher<string>(() => search))
            {
                // A null result list counts as empty.
                searcher.SearchResultsRetrieved += (sender, found) => results.AddRange(found ?? new List<string>());
                // Timeline: "down" fails at 0 ms, "old" starts at 500 ms and would answer at about
                // 2000 ms, "new" answers at about 1000 ms, and the check runs near 3000 ms, after
                // both. Only "new" may be recorded, so the failure did not stop the searching and
                // the late, older answer was dropped.
                searcher.Search("down");
                Thread.Sleep(500);
                searcher.Search("old");
                Thread.Sleep(500);
                searcher.Search("new");
                Thread.Sleep(2000);

                Assert.Equal(new[] { "new" }, results);
            }
        }

        [Fact]
        public void RememberedSignInIsStoredProtectedAndSignsInAgain()
        {
            const string settings = ProgramFixture.SettingsKey;
            // Sets RememberMe to "1" under the current user's copy of the settings key before the
            // sign-in is stored.
            using (var key = Registry.CurrentUser.CreateSubKey(settings))
            {
                key.SetValue("RememberMe", "1");
            }

            try
            {
                UniversalSettingsExtensions.StoreUserWindowsRegisterSettings(new AuthInfo { User = "alice", Pwd = "secret" });

                using (var login = Registry.CurrentUser.OpenSubKey(settings + @"\Login"))
                {
                    // The password under Login must not be stored as plain text.
                    Assert.NotEqual("secret", login.GetValue("pwd"));
                }

                Assert.True(UniversalSettings.HasUserAuthenticationInfo);
                // The stored info, read back, still signs alice in.
                Assert.Equal("alice", ApiCallerAccessor.Caller.ValidateUser(UniversalSettings.UserAuthenticationInfo).Result.Username);
                UniversalSettings.ResetUserAuthInfoSettings();
            }
            finally
            {
                // Deletes the whole settings key under the current user, so no remembered sign-in
                // is left for other tests even if an assert failed.
                Registry.CurrentUser.DeleteSubKeyTree(settings, false);
                Assert.False(UniversalSettings.HasUserAuthenticationInfo);
            }
        }

        [Fact]
        public void SignOutEndsTheUserSessionAndDeletesThePendingJobs()
        {
            var id = _fixture.AddJob("left.pdf");
            // Waits until the job manager has picked up the new job from the server.
            ProgramFixture.WaitUntil(() => JobManager.JobCount == 1);
            // The new session reloads the jobs in the background; that reload is waited for.
            var reloaded = new ManualResetEventSlim();
            // Subscribed before the session is created, so the reload's update cannot be missed.
            EventHandler<Job> onUpdate = (sender, job) => reloaded.Set();
            JobManager.CurrentJobUpdated += onUpdate;
            SessionManager.CreateUserSession(ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { Pin = "1234" }).Result, TimeSpan.Zero);
            Assert.True(reloaded.Wait(TimeSpan.FromSeconds(10)));
            JobManager.CurrentJobUpdated -= onUpdate;

            // The PIN user's language, de, is applied to the UI culture while the session lasts.
            Assert.Equal("de", CultureInfo.CurrentUICulture.Name);

            SessionManager.UserSession.Logout();

            // The user's language goes with them.
            Assert.NotEqual("de", CultureInfo.CurrentUICulture.Name);
            // Logout clears the user session and returns to the machine session. It also empties
            // the job list and has the server mark the job deleted.
            Assert.Null(SessionManager.UserSession);
            Assert.Same(SessionManager.MachineSession, SessionManager.CurrentSession);
            Assert.Equal(0, JobManager.JobCount);
            Assert.Equal("deleted", (string)_fixture.Job(id)["state"]);
        }
    }
}
