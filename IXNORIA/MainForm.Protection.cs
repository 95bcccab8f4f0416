/*
 * Manages the protection checks and session lifecycle around a game run. It runs a USB drive scan
 * with a time limit and reports results through the log relay. It watches the game process until
 * it exits, then reports any crash, alerts the player and resets launcher state. It periodically
 * scans the launcher's own process and terminates the launcher on any finding, tears down the
 * session on an anti-cheat detection, and checks dependencies while mapping their progress onto
 * the launch stage bar. UI changes go through BeginInvoke and are skipped once the form is
 * disposed, and shared flags such as _launchGate, _gameExitCleanupInProgress and _launcherClosing
 * are read and written with Interlocked.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Resources;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace IXNORIA
{
    public partial class MainForm : Form
    {
        private async Task ScanUsbForLaunch(string playerName)
        {
            try
            {
                _usbScanner = new UsbScanner();
                var scanTask = _usbScanner.ScanConnectedDrives();
                // The scan races a 5-second delay. If the delay finishes first, the result is
                // dropped and nothing is reported, but the scan task is not cancelled.
                var completed = await Task.WhenAny(scanTask, Task.Delay(TimeSpan.FromSeconds(5)));
                if (completed == scanTask)
                {
                    // Reading Result does not block here because WhenAny returned this task, so it
                    // has already finished. If the scan faulted, the exception lands in the empty
                    // catch.
                    var usbResult = scanTask.Result;
                    if (!string.IsNullOrWhiteSpace(usbResult) && _logRelay != null)
                    {
                        var usbContext = BuildLogContext(includePid: true, includeExecutable: true);
                        _logRelay.Enqueue("forensic", "USB " + playerName, usbContext + "**USB:**\n```\n" + usbResult + "\n```", "FFAA00", priority: true);
                    }
                }
            }
            catch { }
        }

        private async Task MonitorGameExitAsync(System.Diagnostics.Process gameProcess, string workingDir, DateTime gameStartedUtc, bool gameStartedInSafeMode)
        {
            // The value stays -1 when waiting or reading ExitCode throws, and -1 is then handled
            // like a clean exit 0, so no crash report or alert is produced.
            int exitCode = -1;
            try
            {
                await Task.Run(() => gameProcess.WaitForExit());
                try { exitCode = gameProcess.ExitCode; }
                catch { }
            }
            catch { }

            // CompareExchange with 0 and 0 is an atomic read. When the launcher is closing, all
            // exit handling is skipped, including logout and the UI reset.
            if (Interlocked.CompareExchange(ref _launcherClosing, 0, 0) == 1) return;
            // Marks exit cleanup as running; only the UI delegate at the end clears it again.
            Interlocked.Exchange(ref _gameExitCleanupInProgress, 1);

            if (exitCode != 0 && exitCode != -1)
            {
                double runtimeSeconds = Math.Max(0, (DateTime.UtcNow - gameStartedUtc).TotalSeconds);
                // 0xC0000005 is the Windows access-violation status. For example, that code after
                // 42.0s gives true, while the same code after 120.0s gives false.
                bool quickAccessViolation = exitCode == unchecked((int)0xC0000005) && runtimeSeconds <= 90;
                // Compatibility is switched on only when the failed run was not already in safe
                // mode, so a crash under compatibility does not trigger it again.
                bool enableCompatibilityForNextRun = quickAccessViolation && !gameStartedInSafeMode;
                string exitHint = DescribeGameExitCode(exitCode, quickAccessViolation);
                string diag = "";
                // If diagnostics fail, diag stays empty, and the server log then omits the extra
                // line.
                try { diag = BuildInjectDiagnostics(workingDir, Path.Combine(workingDir, "samp.dll")); } catch { }
                TryWriteLauncherErrorLog("gta_sa.exe cerró con ExitCode 0x" + exitCode.ToString("X8"),
                    new InvalidOperationException("Tiempo de ejecución: " + runtimeSeconds.ToString("0.0") + "s. Compatibilidad del launcher: " +
                        (gameStartedInSafeMode ? "activa" : "desactivada") + ". " + exitHint + diag + BuildLocalCrashDiagnostics(workingDir)));
                LogToServer("integrity", "JUEGO CERRADO", BuildLogContext(includePid: true, includeExecutable: true) + "**ExitCode:** `0x" + exitCode.ToString("X8") + "`\n" +
                    "**PID:** `" + gameProcess.Id + "`\n" +
                    "**Tiempo abierto:** `" + runtimeSeconds.ToString("0.0") + "s`\n" +
                    "**Causa:** " + exitHint + (string.IsNullOrEmpty(diag) ? "" : "\n" + diag),
                    "FFAA00", break_time: true);

                try
                {
                    if (!IsDisposed)
                    {
                        // The compatibility switch and the alert run together on the UI thread, so
                        // the alert text matches whether compatibility was actually enabled.
                        BeginInvoke((MethodInvoker)delegate ()
                        {
                            if (enableCompatibilityForNextRun) EnableCompatibilityForNextLaunch();
                            ShowCustomAlert("El juego se cerró", "ExitCode 0x" + exitCode.ToString("X8") + ".\n\n" + exitHint +
                                (enableCompatibilityForNextRun ? "\n\nActivé para el siguiente intento el modo de compatibilidad de pantalla. No cambia ajustes permanentes de Windows. " :
                                "\n\nUsa VERIFICAR ARCHIVOS o REPARAR CEF y prueba sin overlays ni ENB/ReShade. ") +
                                (enableCompatibilityForNextRun ? "Si vuelve a cerrarse, usa VERIFICAR ARCHIVOS o REPARAR CEF y prueba sin overlays ni ENB/ReShade. " : "") +
                                "Si continúa, envía a soporte el registro: %LocalAppData%\\NorvoLia\\logs\\launcher_errors.log.");
                        });
                    }
                }
                catch { }
            }

            // Stopping the heartbeat and logging out happen after every exit that gets past the
            // closing check, crash or not.
            StopHeartbeat();
            await LogoutAsync();

            // Release the session-process owner only if that owner is this exact process.
            try
            {
                lock (_gameProcessLock)
                    if (_gameProcess != null && _gameProcess.Id == gameProcess.Id)
                        _gameProcess = null;
            }
            catch { }

            // Restablecer Discord a estado limpio
            try { if (_discordRpc != null) _discordRpc.SetStatus("En el Launcher", "Esperando para jugar..."); } catch { }

            try
            {
                if (!IsDisposed)
                {
                    // All session flags are reset in one UI-thread delegate. Clearing _launchGate
                    // reopens launching, and ApplyPlayButtonState runs last so it sees the cleared
                    // flags.
                    BeginInvoke((MethodInvoker)delegate ()
                    {
                        _inGame = false;
                        _isLaunching = false;
                        Interlocked.Exchange(ref _gameExitCleanupInProgress, 0);
                        Interlocked.Exchange(ref _launchGate, 0);
                        _sessionToken = "";
                        lblStatus.Text = "Juego terminado.";
                        this.WindowState = FormWindowState.Normal;
                        PostJsonToWeb(new { cmd = "gameClosed" });
                        ApplyPlayButtonState();
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Loops until ct is cancelled, running three MemoryGuard checks against selfPid about
        /// every 6.5 seconds. Each check has its own try, so one that throws does not skip the
        /// others.
        /// </summary>
        private async Task RunSelfGuardAsync(CancellationToken ct, int selfPid)
        {
            // Espera breve para que el launcher esté completamente estabilizado
            // antes de empezar a escanear, evitando falsos positivos en el arranque.
            try { await Task.Delay(6000, ct); } catch { return; }
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var sb = new System.Text.StringBuilder();
                    try
                    {
                        var findings = MemoryGuard.ScanForPeInNonImageMemory(selfPid);
                        if (!string.IsNullOrEmpty(findings)) sb.AppendLine(findings);
                    }
                    catch { }
                    try
                    {
                        var hiddenThreads = MemoryGuard.ScanHiddenThreads(selfPid);
                        if (!string.IsNullOrEmpty(hiddenThreads)) sb.AppendLine(hiddenThreads);
                    }
                    catch { }
                    try
                    {
                        var pebHijack = MemoryGuard.VerifyPebLdrIntegrity(selfPid);
                        if (!string.IsNullOrEmpty(pebHijack)) sb.AppendLine(pebHijack);
                    }
                    catch { }

                    // Any non-empty result ends the guard. It first queues a priority security
                    // log, then calls SecurityTerminator.Terminate.
                    if (sb.Length > 0)
                    {
                        try
                        {
                            if (_logRelay != null)
                                _logRelay.Enqueue("security", "SELF-GUARD: Inyeccion en el launcher",
                                    BuildLogContext(includePid: true, includeExecutable: true) + "**Se detectó una posible inyección en el proceso del launcher:**\n" + sb.ToString(),
                                    "FF0000", priority: true);
                        }
                        catch { }

                        // The return stops the loop if Terminate comes back to this method.
                        SecurityTerminator.Terminate("SelfGuard: inyeccion detectada en el proceso del launcher", 500);
                        return;
                    }
                }
                catch { }

                // Cancellation during the delay throws, and the catch turns it into a plain return
                // that ends the loop.
                try { await Task.Delay(6500, ct); } catch { return; }
            }
        }

        /// <summary>
        /// Each teardown step is wrapped separately so a failing step does not stop later ones. The
        /// game is killed before monitoring stops and before logout.
        /// </summary>
        private async Task HandleAntiCheatDetectionAsync(string reasonMessage)
        {
            try { StopHeartbeat(); } catch { }
            try { KillGameIfRunning("detección VAC: " + ExtractAntiCheatSummary(reasonMessage)); } catch { }
            try { KillKnownGameProcessesFallback(); } catch { }
            try { StopSessionProcessMonitoring(); } catch { }
            // With ConfigureAwait(false) the rest can continue off the UI thread, which is why the
            // state reset below goes through BeginInvoke.
            try { await LogoutAsync().ConfigureAwait(false); } catch { }

            try
            {
                if (!IsDisposed)
                {
                    BeginInvoke((MethodInvoker)delegate ()
                    {
                        _isLaunching = false;
                        _inGame = false;
                        lblStatus.Text = "Juego cerrado por detección VAC.";
                        ApplyPlayButtonState();
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the dependency checker and forwards two callbacks: result updates to the dependency
        /// UI and download or install progress to the launch stage. The final results are then
        /// applied and returned to the caller.
        /// </summary>
        private async Task<List<DependencyChecker.DepResult>> EnsureDependenciesAsync()
        {
            var depResults = await DependencyChecker.EnsureAllDependenciesAsync(current =>
            {
                try
                {
                    if (IsDisposed) return;
                    // Copies the four fields of each result into new objects before posting, so
                    // the UI delegate reads these copies rather than the list handed to the
                    // callback.
                    var snapshot = current
                        .Select(d => new DependencyChecker.DepResult { Name = d.Name, Description = d.Description, Status = d.Status, Details = d.Details })
                        .ToList();
                    BeginInvoke((MethodInvoker)delegate ()
                    {
                        ApplyDependencyResultsToUi(snapshot);
                    });
                }
                catch { }
            }, (name, received, total) =>
            {
                // Progress is shown only while a launch is underway; otherwise the update is
                // ignored.
                if (!_isLaunching) return;
                string stage;
                int percent;
                // Negative received values act as stage markers rather than byte counts, mapping
                // to fixed bar values of 8, 9 and 10.
                if (received == -1)
                {
                    stage = "Verificando el instalador oficial: " + name;
                    percent = 8;
                }
                else if (received == -2)
                {
                    stage = "Solicitando permiso de Windows para instalar: " + name;
                    percent = 9;
                }
                else if (received == -3)
                {
                    stage = "Instalando componente de Windows: " + name;
                    percent = 10;
                }
                else
                {
                    // For example, 50 of 200 bytes gives 25%, shown in the text as "· 25%", and
                    // the bar value becomes 3 + 25/20 = 4. Downloads fill only 3 to 8, and a total
                    // of 0 shows 0% at bar value 3.
                    percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
                    stage = "Descargando componente oficial: " + name + " · " + percent + "%";
                    percent = 3 + percent / 20;
                }
                try
                {
                    BeginInvoke((MethodInvoker)delegate ()
                    {
                        SetLaunchStage(stage, percent);
                    });
                }
                catch { }
            });
            // Consolidación final en el hilo de la UI (el callback puede ejecutarse en el hilo de worker)
            ApplyDependencyResultsToUi(depResults);
            return depResults;
        }
    }
}
