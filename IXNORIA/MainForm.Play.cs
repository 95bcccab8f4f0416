/*
 * Runs the Play button's launch pipeline. It checks that the launcher version has been verified,
 * validates the player name and game path, and takes an atomic launch gate. It then brings the
 * game files up to date, authenticates the account, and starts session monitoring and the
 * heartbeat. Next it runs a pre-launch process scan, a SobFox scan and a repeating game-folder
 * integrity scan, and only then hands off to LaunchGameAsync. The flags _isLaunching, _inGame and
 * _launchGate are shared with the rest of MainForm, and every failure path that keeps the form
 * open clears them before returning.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IXNORIA
{
    public partial class MainForm
    {
        /// <summary>
        /// async void handler: exceptions thrown after the first await are caught by the outer
        /// catch, which is the single error exit for the whole pipeline.
        /// </summary>
        private async void BtnJugar_Click(object? sender, EventArgs e)
        {
            // Blocks launching while the launcher's own update check is still running or has not
            // passed.
            if (_isCheckingLauncherUpdate || !_launcherVersionVerified)
            {
                ShowCustomAlert("Comprobación de versión", "Espera a que termine la comprobación del launcher o reinícialo si se solicitó una actualización.");
                return;
            }

            // The null-coalescing guards mean an empty text box gives an empty string, which the
            // validators then reject.
            string playerName = (txtPlayerName.Text ?? "").Trim();
            string paramValue = (txtGamePath.Text ?? "").Trim();

            if (!TryValidatePlayerName(playerName, out string nameError)){ ShowCustomAlert("Nombre inválido", nameError); return; }
            if (!TryResolveGamePath(paramValue, out string gameExePath, out string workingDir, out string pathError)) { ShowCustomAlert("Ruta inválida", pathError); return; }

            // Remembered values are saved here, before any network work, so they persist even if a
            // later step fails.
            if (switchRemember != null && switchRemember.Checked) SaveRememberedValuesIfEnabled();

            // A second click while launching or playing never starts another instance; it can only
            // refresh the status text.
            if (_isLaunching || _inGame)
            {
                // Si el juego se cerró y la limpieza final todavía está terminando,
                // NO lanzar otra instancia. Mostrar progreso real y esperar.
                if (Interlocked.CompareExchange(ref _gameExitCleanupInProgress, 0, 0) == 1)
                {
                    lblStatus.Text = "El juego se cerró. Terminando la sesión anterior...";
                    SetLaunchStage("Terminando la sesión anterior. Espera un momento...", 96);
                }
                return;
            }

            // Atomically moves the gate from 0 to 1, so only one concurrent click gets past this
            // point; a second call sees 1 and returns silently.
            if (Interlocked.CompareExchange(ref _launchGate, 1, 0) != 0) return;
            _isLaunching = true;
            // Progress percentages rise through the stages: 2, 5, 60, 70, 74, 78, 86 and 95. The
            // value 96 is used only by the post-exit cleanup message above.
            SetLaunchStage("Preparando inicio...", 2);
            ApplyPlayButtonState();

            try
            {
                SetLaunchStage("Comprobando archivos oficiales...", 5);
                // Hashes approved by the file updater are added to _hashDb, the same database the
                // integrity scan receives below, so freshly updated files are not reported as
                // forbidden.
                var updateResult = await new GameFileUpdateService(_http, _fileTransferHttp).EnsureFilesAsync(workingDir, ReportGameFileProgress);
                if (_hashDb != null)
                    foreach (string hash in updateResult.ApprovedHashes)
                        _hashDb.AddHash(hash);

                SetLaunchStage(updateResult.UpdatedFiles > 0 ? "Archivos actualizados. Autenticando tu cuenta..." : "Archivos oficiales verificados. Autenticando tu cuenta...", 60);

                // On authentication failure no monitoring has started yet, so only the flags and
                // the UI need resetting.
                bool ok = await AuthenticateWebAsync(playerName);
                if (!ok)
                {
                    _isLaunching = false; Interlocked.Exchange(ref _launchGate, 0);
                    lblStatus.Text = "Error de acceso.";
                    HideOperationProgress();
                    PostJsonToWeb(new { action = "launchFailed", message = "No se pudo autenticar la cuenta. Revisa tus datos e inténtalo de nuevo." });
                    ApplyPlayButtonState();
                    return;
                }

                // Cuenta autenticada: la protección arranca ANTES de lanzar el juego.
                SetLaunchStage("Sesión verificada. Iniciando protección...", 70);
                // The IP field starts as the marker text "IP-EN-VERIFICACION"; the public IP
                // lookup on the next line runs without being awaited.
                SetActiveSessionContext(playerName, _activePlayerId, "IP-EN-VERIFICACION", "N/A");
                _ = GetPublicIpWithVersionAsync();
                StartSessionProcessMonitoring();

                // Barrido de procesos prohibidos UNA vez que arranca el monitor.
                bool preLaunchFoundNow = false;
                // Exceptions from the scan are swallowed, which leaves preLaunchFoundNow false and
                // lets the launch continue.
                try
                {
                    if (!_preLaunchScanDoneThisSession)
                    {
                        SetLaunchStage("Comprobación rápida de seguridad...", 74);
                        preLaunchFoundNow = _processMonitor != null && _processMonitor.ScanKnownBlockedProcessNamesOnce("proceso activo antes de iniciar el juego.");
                        // The "done" flag is set only when nothing was found. A detection
                        // therefore makes the next attempt scan again rather than skipping the
                        // check.
                        _preLaunchScanDoneThisSession = !preLaunchFoundNow;
                    }
                }
                catch { }

                // _blockedByAntiCheat is also checked, so a block raised outside this method since
                // monitoring started stops the launch too. Heartbeat, monitoring and the web
                // session are all torn down before the flags are cleared.
                if (preLaunchFoundNow || _blockedByAntiCheat)
                {
                    StopHeartbeat();
                    StopSessionProcessMonitoring();
                    await LogoutAsync();
                    _isLaunching = false;
                    _inGame = false;
                    Interlocked.Exchange(ref _launchGate, 0);
                    lblStatus.Text = "Inicio bloqueado por la protección VAC.";
                    HideOperationProgress();
                    PostJsonToWeb(new { action = "launchFailed", message = "El inicio fue bloqueado por la protección VAC. Cierra la aplicación indicada y vuelve a intentarlo." });
                    ApplyPlayButtonState();
                    ShowCustomAlert("Inicio bloqueado por VAC", "La protección detectó una aplicación no permitida antes de abrir el juego. Ciérrala y vuelve a intentarlo. El motivo exacto quedó registrado para soporte.");
                    return;
                }

                // Ya quedó validado el requisito de arranque: guardar siempre las
                // credenciales marcadas como recordar, sin depender del cierre.
                if (switchRemember != null && switchRemember.Checked)
                {
                    // Writes the trimmed name and the resolved working directory back into the
                    // text boxes so SaveRememberedValuesIfEnabled stores the normalized values.
                    txtPlayerName.Text = playerName;
                    txtGamePath.Text = workingDir;
                    SaveRememberedValuesIfEnabled();
                }

                StartHeartbeat();
                SetLaunchStage("Comprobando seguridad del equipo...", 78);

                // Both watchers run as fire-and-forget tasks; their outcome is not awaited or
                // observed by this method.
                _ = Task.Run(PreGameScreenshotWatcherAsync);
                _ = Task.Run(
                    () => DeveloperPreGamePanicScanAsync()
                );

                try
                {
                    // A SobFox detection ends the launcher rather than the launch. It sends a
                    // priority report, deletes each flagged file, waits 800 ms and closes the
                    // form.
                    var sobfoxDetections = SobFoxChecker.Scan();
                    if (sobfoxDetections.Count > 0)
                    {
                        var detectionBlock = new StringBuilder();
                        detectionBlock.AppendLine(BuildLogContext(true, true));

                        foreach (var det in sobfoxDetections)
                        {
                            detectionBlock.AppendLine($"**Sobfox:** `{det.FileName}`");
                            detectionBlock.AppendLine($"Ruta: `{det.FilePath}`");
                            detectionBlock.AppendLine($"Motivo: {det.Reason}");
                            // The SHA256 line is left out for files whose hash field holds the
                            // read-error marker.
                            if (det.Sha256 != "ERROR-AL-LEER")
                                detectionBlock.AppendLine($"SHA256: `{det.Sha256}`");
                            detectionBlock.AppendLine();
                        }

                        _logRelay?.Enqueue(
                            channel:     "sobfox",
                            title:       "Sobfox detectado",
                            description: detectionBlock.ToString().Trim(),
                            colorHex:    "FF0000",
                            priority:    true
                        );

                        foreach (var det in sobfoxDetections)
                        {
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(det.FilePath) && File.Exists(det.FilePath))
                                {
                                    // Attributes are reset to Normal first because File.Delete
                                    // throws on a read-only file. Each file has its own try, so
                                    // one failure does not stop the others.
                                    File.SetAttributes(det.FilePath, FileAttributes.Normal);
                                    File.Delete(det.FilePath);
                                }
                            }
                            catch { }
                        }

                        await Task.Delay(800);

                        _inGame = false;
                        _isLaunching = false;
                        Interlocked.Exchange(ref _launchGate, 0);
                        lblStatus.Text = "";
                        Close();
                        return;
                    }
                }

                catch { }

                SetLaunchStage("Revisando mods y archivos permitidos...", 86);
                // Repeats the scan until the folder is clean or the user declines a rescan. The
                // scan runs on a worker thread to keep the UI responsive.
                while (true)
                {
                    var forbidden = await Task.Run(() => GameIntegrityScanner.ScanGameDirectory(workingDir, _hashDb, ReportIntegrityScanProgress));
                    // The delete report is rewritten on every pass, including the clean pass that
                    // ends the loop.
                    GameIntegrityScanner.WriteDeleteReport(workingDir, forbidden);
                    if (forbidden.Count == 0) break;

                    var intBlock = new StringBuilder();
                    intBlock.AppendLine(BuildLogContext(true, true));
                    intBlock.AppendLine($"**Archivos no permitidos: {forbidden.Count}**");
                    int shown = 0;
                    foreach (var f in forbidden)
                    {
                        // The report lists at most 30 files. For example, with 45 forbidden files
                        // it shows 30 entries followed by "… y 15 archivo(s) más".
                        if (shown >= 30) { intBlock.AppendLine($"… y {forbidden.Count - shown} archivo(s) más"); break; }
                        // Shows only the first 16 hash characters plus an ellipsis. A shorter hash
                        // is shown whole, and a null hash becomes empty.
                        string sh = (f.Sha256 ?? "").Length >= 16 ? f.Sha256.Substring(0, 16) + "…" : (f.Sha256 ?? "");
                        intBlock.AppendLine($"• `{f.RelativePath}`  `{sh}`");
                        shown++;
                    }
                    _logRelay?.Enqueue("integrity",
                        $"INTEGRIDAD {playerName}",
                        intBlock.ToString(), "FF4444", priority: true);

                    // Enviar también el Eliminar.txt al canal de seguridad, marcado con
                    // el contexto del usuario igual que el resto de reportes a ese canal.
                    string eliminarPath = Path.Combine(workingDir, "Eliminar.txt");
                    string eliminarTxt = "";
                    // A read failure leaves the text empty. The security report is still sent if
                    // the file exists.
                    try { eliminarTxt = File.ReadAllText(eliminarPath, Encoding.UTF8); } catch { }
                    if (File.Exists(eliminarPath))
                    {
                        try
                        {
                            string logCtx = BuildLogContext(true, true);
                            _logRelay?.Enqueue("security",
                                $"A ELIMINAR {playerName}",
                                $"{logCtx}\n**Archivos:**\n```\n{eliminarTxt}\n```",
                                "FF4444", priority: true);
                        }
                        catch { }
                    }

                    // Yes loops back to rescan, presumably after the user deletes the files; any
                    // other answer cancels and tears down the session.
                    if (MessageBox.Show(
                            $"Tienes {forbidden.Count} archivo(s) no permitido(s)."
                            + " Borralos (ver Eliminar.txt en tu GTA) y reintenta.\n\n"
                            + "¿Re-escanear?",
                            "GRANDLIFE VAC - ARCHIVOS NO PERMITIDOS",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        StopHeartbeat(); StopSessionProcessMonitoring();
                        await LogoutAsync();
                        _isLaunching = false; Interlocked.Exchange(ref _launchGate, 0);
                        lblStatus.Text = "Cancelado por integridad de archivos.";
                        HideOperationProgress();
                        PostJsonToWeb(new { action = "launchFailed", message = "Inicio cancelado: quedan archivos no permitidos por corregir." });
                        ApplyPlayButtonState();
                        return;
                    }
                }
                // Reached only when a scan pass returns zero forbidden files.
                _modernFilesVerified = true;
                SyncStateToWeb();

                SetLaunchStage("Conectando con NorvoLia...", 95);
                await LaunchGameAsync(workingDir, gameExePath, playerName);
            }
            catch (Exception ex)
            {
                try
                {
                    // The need for elevation is detected by a marker in the exception message.
                    // Relaunching is offered only when the process is not already elevated.
                    if ((ex.Message ?? "").Contains("ELEVATION_REQUIRED_740") && !IsCurrentProcessElevated())
                    {
                        if (MessageBox.Show(
                            "Windows requiere administrador para iniciar gta_sa.exe (error 740). Esto puede deberse a sus propiedades de compatibilidad o a permisos de la carpeta.\n\n" +
                            "¿Deseas reiniciar el launcher como administrador? Windows pedirá tu confirmación.",
                            "NORVOLIA - SE REQUIERE ADMIN",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // On a successful relaunch this instance cleans up and exits. If the
                            // relaunch fails, an alert is shown and execution falls through to the
                            // generic failure handling below.
                            if (RelaunchElevated(""))
                            {
                                try { StopHeartbeat(); } catch { }
                                try { StopSessionProcessMonitoring(); } catch { }
                                try { await LogoutAsync(); } catch { }
                                Application.Exit();
                                return;
                            }

                            ShowCustomAlert("Admin", "No se pudo relanzar como admin. Abrilo con clic derecho > Ejecutar como administrador.");
                        }
                    }
                }
                catch { }

                // Generic failure path: stops heartbeat and monitoring, logs out, reports to the
                // web view, then clears all three launch flags.
                StopHeartbeat(); StopSessionProcessMonitoring();
                await LogoutAsync();
                HideOperationProgress();

                string msg = BuildOperationError("preparar el juego o iniciar sesión", ex);
                ShowCustomAlert("No se pudo iniciar", msg);
                PostJsonToWeb(new { action = "launchFailed", message = "No se pudo completar el inicio. Revisa el aviso y el registro de diagnóstico." });

                _isLaunching = false; _inGame = false; Interlocked.Exchange(ref _launchGate, 0);
                lblStatus.Text = "No se pudo completar el inicio.";
                ApplyPlayButtonState();
            }
        }
    }
}
