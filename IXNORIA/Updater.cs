/*
 * Decides at startup whether the launcher may run. CheckIntegrity fetches a JSON status document
 * and stops on a maintenance flag; it also compares the remote "latest" version with the running
 * assembly's version and opens the update page when the remote one is newer. FetchServeAsync
 * obtains that document by plain GET when the serve URL ends in /version. Otherwise it POSTs a
 * proof signed with HMAC-SHA256 over the executable hash, version, hardware id, timestamp, nonce
 * and a server challenge, falling back to a plain GET. All HTTP clients share one lazily created
 * handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXNORIA.Services;

namespace IXNORIA {
    public class Updater {
        /// <summary>
        /// Created once by GetHandler and reused by every HttpClient; clients are built with
        /// disposeHandler false, so disposing a client leaves the handler alive.
        /// </summary>
        private static HttpClientHandler sharedHandler;

        private static readonly object handlerLock = new object();

        /// <summary>
        /// Recomputed by StringProtector.Decrypt on every access, including several times within
        /// one FetchServeAsync call.
        /// </summary>
        private static string ServeUrl {
            get {
                return StringProtector.Decrypt(new byte[]
                {
                    49, 186, 123, 133, 123, 172, 53, 171, 228, 60,
                    221, 130, 156, 88, 198, 61, 77, 210, 161, 153,
                    193, 138, 213, 220, 57, 247, 139, 117, 240, 15,
                    246, 201, 132, 188, 26, 179, 214, 77, 182, 63,
                    126, 109, 249, 184, 62, 142, 88, 1
                });
            }
        }

        private static string ChallengeUrl {
            get {
                return StringProtector.Decrypt(new byte[]
                {
                    107, 193, 236, 27, 103, 70, 28, 246, 38, 5,
                    155, 250, 102, 116, 8, 152, 21, 36, 113, 163,
                    133, 203, 174, 233, 81, 129, 174, 212, 185, 120,
                    9, 194, 207, 158, 53, 246, 194, 70, 138, 56,
                    141, 69, 47, 85, 78, 106, 71, 80, 178, 161,
                    227, 212, 76, 125, 115, 94, 198, 137, 225, 100,
                    90, 213, 119, 5
                });
            }
        }

        private static Version GetCurrentVersion() {
            try {
                // Prefers the entry assembly's informational version (the executing assembly's
                // when there is no entry assembly) and drops build metadata after '+', so
                // "1.4.2+abc" becomes "1.4.2" and then 1.4.2.0.
                string infoVer = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(infoVer)) {
                    string clean = infoVer.Split('+')[0].Trim();
                    return ParseVersion(clean);
                }
            } catch {
            }
            // Reached when the attribute is missing or blank, or when reading it throws.
            return ParseVersion(Application.ProductVersion);
        }

        private static HttpClientHandler GetHandler() {
            if (sharedHandler != null) {
                return sharedHandler;
            }
            // The second null check inside the lock makes concurrent first callers share one
            // handler instead of each creating one.
            lock (handlerLock) {
                if (sharedHandler != null) {
                    return sharedHandler;
                }
                sharedHandler = new HttpClientHandler {
                    AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate),
                    AllowAutoRedirect = true,
                    MaxAutomaticRedirections = 3,
                    SslProtocols = (SslProtocols.Tls13 | SslProtocols.Tls12)
                };
                return sharedHandler;
            }
        }

        public async Task<bool> CheckIntegrity() {
            // Up to three attempts, where any exception (network, timeout or bad JSON) counts as a
            // failure. Maintenance and update outcomes return false at once without retrying.
            for (int attempt = 1; attempt <= 3; attempt++) {
                try {
                    HttpClientHandler handler = GetHandler();
                    using (HttpClient client = new HttpClient(handler, disposeHandler: false)) {
                        client.Timeout = TimeSpan.FromSeconds(12.0);
                        string body = await FetchServeAsync(client).ConfigureAwait(false);
                        JObject data = JObject.Parse(body);
                        // A missing "maint" key reads as null and counts as no maintenance.
                        bool maintenance = data.Value<bool?>("maint") ?? false;
                        if (maintenance) {
                            MessageBox.Show(data.Value<string>("msg") ?? "Service temporarily unavailable.", "Maintenance", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            return false;
                        }
                        Version current = GetCurrentVersion();
                        Version remote = ParseVersion(data.Value<string>("latest") ?? "");
                        string url = (data.Value<string>("url") ?? "").Trim();
                        if (remote > current) {
                            MessageBox.Show("A newer patch was found. The update page will open now.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            if (!string.IsNullOrWhiteSpace(url)) {
                                OpenUrl(url);
                            }
                            return false;
                        }
                    }
                    // Reached only when the document parsed and no newer version exists; the loop
                    // exits and the method returns true.
                    break;
                } catch {
                }
                if (attempt < 3) {
                    // Waits 800 ms after the first failure and 1600 ms after the second; the third
                    // failure shows the error and returns false.
                    await Task.Delay(800 * attempt).ConfigureAwait(false);
                    continue;
                }
                MessageBox.Show("Unable to verify the launcher right now. The protected serve channel is unavailable.", "Security", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        private static Version ParseVersion(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return new Version(0, 0, 0, 0);
            }
            value = value.Trim().TrimStart('v', 'V');
            string[] parts = value.Split('.');
            if (parts.Length == 3) {
                value += ".0";
            }
            if (parts.Length == 2) {
                value += ".0.0";
            }
            if (parts.Length == 1) {
                value += ".0.0.0";
            }
            Version result;
            if (!Version.TryParse(value, out result)) {
                return new Version(0, 0, 0, 0);
            }
            return result;
        }

        private static async Task<string> FetchServeAsync(HttpClient client) {
            // A URL ending in /version is first tried as a plain GET; if that GET fails, control
            // falls through to the signed POST.
            if (ServeUrl.EndsWith("/version", StringComparison.OrdinalIgnoreCase)) {
                try {
                    return await client.GetStringAsync(ServeUrl).ConfigureAwait(false);
                } catch {
                }
            }
            try {
                // The proof fields are the SHA-256 of the running executable, a three-part version
                // such as 1.4.2, the hardware id, Unix seconds and a 32-character hex nonce built
                // from 16 random bytes.
                string hash = StringProtector.Sha256FileHex(Application.ExecutablePath);
                string version = GetCurrentVersion().ToString(3);
                string hwid = HardwareId.Get();
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string nonce = CreateNonce(16);
                // If all challenge attempts fail, the exception is caught by the outer catch,
                // skipping the POST and going straight to the plain GET at the end.
                LauncherChallenge challenge = await FetchChallengeAsync(client).ConfigureAwait(false);
                string challengeText = challenge?.challenge ?? "";
                string sid = challenge?.session_id ?? "";
                string secret = challenge?.session_secret ?? "";
                // A session secret returned with the challenge takes precedence;
                // Secrets.LauncherConfigSecret is used only when none came back.
                string signingSecret = string.IsNullOrEmpty(secret) ? (Secrets.LauncherConfigSecret ?? string.Empty) : secret;
                // The field order and the upper-cased challenge define exactly what the signature
                // covers, so any change to either changes the signature.
                string message = string.Join("|", "latest", version, hash, hwid, timestamp, nonce, challengeText.ToUpperInvariant(), sid);
                // The signing key is specific to the challenge, session, hardware id, version and
                // the purpose "serve".
                string signingKey = DeriveSigningKey(signingSecret, challengeText, sid, hwid, version, "serve");
                JObject data = new JObject {
                    ["launcher_version"] = version,
                    ["launcher_hash"] = hash,
                    ["launcher_hwid"] = hwid,
                    ["launcher_ts"] = timestamp,
                    ["launcher_nonce"] = nonce,
                    ["launcher_challenge"] = challengeText,
                    ["launcher_session"] = sid,
                    ["launcher_sig"] = ComputeHmac(signingKey, message)
                };
                using (StringContent content = new StringContent(data.ToString(Formatting.None), Encoding.UTF8, "application/json")) {
                    try {
                        HttpResponseMessage response = await client.PostAsync(ServeUrl, content).ConfigureAwait(false);
                        // A non-success status or a POST exception falls through to the plain GET
                        // below, whose exceptions propagate to CheckIntegrity's retry loop.
                        if (response.IsSuccessStatusCode) {
                            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                    } catch {
                    }
                }
            } catch {
            }
            return await client.GetStringAsync(ServeUrl).ConfigureAwait(false);
        }
        /// <summary>
        /// Makes up to three GETs, pausing 600 ms and then 1200 ms between them; a body that
        /// deserializes to null or has ok false counts as a failure. After the third failure the
        /// last exception is rethrown with its original stack trace, so the final throw is not
        /// reached.
        /// </summary>
        private static async Task<LauncherChallenge> FetchChallengeAsync(HttpClient client) {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++) {
                try {
                    string raw = await client.GetStringAsync(ChallengeUrl).ConfigureAwait(false);
                    LauncherChallenge data = JsonConvert.DeserializeObject<LauncherChallenge>(raw);
                    if (data == null || !data.ok) {
                        throw new IOException("Launcher challenge was unavailable.");
                    }
                    return data;
                } catch (Exception ex) {
                    last = ex;
                }
                if (attempt >= 3) {
                    ExceptionDispatchInfo.Capture(last).Throw();
                }
                await Task.Delay(600 * attempt).ConfigureAwait(false);
            }
            throw new IOException("Launcher challenge was unavailable.");
        }
        /// <summary>
        /// Trims each part, upper-cases the challenge and hwid, lower-cases the purpose, treats
        /// null as empty, joins them with '|' and takes an HMAC with the secret. Case or whitespace
        /// differences in the inputs therefore yield the same key.
        /// </summary>
        private static string DeriveSigningKey(string secret, string challenge, string sessionId, string hwid, string version, string purpose) {
            string message = string.Join("|", (challenge ?? "").Trim().ToUpperInvariant(), (sessionId ?? "").Trim(), (hwid ?? "").Trim().ToUpperInvariant(), (version ?? "").Trim(), (purpose ?? "").Trim().ToLowerInvariant());
            return ComputeHmac(secret, message);
        }
        /// <summary>
        /// The length is in bytes, with a minimum of 8; the output has twice as many uppercase hex
        /// characters, so 16 bytes gives 32 characters.
        /// </summary>
        private static string CreateNonce(int length) {
            byte[] nonce = new byte[Math.Max(8, length)];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(nonce);
            }
            return BitConverter.ToString(nonce).Replace("-", "").ToUpperInvariant();
        }
        /// <summary>
        /// Encodes the key and message as UTF-8, treating null as empty, and returns 64 uppercase
        /// hex characters.
        /// </summary>
        private static string ComputeHmac(string key, string message) {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? "");
            byte[] messageBytes = Encoding.UTF8.GetBytes(message ?? "");
            using (HMACSHA256 hmac = new HMACSHA256(keyBytes)) {
                return BitConverter.ToString(hmac.ComputeHash(messageBytes)).Replace("-", "").ToUpperInvariant();
            }
        }
        /// <summary>
        /// Shell execute hands the URL to the default handler; failures are swallowed, so the
        /// update prompt still returns false.
        /// </summary>
        private static void OpenUrl(string url) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
            } catch {
            }
        }
    }
}
