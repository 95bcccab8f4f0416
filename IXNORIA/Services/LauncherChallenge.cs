/*
 * Two JSON shapes mapped by Newtonsoft.Json. LauncherProofPayload names the same launcher_* keys
 * that Updater writes into its signed request body by hand. LauncherChallenge receives the
 * challenge response, whose challenge, session id and session secret Updater feeds into both its
 * key derivation and the signed message.
 */
using Newtonsoft.Json;

namespace IXNORIA.Services {
public sealed class LauncherProofPayload
{
    [JsonProperty("launcher_hash")]  public string launcher_hash  { get; set; }
    [JsonProperty("launcher_version")] public string launcher_version { get; set; }
    [JsonProperty("launcher_hwid")]    public string launcher_hwid    { get; set; }
    [JsonProperty("launcher_ts")]      public string launcher_ts      { get; set; }
    [JsonProperty("launcher_nonce")]   public string launcher_nonce   { get; set; }
    [JsonProperty("launcher_challenge")] public string launcher_challenge { get; set; }
    [JsonProperty("launcher_session")] public string launcher_session { get; set; }
    [JsonProperty("launcher_sig")]     public string launcher_sig     { get; set; }
}

public sealed class LauncherChallenge
{
    /// <summary>
    /// Updater treats a null object, or ok set to false, as an unavailable challenge and retries
    /// the request.
    /// </summary>
    [JsonProperty("ok")]             public bool   ok             { get; set; }
    [JsonProperty("challenge")]      public string challenge      { get; set; }
    [JsonProperty("session_id")]     public string session_id     { get; set; }
    /// <summary>
    /// When this is empty, Updater signs with Secrets.LauncherConfigSecret instead.
    /// </summary>
    [JsonProperty("session_secret")] public string session_secret { get; set; }
    [JsonProperty("expires_in")]     public int    expires_in     { get; set; }
}
}
