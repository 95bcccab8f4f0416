using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXNORIA.Services;

namespace IXNORIA
{
    // The play chain's missing steps: game path, mod and hash checks, CEF, suspended start, samp.dll injection, monitoring.
    public partial class MainForm
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb; public string lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")] private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, IntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool VirtualFreeEx(IntPtr process, IntPtr address, IntPtr size, uint type);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr written);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateRemoteThread(IntPtr process, IntPtr attrs, IntPtr stack, IntPtr start, IntPtr param, uint flags, IntPtr id);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
        [DllImport("kernel32.dll")] private static extern bool GetExitCodeThread(IntPtr thread, out uint code);

        private static bool TryResolveGamePath(string input, out string gameExePath, out string workingDir, out string error)
        {
            gameExePath = workingDir = null;
            string path = (input ?? "").Trim().Trim('"');
            if (path.Length == 0) { error = "Selecciona la carpeta de GTA San Andreas."; return false; }
            try { path = Path.GetFullPath(path); } catch { error = "La ruta del juego no es válida."; return false; }
            if (File.Exists(path) && Path.GetFileName(path).Equals("gta_sa.exe", StringComparison.OrdinalIgnoreCase)) path = Path.GetDirectoryName(path);
            if (!Directory.Exists(path)) { error = "La carpeta del juego no existe: " + path; return false; }
            string exe = Path.Combine(path, "gta_sa.exe");
            if (!File.Exists(exe)) { error = "No se encontró gta_sa.exe en la carpeta seleccionada. Elige la carpeta de GTA San Andreas."; return false; }
            gameExePath = exe; workingDir = path; error = null;
            return true;
        }

