/*
 * Logs a player out by posting a JSON body with mode "logout" to a configured auth endpoint, and
 * defines the shape of that payload. SessionService needs both an HttpClient and the endpoint URL
 * at construction and rejects null for either.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IXNORIA.Services
{
    public sealed class LogoutRequestPayload
    {
        [JsonProperty("mode")]
        public string mode { get; set; }
        [JsonProperty("player_id")]
        public string player_id { get; set; }
        [JsonProperty("player_name")]
        public string player_name { get; set; }
    }

    public sealed class SessionService
    {
        private readonly HttpClient _authHttp;
        private readonly string _urlAuthToken;

        public SessionService(HttpClient authHttp, string urlAuthToken)
        {
            _authHttp = authHttp ?? throw new ArgumentNullException(nameof(authHttp));
            _urlAuthToken = urlAuthToken ?? throw new ArgumentNullException(nameof(urlAuthToken));
        }

        /// <summary>
        /// Returns true only when the server answers with a success status and a trimmed body equal
        /// to LOGOUT_OK, ignoring case. Timeouts, network errors and any other reply give false
        /// instead of throwing.
        /// </summary>
        public async Task<bool> LogoutByPlayerAsync(string playerId, string playerName, int timeoutMs = 1200)
        {
            playerId = (playerId ?? string.Empty).Trim();
            playerName = (playerName ?? string.Empty).Trim();

            // With neither an id nor a name there is nothing to log out, so this counts as success
            // and no request is sent.
            if (string.IsNullOrWhiteSpace(playerId) && string.IsNullOrWhiteSpace(playerName))
            {
                return true;
            }

            try
            {
                // The token cancels the POST after timeoutMs (1200 ms by default); the body read
                // that follows does not get this token.
                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    var body = new LogoutRequestPayload
                    {
                        mode = "logout",
                        player_id = playerId,
                        player_name = playerName
                    };

                    using (var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
                    using (var response = await _authHttp.PostAsync(_urlAuthToken, content, cts.Token))
                    {
                        var raw = (await response.Content.ReadAsStringAsync() ?? string.Empty).Trim();
                        if (!response.IsSuccessStatusCode)
                        {
                            return false;
                        }

                        return raw.Equals("LOGOUT_OK", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
