/*
 * Obtains OAuth access tokens by posting to the "auth/token" endpoint of the v2 client, for three
 * grant types. It installs the current token as the Bearer Authorization header on both the v2 and
 * v3 clients. RefreshTokenAsync first registers a fresh API key and secret through the v3
 * "clients" endpoint when the settings ask for it, then dispatches on TokenType to one refresh
 * method. Every refresh method takes the same one-slot semaphore and reuses its cached token while
 * that token reports IsValid. Otherwise it removes the v2 header and requests a new token. The
 * headers are shared, so whichever refresh ran last decides the token both clients send.
 */
namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    using FennoNo.SmartJobManager.Library.ApiModels;
    using FennoNo.SmartJobManager.Library.Session;

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class TokenManager
    {

        #region Constants

        // This StoreApi app credentials used to call registered/trusted applications api
        private const string SjmSoftwareId = "YOUR_SOFTWARE_ID";
        private const string SjmSoftwareSecret = "YOUR_SOFTWARE_SECRET";

        #endregion

        #region Fields

        /// <summary>
        /// Initial and maximum count of 1 serializes all three refresh paths. A caller that waits
        /// behind an in-flight request then usually finds the new cached token instead of posting a
        /// second request.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim;

        private readonly FennoNoApiClient _httpClientV2;
        private readonly FennoNoApiClient _httpClientV3;

        /// <summary>
        /// One cached token per grant type, reused until it stops reporting IsValid.
        /// </summary>
        private OauthTokenModel _tokenModelClientCredentials;
        private OauthTokenModel _tokenModelLoginInfo;
        private OauthTokenModel _tokenModelTrustedUser;
        /// <summary>
        /// Remembers the last login information, so a later LoginInfo refresh without new
        /// information can request a token again.
        /// </summary>
        private AuthInfo _actualAuthenticationInformation;

        #endregion

        #region Constructors and Destructors

        public TokenManager(FennoNoApiClient httpClientV2, FennoNoApiClient httpClientV3)
        {
            this._semaphoreSlim = new SemaphoreSlim(1, 1);
            this._httpClientV2 = httpClientV2;
            this._httpClientV3 = httpClientV3;
        }

        #endregion

        #region Public Methods And Operators

        /// <summary>
        /// Key conversion runs before the refresh because the refresh sends
        /// UniversalSettings.ApiKey and ApiSecret, which RequestNewCredentials replaces. The flag
        /// is cleared only after registration succeeds, so a failed registration is retried on the
        /// next call.
        /// </summary>
        public async Task RefreshTokenAsync(TokenType tokenType, AuthInfo newAuthenticationInformation = null)
        {
            if (UniversalSettings.NeedsConversionToScKey)
            {
                await RequestNewCredentials();
                UniversalSettings.NeedsConversionToScKey = false;
            }

            try
            {
                await this.RefreshTokenInner(tokenType, newAuthenticationInformation);
            }
            catch (SmartJobManagerApiException se) when (se.ErrorResponse.Error == "invalid_api_key")
            {
                UniversalSettings.IsAuthenticating = false;
                UniversalSettings.ResetServerSettings();
                SessionManager.OnServerSettingsChanged();

                throw;
            }
        }

        /// <summary>
        /// Clears the login-info and trusted-user caches and the stored login information, but not
        /// the client-credentials token or the headers already set. A later LoginInfo refresh must
        /// therefore be given new AuthInfo, or it throws InvalidOperationException.
        /// </summary>
        public void InvalidateToken()
        {
            this._tokenModelLoginInfo = null;
            this._actualAuthenticationInformation = null;
            this._tokenModelTrustedUser = null;
        }

        #endregion

        #region Methods

        private async Task RefreshTokenInner(TokenType tokenType, AuthInfo newAuthenticationInformation)
        {

            // ClientCredentials needs no user, TrustedUser takes the username from the current
            // session, and LoginInfo uses the passed or stored AuthInfo. Any other value throws
            // ArgumentException.
            switch (tokenType)
            {
                case TokenType.ClientCredentials:
                    await this.RefreshTokenClientCredentials();
                    break;

                case TokenType.TrustedUser:
                    await this.RefreshTokenTrustedUser(SessionManager.CurrentSession.User.Username);
                    break;

                // Initializing session info - CW needs to refresh the token at first
                case TokenType.LoginInfo:
                    await this.RefreshTokenLoginInfo(newAuthenticationInformation);
                    break;

                default:
                    throw new ArgumentException($"Token {tokenType} is not supported.", nameof(tokenType));
            }
        }

        private async Task RefreshTokenClientCredentials()
        {
            await this._semaphoreSlim.WaitAsync();

            try
            {
                // A cached valid token is put back on both clients, because another grant may have
                // overwritten the headers since it was issued.
                if (this._tokenModelClientCredentials != null && this._tokenModelClientCredentials.IsValid)
                {
                    this.UpdateAuthorizationHeader(this._httpClientV2, this._tokenModelClientCredentials.AccessToken);
                    this.UpdateAuthorizationHeader(this._httpClientV3, this._tokenModelClientCredentials.AccessToken);
                    return;
                }

                // Only the v2 client, which sends the token request, is stripped. The v3 client
                // keeps its previous header until the new token is set below.
                this.RemoveAuthorizationHeader(this._httpClientV2);

                this._tokenModelClientCredentials = await this._httpClientV2.PostAsync<OauthTokenModel>(
                                                      "auth/token",
                                                      new OAuthDataModel
                                                          {
                                                              ClientId = UniversalSettings.ApiKey,
                                                              ClientSecret = UniversalSettings.ApiSecret,
                                                              GrantType = "client_credentials",
                                                              Scope = "users jobs queues jobs.process credit"
                                                          },
                                                      throwExceptionOnIgnoreCodes: true,
                                                      HttpStatusCode.BadRequest,
                                                      HttpStatusCode.Unauthorized);

                // A null response becomes an exception. The cache then stays null, so the next
                // call posts again.
                if (this._tokenModelClientCredentials == null)
                {
                    throw new SmartJobManagerApiException("client_credentials authentication failed or timeout");
                }

                this.UpdateAuthorizationHeader(this._httpClientV2, this._tokenModelClientCredentials.AccessToken);
                this.UpdateAuthorizationHeader(this._httpClientV3, this._tokenModelClientCredentials.AccessToken);
            }
            finally
            {
                this._semaphoreSlim.Release();
            }
        }

        private async Task RefreshTokenTrustedUser(string userName)
        {
            await this._semaphoreSlim.WaitAsync();

            try
            {
                // The check runs inside the try block, so the finally block still releases the
                // semaphore when it throws.
                if (string.IsNullOrEmpty(userName))
                {
                    throw new InvalidOperationException("Username must be provided");
                }

                if (this._tokenModelTrustedUser != null && this._tokenModelTrustedUser.IsValid)
                {
                    this.UpdateAuthorizationHeader(this._httpClientV2, this._tokenModelTrustedUser.AccessToken);
                    this.UpdateAuthorizationHeader(this._httpClientV3, this._tokenModelTrustedUser.AccessToken);
                    return;
                }

                this.RemoveAuthorizationHeader(this._httpClientV2);

                // Same request as the client-credentials grant, plus the username and the extra
                // "impersonate" scope.
                this._tokenModelTrustedUser = await this._httpClientV2.PostAsync<OauthTokenModel>(
                                                      "auth/token",
                                                      new OAuthDataModel
                                                          {
                                                              ClientId = UniversalSettings.ApiKey,
                                                              ClientSecret = UniversalSettings.ApiSecret,
                                                              GrantType = "trusted_user",
                                                              UserName = userName,
                                                              Scope = "users jobs queues jobs.process credit impersonate"
                                                          },
                                                      throwExceptionOnIgnoreCodes: true,
                                                      HttpStatusCode.BadRequest,
                                                      HttpStatusCode.Unauthorized);

                if (this._tokenModelTrustedUser == null)
                {
                    throw new SmartJobManagerApiException("client_credentials authentication failed or timeout");
                }

                this.UpdateAuthorizationHeader(this._httpClientV2, this._tokenModelTrustedUser.AccessToken);
                this.UpdateAuthorizationHeader(this._httpClientV3, this._tokenModelTrustedUser.AccessToken);
            }
            finally
            {
                this._semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// New AuthInfo always forces a fresh request, even if the cached token is still valid.
        /// Without new AuthInfo, a valid cached token is reused. An expired one is requested again
        /// with the stored AuthInfo. Example: login with info A gets token T1; after T1 expires, a
        /// call with null posts again with A.
        /// </summary>
        private async Task RefreshTokenLoginInfo(AuthInfo newAuthenticationInformation)
        {
            await this._semaphoreSlim.WaitAsync();

            try
            {
                OauthTokenModel result = this._tokenModelLoginInfo;
                // Throws only when nothing was ever supplied, or after InvalidateToken cleared the
                // stored information.
                if (this._actualAuthenticationInformation == null && newAuthenticationInformation == null)
                {
                    throw new InvalidOperationException("Authentication information must be provided.");
                }

                if (newAuthenticationInformation != null)
                {
                    this._actualAuthenticationInformation = newAuthenticationInformation;
                }
                else if (result != null && result.IsValid)
                {
                    this.UpdateAuthorizationHeader(this._httpClientV2, result.AccessToken);
                    this.UpdateAuthorizationHeader(this._httpClientV3, result.AccessToken);
                    return;
                }

                this.RemoveAuthorizationHeader(this._httpClientV2);

                result = await this._httpClientV2.PostAsync<OauthTokenModel>(
                                                      "auth/token",
                                                      new OAuthDataModel
                                                          {
                                                              ClientId = UniversalSettings.ApiKey,
                                                              ClientSecret = UniversalSettings.ApiSecret,
                                                              GrantType = "login_info",
                                                              Scope = "users jobs queues jobs.process credit",
                                                              LoginInfo = this._actualAuthenticationInformation
                                                          },
                                                      throwExceptionOnIgnoreCodes: true,
                                                      HttpStatusCode.BadRequest,
                                                      HttpStatusCode.Unauthorized);

                if (result == null)
                {
                    // The cache is cleared on failure, but the stored AuthInfo has already been
                    // replaced by the new information. A later null-argument call therefore
                    // retries with it.
                    this._tokenModelLoginInfo = null;
                    throw new SmartJobManagerApiException("login_info authentication failed or timeout");
                }

                this.UpdateAuthorizationHeader(this._httpClientV2, result.AccessToken);
                this.UpdateAuthorizationHeader(this._httpClientV3, result.AccessToken);

                // The token is cached only after both headers carry it.
                this._tokenModelLoginInfo = result;
            }
            finally
            {
                this._semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Assigning Authorization replaces any header already present on the client.
        /// </summary>
        private void UpdateAuthorizationHeader(HttpClient client, string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Removes the header only when present, so calling this with no header set does nothing.
        /// </summary>
        private void RemoveAuthorizationHeader(HttpClient client)
        {
            if (client.DefaultRequestHeaders.Contains("Authorization"))
            {
                client.DefaultRequestHeaders.Remove("Authorization");
            }
        }

        // After adding converter to get credentials from api
        private async Task RequestNewCredentials()
        {
            // A separate client for the v3 base address built from the configured server address
            // and port. Its headers never touch the two shared clients.
            var httpClientForClientCreation = new FennoNoApiClient(
                $"https://{UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}/api/v3/");

            // HTTP Basic credentials: base64 of "id:secret" encoded as UTF-8.
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{SjmSoftwareId}:{SjmSoftwareSecret}"));
            httpClientForClientCreation.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

            var registrationRequest = new ClientsRequest() { ClientName = "SJM", SoftwareId = SjmSoftwareId, SoftwareVersion = "8.2", Scope = "users jobs queues jobs.process credit impersonate" };

            var result = await httpClientForClientCreation.PostAsync<ClientsResponse>("clients", registrationRequest);

            // The returned client id and secret replace the key pair that every later token
            // request sends.
            UniversalSettings.UpdateApiKeyAndSecret(result.ClientId, result.ClientSecret);
        }

        #endregion
    }
}
