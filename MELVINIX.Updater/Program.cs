/*
 * Replaces NorvoLia.exe with a downloaded copy once a given process has exited, then optionally
 * starts it again. Main reads "--name value" arguments through Args and validates them. It waits
 * for the process, deletes MELVINIX.dll beside the target, and checks the temp file's size and
 * SHA-256 hash. It then copies the temp file over the target, keeping a ".old" backup that is
 * restored if copying fails or the result hashes differently. Afterwards it removes the temp file,
 * backup, flag files and lock folders. Any exception is logged to a crash file in TEMP, shown in a
 * message box, and ends the run with exit code 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MELVINIX.Updater
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var options = Args.Parse(args);
                // Without --apply nothing is touched and the exit code is 0, the same as a
                // successful update.
                if (!options.HasFlag("apply")) return 0;

                int pid = options.GetInt("pid", 0);
                string target = options.GetString("target");
                // A missing hash becomes empty and is rejected at the check below. Uppercasing
                // lets lowercase hex pass the A-F regex.
                string expectedHash = (options.GetString("hash") ?? "").Trim().ToUpperInvariant();
                string temp = options.GetString("temp");
                bool relaunch = options.HasFlag("relaunch");
                // Any malformed value decodes to "", so a relaunch then gets no extra arguments.
                string resumeGamePath = DecodeResumeGamePath(options.GetString("resume-game-path"));

                if (pid <= 0) throw new Exception("Falta --pid");
                if (string.IsNullOrWhiteSpace(target)) throw new Exception("Falta --target");
                if (string.IsNullOrWhiteSpace(temp)) throw new Exception("Falta --temp");
                if (string.IsNullOrWhiteSpace(expectedHash)) throw new Exception("Falta --hash");

                if (!Regex.IsMatch(expectedHash, "^[A-F0-9]{64}$")) throw new Exception("Hash esperado inválido.");
                // Only the file name is compared, case-insensitively. The folder part of the
                // target is not restricted here.
                if (!string.Equals(Path.GetFileName(target), "NorvoLia.exe", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Destino no permitido: solo se puede actualizar NorvoLia.exe.");

                string fullTemp = Path.GetFullPath(temp);
                string tempRoot = Path.GetFullPath(Path.GetTempPath());
                // The temp path is made absolute and must begin, ignoring case, with the absolute
                // user TEMP folder.
                if (!fullTemp.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("El archivo temporal debe estar dentro de la carpeta TEMP.");

                // Waits at most 15 seconds. If the process is still running, the update continues
                // anyway, because the wait never throws.
                WaitForPidExit(pid, 15000);

                // El componente nativo anterior se borra; si no puede borrarse, no se continúa.
                string nativeTarget = Path.Combine(Path.GetDirectoryName(target) ?? "", "MELVINIX.dll");
                // Up to 15 attempts 200 ms apart, about 3 seconds in total. A DLL that does not
                // exist counts as deleted.
                if (!DeleteWithRetry(nativeTarget, 15, 200))
                    throw new IOException("No se pudo limpiar un componente anterior del launcher. Cierra el launcher y vuelve a intentarlo.");

                if (!File.Exists(temp)) throw new Exception("No existe el exe descargado (temp).");

                FileInfo info = new FileInfo(temp);
                // Files under 100000 bytes are rejected before the cost of hashing them.
                if (info.Length < 100000) throw new Exception("Temp demasiado pequeño (descarga incompleta).");

                string tempHash = Sha256Hex(temp);
                if (!string.Equals(tempHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Hash temp no coincide.\nTemp: " + tempHash + "\nEsperado: " + expectedHash);

                string old = target + ".old";
                // A stale backup is removed so the loop below takes a fresh copy of the current
                // target. The result is ignored.
                DeleteWithRetry(old, 8, 150);

                // IO and access errors sleep 250 ms and retry, up to 20 tries. On the 20th the
                // backup is restored and the error rethrown. A hash mismatch throws a plain
                // Exception, which these handlers do not catch, so it leaves the loop at once.
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        // An existing .old is kept, so a retry after a half-written target never
                        // overwrites the good backup.
                        if (File.Exists(target) && !File.Exists(old))
                        {
                            File.Copy(target, old, true);
                        }

                        File.Copy(temp, target, true);

                        // Hashing the target itself confirms what landed on disk, not just what
                        // was downloaded.
                        string afterHash = Sha256Hex(target);
                        if (!string.Equals(afterHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            RestoreBackup(old, target);
                            throw new Exception("El target quedó con hash distinto tras copiar.");
                        }

                        break;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(250);
                        if (i == 19) { RestoreBackup(old, target); throw; }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        System.Threading.Thread.Sleep(250);
                        if (i == 19) { RestoreBackup(old, target); throw; }
                    }
                }

                DeleteWithRetry(temp, 8, 150);
                DeleteWithRetry(old, 12, 250);

                if (relaunch)
                {
                    // Runs from the target's folder. The arguments are empty when no resume path
                    // was given.
                    TryStart(target, Path.GetDirectoryName(target), BuildResumeArguments(resumeGamePath));
                }

                CleanupFlags();

                // Intenta borrar el viejo al final (si el archivo seguía en uso).
                DeleteWithRetry(old, 8, 250);

                return 0;
            }
            catch (Exception ex)
            {
                try
                {
                    // Appends rather than overwrites, so earlier failures stay in the log with
                    // their local timestamps.
                    string logPath = Path.Combine(Path.GetTempPath(), "melvinix_updater_crash.log");
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [FATAL] " + ex.ToString() + Environment.NewLine);
                }
                catch { }

                try
                {
                    MessageBox.Show(
                        "La actualización no pudo completarse.\n\nDescarga el launcher manualmente desde la web oficial.",
                        "MELVINIX.Updater",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch { }

                return 2;
            }
        }

        // Devuelve el exe anterior (.old) a su sitio cuando la copia nueva no quedó bien.
        private static void RestoreBackup(string old, string target)
        {
            try { if (File.Exists(old)) File.Copy(old, target, true); } catch { }
        }

        /// <summary>
        /// Polls HasExited every 200 ms. If the process cannot be found, or HasExited throws, it
        /// returns at once. When the timeout passes it returns silently.
        /// </summary>
        private static void WaitForPidExit(int pid, int timeoutMs)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < timeoutMs)
                {
                    try { if (p.HasExited) return; } catch { return; }
                    System.Threading.Thread.Sleep(200);
                }
            }
            catch { }
        }

        /// <summary>
        /// UseShellExecute starts the exe as the shell would. Every failure is swallowed, so a
        /// failed relaunch never turns a finished update into an error.
        /// </summary>
        private static void TryStart(string exe, string wd, string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = string.IsNullOrWhiteSpace(wd) ? Environment.CurrentDirectory : wd,
                    Arguments = arguments ?? "",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Returns "" for blank input, over 8192 characters, invalid base64, zero or over 4096
        /// bytes, a NUL, a relative path or a bare drive root. Otherwise it returns the absolute
        /// path without trailing separators. For example, "C:\" trims to "C:", which is no longer
        /// than its root "C:", so it is rejected.
        /// </summary>
        private static string DecodeResumeGamePath(string encoded)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > 8192) return "";
                byte[] bytes = Convert.FromBase64String(encoded);
                if (bytes.Length == 0 || bytes.Length > 4096) return "";
                string path = Encoding.UTF8.GetString(bytes);
                if (path.IndexOf('\0') >= 0 || !Path.IsPathRooted(path)) return "";

                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return full.Length <= Path.GetPathRoot(full).Length ? "" : full;
            }
            catch { return ""; }
        }

        private static string BuildResumeArguments(string gamePath)
        {
            // Paths containing a double quote are dropped because the path is wrapped in quotes.
            // Example: --install-game --game-path "C:\Games\X".
            if (string.IsNullOrWhiteSpace(gamePath)) return "";
            if (gamePath.IndexOf('"') >= 0) return "";
            return "--install-game --game-path \"" + gamePath + "\"";
        }

        /// <summary>
        /// Produces 64 uppercase hex characters, the same form as the normalised expected hash.
        /// Sharing read access lets other readers keep the file open.
        /// </summary>
        private static string Sha256Hex(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            }
        }

        /// <summary>
        /// Returns true for a blank path or a file that is already gone. Attributes are reset first
        /// so a read-only file can still be deleted. It makes at least one attempt and sleeps at
        /// least 50 ms after each failure, including the last. The final answer is whether the file
        /// is gone.
        /// </summary>
        private static bool DeleteWithRetry(string path, int attempts, int delayMs)
        {
            if (string.IsNullOrWhiteSpace(path)) return true;

            for (int i = 0; i < Math.Max(1, attempts); i++)
            {
                try
                {
                    if (!File.Exists(path)) return true;
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(Math.Max(50, delayMs));
                }
            }

            return !File.Exists(path);
        }

        /// <summary>
        /// Each flag file and lock folder is removed independently. A failure on one is ignored and
        /// the others are still tried.
        /// </summary>
        private static void CleanupFlags()
        {
            string[] flags =
            {
                Path.Combine(Path.GetTempPath(), "MELVINIX_SELFUPDATE.flag"),
                Path.Combine(Path.GetTempPath(), "DALVOVEX_SELFUPDATE.flag"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoLia", "updater_token", "MELVINIX_UPDATER_TOKEN.flag"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoLia", "launcher_restart.flag")
            };

            foreach (string f in flags)
            {
                try
                {
                    if (File.Exists(f)) File.Delete(f);
                }
                catch { }
            }

            string[] lockDirs =
            {
                Path.Combine(Path.GetTempPath(), "MELVINIX_UPDATER_LOCK"),
                Path.Combine(Path.GetTempPath(), "DALVOVEX_UPDATER_LOCK")
            };

            foreach (string d in lockDirs)
            {
                try
                {
                    if (Directory.Exists(d)) Directory.Delete(d, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks arguments up on demand by scanning the raw array. Nothing is parsed ahead of time.
        /// </summary>
        private sealed class Args
        {
            private readonly string[] _args;
            private Args(string[] a) { _args = a ?? new string[0]; }

            public static Args Parse(string[] a) { return new Args(a); }

            public bool HasFlag(string name)
            {
                string key = "--" + name;
                foreach (string x in _args)
                {
                    // Matches a whole token anywhere in the list, ignoring case.
                    if (string.Equals(x, key, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }

            public string GetString(string name)
            {
                string key = "--" + name;
                // The loop stops before the last token, so a key given last yields null. The first
                // match wins, and its value is whatever token follows, even another flag: "--temp
                // --relaunch" returns "--relaunch".
                for (int i = 0; i < _args.Length - 1; i++)
                {
                    if (string.Equals(_args[i], key, StringComparison.OrdinalIgnoreCase)) return _args[i + 1];
                }
                return null;
            }

            public int GetInt(string name, int def)
            {
                int v;
                string s = GetString(name);
                // A missing or non-numeric value gives the default. For --pid that default is 0,
                // which Main rejects.
                return int.TryParse(s, out v) ? v : def;
            }
        }
    }
}
