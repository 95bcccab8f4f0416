/*
 * Persists the launcher's player name, game path and two flags as indented JSON. The JSON passes
 * through SecureStore before it is written under the user's roaming application data folder.
 * GetConfigPath resolves that file and copies a config from the old folder when the new one has
 * none; Load and Save both go through it. Any load failure falls back to default settings, and
 * save errors are dropped silently.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace IXNORIA
{
    public class LauncherConfig
    {
        /// <summary>
        /// These defaults are what Load returns when no file exists or reading fails.
        /// </summary>
        private string playerName = "";
        private string gamePath = "";
        private bool rememberMe = false;
        private bool safeMode = false;

        public string PlayerName { get => playerName; set => playerName = value; }
        public string GamePath { get => gamePath; set => gamePath = value; }
        public bool RememberMe { get => rememberMe; set => rememberMe = value; }
        public bool SafeMode { get => safeMode; set => safeMode = value; }

        private static string GetConfigPath()
        {
            string newDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppKeys.AppFolderName);
            string oldDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppKeys.OldAppFolderName);
            string newPath = Path.Combine(newDir, AppKeys.ConfigFileName);
            string oldPath = Path.Combine(oldDir, AppKeys.ConfigFileName);

            // Migração automática: copia a config antiga para a pasta nova caso esta ainda não exista
            if (!File.Exists(newPath) && File.Exists(oldPath))
            {
                try
                {
                    Directory.CreateDirectory(newDir);
                    File.Copy(oldPath, newPath, true);
                }
                catch { }
            }

            // Created on every call so that Save can write even when the migration was skipped or
            // failed.
            Directory.CreateDirectory(newDir);
            return newPath;
        }

        public static LauncherConfig Load()
        {
            try
            {
                string path = GetConfigPath();
                if (!File.Exists(path)) return new LauncherConfig();

                string json = File.ReadAllText(path);
                json = SecureStore.Decrypt(json);

                // A JSON body of null deserializes to null, which is replaced by defaults.
                return JsonConvert.DeserializeObject<LauncherConfig>(json) ?? new LauncherConfig();
            }
            catch
            {
                return new LauncherConfig();
            }
        }

        public void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                json = SecureStore.Encrypt(json);
                File.WriteAllText(GetConfigPath(), json);
            }
            catch { }
        }

        /// <summary>
        /// RememberMe and SafeMode keep their values, and the cleared settings are written to disk
        /// at once.
        /// </summary>
        public void ClearUserData()
        {
            PlayerName = AppKeys.Empty;
            GamePath = AppKeys.Empty;
            Save();
        }
    }
}
