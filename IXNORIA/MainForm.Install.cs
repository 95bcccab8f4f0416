/*
 * Restores a remembered login and installs two official packages, the game and an ENB pack,
 * reporting each step to the embedded web UI as JSON messages. CheckAutoLoginAsync reads saved
 * settings, authenticates, and then queues UI updates with BeginInvoke.
 * InstallOfficialPackageAsync checks the configured HTTPS URL and SHA-256 value, resolves and vets
 * the target folder with the static path helpers, and streams the archive into a temporary staging
 * folder while hashing it. It then either extracts the game straight into the target or unpacks
 * the ENB and copies it over. The fields _isLaunching, _packageOperationId and
 * _packageCancellation are shared with the rest of the form, and a marker file lets an interrupted
 * game install resume in the same non-empty folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;

using System.Security.Cryptography;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using SharpCompress.Archives;
using System.Text.RegularExpressions;

namespace IXNORIA
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// A saved name from user_settings.json is preferred over the name typed in txtPlayerName.
        /// With remember on and a non-blank name, it authenticates, starts the heartbeat and
        /// updates the controls. When remember is off or no name is found, it posts
        /// autoLoginFailed. Exceptions are swallowed by the outer catch.
        /// </summary>
        private async Task CheckAutoLoginAsync()
        {
            try
            {
                // Yields once, so the rest of the method runs as a continuation rather than
                // synchronously inside the caller.
                await Task.Yield();

                var settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user_settings.json");
                var savedUser = "";
                // Remember defaults to true, so a missing settings file, or one without a
                // "remember" key, still allows auto-login.
                var savedRemember = true;

                if (File.Exists(settingsPath))
                {
                    try
                    {
                        // A malformed file, or a non-boolean "remember" value that makes the cast
                        // throw, is ignored by the empty catch and the defaults are kept.
                        var settings = JObject.Parse(File.ReadAllText(settingsPath));
                        if (settings["remember"] != null) savedRemember = (bool)settings["remember"];
                        savedUser = (string)settings["savedUser"];
                    }
                    catch { }
                }

                // The text box is used only when the file gave no usable name. If the file gave
                // null and txtPlayerName is null, savedUser stays null, which the ?? "" at the end
                // handles.
                if (string.IsNullOrWhiteSpace(savedUser) && txtPlayerName != null)
                    savedUser = (txtPlayerName.Text ?? "").Trim();

                if (savedRemember && !string.IsNullOrWhiteSpace(savedUser))
                {
                    var playerName = savedUser.Trim();
                    PostJsonToWeb(new { type = "autoLoginPending", name = playerName });

                    // A failed authentication posts autoLoginFailed through BeginInvoke and ends
                    // here, so the heartbeat is never started for a rejected name.
                    if (!await AuthenticateWebAsync(playerName))
                    {
                        this.BeginInvoke((Action)(() =>
                        {
                            PostJsonToWeb(new { type = "autoLoginFailed", name = playerName });
                        }));
                        return;
                    }

                    StartHeartbeat();

                    this.BeginInvoke((Action)(() =>
                    {
                        if (txtPlayerName != null) txtPlayerName.Text = playerName;
                        if (switchRemember != null) switchRemember.Checked = true;
                        // Runs after the controls already hold the authenticated name and the
                        // checked remember switch, so the saved values match what was just used to
                        // log in.
                        SaveRememberedValuesIfEnabled();
                        PostJsonToWeb(new { type = "loginResult", ok = true, name = playerName, remember = true, autoLogin = true });
                        SyncStateToWeb();
                    }));

                    return;
                }

                // Reached when remember is off or no name was found in either source.
                this.BeginInvoke((Action)(() =>
                {
                    PostJsonToWeb(new { type = "autoLoginFailed", name = savedUser ?? "" });
                }));
            }
            catch { }
        }

        #region ENB

        /// <summary>
        /// The ENB counts as present when either d3d9.dll or enbseries.asi is in the folder. A
        /// blank folder counts as not installed.
        /// </summary>
        private bool CheckEnbInstalled(string workingDir)
        {
            if (string.IsNullOrWhiteSpace(workingDir)) return false;
            return File.Exists(Path.Combine(workingDir, "d3d9.dll")) ||
                   File.Exists(Path.Combine(workingDir, "enbseries.asi"));
        }

        /// <summary>
        /// Reuses the shared package pipeline with enb set to true.
        /// </summary>
        private Task InstallEnbAsync()
        {
            return InstallOfficialPackageAsync(true);
        }

        /// <summary>
        /// Removes no files; it only posts a failed enbResult asking the user to contact support.
        /// </summary>
        private Task UninstallEnbAsync()
        {
            PostJsonToWeb(new { type = "enbResult", ok = false, message = "La desinstalación automática no está disponible para proteger tus archivos. Contacta con soporte." });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true only when download, verification and installation all completed. Every
        /// failure is reported to the web UI instead of being thrown.
        /// </summary>
        private async Task<bool> InstallOfficialPackageAsync(bool enb)
        {
            // Refuses to start during an update check, before the launcher version is verified,
            // while launching or while in game. The text is sent under both the message and error
            // keys because the game and ENB result types carry it differently.
            if (_isCheckingLauncherUpdate || !_launcherVersionVerified || _isLaunching || _inGame)
            {
                PostJsonToWeb(new { type = enb ? "enbResult" : "downloadError", ok = false, message = "Espera a que termine la operación actual.", error = "Espera a que termine la operación actual." });
                return false;
            }

            // Both values come from the remote config. A null config leaves them null, and the
            // checks below turn that into an error.
            var url = enb ? _remoteLauncherConfig?.enb_download_url : _remoteLauncherConfig?.gta_download_url;
            var expectedHash = enb ? _remoteLauncherConfig?.enb_download_sha256 : _remoteLauncherConfig?.gta_download_sha256;
            string staging = null;
            var installed = false;
            var operationId = 0;
            try
            {
                // Only an absolute HTTPS URL on the single allowed host passes.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    uri.Scheme != Uri.UriSchemeHttps ||
                    !string.Equals(uri.Host, "dl.game-downloads.example", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("La dirección del paquete oficial no es válida o no está configurada en version.json.");
                // The expected hash must be exactly 64 hex characters, the textual form of a
                // SHA-256 digest.
                if (string.IsNullOrWhiteSpace(expectedHash) || !Regex.IsMatch(expectedHash, "^[a-fA-F0-9]{64}$"))
                    throw new InvalidDataException("La descarga oficial no está configurada correctamente. Inténtalo más tarde o avisa al soporte.");

                var target = (txtGamePath?.Text ?? "").Trim();
                if (string.IsNullOrEmpty(target))
                    throw new InvalidDataException("Selecciona primero la carpeta de GTA en Ajustes.");

                // The ENB target comes from TryResolveGamePath. The game target comes from
                // TryResolveOfficialInstallTarget, which may replace the chosen folder with a
                // nested install folder.
                if (enb)
                {
                    if (!TryResolveGamePath(target, out _, out var enbPath, out var enbPathError))
                        throw new InvalidDataException(enbPathError);
                    target = enbPath;
                }
                else
                {
                    if (!TryResolveOfficialInstallTarget(target, out target, out var installError))
                        throw new InvalidDataException(installError);

                    // When resolution changed the path, the new folder is recorded as
                    // installer-chosen and written to the text box and config, so the ownership
                    // check below and later launches use it. Errors while saving are ignored.
                    if (!string.Equals((txtGamePath?.Text ?? "").Trim(), target, StringComparison.OrdinalIgnoreCase))
                    {
                        _installerSelectedGamePath = target;
                        try
                        {
                            if (txtGamePath != null) txtGamePath.Text = target;
                            if (_config != null) { _config.GamePath = target; _config.RememberMe = true; _config.Save(); }
                        }
                        catch { }
                    }
                }

                // Normalizes to an absolute path without a trailing separator, so later
                // comparisons and the root check are consistent. For example, "C:\" becomes "C:",
                // whose root "C:" has the same length of 2, so it is rejected.
                target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (target.Length <= Path.GetPathRoot(target).Length)
                    throw new InvalidDataException("Selecciona una carpeta específica, no la raíz del disco.");

                // A non-empty game folder is accepted only in these cases: the installer chose it,
                // it has the in-progress marker or the official gta_sa.exe, it is the launcher's
                // own folder, or it holds only launcher files. Otherwise the install stops rather
                // than overwrite another installation. ENB installs skip this check.
                var chosenByOfficialInstaller = _officialInstallerLaunch && !string.IsNullOrWhiteSpace(_installerSelectedGamePath) && string.Equals(target, _installerSelectedGamePath, StringComparison.OrdinalIgnoreCase);
                var officialInstallInProgress = IsOfficialInstallationInProgress(target) || IsOfficialGameInstallation(target) || IsCurrentLauncherDirectory(target);
                if (!enb && Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !chosenByOfficialInstaller && !officialInstallInProgress && !IsLauncherOnlyDirectory(target))
                    throw new IOException("La carpeta elegida contiene una instalación diferente. Selecciona otra carpeta para no sobrescribir tus archivos.");

                // Marca persistente antes de crear el .rar para poder reanudar una instalación oficial incompleta.
                if (!enb) MarkOfficialInstallationInProgress(target);

                // Setting _isLaunching makes the guard above reject overlapping operations. The
                // increment gives this run a fresh id that queued progress callbacks must match.
                _isLaunching = true;
                operationId = Interlocked.Increment(ref _packageOperationId);
                _packageCancellation = new CancellationTokenSource();
                var token = _packageCancellation.Token;
                ApplyPlayButtonState();
                // A GUID-named staging folder keeps concurrent or leftover runs apart. The finally
                // block deletes it.
                staging = Path.Combine(Path.GetTempPath(), "MELVINIX-package-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                var archivePath = Path.Combine(staging, "package.rar");

                // ResponseHeadersRead lets the body be streamed to disk instead of being buffered
                // in memory first.
                using (var response = await _fileTransferHttp.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    // After redirects, RequestUri is the final address, and it must still be HTTPS
                    // on the same host as the configured URL.
                    var finalUri = response.RequestMessage.RequestUri;
                    if (finalUri.Scheme != Uri.UriSchemeHttps || !string.Equals(finalUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("La descarga fue redirigida a una dirección no autorizada.");
                    var total = response.Content.Headers.ContentLength;
                    // The space pre-check runs only for the game, and only when the server sends a
                    // positive length. It adds InstallSafetyMarginBytes to that length.
                    if (!enb && total.HasValue && total.Value > 0)
                        EnsureAvailableSpace(archivePath, total.Value + InstallSafetyMarginBytes, "descargar el paquete oficial");
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                    using (var hash = SHA256.Create())
                    {
                        var buffer = new byte[131072];
                        var read = 0;
                        var received = 0L;
                        var watch = Stopwatch.StartNew();
                        // Starting at -250 makes the first chunk report at once, since elapsed
                        // minus -250 is already at least 200. After that, progress is reported
                        // every 200 ms and on the final byte.
                        var lastReport = -250L;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            hash.TransformBlock(buffer, 0, read, buffer, 0);
                            received += read;
                            if (watch.ElapsedMilliseconds - lastReport >= 200 || (total.HasValue && received == total.Value))
                            {
                                lastReport = watch.ElapsedMilliseconds;
                                // For example, 50 MB received of 200 MB gives 25. An unknown
                                // length gives 0. The time divisor is floored at 0.1 s so the
                                // first reports do not show inflated speeds.
                                var percent = total.HasValue && total.Value > 0 ? (int)Math.Min(100, received * 100 / total.Value) : 0;
                                var mbps = received / 1048576.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.1);
                                ShowOperationProgress("Descargando " + (enb ? "ENB" : "GTA") + " · " + FormatTransferSize(received) + (total.HasValue ? " de " + FormatTransferSize(total.Value) : ""), percent);
                                if (enb)
                                    PostJsonToWeb(new { type = "enbProgress", stage = "downloading", percent, speedMbps = mbps });
                                else
                                    SendDownloadProgressToWeb(percent, received / 1048576.0, total.GetValueOrDefault() / 1048576.0, mbps, "--:--", "downloading", null);
                            }
                        }
                        // Completes the digest after streaming. It is compared as dash-free hex,
                        // ignoring case, against the trimmed expected value.
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        // When the server declared a length, a short or long transfer is rejected
                        // before the hash is even compared.
                        if (total.HasValue && received != total.Value) throw new IOException("La descarga terminó incompleta.");
                        if (!BitConverter.ToString(hash.Hash).Replace("-", "").Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("No se pudo comprobar la descarga oficial. No se instaló ningún archivo; inténtalo nuevamente en unos minutos.");
                        if (!enb) SendDownloadProgressToWeb(100, received / 1048576.0, received / 1048576.0, 0, "--:--", "checking", "Descarga terminada. Comprobando el paquete antes de extraerlo...");
                    }
                }

                ShowOperationProgress("Descarga terminada. Analizando el paquete antes de instalar...", 100);
                if (!enb)
                {
                    // For the game, the layout is analysed first to get totals, then space for the
                    // extracted size is checked, the target is prepared, and files are extracted
                    // directly. Progress is queued with this run's operationId, so it stops
                    // showing once the id moves on.
                    var layout = await Task.Run(() => AnalyzePackageLayout(archivePath, target), token);
                    EnsureAvailableSpace(target, layout.TotalBytes + InstallSafetyMarginBytes, "instalar los archivos del juego");
                    ShowOperationProgress("Comprobando la carpeta de instalación...", 0);
                    await Task.Run(() => PrepareOfficialTargetDirectory(target), token);
                    await Task.Run(() => ExtractPackageDirectlySafely(archivePath, target, layout, token,
                        checkedFiles => QueuePackageProgress(operationId, "Comprobando archivos existentes · " + checkedFiles + " de " + layout.TotalFiles, 0),
                        (written, totalBytes, files, totalFiles) => QueuePackageProgress(operationId, "Extrayendo archivos · " + FormatTransferSize(written) + " de " + FormatTransferSize(totalBytes), totalBytes > 0 ? (int)Math.Min(100, written * 100 / totalBytes) : 100)), token);
                    // After extraction, gta_sa.exe must exist and hash to the configured value. A
                    // missing config value also counts as failure.
                    var exe = Path.Combine(target, "gta_sa.exe");
                    var expectedExe = _remoteLauncherConfig?.gta_sa_hash_x86;
                    if (!File.Exists(exe) || string.IsNullOrWhiteSpace(expectedExe) || !CalculateFileHashSha256(exe).Equals(expectedExe.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("El juego descargado no pudo comprobarse correctamente. No se instaló ningún archivo nuevo después de este punto.");
                }
                else
                {
                    PostJsonToWeb(new { type = "enbProgress", stage = "extracting", percent = 0 });
                    var extracted = Path.Combine(staging, "extracted");
                    Directory.CreateDirectory(extracted);
                    await Task.Run(() => SharpCompress.Archives.ArchiveFactory.WriteToDirectory(archivePath, extracted, new SharpCompress.Common.ExtractionOptions { ExtractFullPath = true, Overwrite = true }), token);
                    var source = extracted;
                    var nested = Path.Combine(extracted, "enb");
                    // If the archive holds only an "enb" folder containing enbseries.asi, that
                    // folder's contents are copied, so the files land directly in the game folder.
                    if (Directory.Exists(nested) && File.Exists(Path.Combine(nested, "enbseries.asi")) && Directory.GetFiles(extracted).Length == 0 && Directory.GetDirectories(extracted).Length == 1)
                        source = nested;
                    // The token passed to Task.Run only prevents a task that has not yet started,
                    // so a cancel requested during extraction is acted on here, before anything is
                    // copied into the game folder.
                    token.ThrowIfCancellationRequested();
                    ShowOperationProgress("Instalando archivos oficiales...", 0);
                    PostJsonToWeb(new { type = "enbProgress", stage = "extracting", percent = 0, detail = "Instalando archivos oficiales..." });
                    await Task.Run(() => CopyDirectoryOverwrite(source, target), token);
                }

                installed = true;
                // The marker is removed only after success. An interrupted install keeps it, so a
                // retry in the same folder passes the ownership check.
                TryRemoveOfficialInstallationMarker(target);
                // Desactiva inmediatamente el callback del extractor.
                Interlocked.Increment(ref _packageOperationId);
                ShowOperationProgress(enb ? "Instalación del pack terminada." : "Instalación terminada. Ya puedes jugar.", 100);
                if (enb)
                    PostJsonToWeb(new { type = "enbResult", ok = true, installed = true, message = "Pack ENB instalado correctamente." });
                else
                    PostJsonToWeb(new { type = "downloadComplete" });
                lblStatus.Text = enb ? "Pack ENB instalado." : "GTA instalado. Ya puedes verificar los archivos oficiales.";
            }
            catch (OperationCanceledException)
            {
                if (enb) PostJsonToWeb(new { type = "enbResult", ok = false, message = "Descarga cancelada." });
                else PostJsonToWeb(new { type = "downloadCancelled" });
            }
            catch (Exception ex)
            {
                var message = ex.Message + " Si la instalación se interrumpió, vuelve a intentarlo en la misma carpeta; los archivos oficiales ya correctos se reutilizarán.";
                if (enb) PostJsonToWeb(new { type = "enbResult", ok = false, message });
                else PostJsonToWeb(new { type = "downloadError", message });
                ShowCustomAlert("No se pudo instalar", message);
            }
            finally
            {
                // Runs in every outcome. It bumps the id again, deletes staging, disposes and
                // clears the token source, and releases the busy flag. After a successful install
                // it clears _modernFilesVerified so the files are checked again, then refreshes
                // the play button and web state.
                Interlocked.Increment(ref _packageOperationId);
                if (staging != null) { try { Directory.Delete(staging, true); } catch { } }
                _packageCancellation?.Dispose();
                _packageCancellation = null;
                _isLaunching = false;
                if (installed) _modernFilesVerified = false;
                HideOperationProgress();
                ApplyPlayButtonState(); SyncStateToWeb();
            }
            return installed;
        }

        /// <summary>
        /// Turns the configured path into the folder the game will be installed into. UNC paths,
        /// network drives, drive roots and paths over LegacyGamePathMaximumLength are rejected. Any
        /// exception from the path APIs becomes a generic invalid-folder error.
        /// </summary>
        private static bool TryResolveOfficialInstallTarget(string configuredPath, out string target, out string error)
        {
            target = "";
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(configuredPath))
                {
                    error = "Selecciona primero la carpeta donde quieres instalar NorvoLia.";
                    return false;
                }

                target = Path.GetFullPath(configuredPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The UNC check runs after GetFullPath, so relative input cannot hide a network
                // prefix.
                if (target.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    error = "Para evitar problemas con GTA, instala NorvoLia en un disco local de Windows, no en una carpeta de red.";
                    return false;
                }
                if (target.Length <= Path.GetPathRoot(target).Length)
                {
                    error = "Selecciona una carpeta específica, no la raíz del disco.";
                    return false;
                }

                // Si el usuario selecciona el acceso directo del instalador oficial (C:\NorvoLia), debe
                // aceptarse y canonicalizarse al destino real C:\NorvoLia\NorvoLia.
                var currentInstall = TryGetNestedOfficialInstallPath(target);
                // For example, choosing C:\NorvoLia while C:\NorvoLia\NorvoLia\NorvoLia.exe exists
                // makes the target the nested folder. The length limit is checked on the replaced
                // path.
                if (!string.IsNullOrWhiteSpace(currentInstall)) target = currentInstall;

                if (target.Length > LegacyGamePathMaximumLength)
                {
                    error = "La ruta elegida es demasiado larga para GTA/SA-MP. Elige una carpeta más corta, por ejemplo C:\\Juegos\\NorvoLia.";
                    return false;
                }

                // A mapped drive letter whose DriveType reports Network is rejected here, even
                // though it passed the UNC check.
                var drive = new DriveInfo(Path.GetPathRoot(target));
                if (drive.DriveType == DriveType.Network)
                {
                    error = "Para evitar problemas con GTA, instala NorvoLia en un disco local de Windows, no en una unidad de red.";
                    return false;
                }

                // El usuario elige el directorio donde se instalan los ficheros. No se añade nunca una subcarpeta visible.
                return true;
            }
            catch
            {
                error = "La carpeta elegida no es válida. Selecciona otra desde Ajustes.";
                return false;
            }
        }

        /// <summary>
        /// Sends the resolved folder, its drive's free space and a fixed requiredBytes value to the
        /// web UI. If the drive cannot be read, it still reports ok with freeBytes 0 and asks the
        /// user to check space.
        /// </summary>
        private void SendOfficialInstallPlanToWeb()
        {
            if (!TryResolveOfficialInstallTarget(txtGamePath?.Text, out var target, out var error))
            {
                PostJsonToWeb(new { type = "installPlan", ok = false, message = error });
                return;
            }

            try
            {
                var freeBytes = new DriveInfo(Path.GetPathRoot(target)).AvailableFreeSpace;
                PostJsonToWeb(new { type = "installPlan", ok = true, path = target, freeBytes, requiredBytes = 9663676416L, message = "Los archivos del juego se instalarán directamente en esta carpeta. No se creará una subcarpeta adicional." });
            }
            catch
            {
                PostJsonToWeb(new { type = "installPlan", ok = true, path = target, freeBytes = 0L, requiredBytes = 9663676416L, message = "Los archivos del juego se instalarán directamente en esta carpeta. Comprueba que tengas espacio libre suficiente." });
            }
        }

        // Archivos que quedan en la raíz de C:\NorvoLia tras una instalación del lanzador.
        // Se usa para instalaciones antiguas del lanzador: puede reutilizar una versión previa que no
        // tenga todavía marcador de instalación, pero jamás en carpetas con archivos no reconocidos.
        private static bool IsLauncherOnlyDirectory(string path)
        {
            try
            {
                // The folder counts as launcher-only when every subfolder name is in
                // launcherDirectories and every file is listed, is a System*.dll, or starts with
                // "unins". An empty folder returns true, and any enumeration error returns false.
                var launcherFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "NorvoLia.exe", "NorvoLia.exe.config", "MELVINIX.dll", "MELVINIX.Updater.exe", "MELVINIX.Updater.exe.config",
                    "Costura.dll", "app2.ico", "hero_bg.png", "logo.png", "DiscordRPC.dll", "Guna.UI2.dll",
                    "Microsoft.Bcl.AsyncInterfaces.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
                    "Microsoft.Web.WebView2.Wpf.dll", "Newtonsoft.Json.dll", "SharpCompress.dll", "WebView2Loader.dll",
                    "launcher_restart.flag", "launcher_user_config.json", "launcher_update_check.log", "mscorlib.dll", "netstandard.dll", "Microsoft.Win32.Primitives.dll"
                };
                var launcherDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "www", "runtimes", "WebView2Data", "logs", "ui", "updater_token", "Launcher", "slides" };
                foreach (var item in Directory.EnumerateFileSystemEntries(path))
                {
                    var name = Path.GetFileName(item);
                    if (Directory.Exists(item))
                    {
                        if (launcherDirectories.Contains(name)) continue;
                        return false;
                    }
                    if (!launcherFiles.Contains(name) && !(name.StartsWith("System", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) && !name.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The checks run in order. It returns the launcher's own folder when that is
        /// parent\NorvoLia. It returns "" when parent itself holds NorvoLia.exe. It returns
        /// parent\NorvoLia when that is a real directory, not a reparse point, containing
        /// NorvoLia.exe. Otherwise, or on error, it returns "".
        /// </summary>
        private static string TryGetNestedOfficialInstallPath(string parent)
        {
            try
            {
                var currentFull = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var currentParent = Path.GetDirectoryName(currentFull) ?? "";
                if (string.Equals(parent, currentParent, StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(currentFull), ("NorvoLia"), StringComparison.OrdinalIgnoreCase))
                    return currentFull;
                if (File.Exists(Path.Combine(parent, "NorvoLia.exe")))
                    return ""; // Ya existe una instalación válida directamente en la carpeta elegida.
                var nested = Path.Combine(parent, ("NorvoLia"));
                if (!Directory.Exists(nested) || (File.GetAttributes(nested) & FileAttributes.ReparsePoint) != 0 || !File.Exists(Path.Combine(nested, "NorvoLia.exe")))
                    return "";
                return Path.GetFullPath(nested).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { return ""; }
        }

        private static bool IsCurrentLauncherDirectory(string target)
        {
            try
            {
                // The target is compared exactly as given, so callers pass an already-normalized
                // path without a trailing separator.
                var current = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(target, current, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(current, "NorvoLia.exe"));
            }
            catch { return false; }
        }

        private static void MarkOfficialInstallationInProgress(string target)
        {
            // Creates the target folder if needed and writes the marker only once. Failures are
            // ignored, which only costs the ability to resume in that folder.
            try
            {
                Directory.CreateDirectory(target);
                var marker = Path.Combine(target, OfficialInstallMarkerFile);
                if (!File.Exists(marker)) File.WriteAllText(marker, "NorvoLia official installation in progress.");
            }
            catch { }
        }

        private static bool IsOfficialInstallationInProgress(string target)
        {
            try
            {
                var marker = Path.Combine(target, OfficialInstallMarkerFile);
                // A marker that is a reparse point is not accepted as proof of an install in
                // progress.
                return File.Exists(marker) && (File.GetAttributes(marker) & FileAttributes.ReparsePoint) == 0;
            }
            catch { return false; }
        }

        // Heurística prudente para carpetas antiguas sin marcador: se reconoce por el hash del ejecutable oficial.
        private bool IsOfficialGameInstallation(string target)
        {
            try
            {
                // Matches only when the config holds a 64-hex hash and gta_sa.exe hashes to it.
                // The whole executable is hashed on each call, and any error returns false.
                var configuredExe = (_remoteLauncherConfig?.gta_sa_hash_x86 ?? "").Trim();
                var exe = Path.Combine(target, "gta_sa.exe");
                return Regex.IsMatch(configuredExe, "^[a-fA-F0-9]{64}$") && File.Exists(exe) && CalculateFileHashSha256(exe).Equals(configuredExe, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static void TryRemoveOfficialInstallationMarker(string target)
        {
            try
            {
                var marker = Path.Combine(target, OfficialInstallMarkerFile);
                // Deletes the marker only when it is a regular file, not a reparse point.
                if (File.Exists(marker) && (File.GetAttributes(marker) & FileAttributes.ReparsePoint) == 0) File.Delete(marker);
            }
            catch { }
        }

        private void QueuePackageProgress(int operationId, string detail, int percent, bool enb = false)
        {
            try
            {
                // Callbacks are dropped when the form is disposed, its handle is not created, or
                // the operation id has moved on. The id is read again on the UI thread because it
                // can change between queuing and running.
                if (IsDisposed || !IsHandleCreated || operationId != Volatile.Read(ref _packageOperationId)) return;
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (IsDisposed || operationId != Volatile.Read(ref _packageOperationId)) return;
                    ShowOperationProgress(detail, percent);
                    // ENB progress is also mirrored to the web UI only when the caller passes enb
                    // as true.
                    if (enb) PostJsonToWeb(new { type = "enbProgress", stage = "extracting", percent, detail });
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Throws only when free space is below a positive requirement. Other errors while reading
        /// the drive are swallowed, so the operation goes ahead without the check.
        /// </summary>
        private static void EnsureAvailableSpace(string path, long requiredBytes, string operation)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                if (requiredBytes > 0 && drive.AvailableFreeSpace < requiredBytes)
                    throw new IOException("No hay espacio suficiente para " + operation + ". Disponible: " + FormatBytes(drive.AvailableFreeSpace) + ". Se necesitan al menos " + FormatBytes(requiredBytes) + ".");
            }
            catch (IOException) { throw; }
            catch { }
        }

        private static string FormatBytes(long bytes)
        {
            // For example, 1610612736 bytes gives "1.5 GB", 524288000 gives "500 MB", and a
            // negative value gives "0 MB". The decimal separator follows the current culture.
            return bytes >= 1024L * 1024 * 1024 ? (bytes / 1024.0 / 1024 / 1024).ToString("0.0") + " GB" : Math.Max(0, bytes / 1024 / 1024) + " MB";
        }

        /// <summary>
        /// Maps an archive entry key to a full path under root. Keys that are blank, rooted,
        /// contain a colon or have a ".." segment are rejected, and the resolved path must still
        /// start with root. For example, "models/x.txd" becomes root\models\x.txd.
        /// </summary>
        private static string GetSafeArchiveDestination(string root, string key)
        {
            var rel = (key ?? "").Replace('/', '\\');
            if (string.IsNullOrWhiteSpace(rel) || Path.IsPathRooted(rel) || rel.Contains(":") || rel.Split('\\').Any(p => p == ".."))
                throw new InvalidDataException("El paquete contiene una ruta insegura.");
            var path = Path.GetFullPath(Path.Combine(root, rel));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El paquete contiene una ruta fuera de la carpeta seleccionada.");
            return path;
        }

        private static void EnsureSafeDestinationParent(string root, string path)
        {
            // Walks up from the file's parent. Any existing directory on the way that is a reparse
            // point stops the install. The walk ends at root, compared without a trailing
            // backslash, or when the path leaves root's prefix.
            for (var parent = Path.GetDirectoryName(path); !string.IsNullOrEmpty(parent) && parent.StartsWith(root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
            {
                if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("La carpeta de destino contiene un enlace y no se puede instalar con seguridad.");
                if (string.Equals(parent, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) break;
            }
        }

        /// <summary>
        /// Compares an archive entry with an existing file byte by byte. It returns false if the
        /// file is missing, shorter or different, and the final ReadByte check also rejects a
        /// longer file. The entry stream is read but not disposed here.
        /// </summary>
        private static bool EntryMatchesFile(Stream archiveEntry, string existingFile, CancellationToken token)
        {
            if (!new FileInfo(existingFile).Exists) return false;
            using (var existing = new FileStream(existingFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var a = new byte[131072];
                var b = new byte[131072];
                int read;
                while ((read = archiveEntry.Read(a, 0, a.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    var offset = 0;
                    // FileStream.Read may return fewer bytes than asked, so b is filled until it
                    // matches the size of each chunk read from the archive.
                    while (offset < read)
                    {
                        var count = existing.Read(b, offset, read - offset);
                        if (count <= 0) return false;
                        offset += count;
                    }
                    for (var i = 0; i < read; i++) if (a[i] != b[i]) return false;
                }
                return existing.ReadByte() == -1;
            }
        }

        #endregion

    }
}
