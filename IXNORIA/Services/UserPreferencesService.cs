/*
 * Stores the launcher's user settings as indented JSON in a single file and reads them back,
 * always returning a usable object. The constructor fixes the paths: either a caller-given file,
 * or a default file under LocalApplicationData plus a legacy file under the sibling LocalLow
 * folder. Load first copies the legacy file to the default location when only the legacy one
 * exists, then deserializes it. Save and Delete return false instead of throwing.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace IXNORIA.Services
{
    /// <summary>
    /// Plain record serialized as-is; UpdatedAt holds UTC Unix seconds stamped on every save.
    /// </summary>
    public sealed class LauncherUserSave
    {
        public bool RememberMe { get; set; }
        public string PlayerName { get; set; }
        public string GamePath { get; set; }
        public bool SafeMode { get; set; }
        public long UpdatedAt { get; set; }
    }

    /// <summary>
    /// Persistência de preferências do utilizador em JSON, em %LocalAppData%.
    /// </summary>
    public class UserPreferencesService
    {
        private readonly string _configPath;
        private readonly string _legacyLocalLowConfigPath;

        /// <summary>
        /// <paramref name="customConfigPath"/>: ficheiro JSON absoluto (override explícito).
        /// </summary>
        public UserPreferencesService(string customConfigPath = null)
        {
            if (!string.IsNullOrWhiteSpace(customConfigPath))
            {
                _configPath = customConfigPath;
                // With an explicit path, no legacy migration or legacy deletion ever happens.
                _legacyLocalLowConfigPath = null;
                return;
            }

            string localAppDataRoaming = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalvoVex", "VAC");
            _configPath = Path.Combine(localAppDataRoaming, "user_config.json");

            // The ".." climbs from LocalApplicationData to its sibling LocalLow folder.
            string localAppDataLow = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "..", "LocalLow", "DalvoVex", "VAC");
            _legacyLocalLowConfigPath = Path.Combine(localAppDataLow, "user_config.json");
        }

        public string GetConfigPath()
        {
            return _configPath;
        }

        public LauncherUserSave Load()
        {
            try
            {
                // Migration runs only when the current file is missing and the legacy one exists.
                // The legacy file is copied, not moved, so it remains until Delete.
                if (!File.Exists(_configPath) && !string.IsNullOrWhiteSpace(_legacyLocalLowConfigPath)
                    && File.Exists(_legacyLocalLowConfigPath))
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(_configPath);
                        if (!string.IsNullOrEmpty(dir))
                            Directory.CreateDirectory(dir);
                        File.Copy(_legacyLocalLowConfigPath, _configPath, overwrite: true);
                    }
                    catch
                    {
                        // Continua tentando carregar original
                    }
                }

                // Also reached when the copy above failed and left no file.
                if (!File.Exists(_configPath))
                    return new LauncherUserSave();

                string json = File.ReadAllText(_configPath);
                if (string.IsNullOrWhiteSpace(json))
                    return new LauncherUserSave();

                // JSON text "null" deserializes to null, hence the fallback.
                return JsonConvert.DeserializeObject<LauncherUserSave>(json) ?? new LauncherUserSave();
            }
            catch
            {
                // Read errors and malformed JSON both end here, so callers cannot tell a corrupt
                // file from an absent one.
                return new LauncherUserSave();
            }
        }

        public bool Save(bool rememberMe, string playerName, string gamePath, bool safeMode)
        {
            var save = new LauncherUserSave
            {
                RememberMe = rememberMe,
                PlayerName = rememberMe ? (playerName ?? string.Empty).Trim() : string.Empty,
                GamePath = rememberMe ? (gamePath ?? string.Empty).Trim() : string.Empty,
                SafeMode = safeMode,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            // The UpdatedAt set above is stamped again inside this overload.
            return Save(save);
        }

        public bool Save(LauncherUserSave save)
        {
            if (save == null)
                return false;

            try
            {
                string dir = Path.GetDirectoryName(_configPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Mutates the caller's object, so the new timestamp is visible to them after the
                // call.
                save.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string json = JsonConvert.SerializeObject(save, Formatting.Indented);
                // Replaces the whole file; fields missing from the object are written with their
                // defaults.
                File.WriteAllText(_configPath, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Delete()
        {
            try
            {
                if (File.Exists(_configPath))
                    File.Delete(_configPath);
                if (!string.IsNullOrWhiteSpace(_legacyLocalLowConfigPath) && File.Exists(_legacyLocalLowConfigPath))
                    File.Delete(_legacyLocalLowConfigPath);
                // Also true when neither file existed.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
