using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IXNORIA
{
    public partial class MainForm : Form
    {
        #region Launch, exit and game integration

        private async Task LaunchGameAsync(string workingDir, string gtaExePath, string playerName)
        {
            Process gameProcess = null;
            SuspendedLaunchContext suspendedLaunch = null;
            try
            {
                if (IsGameBlockedByMods(workingDir, out string modRejectReason))
                {
                    throw new Exception(modRejectReason);
                }
                ValidateGameBinaryHashOrThrow(gtaExePath);

                SetLaunchStage("Revisando y preparando los componentes de Windows...", 3);
                List<DependencyChecker.DepResult> deps = await EnsureDependenciesAsync();
                List<DependencyChecker.DepResult> missing = deps.Where(d => d.Status != DependencyChecker.DepStatus.Installed).ToList();
                if (missing.Count > 0)
                {
                    string detail = string.Join("\n", missing.Select(d => "• " + d.Description + ": " + (d.Details ?? d.Status.ToString())));
                    throw new InvalidOperationException("No se pudieron preparar los componentes necesarios de Windows. Si apareció una solicitud de permisos, acepta la instalación oficial de Microsoft.\n\n" + detail);
                }

                string cefError = await PrepareCefForLaunchAsync(workingDir).ConfigureAwait(true);
                if (!string.IsNullOrEmpty(cefError)) throw new Exception(cefError);

                string args = "-n " + SanitizePlayerNameForCommandLine(playerName) + " -c -h " + LauncherSettings.ServerHost + " -p " + ServerPort.ToString();
                SetLaunchStage("Abriendo GTA y conectando al servidor...", 97);
                suspendedLaunch = LaunchSuspendedProcess(gtaExePath, args, workingDir);
                gameProcess = suspendedLaunch.Process;
                if (gameProcess == null || gameProcess.HasExited) throw new Exception("No se pudo arrancar gta_sa.exe.");

                if (!InjectSampDll(gameProcess, workingDir, out string samError))
                {
                    LogToServer("integrity", "SA-MP NO INICIADO", BuildLogContext(logLocation: true, logVersion: true) + "**Fallo al inyectar samp.dll:** `" + samError + "`", "FF0000");
                    throw new Exception("No se pudo iniciar SA-MP (samp.dll): " + samError);
                }

                lock (_gameProcessLock)
                {
                    _gameProcess = gameProcess;
                    try { _childProcessTracker?.AssignProcessToJob(gameProcess); } catch { }
                }
                _inGame = true;
                _isLaunching = false;
                _blockedByAntiCheat = false;
                Interlocked.Exchange(ref _gameExitCleanupInProgress, 0);
                UpdateSessionProcessMonitoringTarget(gameProcess.Id);
                _processMonitor?.ForceTargetModuleScan();
                ResumeSuspendedProcess(suspendedLaunch);
                suspendedLaunch = null;
                QueueEarlyModuleRescans();

                DateTime gameStartedUtc = DateTime.UtcNow;
                bool gameStartedInSafeMode = switchSafeMode != null ? switchSafeMode.Checked : (_config != null && _config.SafeMode);

                LogToServer("integrity", "✅ INTEGRIDAD VERIFICADA", BuildLogContext(logLocation: true, logVersion: true) + "**Verificado y juego lanzado.**", "00FF00");
                LogToServer("launcher", "✅ JUEGO INICIADO", BuildLogContext(logLocation: true, logVersion: true) + $"**PID:** `{gameProcess.Id}`\n**SA-MP:** `samp.dll` inyectada correctamente.", "00FF00", pingEveryone: false);
                lblStatus.Text = "En juego. Launcher en segundo plano.";
                SetLaunchStage("Juego iniciado. Conectado a NorvoLia.", 100);
                HideOperationProgress();
                PostJsonToWeb(new
                {
                    type = "gameLaunched"
                });
                ApplyPlayButtonState();
                try
                {
                    WindowState = FormWindowState.Minimized;
                }
                catch { }

                try
                {
                    string playerIdSuffix = !string.IsNullOrWhiteSpace(_activePlayerId) ? _activePlayerId : "N/A";
                    _discordRpc?.SetStatus("Jugando en NorvoLia", $"PJ: {playerIdSuffix}");
                }
                catch { }
                _ = Task.Run(async () =>
                {
                    try { await RegisterSessionHeartbeatAsync(); }
                    catch (Exception ex) { DebugLog("Error enviando latido de inicio de sesion: " + ex.Message); }
                    StartHeartbeat();
                });
                _ = ScanUsbForLaunch(playerName);
                _ = MonitorGameExitAsync(gameProcess, workingDir, gameStartedUtc, gameStartedInSafeMode);
            }
            catch
            {
                TryKillSuspendedProcess(suspendedLaunch);
                StopHeartbeat();
                StopSessionProcessMonitoring();
                lock (_gameProcessLock) { _gameProcess = null; }
                try { _discordRpc?.SetStatus("En el Launcher", "Esperando para jugar..."); } catch { }
                throw;
            }
        }

        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            if (Interlocked.Exchange(ref _shutdownOnce, 1) == 1) return;
            // La ventana sigue abierta hasta terminar la limpieza; al final se cierra de nuevo.
            e.Cancel = true;
            Interlocked.Exchange(ref _launcherClosing, 1);
            SaveRememberedValuesIfEnabled();

            // Apagar el reloj siempre, aunque el logout falle.
            try { _serverStatusTimer?.Stop(); } catch { }
            try { _slideTimer?.Stop(); } catch { }

            KillGameIfRunning("cierre del launcher por el usuario o Windows");
            StopSessionProcessMonitoring();

            StopHeartbeat();

            try
            {
                if (_discordRpc != null)
                {
                    _discordRpc.Stop();
                    _discordRpc = null;
                }
            }
            catch { }

            try { await LogoutAsync(); } catch { }
            _monitoringLogToken = "";
            try
            {
                if (_logRelay != null)
                    await _logRelay.StopAsync(1500);
            }
            catch { }
            _logRelay = null;
            try { AntiDebug.Stop(); } catch { }
            try { AntiTamper.Stop(); } catch { }
            try { AntiDump.Shutdown(); } catch { }
            try { _guardian?.StopProtection(); } catch { }
            try { _childProcessTracker?.Dispose(); } catch { }
            try
            {
                _processMonitor?.Dispose();
                _processMonitor = null;
            }
            catch { }
            Close();
        }
        #endregion
    }
}
