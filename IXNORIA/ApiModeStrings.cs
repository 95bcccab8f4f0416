/*
 * Defines fixed strings in two groups: lowercase mode names and uppercase status codes that begin
 * with OK_ or ERROR_. Being const, each value is compiled into every assembly that uses it, so
 * changing one takes effect there only after those assemblies are rebuilt.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using AppProcess = System.Diagnostics.Process;


namespace IXNORIA
{
    public static class ApiModeStrings
    {
        public const string Login = "login";
        public const string Challenge = "challenge";
        public const string Heartbeat = "heartbeat";
        public const string Logout = "logout";
        public const string McLookup = "mc_lookup";
        public const string Version = "version";
        public const string Config = "config";

        /// <summary>
        /// Status codes start here; each one is a whole code except the last.
        /// </summary>
        public const string OkAuthorized = "OK_AUTHORIZED";
        public const string OkHeartbeat = "OK_HEARTBEAT";
        public const string OkChallenge = "OK_CHALLENGE";
        public const string OkMcNone = "OK_MC_NONE";
        public const string OkMc = "OK_MC";
        public const string ErrorPlayerNotFound = "ERROR_PLAYER_NOT_FOUND";
        public const string ErrorNotVerified = "ERROR_NOT_VERIFIED";
        public const string ErrorSessionNotFound = "ERROR_SESSION_NOT_FOUND";
        public const string ErrorInvalidToken = "ERROR_INVALID_TOKEN";
        public const string ErrorInvalidLauncherProof = "ERROR_INVALID_LAUNCHER_PROOF";
        /// <summary>
        /// This one ends in an underscore, so it reads as the start of longer codes; an exact
        /// equality check would match only this bare prefix.
        /// </summary>
        public const string ErrorLauncher = "ERROR_LAUNCHER_";
    }
}
