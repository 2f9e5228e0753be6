using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Pelrarel.Config;
using Pelrarel.Shared.Api;
using Pelrarel.Shared.Misc;
using EVLEVAN.Logging;
using Newtonsoft.Json;

namespace Pelrarel.API
{
    /// <summary>
    /// HTTP API client for agent-to-server communication
    /// </summary>
    public sealed class ApiManager
    {
        private static readonly object _lock = new object();
        private static ApiManager _instance;

        internal HttpClient Client;
        private string _token;

        public static ApiManager Instance
        {
            get
            {
                // The lock keeps concurrent first callers from building two instances and two
                // HttpClients.
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new ApiManager();
                }

                return _instance;
            }
        }

        private ApiManager()
        {
            Logger.Instance.Initialize(Constants.AgentLogName, 30, true);
            Client = new HttpClient();
        }

        /// <summary>
        /// Must run before any request; until then the Authorization header carries "Bearer " with
        /// no token.
        /// </summary>
        public void Initialize(string token)
        {
            _token = token;
        }

        /// <summary>
        /// Gets the account status
        /// </summary>
        public async Task<AccountStatus> GetAccountStatus()
        {
            return await MakeRequest<AccountStatus>(Constants.ApiGetAccountStatus);
        }

        /// <summary>
        /// Gets the PelraRel settings
        /// </summary>
        public async Task<PelraRelSettings> GetPelraRelSettings()
        {
            return await MakeRequest<PelraRelSettings>(Constants.ApiGetPelraRelSettings);
        }

        private async Task<T> MakeRequest<T>(string requestUri)
        {
            using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, Constants.Hostname + requestUri))
            {
                httpRequestMessage.Headers.Add("Authorization", $"Bearer {_token}");
                httpRequestMessage.Headers.Add("Accept", "application/json");
                // The server sees this machine's name as the agent identity.
                httpRequestMessage.Headers.Add("agent-id", Environment.MachineName);

                var responseMessage = await Client.SendAsync(httpRequestMessage);

                // Success is 200 to 202 or 204 only; 203 and other 2xx codes fall through to the
                // default-return path below.
                if (responseMessage.StatusCode >= HttpStatusCode.OK && responseMessage.StatusCode <= HttpStatusCode.Accepted || responseMessage.StatusCode == HttpStatusCode.NoContent)
                {
                    var msgContentString = await responseMessage.Content.ReadAsStringAsync();
                    return FromJson<T>(msgContentString);
                }

                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.Instance.Log($"MakeRequest with: {requestUri}", LogLevel.Debug);
                    Logger.Instance.Log("Unauthorized access", LogLevel.Debug);
                    var responseMessageContentString = await responseMessage.Content.ReadAsStringAsync();
                    // Only 401 throws, carrying the response body as the exception message.
                    throw new System.UnauthorizedAccessException(responseMessageContentString);
                }

                var body = await responseMessage.Content.ReadAsStringAsync();
                Logger.Instance.Log($"MakeRequest with: {requestUri}", LogLevel.Debug);
                Logger.Instance.Log($"MakeRequest returned Status: {responseMessage.StatusCode.ToString()} {body}", LogLevel.Debug);
                // Any status other than success or 401 yields default(T), null for reference
                // types, so callers must check for null rather than catch.
                return default(T);
            }
        }

        private T FromJson<T>(string json)
        {
            var jsonSerializerSettings = new JsonSerializerSettings();
            // JSON nulls are skipped, so members of T keep their initialized values.
            jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            return JsonConvert.DeserializeObject<T>(json, jsonSerializerSettings);
        }
    }
}
