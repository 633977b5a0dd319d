/*
 * Sends JSON requests to one API base URL and turns the replies into typed results. Each verb
 * method goes through CallMethod, which attaches the body and the session language and retries 503
 * replies at one-second intervals. It then hands the response to ExtractResult for status checks
 * and deserialization. Status codes a caller lists as ignored come back as
 * SmartJobManagerApiException, which becomes a logged default result or is rethrown. Other
 * failures raise an error popup unless they are timeouts or transport errors.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Linq;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class FennoNoApiClient : HttpClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FennoNoApiClient));

        public FennoNoApiClient(string baseUrl)
        {
            BaseAddress = new Uri(baseUrl);
            // A request still running after 15 seconds is cancelled, which surfaces as
            // TaskCanceledException and so skips the error popup.
            Timeout = TimeSpan.FromSeconds(15);

            ServicePointManager.ServerCertificateValidationCallback = ValidateFennoNoCertificate;

            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            DefaultRequestHeaders.Add("User-Agent", "LPMS");

            var defaultSettings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };

            defaultSettings.Converters.Add(new FieldConverter());
            // Sets process-wide defaults for every JsonConvert call, so request bodies are
            // camelCased with nulls left out and Field values go through FieldConverter. Each new
            // client sets these defaults again.
            JsonConvert.DefaultSettings = () => defaultSettings;
        }

        /// <summary>
        /// The body is read first so it can go into whichever exception is thrown.
        /// </summary>
        private async Task<T> ExtractResult<T>(HttpResponseMessage response, params HttpStatusCode[] ignoreCodes)
        {
            string jsonString = await response.Content.ReadAsStringAsync();

            // Ignored codes are checked before the success range, so even a listed 2xx code such
            // as 205 ends in an exception. That exception carries the parsed error body, or none
            // if the body does not parse.
            if (ignoreCodes.ToList().Contains(response.StatusCode))
            {
                ErrorResponse er;

                try
                {
                    er = JsonConvert.DeserializeObject<ErrorResponse>(jsonString);
                }
                catch
                {
                    throw new SmartJobManagerApiException(jsonString, response.StatusCode, null);
                }
                throw new SmartJobManagerApiException(jsonString, response.StatusCode, er);
            }

            // Any other code outside 200 to 299 throws with the raw body as the message, and
            // ExceptionHandler later reads the error description from that message.
            if (response.StatusCode < HttpStatusCode.OK || response.StatusCode >= HttpStatusCode.MultipleChoices)
            {
                throw new ArgumentException(jsonString);
            }

            return JsonConvert.DeserializeObject<T>(jsonString);
        }

        private async Task<T> CallMethod<T>(HttpMethod method, string url, object data, bool throwExceptionOnIgnoreCodes, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(method, url, data, 1, throwExceptionOnIgnoreCodes, ignoreCodes);
        }

        /// <summary>
        /// timesTried starts at 1. On tries 1 to 4, 503 is added to the ignored codes, so it
        /// arrives as SmartJobManagerApiException and is retried after a second. On try 5 it is not
        /// added, so a fifth 503 fails as an ordinary error. Four 503 replies followed by a 200
        /// therefore cost five requests and about four seconds.
        /// </summary>
        private async Task<T> CallMethod<T>(HttpMethod method, string url, object data, int timesTried, bool throwExceptionOnIgnoreCodes, params HttpStatusCode[] ignoreCodes)
        {
            var localIgnoreCodes = ignoreCodes;

            try
            {
                if (timesTried < 5 && !ignoreCodes.Contains(HttpStatusCode.ServiceUnavailable))
                {
                    var list = ignoreCodes.ToList();
                    list.Add(HttpStatusCode.ServiceUnavailable);
                    localIgnoreCodes = list.ToArray();
                }
                var httpRequest = new HttpRequestMessage(method, url);
                if (data != null)
                    httpRequest.Content = new JsonContent(data);

                // Without a session no Accept-Language header is sent; with one, the user's
                // language is added without header validation.
                if (SessionManager.CurrentSession != null)
                    httpRequest.Headers.TryAddWithoutValidation("Accept-Language", SessionManager.CurrentSession.User.Lang);

                var response = await SendAsync(httpRequest);

                return await ExtractResult<T>(response, localIgnoreCodes);
            }
            catch (SmartJobManagerApiException e)
            {
                //retry on 503
                if (e.StatusCode == HttpStatusCode.ServiceUnavailable && timesTried <= 5)
                {
                    await Task.Delay(1000);
                    // The retry passes the caller's original ignore codes, so the 503 handling is
                    // worked out again for the new try count.
                    return await CallMethod<T>(method, url, data, timesTried + 1, throwExceptionOnIgnoreCodes, ignoreCodes);
                }

                // With throwing off, an ignored code yields default(T) after logging, such as null
                // for a 404 on a user lookup.
                if (throwExceptionOnIgnoreCodes)
                {
                    throw;
                }

                return ExceptionHandler<T>(e, false, url);
            }
            catch (Exception e)
            {
                // Timeouts and connection failures propagate without a popup; anything else, such
                // as a non-2xx reply, shows a popup before being rethrown.
                var showNotification = !(e is TaskCanceledException) && !(e is HttpRequestException);

                if (!showNotification)
                {
                    throw e;
                }

                // The server's error is shown, and the caller still sees the failure.
                ExceptionHandler<T>(e, showNotification, url);
                throw;
            }
        }




        /// <summary>
        /// Logs the failure with its URL and returns default(T); when showNotification is set, it
        /// first builds a popup from the server's error description.
        /// </summary>
        private static T ExceptionHandler<T>(Exception ex, bool showNotification, string url)
        {
            if (showNotification)
            {
                var netError = "Internal error.";

                try
                {
                    // Reads the "description" field when the message is a JSON error body;
                    // otherwise the generic text stays and the parse failure is logged.
                    netError = ((dynamic)JObject.Parse(ex.Message)).description;
                }
                catch (Exception e)
                {
                    log.Error("Error on server that could not be deserialized", e);
                }

                var popup = new PopupAction()
                {
                    Type = PopupAction.ActionTypes.Error,
                    Title = "Error",
                    Text = netError + "\r\n" + SessionManager.LanguageController.GetTranslation("ContactAdministrator")
                };

                // The popup is started on a pool thread and not awaited, so the request path
                // continues at once.
                Task.Run(() =>
                {
                    Notification.JobManager.ShowNotification(popup);
                });
            }

            log.Error($"Error on server calling endpoint '{url}'.", ex);
            return default;
        }


        public async Task<T> GetAsync<T>(string url, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Get, url, null, false, ignoreCodes);
        }

        public async Task<T> PostAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Post, url, data, false, ignoreCodes);
        }

        /// <summary>
        /// Lets a caller receive ignored codes as exceptions instead of a default result.
        /// </summary>
        public async Task<T> PostAsync<T>(string url, object data, bool throwExceptionOnIgnoreCodes, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Post, url, data, throwExceptionOnIgnoreCodes, ignoreCodes);
        }

        public async Task<T> PutAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Put, url, data, false, ignoreCodes);
        }

        public async Task DeleteAsync(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            await CallMethod<object>(HttpMethod.Delete, url, data, false, ignoreCodes);
        }

        public async Task<T> PatchAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(new HttpMethod("PATCH"), url, data, false, ignoreCodes);
        }

        private static bool ValidateFennoNoCertificate(object sender,
            X509Certificate cert, X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) // Server has provided valid certificate
            {
                return true;
            }

            if (cert.Issuer.Contains("fennono.local"))
            {
                return true;
            }

            return false;
        }
    }
}
