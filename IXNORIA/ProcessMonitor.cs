/*
 * Watches running Windows processes and one target game process. It reports findings as text
 * through caller-supplied violation and activity callbacks, and kills some of the processes it
 * matches. StartMonitoring launches four background loops and a WMI process-start watcher:
 * foreground-window polling, a four-pass startup sweep, a periodic scan of the target's memory and
 * modules, and a loop that evaluates newly seen PIDs. Every detector builds a ProcessDetails
 * snapshot, runs it through the rule chain in IsSuspiciousProcess or EvaluateProcess, then asks
 * ShouldEmit, which suppresses repeats per key for a time-to-live. The dedupe dictionaries, target
 * PID, token source and watcher are shared across these threads, and StopMonitoring resets them
 * under cacheLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IXNORIA {
    public class ProcessMonitor : IDisposable {
        /// <summary>
        /// Windows access right passed to OpenProcess in QueryWin32ExecutablePathFast; it is the
        /// right QueryFullProcessImageName needs to read the image path.
        /// </summary>
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// Guards both dedupe dictionaries and the start, stop and target-update paths. It is a
        /// Monitor lock and therefore reentrant, so StartMonitoring can call StopMonitoring while
        /// already holding it.
        /// </summary>
        private readonly object cacheLock = new object();
        /// <summary>
        /// Maps a dedupe key to the UTC time its activity message was last emitted, with keys
        /// compared case-insensitively. Only ShouldEmit reads or writes it.
        /// </summary>
        private readonly Dictionary<string, DateTime> activityCache = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same role for violation messages, including the target memory and module findings.
        /// StopMonitoring empties both dictionaries, so a restart reports everything again.
        /// </summary>
        private readonly Dictionary<string, DateTime> violationCache = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created anew by each StartMonitoring call. Its token ends the loops, and while it is
        /// null or cancelled the WMI handler drops events.
        /// </summary>
        private CancellationTokenSource cts;
        private ManagementEventWatcher creationWatcher;
        private Action<string> onViolation;
        private Action<string> onActivity;
        /// <summary>
        /// -1 means no target. ScanTargetMemoryOnce does nothing while this value is zero or
        /// negative.
        /// </summary>
        private int targetProcessId = -1;
        /// <summary>
        /// Last PID and title seen by ForegroundMonitorLoop. A poll evaluates the window only when
        /// one of the two differs from these values.
        /// </summary>
        private int foregroundProcessId = -1;
        private string lastForegroundTitle = string.Empty;

        /// <summary>
        /// Exact names, compared case-insensitively. They are matched against a process name after
        /// ".exe" is stripped (IsBlockedProcessName) and against a loaded module's name
        /// (IsBlockedModule).
        /// </summary>
        private static readonly HashSet<string> CheatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Cronus Zen Studio", "Cronus Zen Studio v3", "CronusMax", "CronusMax Config", "Titan Two",
            "ConsoleTuner", "ReWASD", "Xim Manager", "Ximmic", "DS4Windows", "InputMapper",
            "reasnow s1", "sx-core", "tx-core", "Wooting Studio", "Wooting Developer Edition",
            "Phantom Dust", "JediHook", "KeyDll", "Injector", "BoxMouse", "ASIHook", "KMTool", "Rewasd", "cronus"
        };
        /// <summary>
        /// Exact process names that IsSuspiciousProcess always reports. TryFindKnownToolReason only
        /// chooses which reason text goes with them.
        /// </summary>
        private static readonly HashSet<string> KnownToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "cronustool", "cronus studio zen", "zen studio", "ds4windows", "dualshock4windows",
            "wootingstudio", "ximinput", "mtrdatacontroller", "mouse tool"
        };
        /// <summary>
        /// Exact process names that EvaluateProcess reports as "suspicious process" and returns
        /// from before its kill step. IsSuspiciousProcess reports the same names as a blocked
        /// executable name.
        /// </summary>
        private static readonly HashSet<string> DrivingStationNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Assetto Corsa", "Assetto_Corsa", "AssettoCorsa", "Assetto_Corsa_Competizione",
            "Assetto_Corsa_EVO", "iRacing", "iRacingSim64DX11",
            "Forza", "ForzaHorizon5", "ForzaMotorsport",
            "ksEditor", "PCARS", "PCARS2", "PCARS2AVX", "PCARS3",
            "RaceRoom", "RaceRoomGame", "Dirt", "DiRT5", "EA_SPORTS_WRC",
            "BeamNG", "BeamNG_Drive", "rFactor", "rFactor2", "LMU", "Le_Mans_Ultimate",
            "RBR", "RichardBurnsRally", "Simracing"
        };
        /// <summary>
        /// Names exempt from IsSuspiciousProcess and EvaluateProcess. Only ".exe" is stripped
        /// before lookup, so entries with other extensions must equal the process name literally.
        /// </summary>
        private static readonly HashSet<string> SkippedProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "tls_key.bin",
            "cookies",
            "db_storage",
            "ex_store",
            "last_metadata.db",
            "progress_cache_v2",
            "rbxcookies",
            "rbxstorage",
            "tunerlog.log"
        };
        /// <summary>
        /// Substrings matched case-insensitively anywhere in a process name after ".exe" is
        /// stripped. For example, a name containing "injector" at any position counts as blocked.
        /// </summary>
        private static readonly string[] ExecutableNameTokens = new string[] {
            "cronus", "titan two", "consoletuner", "rewasd", "ximmanager", "ximmic",
            "ds4windows", "inputmapper", "reasnow", "sx-core", "wootingstudio",
            "phantomdust", "jedihook", "keydll", "injector", "charmenu", "iblmanager",
            "lastfluctuation", "popowski", "monkey macro", "macro v2", "boxmouse", "asihook", "kmtool"
        };
        /// <summary>
        /// Substrings searched in window titles, and by IsBlockedModule also in module names and
        /// module paths.
        /// </summary>
        private static readonly string[] WindowTitleTokens = new string[] {
            "Cronus Zen Studio", "Titan Two", "ReWASD", "Wooting Studio"
        };
        /// <summary>
        /// Title substrings that count only when TryFindKnownToolReason also finds a reason for the
        /// same process.
        /// </summary>
        private static readonly string[] MouseguardExecutableNameTokens = new string[] {
            "mouseguard", "mouse-guard"
        };
        /// <summary>
        /// Substrings searched in executable paths and module file paths. In IsSuspiciousProcess,
        /// any match in a known path is reported on its own.
        /// </summary>
        private static readonly string[] CheatAssetTokens = new string[] {
            "cronus", "titan two", "consoletuner", "rewasd", "ximmanager", "ximmic", "popowski",
            "ds4windows", "inputmapper", "reasnow", "sx-core", "zen studio", "wooting studio"
        };
        /// <summary>
        /// Substrings searched in the target process's module names and module file paths.
        /// </summary>
        private static readonly string[] CheatNameTokens = new string[] {
            "cronus", "titan two", "consoletuner", "rewasd", "ximmanager", "ximmic",
            "popowski", "ds4windows", "inputmapper", "reasnow", "sx-core"
        };
        /// <summary>
        /// Substrings searched in paths. A match counts only when TryFindKnownToolReason also finds
        /// a reason (IsSuspiciousProcess), or when the module name holds a CheatNameTokens entry
        /// (IsBlockedModule).
        /// </summary>
        private static readonly string[] StationExecutableNames = new string[] {
            "acs.exe", "acs_x64.exe", "assettocorsa.exe", "assettocorsacompetizione.exe",
            "iRacing.exe", "iRacingSim64DX11.exe",
            "ForzaHorizon5.exe", "ForzaMotorsport.exe",
            "PCARS2AVX.exe", "PCARS2.exe", "PCARS3.exe",
            "RaceRoomGame.exe", "DiRT5.exe", "EA_SPORTS_WRC.exe", "BeamNG.drive.x64.exe",
            "rFactor2.exe", "LMU.exe", "richardburnsrally.exe", "richardburnsrally_sse.exe"
        };
        /// <summary>
        /// Process names examined by the host rules. IsSystemProcess subtracts these from its list,
        /// so rundll32 is still evaluated.
        /// </summary>
        private static readonly HashSet<string> HostProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "rundll32"
        };
        /// <summary>
        /// Title substrings that, together with other evidence, tie a host process window to a
        /// flagged tool.
        /// </summary>
        private static readonly string[] PppoEtoolExecutableNameTokens = new string[] {
            "pppoetool", "(refactorex)", "refactorex", "(paniclanceredux)", "paniclanceredux", "limePlayer"
        };
        /// <summary>
        /// TryFindHostMarkerReason looks further only when the combined title holds one of these
        /// substrings.
        /// </summary>
        private static readonly string[] OfficialTitleMarkers = new string[] {
            "palette", "pallete", "pangolin"
        };
        /// <summary>
        /// Extensions matched as plain substrings of a title, not as real file suffixes, so ".log"
        /// also matches inside ".logger".
        /// </summary>
        private static readonly string[] CheatAssetExtensions = new string[] {
            ".exe", ".dll", ".msi", ".bin", ".zip", ".rar", ".7z", ".cab", ".appx", ".msix",
            ".asset", ".wgl", ".log", ".instrumentationconfig"
        };
        /// <summary>
        /// Short title substrings used by TryFindTitleHostReason. Because they match anywhere, a
        /// title containing "English" already contains "eng".
        /// </summary>
        private static readonly string[] PppoEtoolRuntimeMarkers = new string[] {
            "ppp", "lancehook", "adb", "chn", "eng", "pad", "realeng", "saphooker", "titanhidservice"
        };
        /// <summary>
        /// Names that IsSystemProcess treats as system. "rundll32" is listed, but HostProcessNames
        /// overrides it, so it is not skipped.
        /// </summary>
        private static readonly HashSet<string> SystemProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "System", "svchost", "csrss", "winlogon", "wininit", "explorer",
            "taskhost", "taskhostw", "dwm", "searchhost", "searchui", "startmenuexperiencehost",
            "applicationframehost", "shellexperiencehost", "lsass", "services", "smss", "conhost",
            "dllhost", "rundll32"
        };

        /// <summary>
        /// user32 and kernel32 imports used to find the foreground window, its owning PID and its
        /// text, and to read an image path through a limited-access handle that is then closed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr windowHandle, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr processHandle, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Receives a full executable path and is consulted only when that path is known. Returning
        /// true ends EvaluateProcess for a blocked-name match, with no report and no kill.
        /// </summary>
        public Func<string, bool> IsAllowedExeCallback { get; set; }
        /// <summary>
        /// Receives a full executable path. A non-blank return is quoted in the reason and makes
        /// EvaluateProcess kill the process, whatever its name.
        /// </summary>
        public Func<string, string> BlockedExeHashCallback { get; set; }
        /// <summary>
        /// Called with the target PID and a reason text just before the target is killed for a
        /// blocked module. Exceptions it throws are swallowed.
        /// </summary>
        public Action<int, string> BeforeTargetTermination { get; set; }

        /// <summary>
        /// Tears down any previous run and clears its caches, then stores the new target and
        /// callbacks under the lock. The token source is created before the loops and the watcher,
        /// because the WMI handler drops events while cts is null.
        /// </summary>
        public void StartMonitoring(int targetProcessId, Action<string> onViolation, Action<string> onActivity) {
            lock (cacheLock) {
                StopMonitoring();
                this.targetProcessId = targetProcessId;
                this.onViolation = onViolation;
                this.onActivity = onActivity;
                this.cts = new CancellationTokenSource();

                CancellationToken token = cts.Token;
                // The first three loops also pass the token to Task.Run, so they are not started
                // at all if it is already cancelled. HostSuspiciousProcessLoop checks the token
                // only inside itself.
                Task.Run(() => ForegroundMonitorLoop(token), token);
                Task.Run(() => ProcessCreateLoop(token), token);
                Task.Run(() => TargetMemoryScanLoop(token), token);
                Task.Run(() => HostSuspiciousProcessLoop(token));

                // The watcher starts last, after every field it reads has been assigned.
                StartCreationWatcher();
            }
        }

        /// <summary>
        /// Swaps only the PID read by ScanTargetMemoryOnce. The loops keep running and the caches
        /// are kept, so dedupe entries recorded for the old PID stay in place.
        /// </summary>
        public void UpdateTargetProcessId(int targetProcessId) {
            lock (cacheLock) {
                this.targetProcessId = targetProcessId;
            }
        }

        /// <summary>
        /// Runs one memory and module scan synchronously on the caller's thread and swallows any
        /// exception. It does nothing when no target is set or the target is not running.
        /// </summary>
        public void ForceTargetModuleScan() {
            try { ScanTargetMemoryOnce(); } catch { }
        }

        /// <summary>
        /// One-shot sweep of every process through the full IsSuspiciousProcess chain. It never
        /// kills anything. It returns true only if some process was newly reported; processes
        /// reported under the same key within five minutes are neither reported nor counted.
        /// </summary>
        public bool ScanExistingProcessesOnce(string context) {
            bool foundOutsideTarget = false;
            try {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes) {
                    try {
                        ProcessDetails details = GetProcessDetails(process, true);
                        // Blank names, PID 0, unreadable processes and system names are dropped
                        // before any rule runs.
                        if (details == null || IsSystemProcess(details.Name)) continue;
                        string moduleReason;
                        if (!IsSuspiciousProcess(details, out moduleReason)) continue;
                        if (!ShouldEmit(violationCache, BuildDedupeKey(details, moduleReason), TimeSpan.FromMinutes(5))) continue;

                        if (!moduleReason.StartsWith("ignored", StringComparison.OrdinalIgnoreCase)) {
                            foundOutsideTarget = true;
                        }

                        // The context is trimmed and prefixed, so " login " is appended to the
                        // message as " durante login". A blank context appends nothing.
                        string message = string.IsNullOrWhiteSpace(context) ? string.Empty : " durante " + context.Trim();
                        if (onViolation != null) {
                            onViolation(BuildProcessViolationMessage(details, moduleReason, false) + message);
                        }
                    } catch {
                    } finally { process.Dispose(); }
                }
            } catch {
            }
            return foundOutsideTarget;
        }

        /// <summary>
        /// Cheaper sweep that uses only the process name, with no path or WMI lookups. The dedupe
        /// key therefore uses the synthesized file name: a process "tool" yields the key
        /// "tool/tool.exe/Blocked Name".
        /// </summary>
        public bool ScanKnownBlockedProcessNamesOnce(string context) {
            bool foundKnown = false;
            try {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes) {
                    try {
                        string processName = process.ProcessName ?? string.Empty;
                        if (!IsBlockedProcessName(processName)) continue;
                        ProcessDetails details = new ProcessDetails { ProcessId = process.Id, Name = processName, ExecutableFileName = GetExecutableFileName(processName, null), ExecutablePath = "indeterminado", WindowTitle = string.Empty, HasKnownPath = false };
                        if (!ShouldEmit(violationCache, BuildDedupeKey(details, "Blocked Name"), TimeSpan.FromMinutes(5))) continue;
                        foundKnown = true;
                        string message = string.IsNullOrWhiteSpace(context) ? string.Empty : " durante " + context.Trim();
                        if (onViolation != null) onViolation(BuildProcessViolationMessage(details, "Blocked Name", false) + message);
                    } catch {
                    } finally { process.Dispose(); }
                }
            } catch {
            }
            return foundKnown;
        }

        /// <summary>
        /// Cancels and disposes the current run, then resets every shared field to its initial
        /// value. Each teardown step has its own try, so one failure does not stop the rest.
        /// Calling it with nothing running just resets the fields and clears the caches.
        /// </summary>
        public void StopMonitoring() {
            lock (cacheLock) {
                // Cancelling first means an event arriving while the watcher stops already sees a
                // cancelled token and is dropped by the handler.
                try { cts?.Cancel(); } catch { }
                try { creationWatcher?.Stop(); } catch { }
                try { creationWatcher?.Dispose(); } catch { }
                try { cts?.Dispose(); } catch { }

                creationWatcher = null;
                cts = null;
                targetProcessId = -1;
                foregroundProcessId = -1;
                lastForegroundTitle = string.Empty;

                activityCache.Clear();
                violationCache.Clear();
            }
        }

        /// <summary>
        /// Polls the foreground window at a base interval of 2500 ms, scaled by
        /// GetMonitoringIntervalMs. Each window is evaluated once per change of PID or title,
        /// rather than on every poll.
        /// </summary>
        private async Task ForegroundMonitorLoop(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                try {
                    ProcessDetails details = GetForegroundProcessDetails();
                    // Clearing the remembered PID and title here means that returning from a
                    // system or blank window to the same application counts as a change again.
                    if (details == null || IsSystemProcess(details.Name)) {
                        foregroundProcessId = -1;
                        lastForegroundTitle = string.Empty;
                    }
                    else {
                        bool idChanged = details.ProcessId != foregroundProcessId;
                        bool titleChanged = !string.Equals(details.WindowTitle, lastForegroundTitle, StringComparison.Ordinal);
                        if (idChanged || titleChanged) {
                            foregroundProcessId = details.ProcessId;
                            lastForegroundTitle = details.WindowTitle ?? string.Empty;
                            // Activity uses the key without a reason and a 15-minute window.
                            // Switching repeatedly between windows of one process therefore
                            // reports it at most once per 15 minutes.
                            if (ShouldEmit(activityCache, BuildDedupeKey(details), TimeSpan.FromMinutes(15))) {
                                if (onActivity != null) onActivity(BuildActivityMessage(details));
                            }
                            string moduleReason;
                            if (IsSuspiciousProcess(details, out moduleReason)) {
                                // The violation key includes the reason, so one process can be
                                // reported again within five minutes if a different rule matches
                                // it.
                                if (ShouldEmit(violationCache, BuildDedupeKey(details, moduleReason), TimeSpan.FromMinutes(5))) {
                                    if (onViolation != null) onViolation(BuildProcessViolationMessage(details, moduleReason, false));
                                }
                            }
                        }
                    }
                } catch {
                }
                try {
                    // A cancelled delay throws. The exception is swallowed, and the while
                    // condition then ends the loop.
                    await Task.Delay(GetMonitoringIntervalMs(2500), token);
                } catch {
                }
            }
        }

        /// <summary>
        /// Sweeps all processes four times, roughly three seconds apart after scaling, to catch
        /// tools that were running before monitoring began. Unlike the other loops it ends by
        /// itself.
        /// </summary>
        private async Task ProcessCreateLoop(CancellationToken token) {
            await Task.Yield();
            for (int pass = 0; pass < 4; pass++) {
                if (token.IsCancellationRequested) return;
                try {
                    Process[] processes = Process.GetProcesses();
                    foreach (Process process in processes) {
                        try {
                            ProcessDetails details = GetProcessDetails(process, true);
                            if (details == null || IsSystemProcess(details.Name)) continue;
                            string moduleReason;
                            if (!IsSuspiciousProcess(details, out moduleReason)) continue;
                            if (!ShouldEmit(violationCache, BuildDedupeKey(details, moduleReason), TimeSpan.FromMinutes(5))) continue;
                            // Violations found here carry the suffix " durante monitoramento." and
                            // are never killed by this loop.
                            if (onViolation != null) onViolation(BuildProcessViolationMessage(details, moduleReason, false) + " durante monitoramento.");
                        } catch {
                        } finally { process.Dispose(); }
                    }
                } catch {
                }
                // Passes 0 to 2 each wait one interval. After pass 3 the loop exits without a
                // final, pointless wait.
                if (pass >= 3) break;
                try {
                    await Task.Delay(GetMonitoringIntervalMs(3000), token);
                } catch {
                    // Cancellation during the wait ends the sweep immediately.
                    return;
                }
            }
        }

        /// <summary>
        /// Subscribes to the event query held in MonitoringWmiQueries.ProcessStartTrace. Any
        /// failure to create or start it is swallowed, leaving the polling loops as the only way
        /// new processes are noticed.
        /// </summary>
        private void StartCreationWatcher() {
            try {
                creationWatcher = new ManagementEventWatcher(new WqlEventQuery(MonitoringWmiQueries.ProcessStartTrace));
                creationWatcher.EventArrived += new EventArrivedEventHandler(CreationWatcher_EventArrived);
                creationWatcher.Start();
            } catch {
            }
        }

        /// <summary>
        /// Runs on a WMI thread for each started process. The name from the event is checked first
        /// on its own, so a blocked name is still reported when the process exits before
        /// EvaluateProcess can open it. Both calls may report the same process, because their
        /// dedupe keys are built from different details.
        /// </summary>
        private void CreationWatcher_EventArrived(object sender, EventArrivedEventArgs e) {
            if (cts == null || cts.IsCancellationRequested) return;
            try {
                // The PID is required: if it is missing or cannot be converted, the whole event is
                // dropped. The name is optional and defaults to empty.
                int processId = Convert.ToInt32(e.NewEvent.Properties[MonitoringWmiColumns.ProcessId].Value);
                string name = string.Empty;
                try { name = Convert.ToString(e.NewEvent.Properties[MonitoringWmiColumns.ProcessName].Value) ?? string.Empty; } catch { }
                EvaluateCreatedProcess(name, processId);
                EvaluateProcess(processId);
            } catch {
            }
        }

        /// <summary>
        /// Reports, without killing, a started process whose event name is blocked. No path is
        /// known here, so ExecutablePath is "indeterminado" and the dedupe key uses the synthesized
        /// file name.
        /// </summary>
        private void EvaluateCreatedProcess(string processName, int processId) {
            try {
                if (!IsBlockedProcessName(processName)) return;
                ProcessDetails details = new ProcessDetails {
                    ProcessId = processId,
                    Name = string.IsNullOrWhiteSpace(processName) ? "(desconhecido)" : processName,
                    ExecutableFileName = GetExecutableFileName(string.IsNullOrWhiteSpace(processName) ? "(desconhecido)" : processName, null),
                    ExecutablePath = "indeterminado",
                    WindowTitle = string.Empty,
                    HasKnownPath = false
                };
                if (!ShouldEmit(violationCache, BuildDedupeKey(details, "Blocked Name"), TimeSpan.FromMinutes(5))) return;
                if (onViolation != null) onViolation(BuildProcessViolationMessage(details, "Blocked Name", false) + " durante resposta de encerramento.");
            } catch {
            }
        }

        /// <summary>
        /// Full decision for one PID, used by the WMI handler and the new-PID loop, and the only
        /// process-level path that kills. System and skipped names exit first. Station names are
        /// reported and return before any kill step. A hash result, or a blocked name not allowed
        /// by IsAllowedExeCallback, marks the process external. Otherwise IsSuspiciousProcess
        /// decides, with no kill.
        /// </summary>
        private void EvaluateProcess(int processId) {
            try {
                using (Process process = Process.GetProcessById(processId)) {
                    // includeWindowTitle is false, so WindowTitle stays empty and the rules that
                    // read only WindowTitle cannot match from this path.
                    ProcessDetails details = GetProcessDetails(process, false);
                    if (details == null || IsSystemProcess(details.Name)) return;
                    if (IsSkippedProcessName(details.Name)) return;
                    bool foundExternal;
                    string reason;
                    if (IsReportedProcessName(details.Name)) {
                        string reportedReason = "suspicious process";
                        if (ShouldEmit(violationCache, BuildDedupeKey(details, reportedReason), TimeSpan.FromMinutes(5))) {
                            onViolation?.Invoke(BuildProcessViolationMessage(details, reportedReason, false));
                        }
                        return;
                    }
                    foundExternal = false;
                    reason = string.Empty;
                    // Running the hash check before the name check means a process whose name
                    // matches no list is still caught when the callback returns a hash.
                    if (BlockedExeHashCallback != null && details.HasKnownPath) {
                        try {
                            string plat64Hash = BlockedExeHashCallback(details.ExecutablePath);
                            if (!string.IsNullOrWhiteSpace(plat64Hash)) {
                                foundExternal = true;
                                reason = " durante monitoramento; hash SHA256 igual ao de plat64.exe: " + plat64Hash;
                            }
                        }
                        catch {
                        }
                    }
                    if (!foundExternal && IsBlockedProcessName(details.Name)) {
                        if (IsAllowedExeCallback != null && details.HasKnownPath) {
                            bool isAllowed = false;
                            try { isAllowed = IsAllowedExeCallback(details.ExecutablePath); } catch { }
                            // An allowed path ends the evaluation here, so none of the later rules
                            // are tried for that process.
                            if (isAllowed) {
                                return;
                            }
                        }
                        foundExternal = true;
                        reason = "Blocked Name";
                    }
                    // When foundExternal is false, IsSuspiciousProcess fills reason, and a false
                    // result leaves the process unreported.
                    if (!foundExternal && !IsSuspiciousProcess(details, out reason)) return;
                    // Dedupe runs before the kill, so a process already reported within five
                    // minutes under the same key is neither killed nor reported again.
                    if (!ShouldEmit(violationCache, BuildDedupeKey(details, reason), TimeSpan.FromMinutes(5))) return;
                    if (foundExternal) {
                        try {
                            if (!process.HasExited) {
                                process.Refresh();
                                if (!process.HasExited) {
                                    // TerminateProcess waits up to three seconds for the exit.
                                    // Exceptions from the exit checks skip the kill, but the
                                    // report below is still sent.
                                    TerminateProcess(process, 3000);
                                }
                            }
                        } catch {
                        }
                    }
                    onViolation?.Invoke(BuildProcessViolationMessage(details, reason, foundExternal));
                }
            } catch {
            }
        }

        /// <summary>
        /// Resolves the foreground window to its owning process. It returns null when there is no
        /// foreground window, no owning PID, or the process cannot be opened. The focused window's
        /// own text replaces the title only when MainWindowTitle is blank.
        /// </summary>
        private ProcessDetails GetForegroundProcessDetails() {
            IntPtr windowHandle = GetForegroundWindow();
            if (windowHandle == IntPtr.Zero) return null;
            uint processId;
            if (GetWindowThreadProcessId(windowHandle, out processId) == 0 || processId == 0) return null;

            try {
                using (Process process = Process.GetProcessById((int)processId)) {
                    ProcessDetails details = GetProcessDetails(process, true);
                    if (details == null) return null;
                    if (string.IsNullOrWhiteSpace(details.WindowTitle)) {
                        details.WindowTitle = GetWindowTitle(windowHandle);
                    }
                    return details;
                }
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Builds a ProcessDetails snapshot, or returns null when the name is blank, the PID is not
        /// positive, or something unexpected throws. The path lookup and a WMI title query run on
        /// every call. MainWindowTitle is read only when includeWindowTitle is true.
        /// </summary>
        private ProcessDetails GetProcessDetails(Process process, bool includeWindowTitle) {
            if (process == null) return null;
            try {
                string processName = string.Empty;
                int processId = 0;
                try { processName = process.ProcessName ?? string.Empty; } catch { }
                try { processId = process.Id; } catch { }
                // Drops PID 0 and any process whose name or id cannot be read, so callers never
                // see a snapshot without both.
                if (string.IsNullOrWhiteSpace(processName) || processId <= 0) return null;

                string executablePath = GetProcessPath(process, processId);
                string executableFileName = GetExecutableFileName(processName, executablePath);
                string wmiWindowTitle = QueryWin32MainWindowTitle(processId);
                string title = string.Empty;
                if (includeWindowTitle) {
                    try { title = process.MainWindowTitle ?? string.Empty; } catch { }
                }

                ProcessDetails details = new ProcessDetails();
                details.ProcessId = processId;
                details.Name = processName;
                details.ExecutablePath = executablePath;
                details.ExecutableFileName = executableFileName;
                details.WmiWindowTitle = wmiWindowTitle;
                details.WindowTitle = title;
                // HasKnownPath is false exactly when GetProcessPath returned its "indeterminado"
                // sentinel or a blank string. Path-based rules test this flag before touching
                // ExecutablePath.
                details.HasKnownPath = !string.IsNullOrWhiteSpace(executablePath) &&
                              !executablePath.Equals("indeterminado", StringComparison.OrdinalIgnoreCase);
                return details;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Tries three sources, cheapest first: QueryFullProcessImageName through a limited handle,
        /// then MainModule, then a WMI query. MainModule can throw for processes of another bitness
        /// or higher privilege, which is why it is wrapped. "indeterminado" is returned when all
        /// three fail.
        /// </summary>
        private string GetProcessPath(Process process, int processId) {
            string windowsPath = QueryWin32ExecutablePathFast(processId);
            if (!string.IsNullOrWhiteSpace(windowsPath)) return windowsPath;
            try {
                if (process.MainModule != null && !string.IsNullOrWhiteSpace(process.MainModule.FileName)) {
                    return process.MainModule.FileName;
                }
            }
            catch {
            }
            windowsPath = QueryWin32ExecutablePathWmi(processId);
            if (!string.IsNullOrWhiteSpace(windowsPath)) return windowsPath;
            return "indeterminado";
        }

        /// <summary>
        /// Returns null when the handle cannot be opened or the query fails. The finally block
        /// closes the handle on every path that opened one.
        /// </summary>
        private string QueryWin32ExecutablePathFast(int processId) {
            IntPtr processHandle = IntPtr.Zero;
            try {
                processHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
                if (processHandle == IntPtr.Zero) return null;
                StringBuilder pathBuilder = new StringBuilder(1024);
                // pathLength goes in as the buffer capacity of 1024 characters and comes back as
                // the number of characters written. A zero result is treated as failure.
                int pathLength = pathBuilder.Capacity;
                if (QueryFullProcessImageName(processHandle, 0, pathBuilder, ref pathLength) && pathLength > 0) {
                    return pathBuilder.ToString();
                }
            }
            catch {
            }
            finally {
                try {
                    if (processHandle != IntPtr.Zero) CloseHandle(processHandle);
                }
                catch {
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-blank path from the query formed by
        /// LegacyWindowsWmiQueries.Win32ProcessPathByIdPrefix plus the PID, or null when no row has
        /// one.
        /// </summary>
        private string QueryWin32ExecutablePathWmi(int processId) {
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(LegacyWindowsWmiQueries.Win32ProcessPathByIdPrefix + processId.ToString())) {
                    using (ManagementObjectCollection items = searcher.Get()) {
                        foreach (ManagementObject item in items) {
                            try {
                                string value = item[MonitoringWmiColumns.ExecutablePath] as string;
                                if (!string.IsNullOrWhiteSpace(value)) return value;
                            }
                            catch {
                            }
                        }
                    }
                }
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Same pattern for the window-title column, but it returns an empty string rather than
        /// null, so callers can test the result with IsNullOrWhiteSpace alone.
        /// </summary>
        private string QueryWin32MainWindowTitle(int processId) {
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(LegacyWindowsWmiQueries.Win32ProcessWindowTitleByIdPrefix + processId.ToString())) {
                    using (ManagementObjectCollection items = searcher.Get()) {
                        foreach (ManagementObject item in items) {
                            try {
                                string value = item[MonitoringWmiColumns.MainWindowTitle] as string;
                                if (!string.IsNullOrWhiteSpace(value)) return value;
                            }
                            catch {
                            }
                        }
                    }
                }
            }
            catch {
            }
            return string.Empty;
        }

        /// <summary>
        /// Prefers the file name of a path that exists on disk. Otherwise it synthesizes one from
        /// the process name: "tool" and "tool.EXE" both give "tool.exe", and a blank name gives
        /// "(desconhecido).exe".
        /// </summary>
        private string GetExecutableFileName(string processName, string executablePath) {
            try {
                if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath)) {
                    string fileName = Path.GetFileName(executablePath);
                    if (!string.IsNullOrWhiteSpace(fileName)) return fileName;
                }
            }
            catch {
            }
            string baseName = StripExecutableExtension(processName);
            if (string.IsNullOrWhiteSpace(baseName)) {
                baseName = "(desconhecido)";
            }
            return baseName + ".exe";
        }

        /// <summary>
        /// Runs ScanTargetMemoryOnce at a scaled base interval of 3000 ms. Exceptions from one pass
        /// are swallowed so they cannot end the loop.
        /// </summary>
        private async Task TargetMemoryScanLoop(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                try {
                    ScanTargetMemoryOnce();
                } catch {
                }
                try {
                    await Task.Delay(GetMonitoringIntervalMs(3000), token);
                } catch {
                }
            }
        }

        private void ScanTargetMemoryOnce() {
            // Copies the PID once, so every scan in this pass uses the same target even if
            // UpdateTargetProcessId changes the field meanwhile.
            int trackedTargetProcessId = targetProcessId;
            if (trackedTargetProcessId <= 0) return;

            bool targetRunning = false;
            try {
                using (Process targetProcess = Process.GetProcessById(trackedTargetProcessId)) {
                    if (targetProcess != null && !targetProcess.HasExited) {
                        targetRunning = true;
                    }
                }
            } catch {
            }
            // The scans below run only when the process could be opened and has not exited.
            if (!targetRunning) return;

            // Read once per pass. Without a callback the MemoryGuard scans still run, but
            // ShouldEmit is never called, so nothing is recorded in the cache.
            bool hasOnViolation = onViolation != null;
            try {
                // Each MemoryGuard scan has its own try, so a failure in one is sent to
                // ErrorReport and the rest still run. A non-blank result is treated as a finding
                // and copied into the report.
                try {
                    string memoryMap = MemoryGuard.ScanProcessMemory(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(memoryMap) && hasOnViolation) {
                        // This key includes the hash of the result text. A changed map for the
                        // same PID is therefore reported at once, while an identical one waits
                        // three minutes.
                        string memDedupe = "MemoryMap-" + trackedTargetProcessId.ToString() + "/" + memoryMap.GetHashCode().ToString();
                        if (ShouldEmit(violationCache, memDedupe, TimeSpan.FromMinutes(3))) {
                            StringBuilder memSb = new StringBuilder();
                            memSb.AppendLine("VAC HOST: Mapeamento de memória anômalo detectado.");
                            memSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            memSb.AppendLine(memoryMap);
                            onViolation?.Invoke(memSb.ToString());
                        }
                    }
                }
                catch (Exception memEx) {
                    ErrorReport.Report(memEx, "Scan de mapeamento de memória");
                }

                try {
                    string handleDetails = MemoryGuard.ScanOpenHandles(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(handleDetails) && hasOnViolation) {
                        // Handle findings are keyed by PID only, with a two-minute window. A
                        // different handle report inside that window is suppressed along with
                        // identical ones.
                        string handleDedupe = "OpenHandles-" + trackedTargetProcessId.ToString();
                        if (ShouldEmit(violationCache, handleDedupe, TimeSpan.FromMinutes(2))) {
                            StringBuilder handleSb = new StringBuilder();
                            handleSb.AppendLine("VAC HOST: Handle externo perigoso aberto no processo do jogo.");
                            handleSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            handleSb.AppendLine(handleDetails);
                            onViolation?.Invoke(handleSb.ToString());
                        }
                    }
                }
                catch (Exception handleEx) {
                    ErrorReport.Report(handleEx, "Scan de handles");
                }

                try {
                    string peDetails = MemoryGuard.ScanForPeInNonImageMemory(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(peDetails) && hasOnViolation) {
                        // The remaining scans also key by PID and scan name only, each with a
                        // three-minute window.
                        string peDedupe = "NonImagePE-" + trackedTargetProcessId.ToString();
                        if (ShouldEmit(violationCache, peDedupe, TimeSpan.FromMinutes(3))) {
                            StringBuilder peSb = new StringBuilder();
                            peSb.AppendLine("VAC HOST: Imagem PE (MZ) detectada em região de memória privada (injeção de DLL).");
                            peSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            peSb.AppendLine(peDetails);
                            onViolation?.Invoke(peSb.ToString());
                        }
                    }
                }
                catch (Exception peEx) {
                    ErrorReport.Report(peEx, "Scan de imagem PE em memória privada");
                }

                try {
                    string startAddressDetails = MemoryGuard.ScanThreadStartAddresses(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(startAddressDetails) && hasOnViolation) {
                        string startDedupe = "ThreadStart-" + trackedTargetProcessId.ToString();
                        if (ShouldEmit(violationCache, startDedupe, TimeSpan.FromMinutes(3))) {
                            StringBuilder startSb = new StringBuilder();
                            startSb.AppendLine("VAC HOST: Thread com start address em região de memória privada (thread injection).");
                            startSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            startSb.AppendLine(startAddressDetails);
                            onViolation?.Invoke(startSb.ToString());
                        }
                    }
                }
                catch (Exception startEx) {
                    ErrorReport.Report(startEx, "Scan de start addresses de threads");
                }

                try {
                    string pebDetails = MemoryGuard.VerifyPebLdrIntegrity(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(pebDetails) && hasOnViolation) {
                        string pebDedupe = "PebLdr-" + trackedTargetProcessId.ToString();
                        if (ShouldEmit(violationCache, pebDedupe, TimeSpan.FromMinutes(3))) {
                            StringBuilder pebSb = new StringBuilder();
                            pebSb.AppendLine("VAC HOST: Discrepância no PEB LDR (possível unlink DLL).");
                            pebSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            pebSb.AppendLine(pebDetails);
                            onViolation?.Invoke(pebSb.ToString());
                        }
                    }
                }
                catch (Exception pebEx) {
                    ErrorReport.Report(pebEx, "Verificação PEB LDR anti-unlink");
                }

                try {
                    string inlineHookDetails = MemoryGuard.ScanForInlineHooks(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(inlineHookDetails) && hasOnViolation) {
                        string hookDedupe = "InlineHook-" + trackedTargetProcessId.ToString();
                        if (ShouldEmit(violationCache, hookDedupe, TimeSpan.FromMinutes(3))) {
                            StringBuilder hookSb = new StringBuilder();
                            hookSb.AppendLine("VAC HOST: Inline hook em stub de API crítica (ntdll/kernel32).");
                            hookSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            hookSb.AppendLine(inlineHookDetails);
                            onViolation?.Invoke(hookSb.ToString());
                        }
                    }
                }
                catch (Exception hookEx) {
                    ErrorReport.Report(hookEx, "Scan de inline hooks em stubs de API");
                }

                try {
                    string hiddenThreadDetails = MemoryGuard.ScanHiddenThreads(trackedTargetProcessId);
                    if (!string.IsNullOrWhiteSpace(hiddenThreadDetails) && hasOnViolation) {
                        string hidDedupe = "HiddenThread-" + trackedTargetProcessId.ToString();
                        if (ShouldEmit(violationCache, hidDedupe, TimeSpan.FromMinutes(3))) {
                            StringBuilder hidSb = new StringBuilder();
                            hidSb.AppendLine("VAC HOST: Thread oculta de debugger detectada.");
                            hidSb.AppendLine("PID: " + trackedTargetProcessId.ToString());
                            hidSb.AppendLine(hiddenThreadDetails);
                            onViolation?.Invoke(hidSb.ToString());
                        }
                    }
                }
                catch (Exception hidEx) {
                    ErrorReport.Report(hidEx, "Scan de threads ocultas de debugger");
                }
            }
            catch {
            }

            try {
                // The process is opened a second time for the module check. If enumerating modules
                // throws (access denied, bitness mismatch or exit), the pass ends without a
                // report.
                using (Process targetProc = Process.GetProcessById(trackedTargetProcessId)) {
                    try { targetProc.Refresh(); } catch { }
                    if (targetProc == null || targetProc.HasExited) return;

                    ProcessModuleCollection modules = null;
                    try {
                        modules = targetProc.Modules;
                    }
                    catch {
                        return;
                    }
                    if (modules == null) return;

                    foreach (ProcessModule module in modules) {
                        try {
                            string moduleReason;
                            // The first rule in IsBlockedModule that matches supplies
                            // moduleReason. Modules that match no rule are skipped silently.
                            if (!IsBlockedModule(module, out moduleReason)) continue;

                            string moduleFileName = string.Empty;
                            string moduleName = string.Empty;
                            try { moduleFileName = module.FileName ?? string.Empty; } catch { }
                            try { moduleName = module.ModuleName ?? string.Empty; } catch { }

                            // The key is "TargetModule", then the module path (or its name when
                            // the path is blank), then "/" and the reason. It carries no PID, so
                            // the same module found in a restarted game within five minutes is
                            // skipped.
                            string moduleDedupeKey = "TargetModule" + (string.IsNullOrWhiteSpace(moduleFileName) ? moduleName : moduleFileName) +
                                                     "/" + moduleReason;
                            if (!ShouldEmit(violationCache, moduleDedupeKey, TimeSpan.FromMinutes(5))) continue;

                            bool terminated = false;
                            try {
                                // The hook is invoked before the kill, with the target PID and a
                                // text naming the module and the reason.
                                try { BeforeTargetTermination?.Invoke(targetProc.Id, "Módulo proibido carregado no jogo: " + moduleName + " - " + moduleReason); } catch { }
                                // terminated is true only when Kill succeeded and the process
                                // exited within three seconds. It only selects the header line of
                                // the report.
                                if (TerminateProcess(targetProc, 3000)) terminated = true;
                            }
                            catch {
                            }

                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine(terminated ? "VAC HOST: Módulo suspicious detectado no jogo. Processo Encerrado." : "VAC HOST: Módulo suspicious detectado no jogo.");
                            // GetProcessName guards this read, because ProcessName throws once the
                            // process has exited, which is likely right after the kill.
                            sb.AppendLine("ExeRaiz: " + GetProcessName(targetProc));
                            sb.AppendLine("PID: " + targetProc.Id.ToString());
                            sb.AppendLine("Módulo: " + (string.IsNullOrWhiteSpace(moduleName) ? "(desconhecido)" : moduleName));
                            sb.AppendLine("Caminho: " + (string.IsNullOrWhiteSpace(moduleFileName) ? "indeterminado" : moduleFileName));
                            sb.Append("Motivo: " + moduleReason);

                            onViolation?.Invoke(sb.ToString());
                        }
                        catch {
                        }
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Applies ordered rules, and the first match sets reason. Exact CheatNames name, then a
        /// CheatNameTokens name, then a title token backed by an asset token in the path, then a
        /// CheatNameTokens path, then a CheatAssetTokens path. For example, a path holding a token
        /// found only in CheatAssetTokens reaches the fifth rule and gets "arquivo suspicious no
        /// jogo".
        /// </summary>
        private bool IsBlockedModule(ProcessModule module, out string reason) {
            reason = string.Empty;
            if (module == null) return false;
            string moduleName = string.Empty;
            string moduleFileName = string.Empty;
            try { moduleName = module.ModuleName ?? string.Empty; } catch { }
            try { moduleFileName = module.FileName ?? string.Empty; } catch { }

            if (!string.IsNullOrWhiteSpace(moduleName) && CheatNames.Contains(moduleName)) {
                reason = "módulo proibido no jogo";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(moduleName) && CheatNameTokens.Any(token => moduleName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)) {
                reason = "nome proibido carregado no jogo";
                return true;
            }

            // A window-title token in the module name or path is not enough alone; the file path
            // must also contain a CheatAssetTokens entry.
            if ((!string.IsNullOrWhiteSpace(moduleName) && WindowTitleTokens.Any(token => moduleName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)) ||
                (!string.IsNullOrWhiteSpace(moduleFileName) && WindowTitleTokens.Any(token => moduleFileName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0))) {
                if (!string.IsNullOrWhiteSpace(moduleFileName) && CheatAssetTokens.Any(token => moduleFileName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)) {
                    reason = "asset suspicious no jogo";
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(moduleFileName) && CheatNameTokens.Any(token => moduleFileName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)) {
                reason = "executável suspicious no jogo";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(moduleFileName)) {
                if (CheatAssetTokens.Any(token => moduleFileName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)) {
                    reason = "arquivo suspicious no jogo";
                    return true;
                }
                if (StationExecutableNames.Any(token => moduleFileName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) && !string.IsNullOrWhiteSpace(moduleName) && CheatNameTokens.Any(token => moduleName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)) {
                    reason = "telemetria de corrida / assets no jogo";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Falls back to "(desconhecido)" when the process is null or its name can no longer be
        /// read.
        /// </summary>
        private string GetProcessName(Process process) {
            try {
                return process?.ProcessName ?? "(desconhecido)";
            }
            catch {
                return "(desconhecido)";
            }
        }

        /// <summary>
        /// Ordered rule chain in which the first decisive rule sets reason. Skipped names return
        /// false and station names return true before any path or title rule runs. KnownToolNames
        /// always return true, and only the reason text varies. The three host rules run last, and
        /// when every rule fails reason is left empty.
        /// </summary>
        private bool IsSuspiciousProcess(ProcessDetails details, out string reason) {
            reason = string.Empty;
            if (details == null) return false;
            if (IsSkippedProcessName(details.Name)) return false;
            if (IsReportedProcessName(details.Name)) {
                reason = "blocked executable name";
                return true;
            }
            if (IsKnownToolName(details.Name)) {
                string toolReason;
                if (TryFindKnownToolReason(details, out toolReason)) {
                    reason = toolReason;
                    return true;
                }
                reason = "blocked name substring";
                return true;
            }
            if (IsBlockedProcessName(details.Name)) {
                reason = "blocked process name";
                return true;
            }
            if (!string.IsNullOrWhiteSpace(details.WindowTitle)) {
                if (ContainsAny(details.WindowTitle, WindowTitleTokens)) {
                    reason = "known cheat window title";
                    return true;
                }
                string titleReason;
                // A mouseguard token in the title needs a second piece of evidence from
                // TryFindKnownToolReason before it counts.
                if (ContainsAny(details.WindowTitle, MouseguardExecutableNameTokens) && TryFindKnownToolReason(details, out titleReason)) {
                    reason = titleReason;
                    return true;
                }
            }
            if (details.HasKnownPath) {
                if (ContainsAny(details.ExecutablePath, CheatAssetTokens)) {
                    reason = "known cheat executable name";
                    return true;
                }
                string pathReason;
                // A station executable in the path likewise counts only with a
                // TryFindKnownToolReason result.
                if (ContainsAny(details.ExecutablePath, StationExecutableNames) && TryFindKnownToolReason(details, out pathReason)) {
                    reason = pathReason;
                    return true;
                }
            }
            // Matches a doubled extension anywhere in the path: "report.exe.exe" matches, while
            // "report.exe" does not.
            if (details.HasKnownPath && Regex.IsMatch(details.ExecutablePath, @"\.exe\.exe", RegexOptions.IgnoreCase)) {
                reason = "duplicate file extension in executable path";
                return true;
            }
            if (!string.IsNullOrWhiteSpace(details.WmiWindowTitle)) {
                string trimmedTitle = details.WmiWindowTitle.Trim();
                // Matches only when the whole trimmed WMI title is one fixed game name, optionally
                // followed by whitespace and a number, and not followed by "Launcher". The name
                // plus " 2" matches; the name plus " Launcher" does not. A match returns here
                // either way, so the host rules are not tried for it.
                if (Regex.IsMatch(trimmedTitle, @"(?i)^Wuthering Waves(?!\s+Launcher)(\s+\d+)?\s*$", RegexOptions.IgnoreCase)) {
                    bool isOfficial = false;
                    try {
                        string t = trimmedTitle.ToLowerInvariant();
                        // Checks the lowercased title and, when known, the path for the marker
                        // words. On a match the reason text records that the process was ignored,
                        // yet the method returns false.
                        isOfficial = t.Contains("pallete") || t.Contains("palette") || t.Contains("pangolin") || t.Contains("kuro") ||
                                     (details.HasKnownPath && details.ExecutablePath.ToLowerInvariant().Contains("pallete"));
                    }
                    catch { }
                    if (!isOfficial) {
                        reason = "wuthering waves suspicious title";
                        return true;
                    }
                    reason = "ignored official wuthering waves";
                    return false;
                }
            }
            if (TryFindHostTitleReason(details, out reason)) return true;
            if (TryFindHostMarkerReason(details, out reason)) return true;
            if (TryFindTitleHostReason(details, out reason)) return true;
            return false;
        }

        /// <summary>
        /// Requires all three: a HostProcessNames process, one of two fixed tool words in
        /// WindowTitle, and a PppoEtoolExecutableNameTokens entry in the same title. Only
        /// WindowTitle is read, so an EvaluateProcess snapshot can never match this rule.
        /// </summary>
        private bool TryFindHostTitleReason(ProcessDetails details, out string reason) {
            reason = string.Empty;
            if (details == null) return false;
            string processName = StripExecutableExtension(details.Name);
            string titleText = details.WindowTitle ?? string.Empty;
            if (string.IsNullOrWhiteSpace(titleText)) return false;
            bool isHost = HostProcessNames.Contains(processName);
            bool hasCheatTitle = titleText.IndexOf("cronus", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 titleText.IndexOf("titan two", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasHostToken = ContainsAny(titleText, PppoEtoolExecutableNameTokens);
            if (isHost && hasCheatTitle && hasHostToken) {
                reason = "pppoetool diagnostic window in pppoetool executable";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins both titles with a space, so each token may come from either title. An
        /// OfficialTitleMarkers word is required first. Then a suspicious host process needs either
        /// a tool token or an extension, while any other host process needs both. Example: rundll32
        /// outside system32, rejected by the signature check, whose title holds a marker and
        /// ".dll", gets "mouseguard runtime asset".
        /// </summary>
        private bool TryFindHostMarkerReason(ProcessDetails details, out string reason) {
            reason = string.Empty;
            if (details == null) return false;
            string processName = StripExecutableExtension(details.Name);
            if (!HostProcessNames.Contains(processName)) return false;
            string windowTitle = details.WindowTitle ?? string.Empty;
            string wmiWindowTitle = details.WmiWindowTitle ?? string.Empty;
            string titleText = (windowTitle + " " + wmiWindowTitle).Trim();
            if (string.IsNullOrWhiteSpace(titleText)) return false;
            if (!ContainsAny(titleText, OfficialTitleMarkers)) return false;
            bool hasHostToken = ContainsAny(titleText, PppoEtoolExecutableNameTokens);
            bool hasAssetExtension = ContainsAny(titleText, CheatAssetExtensions);
            if (IsSuspiciousHostProcess(details) && (hasHostToken || hasAssetExtension)) {
                reason = "mouseguard runtime asset";
                return true;
            }
            if (hasHostToken && hasAssetExtension) {
                reason = "cheat runtime marker";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires a PppoEtoolRuntimeMarkers substring in WindowTitle. Idle and palette are
        /// excluded by name. Beyond that, a HostProcessNames process or a path that
        /// IsSuspiciousHostPath flags is enough.
        /// </summary>
        private bool TryFindTitleHostReason(ProcessDetails details, out string reason) {
            reason = string.Empty;
            if (details == null) return false;
            string processName = StripExecutableExtension(details.Name);
            string titleText = (details.WindowTitle ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(titleText)) return false;
            if (!ContainsAny(titleText, PppoEtoolRuntimeMarkers)) return false;
            if (processName.Equals("Idle", StringComparison.OrdinalIgnoreCase) || processName.Equals("palette", StringComparison.OrdinalIgnoreCase)) return false;
            bool isHost = HostProcessNames.Contains(processName);
            bool isSuspiciousPath = IsSuspiciousHostPath(details.ExecutablePath);
            if (isHost || isSuspiciousPath) {
                reason = "processed cheat executable name";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for a blank path or the sentinel. It returns true for a path holding a
        /// CheatAssetTokens entry, or for the fixed file name checked below when that file lies
        /// outside system32 and syswow64 and MemoryGuard.IsTrustedSignedFile does not accept it.
        /// Slashes are normalised first, so "C:/x/y" is tested like "C:\x\y".
        /// </summary>
        private bool IsSuspiciousHostPath(string executablePath) {
            if (string.IsNullOrWhiteSpace(executablePath) || executablePath.Equals("indeterminado", StringComparison.OrdinalIgnoreCase)) return false;
            string normalizedPath = executablePath.Trim().Replace('/', '\\');
            if (ContainsAny(normalizedPath, CheatAssetTokens)) return true;
            string fileName = string.Empty;
            try {
                fileName = Path.GetFileName(normalizedPath);
            } catch {
            }
            if (fileName.Equals("plat64.exe", StringComparison.OrdinalIgnoreCase)) {
                if (normalizedPath.IndexOf("\\system32\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedPath.IndexOf("\\syswow64\\", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return false;
                }
                try {
                    // If the signature check throws, the file counts as not accepted and the
                    // method returns true.
                    if (MemoryGuard.IsTrustedSignedFile(executablePath)) return false;
                } catch {
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as IsSuspiciousHostPath, but also applied to any process named rundll32.
        /// Outside the two system directories, and without signature acceptance, such a process
        /// counts as suspicious. Every other process falls through to the CheatAssetTokens search
        /// of its path.
        /// </summary>
        private bool IsSuspiciousHostProcess(ProcessDetails details) {
            if (details == null || string.IsNullOrWhiteSpace(details.ExecutablePath)) return false;
            string processName = StripExecutableExtension(details.Name);
            string normalizedPath = details.ExecutablePath.Trim().Replace('/', '\\');
            string fileName = string.Empty;
            try {
                fileName = Path.GetFileName(normalizedPath);
            } catch {
            }
            if (processName.Equals("rundll32", StringComparison.OrdinalIgnoreCase) || fileName.Equals("plat64.exe", StringComparison.OrdinalIgnoreCase)) {
                if (normalizedPath.IndexOf("\\system32\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedPath.IndexOf("\\syswow64\\", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return false;
                }
                try {
                    if (MemoryGuard.IsTrustedSignedFile(details.ExecutablePath)) return false;
                } catch {
                }
                return true;
            }
            return ContainsAny(normalizedPath, CheatAssetTokens);
        }

        /// <summary>
        /// A name is blocked when, after ".exe" is stripped, it equals a CheatNames entry or
        /// contains any ExecutableNameTokens entry. Blank names are never blocked.
        /// </summary>
        private bool IsBlockedProcessName(string processName) {
            if (string.IsNullOrWhiteSpace(processName)) return false;
            string normalized = StripExecutableExtension(processName);
            if (CheatNames.Contains(normalized)) return true;
            return ContainsAny(normalized, ExecutableNameTokens);
        }

        /// <summary>
        /// Trims, then removes one trailing ".exe" regardless of case: "Tool.EXE " gives "Tool",
        /// while "a.exe.exe" gives "a.exe".
        /// </summary>
        private string StripExecutableExtension(string processName) {
            string text = (processName ?? string.Empty).Trim();
            if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                text = text.Substring(0, text.Length - 4);
            }
            return text;
        }

        private bool IsSkippedProcessName(string processName) {
            if (string.IsNullOrWhiteSpace(processName)) return false;
            return SkippedProcessNames.Contains(StripExecutableExtension(processName));
        }

        private bool IsReportedProcessName(string processName) {
            if (string.IsNullOrWhiteSpace(processName)) return false;
            return DrivingStationNames.Contains(StripExecutableExtension(processName));
        }

        private bool IsKnownToolName(string processName) {
            if (string.IsNullOrWhiteSpace(processName)) return false;
            return KnownToolNames.Contains(StripExecutableExtension(processName));
        }

        /// <summary>
        /// Looks for supporting evidence in three places, in order: a CheatAssetTokens entry in a
        /// known path, a WindowTitleTokens entry in the live title, or a double-quoted file name
        /// with a listed extension in the WMI title.
        /// </summary>
        private bool TryFindKnownToolReason(ProcessDetails details, out string reason) {
            reason = string.Empty;
            if (details == null) return false;
            if (details.HasKnownPath && ContainsAny(details.ExecutablePath, CheatAssetTokens)) {
                reason = "pppoetool title or mouse configurator name";
                return true;
            }
            if (!string.IsNullOrWhiteSpace(details.WindowTitle) && ContainsAny(details.WindowTitle, WindowTitleTokens)) {
                reason = "window title";
                return true;
            }
            // A WMI title such as Loading "core.dll" matches, because the quoted text ends in
            // ".dll". A bare core.dll without quotes does not.
            if (!string.IsNullOrWhiteSpace(details.WmiWindowTitle) &&
                Regex.IsMatch(details.WmiWindowTitle.Trim(), @"(?i)""([^""]*\.(exe|dll|msi|bin|zip|rar|7z|cab|appx|msix|asset))""", RegexOptions.IgnoreCase)) {
                reason = "cheat runtime asset in title";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Blank names count as system, so callers skip them without further checks. "svchost.exe"
        /// is system after stripping. "rundll32" is not, because HostProcessNames overrides it.
        /// </summary>
        private bool IsSystemProcess(string processName) {
            if (string.IsNullOrWhiteSpace(processName)) return true;
            string name = StripExecutableExtension(processName);
            if (SystemProcessNames.Contains(name) && !HostProcessNames.Contains(name)) return true;
            return name.Equals("Idle", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("palette", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Registry", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive substring search. Empty text matches nothing; an empty token would
        /// match everything, and none of the lists above contains one.
        /// </summary>
        private static bool ContainsAny(string text, IEnumerable<string> tokens) {
            if (string.IsNullOrEmpty(text)) return false;
            return tokens.Any(token => text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Multi-line report. The live window line is the last one and carries no trailing newline.
        /// </summary>
        private string BuildActivityMessage(ProcessDetails details) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Atividade known cheat detectada.");
            sb.AppendLine("ExeRaiz: " + details.ExecutableFileName);
            sb.AppendLine("Processo: " + details.Name);
            sb.AppendLine("PID: " + details.ProcessId.ToString());
            sb.AppendLine("Caminho: " + (details.HasKnownPath ? details.ExecutablePath : "indeterminado"));
            if (!string.IsNullOrWhiteSpace(details.WmiWindowTitle)) {
                sb.AppendLine("Janela: " + details.WmiWindowTitle);
            }
            sb.Append("Janela ativa: " + (string.IsNullOrWhiteSpace(details.WindowTitle) ? "(sem título)" : details.WindowTitle));
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as the activity message plus a reason line. The terminated flag only changes
        /// the header text.
        /// </summary>
        private string BuildProcessViolationMessage(ProcessDetails details, string reason, bool terminated) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(terminated ? "Violação ativa detectada. Processo encerrado." : "Violação ativa detectada.");
            sb.AppendLine("ExeRaiz: " + details.ExecutableFileName);
            sb.AppendLine("Processo: " + details.Name);
            sb.AppendLine("PID: " + details.ProcessId.ToString());
            sb.AppendLine("Caminho: " + (details.HasKnownPath ? details.ExecutablePath : "indeterminado"));
            if (!string.IsNullOrWhiteSpace(details.WmiWindowTitle)) {
                sb.AppendLine("Janela: " + details.WmiWindowTitle);
            }
            sb.AppendLine("Janela ativa: " + (string.IsNullOrWhiteSpace(details.WindowTitle) ? "(sem título)" : details.WindowTitle));
            sb.Append("Motivo: " + reason);
            return sb.ToString();
        }

        /// <summary>
        /// Uses the path when known and the synthesized file name otherwise. Example:
        /// "tool/C:\x\tool.exe" with a path, or "tool/tool.exe" without one. The overload below
        /// appends "/" and a reason.
        /// </summary>
        private string BuildDedupeKey(ProcessDetails details) {
            return details.Name + "/" + (details.HasKnownPath ? details.ExecutablePath : details.ExecutableFileName);
        }

        private string BuildDedupeKey(ProcessDetails details, string detail) {
            return BuildDedupeKey(details) + "/" + detail;
        }

        /// <summary>
        /// Returns true and stamps the key when it is new or its last emission is at least ttl old.
        /// Suppressed calls do not refresh the stamp. A key emitted at 10:00 with a five-minute ttl
        /// is refused at 10:03 and accepted again at 10:05.
        /// </summary>
        private bool ShouldEmit(Dictionary<string, DateTime> store, string key, TimeSpan ttl) {
            if (store == null || string.IsNullOrWhiteSpace(key)) return false;
            lock (cacheLock) {
                DateTime now = DateTime.UtcNow;
                // Entries older than 45 minutes are purged on every call. Every ttl used here is
                // at most 15 minutes, so the purge never shortens suppression; it only bounds the
                // dictionary's size.
                DateTime expired = now.AddMinutes(-45);
                foreach (string itemKey in store.Where(item => item.Value < expired).Select(item => item.Key).ToList()) {
                    store.Remove(itemKey);
                }

                DateTime previous;
                if (store.TryGetValue(key, out previous) && now - previous < ttl) {
                    return false;
                }
                store[key] = now;
                return true;
            }
        }

        /// <summary>
        /// Reads at most 512 characters of window text, so longer titles are cut off. Failure or an
        /// empty title yields an empty string.
        /// </summary>
        private string GetWindowTitle(IntPtr windowHandle) {
            StringBuilder builder = new StringBuilder(512);
            if (GetWindowText(windowHandle, builder, 512) <= 0) return string.Empty;
            return builder.ToString();
        }

        /// <summary>
        /// One processor doubles the base (2500 becomes 5000). Two processors, or SysInfo.IsLowEnd,
        /// give 1.5 times the base (3000 becomes 4500). Otherwise it uses three quarters of the
        /// base (3000 becomes 2250).
        /// </summary>
        private static int GetMonitoringIntervalMs(int baseIntervalMs) {
            int processorCount = Environment.ProcessorCount;
            if (processorCount <= 1) {
                return baseIntervalMs * 2;
            }
            if (processorCount <= 2 || SysInfo.IsLowEnd()) {
                return baseIntervalMs * 3 / 2;
            }
            return baseIntervalMs * 3 / 4;
        }

        /// <summary>
        /// Returns false when Kill throws (for example, already exited or access denied) or when
        /// the process is still running after timeoutMs. Otherwise it returns true.
        /// </summary>
        private static bool TerminateProcess(Process process, int timeoutMs) {
            try {
                process.Kill();
                return process.WaitForExit(timeoutMs);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// After a five-second start delay, evaluates each PID not seen on the previous pass
        /// through EvaluateProcess. On the first pass every running process is new, so all of them
        /// are evaluated once.
        /// </summary>
        private async Task HostSuspiciousProcessLoop(CancellationToken token) {
            HashSet<int> knownProcessIds = new HashSet<int>();
            try {
                await Task.Delay(5000, token);
            } catch {
                return;
            }
            while (!token.IsCancellationRequested) {
                try {
                    HashSet<int> currentProcessIds = new HashSet<int>();
                    // Each Process is disposed right after its Id is read, so only the PID
                    // outlives the loop body.
                    foreach (Process process in Process.GetProcesses()) {
                        int processId = 0;
                        try {
                            processId = process.Id;
                        } catch {
                            continue;
                        } finally { process.Dispose(); }
                        currentProcessIds.Add(processId);
                        if (!knownProcessIds.Contains(processId)) {
                            EvaluateProcess(processId);
                        }
                    }
                    // The set is replaced rather than merged, so exited PIDs drop out. A PID that
                    // vanishes for one pass and is then reused by a new process is evaluated
                    // again.
                    knownProcessIds = currentProcessIds;
                } catch {
                }
                try {
                    await Task.Delay(GetMonitoringIntervalMs(3000), token);
                } catch {
                    return;
                }
            }
        }

        /// <summary>
        /// Stops the run and clears all caches. StartMonitoring can still be called on the instance
        /// afterwards.
        /// </summary>
        public void Dispose() {
            StopMonitoring();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// One process snapshot passed between the rules, the dedupe keys and the message builders.
        /// ExecutablePath holds "indeterminado" when no path was found, and HasKnownPath mirrors
        /// that. WmiWindowTitle comes from WMI, while WindowTitle comes from MainWindowTitle or the
        /// focused window's text, so either may be empty.
        /// </summary>
        private sealed class ProcessDetails {
            public int ProcessId;
            public string Name;
            public string ExecutablePath;
            public string ExecutableFileName;
            public string WmiWindowTitle;
            public string WindowTitle;
            public bool HasKnownPath;
        }
    }
}
