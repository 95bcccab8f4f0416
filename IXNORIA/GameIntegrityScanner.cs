/*
 * Scans a game folder for files matching block rules or unknown to a hash database, and writes the
 * findings to a report. It also holds a process guard that keeps a lock file, watches new
 * processes and checks that the loader is still running, plus a machine fingerprint built from
 * hardware values. ScanGameDirectory filters and hashes files through a size-and-time-keyed cache,
 * and WriteDeleteReport formats its results. Guardian expects CheckCleanExit and StartProtection
 * first and StopProtection last, which releases the lock file and stops the watchers.
 * HardwareId.Get computes its fingerprint once and returns the cached value afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace IXNORIA
{
    public static class GameIntegrityScanner
    {
        /// <summary>
        /// Elapsed-time cap for one ScanGameDirectory call, counted from before the file listing.
        /// When it is exceeded the loop stops and returns the partial results gathered so far.
        /// </summary>
        private const int ScanTimeLimitMs = 15000;
        /// <summary>
        /// 5,242,880 bytes is 5 × 1024 × 1024, so 5 MiB. The cap applies only to files whose
        /// extension is not in BlockedExtensions.
        /// </summary>
        private const long MaxFileSizeBytes = 5242880L;

        /// <summary>
        /// In the scan loop, a file with one of these extensions is skipped unless IsBlockedFile
        /// flags it. Combined with ShouldIncludeFile, an .exe or .dll is hashed only when its name
        /// matches a block rule.
        /// </summary>
        private static readonly HashSet<string> LegitExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".scr", ".com", ".cpl", ".drv", ".ocx", ".ax", ".efi",
            ".bat", ".cmd", ".ps1", ".vbs", ".js", ".wsf", ".lnk", ".url", ".appref-ms",
            ".zip", ".rar", ".7z", ".cab", ".msi", ".msix", ".apk", ".jar", ".py"
        };

        /// <summary>
        /// Matched against the whole file name, ignoring case. An entry such as "nvidia" therefore
        /// matches only a file named exactly that, not "nvidia_x.dll". A match is skipped only when
        /// IsBlockedFile does not flag the name.
        /// </summary>
        private static readonly HashSet<string> SkipFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "_redist", "_CommonRedist", "DXSETUP", "dxcpl", "dotnet",
            "LAUNCH_GAME.exe", "LAUNCH_GAME_GL.exe", "Launcher.exe", "FWLink.exe",
            "Player.exe", "GameOverlayUI.exe", "GameOverlayRenderer.exe",
            "nvidia", "nvlaunch", "nvcontainer", "NVDisplay"
        };



        /// <summary>
        /// One reported file, relative to the scanned folder. Sha256 is 64 uppercase hex
        /// characters, or "READ_ERROR" when the file could not be read.
        /// </summary>
        public class ScanResult
        {
            public string RelativePath;
            public string Sha256;
            /// <summary>
            /// Set by IsBlockedFile and by the ReShade.ini rule, and cleared again when the hash
            /// database allows the file's hash.
            /// </summary>
            public bool IsBlocked;
            /// <summary>
            /// ScanGameDirectory drops whitelisted files before adding a result, so results built
            /// there carry false.
            /// </summary>
            public bool IsWhitelisted;
        }

        /// <summary>
        /// Used three ways: ShouldIncludeFile admits these files, IsBlockedFile flags them, and the
        /// scan exempts them from the size cap.
        /// </summary>
        public static readonly HashSet<string> BlockedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".sys", ".scr", ".com", ".cpl", ".drv", ".ocx", ".efi",
            ".bat", ".cmd", ".ps1", ".vbs", ".js", ".wsf",
            ".msi", ".msix", ".apk", ".jar", ".py"
        };

        /// <summary>
        /// Whole-name matches, ignoring case. Entries without an extension match only files with
        /// exactly that name. IsBlockedFile adds a separate rule for names starting with "agent".
        /// </summary>
        public static readonly HashSet<string> BlockedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "agent.exe", "guardian.exe", "picus", "defender_exclusion", "skuld",
            "main.exe", "pic.exe", "sploit"
        };

        /// <summary>
        /// Compared against path segments of a file's folder in ScanGameDirectory, not against file
        /// names.
        /// </summary>
        private static readonly HashSet<string> SystemDirExcludes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "windows", "explorer.exe"
        };

        /// <summary>
        /// Checked with Contains, so each entry must equal the whole file name, ignoring case, for
        /// the file to be skipped.
        /// </summary>
        private static readonly HashSet<string> LegitPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "unitycrashhandler32.exe", "ue4prereqsetup_x64.exe", "_ThirdPartyNotUE.exe",
            "unins000.exe", "unins001.exe", "unins002.exe",
            "DSETUP.dll", "D3DX9_43.dll", "xinput1_3.dll", "xinput1_4.dll",
            "VCRUNTIME140.dll", "VCRUNTIME140_1.dll", "MSVCP140.dll", "MSVCP140_1.dll", "MSVCP140_2.dll",
            "ucrtbase.dll", "msvcp110.dll", "msvcr110.dll", "vcruntime140.dll",
            "steam_api64.dll", "steam_api.dll",
            "physx_gpu_64.dll", "PhysX_64.dll", "PhysXDevice64.dll", "PhysXCore.dll",
            "UnityPlayer.dll", "libEGL.dll", "libGLESv2.dll",
            "d3dcompiler_47.dll", "d3dcompiler_43.dll",
            "binkw64.dll", "binkw32.dll",
            "steamclient.dll", "steamclient64.dll",
            "avcodec-61.dll", "avformat-61.dll", "avutil-59.dll", "swscale-8.dll", "swresample-5.dll",
            "tcl86t.dll", "tk86t.dll", "zlib1.dll", "libidn-12.dll",
            "GameOverlayRenderer64.dll", "arptiger.dll", "arptiger64.dll",
            "aspen_interface.dll", "cpp_interface.dll",
            "3dwarehouse_exports.dll", "Boot.swf",
            "Telemetry.dll", "ignore.dll", "ws_commads.dll"
        };

        private static readonly object _hashCacheLock = new object();
        /// <summary>
        /// Keyed by full path, ignoring case. The tuple holds file length, last-write time in UTC
        /// ticks, and the hex hash. Every access goes through _hashCacheLock.
        /// </summary>
        private static readonly Dictionary<string, Tuple<long, long, string>> _hashCache = new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the stored hash when the file's length and last-write time both equal the cached
        /// ones, and hashes the file otherwise. For example, rewriting a 1,000-byte file with
        /// different bytes of the same length still misses the cache if the write time changed.
        /// </summary>
        private static string ComputeSha256Cached(string filePath)
        {
            try
            {
                var fi = new FileInfo(filePath);
                string key = fi.FullName;
                long len = fi.Length;
                long ticks = fi.LastWriteTimeUtc.Ticks;
                lock (_hashCacheLock)
                {
                    Tuple<long, long, string> cached;
                    if (_hashCache.TryGetValue(key, out cached) && cached != null && cached.Item1 == len && cached.Item2 == ticks)
                    {
                        return cached.Item3;
                    }
                }

                // Hashing runs outside the lock so other threads are not held up by file I/O. Two
                // threads may hash the same file at once; the later store wins.
                string hash = ComputeSha256(filePath);
                lock (_hashCacheLock)
                {
                    // Past 2000 entries the whole cache is emptied rather than one entry evicted,
                    // so memory stays bounded.
                    if (_hashCache.Count > 2000) _hashCache.Clear();
                    // A "READ_ERROR" result is stored like a real hash. It is only retried once
                    // the file's length or write time changes.
                    _hashCache[key] = Tuple.Create(len, ticks, hash);
                }
                return hash;
            }
            catch
            {
                // Reached when FileInfo cannot read the file's details. The hash is then computed
                // without touching the cache.
                return ComputeSha256(filePath);
            }
        }

        
        /// <summary>
        /// Pre-filter applied while listing. It admits blocked extensions, names IsBlockedFile
        /// flags, and every .exe or .dll; anything else, or any exception, gives false.
        /// </summary>
        private static bool ShouldIncludeFile(string filePath)
        {
            try
            {
                string ext = Path.GetExtension(filePath);

                
                if (BlockedExtensions.Contains(ext))
                    return true;

                
                string fileName = Path.GetFileName(filePath);
                if (IsBlockedFile(fileName, ext))
                    return true;

                
                // Plain executables and libraries are admitted so the later rules in
                // ScanGameDirectory can decide on them.
                if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks in this order: extension, then exact name, then the "agent" prefix rule. An empty
        /// name returns false even when the extension is blocked.
        /// </summary>
        public static bool IsBlockedFile(string fileName, string extension)
        {
            if (string.IsNullOrEmpty(fileName)) return false;

            if (BlockedExtensions.Contains(extension))
                return true;

            if (BlockedFileNames.Contains(fileName))
                return true;

            
            // For example, "agent_tool.exe" is flagged while "agenda.dll" and "agent.dat" are not.
            if (fileName.StartsWith("agent", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        // Every file below the folder; a subfolder that denies access is passed over instead of ending the scan.
        private static IEnumerable<string> EnumerateReadableFiles(string root)
        {
            // A stack gives depth-first traversal with no sorting. Files come out in the order the
            // folder listings return them, and lazily, one folder at a time.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                string[] files, subdirs;
                // Both listings share one try, so a folder whose listing fails contributes neither
                // its files nor its subfolders.
                try { files = Directory.GetFiles(dir); subdirs = Directory.GetDirectories(dir); }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }
                foreach (string sub in subdirs) pending.Push(sub);
                foreach (string file in files) yield return file;
            }
        }

        /// <summary>
        /// Lists files under gamePath, drops those the rule chain rejects, hashes the rest, and
        /// returns the ones not allowed by hashDb. Errors on a single file skip only that file. An
        /// error outside the loop returns whatever was collected.
        /// </summary>
        public static List<ScanResult> ScanGameDirectory(string gamePath, HashDatabase hashDb, Action<int, int, string> progress = null)
        {
            var results = new List<ScanResult>();

            try
            {
                // A blank or missing path yields an empty list, and progress is never called.
                if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
                    return results;

                var sw = Stopwatch.StartNew();

                
                // The whole listing is materialised first, so the progress total is known. The
                // stopwatch is already running, so the listing time counts toward the 15 s limit.
                var files = EnumerateReadableFiles(gamePath)
                    .Where(f => ShouldIncludeFile(f))
                    .ToList();

                // Kept at least 1 so callers never see a zero total. With no files, the final
                // report is (0, 1, "done").
                int total = Math.Max(1, files.Count);
                int processed = 0;

                foreach (string file in files)
                {
                    processed++;
                    if (progress != null)
                    {
                        // Reports the first file, every tenth, and the last. With 25 files, the
                        // calls come at 1, 10, 20 and 25.
                        if (processed == 1 || (processed % 10 == 0) || processed == total)
                        {
                            // A throwing callback is ignored so the UI side cannot abort the scan.
                            try { progress(processed, total, Path.GetFileName(file)); } catch { }
                        }
                    }

                    // The check follows the progress call, so the last name reported may belong to
                    // a file that is never processed.
                    if (sw.ElapsedMilliseconds > ScanTimeLimitMs)
                        break;

                    try
                    {
                        string ext = Path.GetExtension(file);
                        string fileName = Path.GetFileName(file);

                        
                        // For an extension in LegitExtensions, only names IsBlockedFile flags
                        // continue past here.
                        if (LegitExtensions.Contains(ext))
                        {
                            if (!IsBlockedFile(fileName, ext))
                                continue;
                        }

                        
                        if (LegitPrefixes.Contains(fileName))
                            continue;

                        
                        // Skips files under a folder segment from SystemDirExcludes. For example,
                        // "C:\Game\windows\bin" matches "\windows\" and "C:\Game\windows" matches
                        // the EndsWith test, but "C:\Game\mywindows" matches neither.
                        string parentDir = Path.GetDirectoryName(file);
                        if (!string.IsNullOrEmpty(parentDir) && SystemDirExcludes.Any(dir =>
                            parentDir.IndexOf(Path.DirectorySeparatorChar + dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            parentDir.EndsWith(Path.DirectorySeparatorChar + dir, StringComparison.OrdinalIgnoreCase) ||
                            parentDir.Equals(dir, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        
                        if (SkipFileNames.Contains(fileName) && !IsBlockedFile(fileName, ext))
                            continue;

                        
                        // The size cap applies only when the extension is not blocked. If the
                        // file's size cannot be read, the file goes on to hashing.
                        if (!BlockedExtensions.Contains(ext))
                        {
                            try
                            {
                                var info = new FileInfo(file);
                                if (info.Length > MaxFileSizeBytes)
                                    continue;
                            }
                            catch { }
                        }

                        // Removes every occurrence of gamePath from the string, then leading
                        // separators. For example, gamePath "C:\Game" and "C:\Game\bin\x.exe" give
                        // "bin\x.exe".
                        string relativePath = file.Replace(gamePath, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        string sha256 = ComputeSha256Cached(file);
                        bool isBlocked = IsBlockedFile(fileName, ext);

                        
                        if (string.Equals(fileName, "ReShade.ini", StringComparison.OrdinalIgnoreCase))
                            isBlocked = true;

                        // With no database, nothing counts as whitelisted.
                        bool whitelisted = hashDb != null && hashDb.IsHashAllowed(sha256);
                        if (whitelisted) isBlocked = false;

                        
                        // isBlocked was just cleared for whitelisted files, so every whitelisted
                        // file leaves here and only files unknown to the database are reported.
                        if (whitelisted && !isBlocked)
                            continue;

                        results.Add(new ScanResult
                        {
                            RelativePath = relativePath,
                            Sha256 = sha256,
                            IsBlocked = isBlocked,
                            IsWhitelisted = whitelisted
                        });
                    }
                    catch { }
                }

                
                // Final call passes "done" as the name. Math.Min keeps the count within the total,
                // which matters when total was raised to 1 for an empty list.
                if (progress != null)
                {
                    try { progress(Math.Min(processed, total), total, "done"); } catch { }
                }
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Overwrites "remove.txt" in the scanned folder. The scan time uses the local clock, and
        /// any error, such as a read-only folder, is swallowed, so no report is written.
        /// </summary>
        public static void WriteDeleteReport(string gamePath, List<ScanResult> results)
        {
            try
            {
                string reportPath = Path.Combine(gamePath, "remove.txt");
                var sb = new StringBuilder();
                sb.AppendLine("=== IXNORIA Game Integrity Report ===");
                sb.AppendLine($"Scan Path: {gamePath}");
                sb.AppendLine($"Scan Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Total Flagged: {results.Count}");
                sb.AppendLine();

                // An empty list gets one summary line; otherwise each entry is listed, followed by
                // the counts.
                if (results.Count == 0)
                {
                    sb.AppendLine("No suspicious files found. Game directory is clean.");
                }
                else
                {
                    int blockedCount = 0;
                    foreach (var r in results)
                    {
                        // Entries not blocked are labelled modified, since the scan only reports
                        // files the database did not allow.
                        string tag = r.IsBlocked ? "[BLOCKED]" : "[MODIFIED]";
                        sb.AppendLine($"{tag} {r.RelativePath}");
                        sb.AppendLine($"  SHA256: {r.Sha256}");
                        sb.AppendLine();
                        if (r.IsBlocked) blockedCount++;
                    }
                    sb.AppendLine("=== END OF REPORT ===");
                    sb.AppendLine($"Blocked Files: {blockedCount}");
                    sb.AppendLine($"Modified Files: {results.Count - blockedCount}");
                }

                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(reportPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>
        /// Hashes the full file contents. FileShare.Read makes the open fail while another process
        /// holds the file for writing, and any such failure returns "READ_ERROR" instead of
        /// throwing.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    // BitConverter yields "AB-CD-…", so removing the dashes leaves 64 uppercase
                    // hex characters.
                    return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                }
            }
            catch
            {
                return "READ_ERROR";
            }
        }
    }

    /// <summary>
    /// Holds a temp-folder lock file, runs a loop checking the loader process, and optionally
    /// listens for WMI process-start events. State touched by the event handler is guarded by
    /// _watchLock, because events arrive on WMI threads.
    /// </summary>
    public class Guardian
    {
        private readonly Logger _logger;
        private readonly Action _onSuspended;
        private ManagementEventWatcher _watcher;
        private FileStream _lockStream;
        private CancellationTokenSource _monitorCts;
        private Task _monitorTask;
        private readonly string _lockFilePath;
        private readonly bool _useWmiWatcher;

        private readonly object _watchLock = new object();
        /// <summary>
        /// -1 means no game process registered. _expectedGamePidUntil bounds how long the
        /// registration counts.
        /// </summary>
        private int _expectedGamePid = -1;
        private DateTime _expectedGamePidUntil = DateTime.MinValue;
        /// <summary>
        /// Process ids already handled by OnProcessStart, mapped to when they were recorded.
        /// Children of these ids count as self-spawned. The map is emptied in full once it holds
        /// more than 200 entries.
        /// </summary>
        private readonly Dictionary<int, DateTime> _recentlyKilled = new Dictionary<int, DateTime>();
        /// <summary>
        /// Time of the last event that was logged. Further events within five minutes are only
        /// recorded.
        /// </summary>
        private DateTime _lastGuardianEventTime = DateTime.MinValue;

        public Guardian(Logger logger, Action onSuspended, bool useWmiWatcher = true)
        {
            _logger = logger;
            _onSuspended = onSuspended;
            _useWmiWatcher = useWmiWatcher;
            _lockFilePath = Path.Combine(Path.GetTempPath(), "ixnoria.lock");
        }

        /// <summary>
        /// Deletes any lock file left behind, then opens it with FileShare.None and writes a
        /// marker. It returns true while this instance holds the file, and false when the file
        /// cannot be opened, for example while another process holds it. The stream stays open
        /// until StopProtection.
        /// </summary>
        public bool CheckCleanExit()
        {
            try
            {
                try
                {
                    if (File.Exists(_lockFilePath))
                    {
                        File.Delete(_lockFilePath);
                    }
                }
                catch { }

                Directory.CreateDirectory(Path.GetDirectoryName(_lockFilePath) ?? Path.GetTempPath());
                _lockStream = new FileStream(_lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

                // Truncates in case the earlier delete failed and old content remains.
                try { _lockStream.SetLength(0); } catch { }

                byte[] data = Encoding.UTF8.GetBytes("IXNORIA_ACTIVE");
                _lockStream.Write(data, 0, data.Length);
                // Flush(true) asks the OS to write the marker through to disk, not just out of the
                // .NET buffer.
                _lockStream.Flush(true);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks pid as the game, so processes it starts are not treated as foreign until the grace
        /// period ends. The grace is at least 5 s; passing 2 gives 5.
        /// </summary>
        public void RegisterExpectedGamePid(int pid, int graceSeconds = 15)
        {
            try
            {
                lock (_watchLock)
                {
                    _expectedGamePid = pid;
                    _expectedGamePidUntil = DateTime.UtcNow.AddSeconds(Math.Max(5, graceSeconds));
                }
            }
            catch { }
        }

        /// <summary>
        /// The monitor loop always starts; the WMI watcher is added only when enabled. An exception
        /// here is swallowed, which can leave the loop running without the watcher.
        /// </summary>
        public void StartProtection()
        {
            try
            {
                _monitorCts = new CancellationTokenSource();
                _monitorTask = Task.Run(() => MonitorDevToolsAsync(_monitorCts.Token), _monitorCts.Token);

                if (!_useWmiWatcher)
                    return;

                // OnProcessStart reads ProcessID, ParentProcessID and ProcessName from each event
                // this query delivers.
                var query = new WqlEventQuery(MonitoringWmiQueries.ProcessStartTrace);
                _watcher = new ManagementEventWatcher(query);
                _watcher.EventArrived += OnProcessStart;
                _watcher.Start();
            }
            catch { }
        }

        /// <summary>
        /// Matches the process name or main module path against the two game executable names,
        /// ignoring case. Reading MainModule can throw for processes this one cannot inspect, and
        /// then only the name decides.
        /// </summary>
        private bool IsLikelyGameProcessByPid(int pid)
        {
            if (pid <= 0)
                return false;

            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    string name = "";
                    try { name = (p.ProcessName ?? "").ToLowerInvariant(); } catch { }

                    if (name.Contains("dayzdiag_x64") || name.Contains("dayz_x64"))
                        return true;
                    try
                    {
                        string path = (p.MainModule?.FileName ?? "").ToLowerInvariant();
                        if (path.Contains("dayzdiag_x64") || path.Contains("dayz_x64"))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }



        /// <summary>
        /// Every 3 s it checks that at least one process with this program's executable name
        /// exists. If none does, it logs a critical message and ends. Cancellation during a delay
        /// ends the task with an exception, which StopProtection's wait absorbs.
        /// </summary>
        private async Task MonitorDevToolsAsync(CancellationToken token)
        {
            int thisPid = Process.GetCurrentProcess().Id;
            string selfName = "";
            try
            {
                var p = Process.GetCurrentProcess();
                var mm = p.MainModule;
                if (mm != null && !string.IsNullOrEmpty(mm.FileName))
                    selfName = Path.GetFileNameWithoutExtension(mm.FileName);
                if (string.IsNullOrWhiteSpace(selfName))
                    selfName = p.ProcessName;
            }
            catch { }

            while (!token.IsCancellationRequested)
            {
                // When the own name could not be found, the loop only waits and never checks.
                if (string.IsNullOrWhiteSpace(selfName))
                {
                    await Task.Delay(3000, token);
                    continue;
                }

                Process[] procs = null;
                try
                {
                    // The lookup is by name, so it normally finds this process itself. Other
                    // processes with the same name also count as present.
                    procs = Process.GetProcessesByName(selfName);
                    if (procs.Length == 0)
                    {
                        
                        if (_logger != null)
                            await _logger.LogCriticalAsync($"Watchdog: Loader process '{thisPid}' not found, possibly killed; DayZ will exit.");
                        return;
                    }
                    else
                    {
                        var p = procs[0];
                        try
                        {
                            
                            var respond = p.Responding;
                        }
                        catch { }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (procs != null)
                    {
                        // Every returned Process is disposed, whether or not the check succeeded.
                        foreach (var p in procs) p.Dispose();
                    }
                }

                await Task.Delay(3000, token);
            }
        }
        /// <summary>
        /// A new process counts as self-spawned when its parent is a recorded pid, when its parent
        /// is the registered game pid within the grace period, or when it looks like the game
        /// itself. Anything else is recorded, and logged at most once per five minutes.
        /// </summary>
        private void OnProcessStart(object sender, EventArrivedEventArgs e)
        {
            try
            {
                int newPid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
                int currentPid = Process.GetCurrentProcess().Id;
                int parentPid = 0;
                // If the parent id cannot be read it stays 0, which never equals the -1 default of
                // _expectedGamePid.
                try { parentPid = Convert.ToInt32(e.NewEvent.Properties["ParentProcessID"].Value); } catch { }
                if (newPid != currentPid)
                {
                    bool isSelfSpawned = false;
                    lock (_watchLock)
                    {
                        try
                        {
                            if (_recentlyKilled.Count > 200) _recentlyKilled.Clear();

                            
                            if (parentPid > 0 && _recentlyKilled.ContainsKey(parentPid))
                            {
                                isSelfSpawned = true;
                            }
                            else if (parentPid == _expectedGamePid && DateTime.UtcNow <= _expectedGamePidUntil)
                            {
                                isSelfSpawned = true;
                            }
                        }
                        catch { }
                    }
                    // This check opens the new process, so it runs outside the lock.
                    if (!isSelfSpawned && IsLikelyGameProcessByPid(newPid))
                        isSelfSpawned = true;

                    if (isSelfSpawned) return;
                    lock (_watchLock)
                    {
                        try
                        {
                            // Example: an event logged at 10:00 makes one at 10:03 only recorded,
                            // while one at 10:06 is logged and restarts the window.
                            if ((DateTime.UtcNow - _lastGuardianEventTime) < TimeSpan.FromMinutes(5))
                            {
                                if (!_recentlyKilled.ContainsKey(newPid))
                                    _recentlyKilled[newPid] = DateTime.UtcNow;
                                return;
                            }
                            _lastGuardianEventTime = DateTime.UtcNow;
                            if (!_recentlyKilled.ContainsKey(newPid))
                                _recentlyKilled[newPid] = DateTime.UtcNow;
                        }
                        catch { }
                    }

                    string newProcessName = e.NewEvent.Properties["ProcessName"] != null &&
                                            e.NewEvent.Properties["ProcessName"].Value != null
                        ? e.NewEvent.Properties["ProcessName"].Value.ToString()
                        : "UnknownProcess";

                    if (_logger != null)
                    {
                        // The returned task is not awaited, so the handler returns without waiting
                        // for the log write.
                        _logger.LogCriticalAsync(
                            $"GUARDIAN TRIGGERED: Anti-Cheat-Tool detected! " +
                            $"New Process: '{newProcessName}' (PID: {parentPid}). Game terminated."
                        );
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancels the loop and waits up to 1 s for it, stops and disposes the watcher, then
        /// releases the lock. The stream must be closed before the delete, because it was opened
        /// with FileShare.None.
        /// </summary>
        public void StopProtection()
        {
            try
            {
                if (_monitorCts != null) _monitorCts.Cancel();
                if (_monitorTask != null) _monitorTask.Wait(1000);
            }
            catch { }

            try { if (_watcher != null) _watcher.Stop(); } catch { }
            try { if (_watcher != null) _watcher.Dispose(); } catch { }
            try
            {
                if (_lockStream != null) _lockStream.Dispose();
                _lockStream = null;
                if (File.Exists(_lockFilePath)) File.Delete(_lockFilePath);
            }
            catch { }
        }
    }

    public static class HardwareId
    {
        /// <summary>
        /// Holds the first computed value, including the fallback or "UNKNOWN", for the rest of the
        /// process's lifetime.
        /// </summary>
        private static string _cachedHwid;

        /// <summary>
        /// Hashes a combination of hardware and OS values with SHA-256. If that throws, it hashes a
        /// shorter set that includes the user name; if that throws too, it returns "UNKNOWN".
        /// </summary>
        public static string Get()
        {
            if (_cachedHwid != null)
                return _cachedHwid;

            try
            {
                string cpu = WmiFirst("Win32_Processor", "ProcessorId");
                string board = WmiFirst("Win32_BaseBoard", "SerialNumber");
                string biosSerial = WmiBiosSerialNoSpoof();
                string mac = SelectMacNoSpoof();
                
                // Empty parts still keep their separators, so a missing board serial gives
                // "cpu||bios|…". The OS version string is included, so the result changes when
                // that string changes.
                string hwidStr = cpu + "|" + board + "|" + biosSerial + "|" + mac + "|" + Environment.MachineName + "|" + Environment.ProcessorCount.ToString() + "|" + Environment.OSVersion.VersionString;

                using (var sha256 = SHA256.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(hwidStr);
                    _cachedHwid = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToUpperInvariant();
                    return _cachedHwid;
                }
            }
            catch
            {
                try
                {
                    string fallbackStr = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.ProcessorCount.ToString() + "|" + Environment.OSVersion.VersionString;
                    using (var sha256 = SHA256.Create())
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(fallbackStr);
                        _cachedHwid = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToUpperInvariant();
                        return _cachedHwid;
                    }
                }
                catch
                {
                    // Last resort: the same constant for every machine where both hashes fail.
                    _cachedHwid = "UNKNOWN";
                    return _cachedHwid;
                }
            }
        }

        /// <summary>
        /// Returns the trimmed first non-blank string value of the property across all instances,
        /// or "" when none exists or the query fails. The query is built by concatenation, so
        /// callers pass fixed names.
        /// </summary>
        private static string WmiFirst(string wmiClass, string wmiProperty)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + wmiProperty + " FROM " + wmiClass))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection)
                    {
                        try
                        {
                            // Non-string values become null with "as" and are skipped like blanks.
                            var val = mo[wmiProperty] as string;
                            if (!string.IsNullOrWhiteSpace(val))
                                return val.Trim();
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Same lookup pattern as WmiFirst, fixed to the BIOS serial number.
        /// </summary>
        private static string WmiBiosSerialNoSpoof()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection)
                    {
                        try
                        {
                            var val = mo["SerialNumber"] as string;
                            if (!string.IsNullOrWhiteSpace(val))
                                return val.Trim();
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Prefers the first Ethernet or Wi-Fi adapter whose name does not look virtual. Otherwise
        /// it uses the first other address seen, then the first address from WMI, then "".
        /// </summary>
        private static string SelectMacNoSpoof()
        {
            try
            {
                string fallback = "";

                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                            continue;

                        PhysicalAddress pa = ni.GetPhysicalAddress();
                        if (pa == null) continue;

                        // PhysicalAddress.ToString gives hex digits without separators, and an
                        // empty string for adapters without an address.
                        string mac = pa.ToString();
                        if (string.IsNullOrWhiteSpace(mac)) continue;

                        
                        // Description and Name are joined so a keyword in either one marks the
                        // adapter as virtual.
                        string name = (ni.Description + " " + ni.Name).ToLowerInvariant();
                        if (name.Contains("virtual") ||
                            name.Contains("hyper-v") || name.Contains("vmware") || name.Contains("virtualbox") ||
                            name.Contains("vethernet") || name.Contains("wsl") ||
                            name.Contains("bluetooth") || name.Contains("loopback") ||
                            name.Contains("tap-") || name.Contains("wintun") ||
                            name.Contains("host-only"))
                        {
                            // A virtual-looking adapter can only become the fallback, and only if
                            // no fallback has been chosen yet.
                            if (fallback == "")
                                fallback = mac.ToUpperInvariant();
                            continue;
                        }

                        
                        // Adapters are taken in enumeration order, so the first matching one wins.
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            return mac.ToUpperInvariant();
                        }

                        if (fallback == "")
                            fallback = mac.ToUpperInvariant();
                    }
                    catch { }
                }

                if (fallback != "") return fallback;
            }
            catch { }

            // WMI returns addresses separated by colons, unlike the unseparated form above. A MAC
            // found here therefore yields a different fingerprint from the same MAC found through
            // NetworkInterface.
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection)
                    {
                        try
                        {
                            var val = mo["MACAddress"] as string;
                            if (!string.IsNullOrWhiteSpace(val))
                                return val.Trim().ToUpperInvariant();
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return "";
        }
    }
}
