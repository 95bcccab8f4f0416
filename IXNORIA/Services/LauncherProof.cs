using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXNORIA.Services
{
    public class LauncherProofBuilder
    {
        public static string SessionProofKey { get; set; } = "";

        public static LauncherProofPayload BuildProof(
            string mode,
            string playerName,
            string playerId,
            string sessionToken,
            string launcherExecutablePathOrHash,
            string launcherVersion,
            string hwid,
            string challengeValue,
            string challengeSession,
            string ephemeralSecret = null)
        {
            string launcherHash = ResolveLauncherHash(launcherExecutablePathOrHash);

            string baseSecret = Secrets.LauncherProofSecret;
            if (string.IsNullOrEmpty(baseSecret))
                baseSecret = SessionProofKey;
            if (string.IsNullOrEmpty(baseSecret))
                baseSecret = ephemeralSecret;
            if (string.IsNullOrEmpty(baseSecret))
                return null;

            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string nonce = CreateNonceHex(16);
            string canonical = BuildCanonicalString(
                mode,
                playerName,
                playerId,
                sessionToken,
                launcherHash,
                launcherVersion,
                hwid,
                ts,
                nonce,
                challengeValue,
                challengeSession);

            string proofKey = BuildDerivedKey(baseSecret, challengeValue, challengeSession, hwid, launcherVersion, "join-chain");
            string sig = ComputeHmacSha256Hex(proofKey, canonical);

            return new LauncherProofPayload
            {
                launcher_hash = launcherHash,
                launcher_version = launcherVersion,
                launcher_hwid = hwid,
                launcher_ts = ts,
                launcher_nonce = nonce,
                launcher_challenge = challengeValue,
                launcher_session = challengeSession,
                launcher_sig = sig
            };
        }

        public static LauncherProofPayload BuildProof(
            string mode,
            string playerName,
            string playerId,
            string sessionToken,
            string launcherHash,
            string launcherVersion,
            string hwid,
            LauncherChallenge challenge,
            string overrideSecret = null)
        {
            string challengeValue = challenge?.challenge ?? "";
            string challengeSession = challenge?.session_id ?? "";
            string sessionSecret = challenge?.session_secret ?? "";

            return BuildProof(
                mode,
                playerName,
                playerId,
                sessionToken,
                launcherHash,
                launcherVersion,
                hwid,
                challengeValue,
                challengeSession,
                !string.IsNullOrEmpty(overrideSecret) ? overrideSecret : sessionSecret
            );
        }

        public static LauncherProofPayload BuildConfigProof(
            string launcherExecutablePathOrHash,
            string launcherVersion,
            string hwid,
            string challengeValue,
            string challengeSession,
            string ephemeralSecret = null)
        {
            string launcherHash = ResolveLauncherHash(launcherExecutablePathOrHash);
            if (string.IsNullOrWhiteSpace(launcherHash)) launcherHash = "NO_HASH";
            if (string.IsNullOrWhiteSpace(launcherVersion)) launcherVersion = "unknown";
            if (string.IsNullOrWhiteSpace(hwid)) hwid = "unknown";

            string baseSecret = null;
            if (!string.IsNullOrEmpty(ephemeralSecret))
            {
                baseSecret = ephemeralSecret;
            }
            else
            {
                string compileTimeSecret = Secrets.LauncherConfigSecret;
                if (!string.IsNullOrEmpty(compileTimeSecret))
                {
                    baseSecret = compileTimeSecret;
                }
            }

            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string nonce = CreateNonceHex(16);
            string canonical = string.Join("|",
                "CONFIG",
                launcherVersion,
                launcherHash,
                hwid,
                ts,
                nonce,
                (challengeValue ?? "" ).ToUpperInvariant(),
                challengeSession ?? ""
            );

            string proofKey = BuildDerivedKey(baseSecret ?? "", challengeValue, challengeSession, hwid, launcherVersion, "config");
            string sig = ComputeHmacSha256Hex(proofKey, canonical);

            return new LauncherProofPayload
            {
                launcher_version = launcherVersion,
                launcher_hash = launcherHash,
                launcher_hwid = hwid,
                launcher_ts = ts,
                launcher_nonce = nonce,
                launcher_challenge = challengeValue,
                launcher_session = challengeSession,
                launcher_sig = sig
            };
        }

        public static string BuildCanonicalString(
            string mode,
            string playerName,
            string playerId,
            string sessionToken,
            string launcherHash,
            string version,
            string hwid,
            string ts,
            string nonce,
            string challenge,
            string challengeSession)
        {
            return string.Join("|",
                (mode ?? "").Trim().ToLowerInvariant(),
                (playerName ?? "").Trim(),
                (playerId ?? "").Trim(),
                (sessionToken ?? "").Trim(),
                (launcherHash ?? "").Trim().ToUpperInvariant(),
                (version ?? "").Trim(),
                (hwid ?? "").Trim().ToUpperInvariant(),
                (ts ?? "").Trim(),
                (nonce ?? "").Trim().ToUpperInvariant(),
                (challenge ?? "").Trim().ToUpperInvariant(),
                (challengeSession ?? "").Trim()
            );
        }

        public static string BuildDerivedKey(string baseSecret, string challenge, string challengeSession, string hwid, string version, string purpose)
        {
            string derived = string.Join("|",
                (challenge ?? "").Trim().ToUpperInvariant(),
                (challengeSession ?? "").Trim(),
                (hwid ?? "").Trim().ToUpperInvariant(),
                (version ?? "").Trim(),
                (purpose ?? "").Trim().ToLowerInvariant()
            );
            return ComputeHmacSha256Hex(baseSecret, derived);
        }

        public static string ComputeHmacSha256Hex(string secret, string data)
        {
            var keyBytes = Encoding.UTF8.GetBytes(secret ?? "");
            var dataBytes = Encoding.UTF8.GetBytes(data ?? "");

            using (var hmac = new HMACSHA256(keyBytes))
            {
                var hash = hmac.ComputeHash(dataBytes);
                return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            }
        }

        public static string CreateNonceHex(int byteCount)
        {
            var bytes = new byte[Math.Max(8, byteCount)];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToUpperInvariant();
        }

        private static string ResolveLauncherHash(string pathOrHash)
        {
            if (string.IsNullOrWhiteSpace(pathOrHash)) return "NO_HASH";
            if (pathOrHash.Length == 64 && !pathOrHash.Contains("\\") && !pathOrHash.Contains("/"))
            {
                return pathOrHash.Trim().ToUpperInvariant();
            }
            try
            {
                if (File.Exists(pathOrHash))
                {
                    using (var stream = File.OpenRead(pathOrHash))
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(stream);
                        return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                    }
                }
            }
            catch { }
            return pathOrHash.Trim().ToUpperInvariant();
        }
    }
}
