/*
 * Defines the JSON request bodies for the launcher's server calls: a challenge request, an auth
 * proof, a heartbeat and a logout. Each class is a plain data holder with settable string
 * properties. Each JsonProperty attribute fixes the wire key to the snake_case name shown, so
 * Newtonsoft.Json keeps emitting those keys even if a C# property is renamed. No logic lives here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace IXNORIA
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class ChallengeRequestPayload
    {
        [JsonProperty("mode")]
        public string mode { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class AuthProofRequestPayload
    {
        [JsonProperty("mode")]
        public string mode { get; set; }

        [JsonProperty("player_name")]
        public string player_name { get; set; }

        [JsonProperty("launcher_hash")]
        public string launcher_hash { get; set; }

        [JsonProperty("launcher_version")]
        public string launcher_version { get; set; }

        [JsonProperty("launcher_hwid")]
        public string launcher_hwid { get; set; }

        [JsonProperty("launcher_ts")]
        public string launcher_ts { get; set; }

        [JsonProperty("launcher_nonce")]
        public string launcher_nonce { get; set; }

        [JsonProperty("launcher_challenge")]
        public string launcher_challenge { get; set; }

        [JsonProperty("launcher_session")]
        public string launcher_session { get; set; }

        [JsonProperty("launcher_sig")]
        public string launcher_sig { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class HeartbeatRequestPayload
    {
        [JsonProperty("mode")]
        public string mode { get; set; }

        [JsonProperty("player_id")]
        public string player_id { get; set; }

        [JsonProperty("player_name")]
        public string player_name { get; set; }

        [JsonProperty("session_token")]
        public string session_token { get; set; }

        [JsonProperty("launcher_hash")]
        public string launcher_hash { get; set; }

        [JsonProperty("launcher_version")]
        public string launcher_version { get; set; }

        [JsonProperty("launcher_hwid")]
        public string launcher_hwid { get; set; }

        [JsonProperty("launcher_ts")]
        public string launcher_ts { get; set; }

        [JsonProperty("launcher_nonce")]
        public string launcher_nonce { get; set; }

        [JsonProperty("launcher_challenge")]
        public string launcher_challenge { get; set; }

        [JsonProperty("launcher_session")]
        public string launcher_session { get; set; }

        [JsonProperty("launcher_sig")]
        public string launcher_sig { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class LogoutWithSessionRequestPayload
    {
        [JsonProperty("mode")]
        public string mode { get; set; }

        [JsonProperty("player_id")]
        public string player_id { get; set; }

        [JsonProperty("player_name")]
        public string player_name { get; set; }

        [JsonProperty("session_token")]
        public string session_token { get; set; }
    }
}
