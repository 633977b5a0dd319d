/*
 * Offers the application's server operations as async methods: server info, users, jobs, projects,
 * accounts and file downloads. Each method that talks to the API first awaits the token manager
 * with the token type that call needs. It then sends through one of two JSON clients, one for the
 * v2 path and one for the v3 path of the same server. User lookups and validation go on to fill
 * the user's accounts and balances with further calls. Several calls read the current session, so
 * a session must exist before they run.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class FennoNoApiCaller : IDisposable
    {
        /// <summary>
        /// Page size cap for the user listing, so one request never asks for more users than this.
        /// </summary>
        private const int UserLimit = 1000;
        /// <summary>
        /// Client for the v2 path, used for login validation through users/me and for project
        /// updates.
        /// </summary>
        private readonly FennoNoApiClient _httpClientV2;
        private readonly FennoNoApiClient _httpClientV3;
        private readonly TokenManager _tokenManager;
        private bool _disposed;

        public FennoNoApiCaller(string baseAddress, string apiAddress)
        {
            BaseAddress = baseAddress;
            var apiUrl = baseAddress + apiAddress;
            _httpClientV2 = new FennoNoApiClient(apiUrl);
            _httpClientV3 = new FennoNoApiClient(apiUrl.Replace("v2", "v3"));
            _tokenManager = new TokenManager(_httpClientV2, _httpClientV3);
        }

        /// <summary>
        /// Server root without the API path; DownloadFile appends its source path to it.
        /// </summary>
        public string BaseAddress { get; }

        /// <summary>
        /// Return server info
        /// </summary>
        public async Task<ServerInfoModel> GetServerInfo()
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            return await _httpClientV3.GetAsync<ServerInfoModel>("server/config");
        }

        /// <summary>
        /// Return user
        /// </summary>
        public async Task<User> GetUser(string username, bool updateAccounts)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            //check if user exists
            UserCollection collection = await _httpClientV3.GetAsync<UserCollection>("users/find?username=" + Uri.EscapeDataString(username), HttpStatusCode.NotFound);
            // An ignored 404 (no such user) gives no collection.
            User user = collection?.Users.FirstOrDefault();
            // Accounts are loaded only for a user that was found, and only when asked, since this
            // costs further requests.
            if (updateAccounts && user != null)
            {
                await UpdateUserAccounts(user);
            }
            return user;
        }


        /// <summary>
        /// Return list of jobs
        /// </summary>
        public async Task<List<Job>> GetJobs()
        {
            var ipAddresses = string.Empty;

            if (!string.IsNullOrEmpty(Constants.Hostname))
            {
                ipAddresses += "&addresses[]=" + Constants.Hostname;
            }

            if (NetworkManager.IpAddresses != null && NetworkManager.IpAddresses.Any())
            {
                ipAddresses += "&addresses[]=" + string.Join("&addresses[]=", NetworkManager.IpAddresses);
            }

            // With neither a hostname nor any address there is nothing to filter by, so the call
            // fails before a token is even refreshed.
            if (ipAddresses == string.Empty)
            {
                throw new Exception("Cannot find any hostname or ip address.");
            }

            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            // Paused jobs are filtered by the OS user name as submitter and priced for the
            // session's user id, so a current session is required.
            var resp = await _httpClientV3.GetAsync<JobResponse>($"jobs/paused?submitter={Environment.UserName}&priceForUserId={SessionManager.CurrentSession.UserId}{ipAddresses}");
            return resp.Jobs;
        }

        /// <summary>
        /// Print job
        /// </summary>
        /// <param name="jobs">Job Ids</param>
        /// <param name="username">Owner</param>
        /// <param name="project">ProjectId</param>
        /// <param name="account">Account</param>
        public async Task<PrintMultipleJobsResponse> PrintJobs(List<int> jobs, string username, int project, string account)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var data = new PrintMultipleJobsRequest
            {
                JobsIds = jobs,
                Owner = username,
                ProjectId = project,
                Account = account
            };


            return await _httpClientV3.PostAsync<PrintMultipleJobsResponse>("jobs/process", data);
        }

        /// <summary>
        /// Posts the script answers for one job. 205 Reset Content is listed as an ignored code
        /// with throwing on, so that reply reaches the caller as a SmartJobManagerApiException
        /// instead of a result.
        /// </summary>
        public async Task<PrintMultipleJobsResponse> AnswerQuestions(int jobId, Answers answers)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            return await _httpClientV3.PostAsync<PrintMultipleJobsResponse>($"jobs/{jobId}/script", answers, true, HttpStatusCode.ResetContent);
        }


        public async Task DeleteJobs(List<int> jobs)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            // The id list is sent as a JSON array body, and any reply body is discarded.
            await _httpClientV3.PostAsync<object>("jobs/delete", jobs);
        }


        /// <summary>
        /// Validate user and return his details
        /// </summary>
        public async Task<User> ValidateUser(AuthInfo authInfo)
        {
            // Rejected before any request, so no token is fetched for an unknown login type.
            if (authInfo.Type == LoginInfoType.Unknown)
            {
                throw new ArgumentException("Unknown login type");
            }

            // The login token is obtained from the given credentials, and users/me then returns
            // the user they belong to.
            await _tokenManager.RefreshTokenAsync(TokenType.LoginInfo, authInfo);
            var resp = await _httpClientV2.GetAsync<User>("users/me");
            if (resp != null)
            {
                await UpdateUserAccounts(resp);
            }

            return resp;
        }

        /// <summary>
        /// Return list of projects
        /// </summary>
        public async Task<List<Project>> GetProjects(int limit, string searchString = null,
            SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.Code)
        {
            // Project calls use the trusted-user token instead of client credentials.
            await _tokenManager.RefreshTokenAsync(TokenType.TrustedUser);

            if (string.IsNullOrEmpty(searchString))
            {
                var response = await _httpClientV3.GetAsync<ProjectsResponse>($"projects?limit={limit}");
                return response?.Projects;
            }
            // For example, "ab" with Contains and CodeOrName gives the query "code=~'ab' or
            // name=~'ab'".
            var query = BuildQuery(searchString, searchMode, searchProperty);
            var resp = await _httpClientV3.GetAsync<ProjectsResponse>($"projects?limit={limit}&query={query}");
            return resp?.Projects;
        }

        /// <summary>
        /// Return list of users
        /// </summary>
        public async Task<List<UserBasicInfo>> GetUsers(int limit, string searchString = null,
            SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.Code)
        {
            var skip = 0;
            var users = new List<UserBasicInfo>();
            // Without a search, the limit (capped at 1000) is the page size, so a single page can
            // satisfy the call. With a search, matching happens here, so full pages of 1000 are
            // fetched.
            var userLimit = string.IsNullOrEmpty(searchString) ? Math.Min(limit, UserLimit) : UserLimit;
            while (true)
            {
                // The token is refreshed before each page, so a long listing keeps a current
                // token.
                await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
                UserCollection collection = await _httpClientV3.GetAsync<UserCollection>($"queues/udt:sjm/users?start={skip}&limit={userLimit}", HttpStatusCode.NotFound);

                // An ignored 404 gives no collection and ends the list as an empty page does.
                if (collection?.Users is not { Length: > 0 })
                {
                    break;
                }

                // For example, with limit 50 and search "ann", each user whose username or full
                // name contains "ann" in any case is kept. The call returns as soon as 50 are
                // collected.
                foreach (var user in collection.Users)
                {
                    //filter by searchString
                    if (!string.IsNullOrEmpty(searchString) && !ContainsCaseInsensitive(user.Username, searchString) && !ContainsCaseInsensitive(user.Fullname, searchString))
                    {
                        continue;
                    }
                    users.Add(user);

                    //if we have more results then requested, skip
                    if (users.Count >= limit)
                    {
                        return users;
                    }
                }

                // The offset advances by the number of users actually returned, and the next empty
                // or missing page ends the loop.
                skip += collection.Users.Length;
            }

            // Reached only when the pages run out before the limit is met.
            return users;
        }

        /// <summary>
        /// Update project
        /// </summary>
        public async Task<Project> UpdateProject(int id, bool value)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.TrustedUser);
            // The PATCH body carries only the favorite flag, and the project in the reply is
            // returned.
            var import = new ProjectFavorite() { Favorite = value };

            return await _httpClientV2.PatchAsync<Project>($"projects/{id}", import);
        }

        public async Task UpdateCurrentUserAccounts()
        {
            // Reloads accounts and balances into the session's own user object.
            await UpdateUserAccounts(SessionManager.CurrentSession.User);
        }

        /// <summary>
        /// Download file from server
        /// </summary>
        public async Task<Stream> DownloadFile(string source)
        {
            // Uses a separate plain HttpClient, so the JSON accept header, timeout and error
            // handling of the API clients do not apply. The body stream is returned as received.
            var httpClient = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + source);
            var response = await httpClient.SendAsync(request);
            return await response.Content.ReadAsStreamAsync();
        }

        public void LogoutUser()
        {
            // Only the token state is cleared; both API clients are kept for later logins.
            _tokenManager.InvalidateToken();
        }



        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A repeat call returns early, so each client is disposed once.
            if (!disposing || _disposed)
            {
                return;
            }

            _disposed = true;

            _httpClientV2?.Dispose();
            _httpClientV3?.Dispose();
        }

        private bool ContainsCaseInsensitive(string str, string containStr)
        {
            return (str.IndexOf(containStr, StringComparison.OrdinalIgnoreCase) != -1);
        }

        private string BuildQuery(string searchString, SearchMode searchMode, SearchProperty searchProperty)
        {
            string searchModeString;
            switch (searchMode)
            {
                case SearchMode.Contains:
                    searchModeString = "~";
                    break;
                case SearchMode.StartsWith:
                    searchModeString = "^";
                    break;
                default:
                    throw new ArgumentException($"value {searchMode} is not supported", nameof(searchMode));
            }
            // Single quotes are doubled before URL escaping, so a quote in the search text cannot
            // end the quoted value; for example, O'Neil becomes O''Neil.
            var safeSearchString = Uri.EscapeDataString(searchString.Replace("'", "''"));

            switch (searchProperty)
            {
                case SearchProperty.Code:
                    return $"code={searchModeString}'{safeSearchString}'";
                case SearchProperty.Name:
                    return $"name={searchModeString}'{safeSearchString}'";
                case SearchProperty.CodeOrName:
                    return $"code={searchModeString}'{safeSearchString}' or name={searchModeString}'{safeSearchString}'";
                default:
                    throw new ArgumentException($"value {searchProperty} is not supported", nameof(searchProperty));
            }
        }

        /// <summary>
        /// Replaces the account list and rebuilds the balances from an empty list, so repeated
        /// calls do not pile up entries.
        /// </summary>
        private async Task UpdateUserAccounts(User user)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var accounts = await _httpClientV3.GetAsync<AccountsModel>($"users/{user.Id}/accounts");
            user.Accounts = accounts.Accounts;
            user.Balances = new List<AccountBalanceInfo>();

            // Each credit account gets its own balance entry.
            var creditAccounts = accounts.Accounts.Where(account => account.Type == "credit").ToList();
            foreach (var creditAccount in creditAccounts)
            {
                CreditInfo creditInfo;

                // For the external account, a payment session is created in place of a balance
                // read. It uses a fresh client id and the machine session's user when there is
                // one, else this user, and the session serves as the credit info.
                if (creditAccount.Reference == "externalAccount")
                {
                    var paymentSession = await _httpClientV3.PostAsync<CreditPaymentSession>("accounts/externalAccount/sessions", new CreatePaymentSessionRequest
                    {
                        ClientId = Guid.NewGuid().ToString(),
                        Username = (SessionManager.MachineSession?.User ?? user).Username
                    });
                    creditInfo = paymentSession;
                }
                else
                {
                    creditInfo = await _httpClientV3.GetAsync<CreditInfo>($"users/{user.Id}/accounts/{creditAccount.Reference}/balance");
                }
                user.Balances.Add(new AccountBalanceInfo("credit", new List<Account> { creditAccount }, creditInfo));

            }

            // All quota accounts share one balance read and one entry; credit A, credit B, quota
            // Q1 and quota Q2 therefore yield three entries.
            var quotaAccounts = accounts.Accounts.Where(account => account.Type == "quota").ToList();
            if (quotaAccounts.Any())
            {
                var quotaInfo = await _httpClientV3.GetAsync<QuotaInfo>($"users/{user.Id}/accounts/quota/balance");
                user.Balances.Add(new AccountBalanceInfo("quota", quotaAccounts, quotaInfo));
            }
        }
    }
}