        private static bool IsGameBlockedByMods(string dir, out string reason)
        {
            reason = null;
            try
            {
                foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    if (GameIntegrityScanner.IsBlockedFile(Path.GetFileName(file), Path.GetExtension(file)))
                    {
                        reason = "Archivo no permitido en la carpeta del juego: " + file.Substring(dir.Length).TrimStart('\\', '/');
                        return true;
                    }
                }
            }
            catch (Exception ex) { reason = "No se pudo revisar la carpeta del juego: " + ex.Message; return true; }
            return false;
        }

        private void ValidateGameBinaryHashOrThrow(string exe)
        {
            string expected = _remoteLauncherConfig?.gta_sa_hash_x86;
            if (string.IsNullOrWhiteSpace(expected)) throw new InvalidDataException("No se pudo obtener el hash oficial de gta_sa.exe. Reinicia el launcher.");
            if (!CalculateFileHashSha256(exe).Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Tu gta_sa.exe no es la versión oficial del servidor. Verifica los archivos o reinstala el juego.");
        }

        private async Task<string> PrepareCefForLaunchAsync(string dir)
        {
            List<string> Missing() => CefRequiredRelativePaths.Where(p => !File.Exists(Path.Combine(dir, p.Replace('\\', Path.DirectorySeparatorChar)))).ToList();
            if (Missing().Count == 0) return null;
            var repair = await RepairCefBundleAsync(dir);
            var missing = Missing();
            return missing.Count == 0 ? null : "Faltan archivos de CEF: " + string.Join(", ", missing.Take(5)) + (repair != null && !repair.IsConfigured ? " (el servidor de archivos no tiene CEF configurado)" : "");
        }

        private Task<GameFileUpdateService.UpdateResult> RepairCefBundleAsync(string dir) =>
            new GameFileUpdateService(_http, _fileTransferHttp).RepairCefAsync(dir, ReportGameFileProgress);

        private SuspendedLaunchContext LaunchSuspendedProcess(string exe, string args, string workingDir)
        {
            var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
            var cmd = new StringBuilder("\"" + exe + "\" " + args);
            // Safe mode: this one process gets "disable fullscreen optimizations" through its own environment; nothing is written to Windows.
            bool safeMode = switchSafeMode != null && switchSafeMode.Checked;
            IntPtr env = safeMode ? Marshal.StringToHGlobalUni(BuildEnvironmentBlock("__COMPAT_LAYER", "DisableDXMaximizedWindowedMode")) : IntPtr.Zero;
            try
            {
                if (!CreateProcess(exe, cmd, IntPtr.Zero, IntPtr.Zero, false, 0x4 /* CREATE_SUSPENDED */ | (safeMode ? 0x400u /* CREATE_UNICODE_ENVIRONMENT */ : 0), env, workingDir, ref si, out var pi))
                {
                    int code = Marshal.GetLastWin32Error();
                    throw new Win32Exception(code, code == 740 ? "ELEVATION_REQUIRED_740" : "No se pudo iniciar gta_sa.exe (error " + code + ").");
                }
                CloseHandle(pi.hProcess);
                return new SuspendedLaunchContext { Process = Process.GetProcessById(pi.dwProcessId), PrimaryThreadHandle = pi.hThread };
            }
            finally { if (env != IntPtr.Zero) Marshal.FreeHGlobal(env); }
        }

        // The launcher's environment plus one variable, sorted and NUL-separated as CreateProcess expects (the final NUL comes from StringToHGlobalUni).
        private static string BuildEnvironmentBlock(string name, string value)
        {
            var vars = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(v => (string)v.Key, v => (string)v.Value, StringComparer.OrdinalIgnoreCase);
            vars[name] = value;
            return string.Concat(vars.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase).Select(v => v.Key + "=" + v.Value + "\0")) + "\0";
        }

        private static void ResumeSuspendedProcess(SuspendedLaunchContext ctx)
        {
            if (ctx == null || ctx.PrimaryThreadHandle == IntPtr.Zero) return;
            ResumeThread(ctx.PrimaryThreadHandle);
            CloseHandle(ctx.PrimaryThreadHandle);
            ctx.PrimaryThreadHandle = IntPtr.Zero;
        }

        private static void TryKillSuspendedProcess(SuspendedLaunchContext ctx)
        {
            if (ctx == null) return;
            try { if (ctx.Process != null && !ctx.Process.HasExited) ctx.Process.Kill(); } catch { }
            try { if (ctx.PrimaryThreadHandle != IntPtr.Zero) CloseHandle(ctx.PrimaryThreadHandle); } catch { }
            ctx.PrimaryThreadHandle = IntPtr.Zero;
        }

        // LoadLibraryW(samp.dll) in the suspended game through a remote thread.
        private static bool InjectSampDll(Process process, string dir, out string error)
        {
            string dll = Path.Combine(dir, "samp.dll");
            if (!File.Exists(dll)) { error = "No se encontró samp.dll en la carpeta del juego."; return false; }
            byte[] path = Encoding.Unicode.GetBytes(dll + "\0");
            IntPtr remote = VirtualAllocEx(process.Handle, IntPtr.Zero, (IntPtr)path.Length, 0x3000, 0x04);
            if (remote == IntPtr.Zero) { error = "VirtualAllocEx falló (" + Marshal.GetLastWin32Error() + ")."; return false; }
            try
            {
                if (!WriteProcessMemory(process.Handle, remote, path, (IntPtr)path.Length, out _)) { error = "WriteProcessMemory falló (" + Marshal.GetLastWin32Error() + ")."; return false; }
                IntPtr loadLibrary = GetProcAddress(GetModuleHandle("kernel32.dll"), "LoadLibraryW");
                IntPtr thread = CreateRemoteThread(process.Handle, IntPtr.Zero, IntPtr.Zero, loadLibrary, remote, 0, IntPtr.Zero);
                if (thread == IntPtr.Zero) { error = "CreateRemoteThread falló (" + Marshal.GetLastWin32Error() + ")."; return false; }
                try
                {
                    if (WaitForSingleObject(thread, 15000) != 0) { error = "samp.dll no terminó de cargarse a tiempo."; return false; }
                    GetExitCodeThread(thread, out uint module);
                    if (module == 0) { error = "LoadLibrary devolvió NULL al cargar samp.dll."; return false; }
                }
                finally { CloseHandle(thread); }
            }
            finally { VirtualFreeEx(process.Handle, remote, IntPtr.Zero, 0x8000); }
            error = null;
            return true;
        }

        private string BuildInjectDiagnostics(string dir, string dllPath)
        {
            var sb = new StringBuilder(" Diagnóstico: ");
            sb.Append("samp.dll ").Append(File.Exists(dllPath) ? new FileInfo(dllPath).Length + " bytes" : "no existe");
            sb.Append(", elevado=").Append(IsCurrentProcessElevated());
            sb.Append(", ruta=").Append(dir.Length).Append(" caracteres");
            return sb.ToString();
        }

        private static string BuildLocalCrashDiagnostics(string dir)
        {
            try
            {
                var crash = new[] { "crash.log", "samp.log", "cleo.log" }.Select(f => Path.Combine(dir, f)).Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                if (crash == null) return "";
                var lines = File.ReadAllLines(crash);
                return " Último " + Path.GetFileName(crash) + ": " + string.Join(" | ", lines.Skip(Math.Max(0, lines.Length - 3)));
            }
            catch { return ""; }
        }

        private static string DescribeGameExitCode(int exitCode, bool quickAccessViolation)
        {
            switch (unchecked((uint)exitCode))
            {
                case 0: return "El juego se cerró normalmente.";
                case 0xC0000005: return quickAccessViolation ? "GTA falló al arrancar (violación de acceso): suele deberse a un mod, a la compatibilidad o a samp.dll." : "GTA cerró por una violación de acceso.";
                case 0xC0000135: return "Falta una DLL necesaria (DirectX o Visual C++).";
                case 0xC0000409: return "GTA cerró por un desbordamiento de pila.";
                default: return "GTA cerró con el código 0x" + exitCode.ToString("X8") + ".";
            }
        }

        // After a quick crash: the next start runs in safe mode (the switch's handler saves it; LaunchSuspendedProcess reads it).
        private void EnableCompatibilityForNextLaunch()
        {
            if (switchSafeMode != null) switchSafeMode.Checked = true;
        }

        private static string ExtractAntiCheatSummary(string reason)
        {
            var line = (reason ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return line.Length > 120 ? line.Substring(0, 120) + "…" : line;
        }

        private void KillGameIfRunning(string reason)
        {
            Process game;
            lock (_gameProcessLock) game = _gameProcess;
            try { if (game != null && !game.HasExited) { DebugLog("Cerrando GTA: " + reason); game.Kill(); } } catch { }
        }

        private void KillKnownGameProcessesFallback()
        {
            foreach (var p in Process.GetProcessesByName("gta_sa"))
                try { p.Kill(); } catch { } finally { p.Dispose(); }
        }

        private void StartSessionProcessMonitoring()
        {
            _monitoringLogToken = Guid.NewGuid().ToString("N");
            _processMonitor?.StartMonitoring(0, reason => { _ = HandleAntiCheatDetectionAsync(reason); }, activity => DebugLog("[monitor] " + activity));
        }

        private void UpdateSessionProcessMonitoringTarget(int pid) => _processMonitor?.UpdateTargetProcessId(pid);

        private void StopSessionProcessMonitoring()
        {
            _monitoringLogToken = "";
            try { _processMonitor?.StopMonitoring(); } catch { }
        }

        private void QueueEarlyModuleRescans() => _ = Task.Run(PeriodicForceScanAsync);

        // Before the game starts: a screenshot tool already running is checked once more against the blocked list.
        private async Task PreGameScreenshotWatcherAsync()
        {
            for (int i = 0; i < 10 && _isLaunching && !_inGame; i++)
            {
                try { if (_processMonitor != null && _processMonitor.ScanKnownBlockedProcessNamesOnce("antes de abrir GTA")) { _blockedByAntiCheat = true; return; } } catch { }
                await Task.Delay(1000);
            }
        }

        private async Task DeveloperPreGamePanicScanAsync()
        {
            try { if (_processMonitor != null && _processMonitor.ScanExistingProcessesOnce("escaneo previo al juego")) _blockedByAntiCheat = true; } catch { }
            await Task.CompletedTask;
        }
    

        // ── Instalación de paquetes oficiales ──
        // InspectPackageSafely already refuses an empty package and every unsafe entry.
        private static PackageLayout AnalyzePackageLayout(string archive, string target) =>
            InspectPackageSafely(archive, CancellationToken.None, null);

        private static void PrepareOfficialTargetDirectory(string target)
        {
            Directory.CreateDirectory(target);
            var probe = Path.Combine(target, ".norvolia_write_test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }

        private static void CopyDirectoryOverwrite(string source, string target)
        {
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(target, dir.Substring(source.Length).TrimStart('\\', '/')));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, file.Substring(source.Length).TrimStart('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
            }
        }

        private void DeleteUserSaveFile() => new UserPreferencesService().Delete();
    }
}
