using System;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace IXNORIA
{
    public class ForensicScanner
    {
        private static readonly string[] ExecutionMarkers = new[]
        {
            RuntimeText.ForensicMarkerEncodedExecutable,
            RuntimeText.ForensicMarkerEncodedLoader,
            RuntimeText.ForensicMarkerEncodedAssembly,
            RuntimeText.ForensicMarkerEncodedScript,
            RuntimeText.ForensicMarkerEncodedManifest,
            RuntimeText.ForensicMarkerEncodedCompressed,
            RuntimeText.ForensicMarkerEncodedDotNet,
            RuntimeText.ForensicMarkerEncodedRemoteScript
        };

        public string ScanRecentExecutables(int minutesBack = 60)
        {
            StringBuilder sb = new StringBuilder();

            string[] userAssistPaths = {
                RuntimeText.ForensicUserAssistRegistryPath,
                RuntimeText.ForensicCountRegistryPath
            };

            try
            {
                foreach (string strUserAssistPath in userAssistPaths)
                {
                    string fullPath = RuntimeText.ForensicUserAssistRegistryBase + strUserAssistPath + RuntimeText.ForensicUserAssistRegistrySuffix;

                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(fullPath))
                    {
                        if (key == null) continue;

                        string[] subKeys = key.GetValueNames();
                        foreach (string keyName in subKeys)
                        {
                            string decodedName = DecodeRot13(keyName);

                            if (decodedName.EndsWith(RuntimeText.ArtifactExecutableExtension, StringComparison.OrdinalIgnoreCase) ||
                                decodedName.EndsWith(RuntimeText.ArtifactCompiledScriptExtension, StringComparison.OrdinalIgnoreCase) ||
                                ExecutionMarkers.Any(suspiciousPath => decodedName.EndsWith(suspiciousPath, StringComparison.OrdinalIgnoreCase)))
                            {
                                byte[] data = key.GetValue(keyName) as byte[];
                                if (data != null && data.Length >= 68)
                                {
                                    long fileTime = BitConverter.ToInt64(data, 60);

                                    if (fileTime > 0 && fileTime < Int64.MaxValue)
                                    {
                                        DateTime executionDate = DateTime.FromFileTime(fileTime);

                                        if (executionDate > DateTime.Now.AddMinutes(-minutesBack))
                                        {
                                            if (executionDate < DateTime.Now.AddHours(1))
                                            {
                                                sb.AppendLine(string.Format(RuntimeText.ForensicUserAssistEntryFormat, decodedName, executionDate));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            try
            {
                using (RegistryKey runMru = Registry.CurrentUser.OpenSubKey(RuntimeText.ForensicRunMruRegistryPath))
                {
                    if (runMru != null)
                    {
                        string[] subKeyNames = runMru.GetSubKeyNames();
                        foreach (string subKeyName in subKeyNames)
                        {
                            if (!ExecutionMarkers.Any(marker =>
                                    subKeyName.Equals(marker.TrimStart('.'), StringComparison.OrdinalIgnoreCase) ||
                                    subKeyName.Equals(marker, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            using (RegistryKey entries = runMru.OpenSubKey(subKeyName))
                            {
                                if (entries == null) continue;

                                foreach (string valueName in entries.GetValueNames())
                                {
                                    if (valueName.Equals(RuntimeText.ForensicRunMruOrderValue, StringComparison.OrdinalIgnoreCase)) continue;

                                    byte[] data = entries.GetValue(valueName) as byte[];
                                    if (data == null || data.Length == 0) continue;

                                    string cmd = DecodeUtf16Le(data);
                                    if (string.IsNullOrWhiteSpace(cmd)) continue;

                                    sb.AppendLine(RuntimeText.ForensicRunMruEntryPrefix + subKeyName + RuntimeText.ForensicRunMruEntryCommand + cmd);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Pastas em TEMP modificadas recentemente.
            try
            {
                string tempDir = Path.GetTempPath();

                if (Directory.Exists(tempDir))
                {

                    DateTime cutoff = DateTime.Now.AddMinutes(-minutesBack);

                    foreach (string dir in Directory.EnumerateDirectories(tempDir, RuntimeText.ForensicTempDirectoryWildcard))
                    {
                        DirectoryInfo di = new DirectoryInfo(dir);

                        if (di.LastWriteTime > cutoff)
                        {
                            sb.AppendLine(string.Format(RuntimeText.ForensicTempDirectoryEntryFormat, di.Name, di.LastWriteTime));
                        }
                    }
                }
            }
            catch { }

            return sb.ToString();
        }

        private static string DecodeRot13(string input)
        {
            char[] result = input.ToCharArray();
            for (int i = 0; i < result.Length; i++)
            {
                char c = result[i];
                if      (c >= 'a' && c <= 'z') result[i] = (c > 'm') ? (char)(c - 13) : (char)(c + 13);
                else if (c >= 'A' && c <= 'Z') result[i] = (c > 'M') ? (char)(c - 13) : (char)(c + 13);
            }
            return new string(result);
        }

        private static string DecodeUtf16Le(byte[] data)
        {
            if (data == null || data.Length < 2) return string.Empty;

            int end = 0;
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
                end += 2;

            if (end == 0) return string.Empty;

            return Encoding.Unicode.GetString(data, 0, end).Trim('\0', '�').Trim();
        }
    }
}
