/*
 * Hosts the launcher's HTML interface in an embedded WebView2 control and connects it to the
 * WinForms form in both directions. TryInitializeWebViewAsync loads index.html and allows only
 * navigations to _webUiAddress. When navigation succeeds it sets _isWebViewReady, hides the native
 * rootPanel and pushes the first state, news and screenshot messages. Page requests arrive in
 * WebView_WebMessageReceived, which switches on the "action" field and calls form handlers, file
 * operations or shell commands. Every outgoing message goes through PostJsonToWeb, which moves the
 * call onto the form's thread and drops it until the view is ready. Several handlers read, merge
 * and rewrite the shared user_settings.json in the application base directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXNORIA.Services;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace IXNORIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the bottom-right toast panel in code and adds it to rootPanel. The position comes
        /// from the current ClientSize: a 1000x600 client area gives (645, 518). The bottom-right
        /// anchor keeps that offset when the form is resized. lblToastText starts with placeholder
        /// text, and callers are expected to replace it before showing the toast.
        /// </summary>
        private void BuildModernToastNotification()
        {
            // The fill colour has an alpha of 235, so the panel is slightly see-through over
            // whatever lies beneath it.
            this.pnlToastNotification = new Guna2Panel
            {
                Name = "pnlToastNotification",
                Size = new Size(330, 44),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(ClientSize.Width - 355, ClientSize.Height - 82),
                BorderRadius = 10,
                FillColor = Color.FromArgb(235, 10, 32, 26),
                BorderColor = Color.FromArgb(0, 230, 118),
                BorderThickness = 1,
                Visible = true
            };

            Label lblIcon = new Label
            {
                Text = "✓",
                Font = new Font("Segoe UI Black", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 230, 118),
                Size = new Size(20, 20),
                Location = new Point(10, 12),
                BackColor = Color.Transparent
            };

            // Kept in a field, unlike the icon label, so other code can change the message later.
            this.lblToastText = new Label
            {
                Text = "Se descargaron y colocaron 1 archivos del GTA.",
                Font = new Font("Segoe UI Semibold", 8f),
                ForeColor = Color.White,
                Size = new Size(265, 32),
                Location = new Point(32, 6),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };

            this.btnCloseToast = new Guna2Button
            {
                Text = "✕",
                Font = new Font("Segoe UI Semibold", 8.5f),
                ForeColor = Color.FromArgb(160, 180, 175),
                FillColor = Color.Transparent,
                Size = new Size(24, 24),
                Location = new Point(300, 9),
                Cursor = Cursors.Hand
            };
            // Closing only hides the panel. It is not disposed, so it can be shown again with new
            // text.
            this.btnCloseToast.Click += (s, e) => this.pnlToastNotification.Visible = false;

            this.pnlToastNotification.Controls.Add(lblIcon);
            this.pnlToastNotification.Controls.Add(this.lblToastText);
            this.pnlToastNotification.Controls.Add(this.btnCloseToast);
            // The panel belongs to rootPanel, so it disappears along with the native UI once the
            // web view takes over.
            this.rootPanel.Controls.Add(this.pnlToastNotification);
            // BringToFront draws the toast above rootPanel's existing children instead of
            // underneath them.
            this.pnlToastNotification.BringToFront();
        }

        /// <summary>
        /// Switches the form to the web UI if it can, and otherwise leaves the native rootPanel in
        /// place. Every failure either returns early or is caught. Nothing is rethrown, so a
        /// missing WebView2 runtime or a broken page leaves the classic interface usable.
        /// </summary>
        private async Task TryInitializeWebViewAsync()
        {
            try
            {
                string baseDir = _webUiDirectory;
                // With no web UI directory or no index.html, the method returns before any control
                // is created and the form keeps its native panel.
                if (string.IsNullOrEmpty(baseDir)) return;

                string htmlPath = Path.Combine(baseDir, "index.html");
                if (!File.Exists(htmlPath)) return;

                // A fixed user-data folder under local application data keeps the browser profile,
                // cache and cookies out of the install directory. CreateDirectory does nothing if
                // the folder already exists.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoLia", "WebView2Data");
                Directory.CreateDirectory(userDataFolder);

                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                webView = new WebView2();
                webView.Dock = DockStyle.Fill;
                webView.Visible = false; // hidden until loaded to avoid white flash
                // The control is added to the form itself, not to rootPanel, so hiding rootPanel
                // later does not hide the web view.
                this.Controls.Add(webView);
                webView.BringToFront();

                // CoreWebView2 is null until this await completes, so the settings and event
                // wiring below must come after it.
                await webView.EnsureCoreWebView2Async(env);
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                
                // Cancels every navigation whose URI is not exactly _webUiAddress (ignoring case).
                // Links, redirects and script-driven navigations therefore go nowhere. The
                // Navigate call at the end of this method also proceeds only if the file URI of
                // index.html equals _webUiAddress.
                webView.CoreWebView2.NavigationStarting += (s, e) =>
                {
                    if (!string.Equals(e.Uri, _webUiAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                    }
                };

                // Setting Handled without supplying a new window means window.open and
                // target=_blank requests open nothing.
                webView.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    e.Handled = true;
                };

                // Match the launcher background color
                webView.DefaultBackgroundColor = GLThemeBg;

                try
                {
                    string screensDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GTA San Andreas User Files", "SAMP", "screens");
                    if (!Directory.Exists(screensDir)) Directory.CreateDirectory(screensDir);
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("samp-screens", screensDir, CoreWebView2HostResourceAccessKind.Allow);
                }
                catch { }

                // Both handlers are attached before Navigate so the first completion and any early
                // message are not missed.
                webView.WebMessageReceived += WebView_WebMessageReceived;
                webView.NavigationCompleted += (s, e) =>
                {
                    if (e.IsSuccess)
                    {
                        // The flag must be set before the three Send calls below, because each of
                        // them returns immediately while _isWebViewReady is false.
                        _isWebViewReady = true;
                        if (rootPanel != null) rootPanel.Visible = false;
                        webView.Visible = true;
                        webView.BringToFront();
                        SyncStateToWeb();
                        SendNewsToWeb();
                        SendScreenshotsToWeb();
                    }
                    else
                    {
                        // After a failed navigation the web view stays hidden and the native panel
                        // is shown again.
                        if (rootPanel != null) rootPanel.Visible = true;
                    }
                };
                webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
            }
            catch (Exception)
            {
                // Clearing the flag makes every later PostJsonToWeb call a no-op.
                _isWebViewReady = false;
                if (rootPanel != null) rootPanel.Visible = true;
            }
        }

        /// <summary>
        /// Dispatches one message from the page. Messages from any origin other than _webUiAddress
        /// are ignored. Several cases start async work without awaiting it, so the handler returns
        /// at once. Any exception, including a message that is not a JSON object, is caught by the
        /// outer catch and dropped without a reply.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                if (!string.Equals(e.Source, _webUiAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string jsonMsg = e.WebMessageAsJson;
                // WebMessageAsJson holds the posted value as JSON text. JObject.Parse throws
                // unless that value is an object, so a plain posted string ends in the outer
                // catch.
                if (string.IsNullOrWhiteSpace(jsonMsg)) return;

                JObject msg = JObject.Parse(jsonMsg);
                // A missing "action" yields null, which matches no case and does nothing.
                string action = (string)msg["action"];

                switch (action)
                {
                    case "ready":
                        // Sent by the page once its script is ready. State is pushed again in case
                        // the push at navigation completion came too early, and auto-login starts
                        // without being awaited.
                        SyncStateToWeb();
                        CheckAutoLoginAsync();
                        break;
                    case "startDrag":
                        // Releases the mouse capture held by the browser control, then sends
                        // WM_NCLBUTTONDOWN to the form's own handle. The window manager then
                        // treats the press as a non-client mouse-down on the form.
                        ReleaseCapture();
                        SendMessage(this.Handle, WM_NCLBUTTONDOWN, 2, 0);
                        break;
                    case "windowMove":
                        // Missing deltas count as 0. With the form at (100, 200), dx = 5 and dy =
                        // -3 move it to (105, 197).
                        int dx = (int)(msg["dx"] ?? 0), dy = (int)(msg["dy"] ?? 0);
                        this.Location = new Point(this.Location.X + dx, this.Location.Y + dy);
                        break;
                    case "window":
                        // The sub-action is read from "action_type" first and "windowAction"
                        // second. Only "minimize" and "close" have an effect.
                        string windowAction = (string)msg["action_type"] ?? (string)msg["windowAction"];
                        if (windowAction == "minimize" || action == "minimize")
                            this.WindowState = FormWindowState.Minimized;
                        else if (windowAction == "close" || action == "close")
                            this.Close();
                        break;
                    case "minimize":
                        this.WindowState = FormWindowState.Minimized;
                        break;
                    case "close":
                        this.Close();
                        break;
                    case "startDownload":
                        // Starts the package install without awaiting it. Progress reaches the
                        // page through SendDownloadProgressToWeb, and "cancelDownload" stops it.
                        InstallOfficialPackageAsync(false);
                        break;
                    case "requestInstallPlan":
                        SendOfficialInstallPlanToWeb();
                        break;
                    case "setSafeMode":
                        try
                        {
                            // A missing "enabled" counts as false. The switch is updated first so
                            // that SaveRememberedValuesIfEnabled stores the new value.
                            bool enabled = msg["enabled"] != null && (bool)msg["enabled"];
                            if (switchSafeMode != null) switchSafeMode.Checked = enabled;
                            SaveRememberedValuesIfEnabled();
                            PostJsonToWeb(new
                            {
                                action = "toast",
                                message = enabled ? "El próximo inicio usará una opción de compatibilidad de pantalla. No cambia ninguna configuración permanente de Windows." : "El modo de compatibilidad de pantalla está desactivado.",
                                type = "info"
                            });
                        }
                        catch { }
                        break;
                    case "launchGame":
                        // Reuses the native Play button handler, so the web button and the native
                        // button launch the game the same way.
                        this.guna2ButtonPlay_Click(this, EventArgs.Empty);
                        break;
                    case "login":
                        // Wrapped in an async lambda so the awaits can run inside this synchronous
                        // event handler. It is called without await, and every outcome, including
                        // exceptions, comes back to the page as a "loginResult" message.
                        Func<Task> handleLogin = async () =>
                        {
                            try
                            {
                                string u = msg["username"] != null ? msg["username"].ToString() : "";
                                // A missing "remember" counts as true, and only an explicit false
                                // turns it off.
                                bool remember = msg["remember"] == null || (bool)msg["remember"];

                                if (string.IsNullOrWhiteSpace(u))
                                {
                                    PostJsonToWeb(new { action = "loginResult", ok = false, message = "Escribe tu nombre de usuario." });
                                    return;
                                }

                                string cleanUser = u.Trim();
                                // The name is trimmed before authentication, so "  Ana " is sent
                                // and saved as "Ana".
                                if (!await AuthenticateWebAsync(cleanUser))
                                {
                                    PostJsonToWeb(new { action = "loginResult", ok = false, message = "No se pudo iniciar sesión. Revisa el aviso del launcher." });
                                    return;
                                }

                                // Post a heartbeat to register player as online
                                StartHeartbeat();

                                // The control updates and the settings write are queued on the
                                // form's thread. The text box is filled before
                                // SaveRememberedValuesIfEnabled runs so that it saves the new
                                // name.
                                this.BeginInvoke(new Action(() =>
                                {
                                    if (txtPlayerName != null) txtPlayerName.Text = cleanUser;
                                    if (switchRemember != null) switchRemember.Checked = remember;
                                    SaveRememberedValuesIfEnabled();
                                    try
                                    {
                                        string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user_settings.json");
                                        // Reads, changes and rewrites the whole file, so keys
                                        // written by other handlers (display settings, for
                                        // example) survive. An unreadable file leaves the login
                                        // successful but the user unsaved.
                                        JObject o = File.Exists(settingsPath) ? JObject.Parse(File.ReadAllText(settingsPath)) : new JObject();
                                        o["savedUser"] = cleanUser;
                                        o["remember"] = remember;
                                        File.WriteAllText(settingsPath, o.ToString());
                                    }
                                    catch { }
                                    PostJsonToWeb(new { action = "loginResult", ok = true, user = cleanUser, remember = remember });
                                    SyncStateToWeb();
                                }));
                            }
                            catch (Exception ex)
                            {
                                PostJsonToWeb(new { action = "loginResult", ok = false, message = "Error: " + ex.Message });
                            }
                        };
                        handleLogin();
                        break;
                    case "cancelDownload":
                        // Does nothing when no install is running, because the token source is
                        // null.
                        _packageCancellation?.Cancel();
                        break;
                    case "logout":
                        try
                        {
                            // Only savedPassword and remember are cleared, and the rest of the
                            // file is kept. A missing file is not created.
                            string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user_settings.json");
                            if (File.Exists(settingsPath))
                            {
                                JObject o = JObject.Parse(File.ReadAllText(settingsPath));
                                o["savedPassword"] = "";
                                o["remember"] = false;
                                File.WriteAllText(settingsPath, o.ToString());
                            }
                        }
                        catch { }
                        // LogoutAsync is not awaited, so "loggedOut" reaches the page before the
                        // logout work has finished.
                        LogoutAsync();
                        PostJsonToWeb(new { action = "loggedOut" });
                        break;
                    case "checkEnbStatus":
                    {
                        string dir = (txtGamePath != null ? (txtGamePath.Text ?? "") : "").Trim();
                        string gameExe, gameDir, normalized;
                        TryResolveGamePath(dir, out gameExe, out gameDir, out normalized);
                        PostJsonToWeb(new { action = "enbStatus", installed = CheckEnbInstalled(gameDir) });
                        break;
                    }
                    case "installEnb":
                        InstallEnbAsync();
                        break;
                    case "uninstallEnb":
                        UninstallEnbAsync();
                        break;
                    case "getNews":
                        SendNewsToWeb();
                        break;
                    case "editNews":
                        try
                        {
                            // Same lookup as SendNewsToWeb: www/noticias.json first, then the copy
                            // in the base directory. If neither exists, nothing opens.
                            string newsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "noticias.json");
                            if (!File.Exists(newsFile)) newsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "noticias.json");
                            if (File.Exists(newsFile))
                            {
                                Process.Start("notepad.exe", newsFile);
                            }
                        }
                        catch { }
                        break;

                    case "verifyFiles":
                        TriggerManualVerificationAsync();
                        break;
                    case "repairCef":
                        TriggerCefRepairAsync();
                        break;
                    case "checkForUpdates":
                        // Replies with a toast only. No update check runs here.
                        PostJsonToWeb(new { action = "toast", message = "El launcher comprueba las actualizaciones al abrirse. Reinícialo para volver a comprobarlas.", type = "info" });
                        break;
                    case "clearVerificationCache":
                        try
                        {
                            string cachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrity_cache.dat");
                            // "cacheCleared" is posted even when no cache file existed.
                            if (File.Exists(cachePath)) File.Delete(cachePath);
                            PostJsonToWeb(new { action = "cacheCleared", message = "Caché de revisión eliminado con éxito." });
                        }
                        catch (Exception ex) { PostJsonToWeb(new { action = "toast", message = "No se pudo eliminar el caché de revisión: " + ex.Message, type = "error" }); }
                        break;
                    case "browseFolder":
                        // Runs the native Browse handler and then pushes the new path back to the
                        // page.
                        guna2ButtonBrowse_Click(this, EventArgs.Empty);
                        SyncStateToWeb();
                        break;
                    case "setGamePath":
                        // A missing path becomes an empty string. Changing the path clears
                        // _modernFilesVerified, so the new folder shows as unverified until it is
                        // checked again.
                        string p = ((string)msg["path"] ?? "").Trim();
                        if (txtGamePath != null)
                        {
                            txtGamePath.Text = p;
                            _modernFilesVerified = false;
                            SaveRememberedValuesIfEnabled();
                        }
                        SyncStateToWeb();
                        break;
                    case "openLogs":
                        try
                        {
                            // Opens the logs folder under local application data, or the
                            // application's own directory if that folder does not exist yet.
                            string logsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoLia", "logs");
                            if (Directory.Exists(logsFolder))
                            {
                                Process.Start("explorer.exe", logsFolder);
                            }
                            else
                            {
                                Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory);
                            }
                        }
                        catch { }
                        break;
                    case "generateDiagnostic":
                        try
                        {
                            // Builds a plain-text report and overwrites diagnostico.txt on each
                            // run. The game path falls back to a fixed default when the text box
                            // is missing. The Framework line is constant text, not detected at run
                            // time.
                            string diag = $"=== REPORTE DE DIAGNÓSTICO NORVOLIA ===\r\n" +
                                          $"Fecha: {DateTime.Now}\r\n" +
                                          $"Sistema Operativo: {GetWindowsBuildDiagnostic()} ({(Environment.Is64BitOperatingSystem ? 64 : 32)}-bit)\r\n" +
                                          $"Versión Launcher: {GetCurrentLauncherVersion()}\r\n" +
                                          $"Ruta Juego: {(txtGamePath != null ? txtGamePath.Text : "C:\\Juegos\\CyteBex")}\r\n" +
                                          $"Framework: .NET Framework 4.8 / WebView2 HTML5\r\n";
                            string diagFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostico.txt");
                            File.WriteAllText(diagFile, diag);
                            Process.Start("notepad.exe", diagFile);
                        }
                        catch { }
                        break;
                    case "openUrl":
                        string urlToOpen = (string)msg["url"];
                        Uri parsedExternalUri;
                        if (Uri.TryCreate(urlToOpen, UriKind.Absolute, out parsedExternalUri) && parsedExternalUri.Scheme == Uri.UriSchemeHttps)
                        {
                            try { Process.Start(new ProcessStartInfo { FileName = urlToOpen, UseShellExecute = true }); } catch { }
                        }
                        break;
                    case "getScreenshots":
                        SendScreenshotsToWeb();
                        break;
                    case "openScreenshotsFolder":
                        try
                        {
                            string screensDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GTA San Andreas User Files", "SAMP", "screens");
                            // The folder is created first so Explorer always has something to
                            // open.
                            if (!Directory.Exists(screensDir)) Directory.CreateDirectory(screensDir);
                            Process.Start(new ProcessStartInfo("explorer.exe", screensDir) { UseShellExecute = true });
                        }
                        catch { }
                        break;
                    case "deleteScreenshot":
                        try
                        {
                            string filePathToSend = (string)msg["fileName"];
                            if (!string.IsNullOrWhiteSpace(filePathToSend))
                            {
                                // Only the file-name part is kept. "sub\\a.png" becomes "a.png",
                                // so the path used is always a direct child of the screenshots
                                // folder.
                                string safeName = Path.GetFileName(filePathToSend);
                                string absoluteFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GTA San Andreas User Files", "SAMP", "screens"), safeName);
                                if (File.Exists(absoluteFile))
                                {
                                    File.Delete(absoluteFile);
                                }
                            }
                            // The refreshed list is sent whether or not a file was deleted, which
                            // keeps the page in step with the disk.
                            SendScreenshotsToWeb();
                        }
                        catch { }
                        break;
                    case "resetVideoSettings":
                        try
                        {
                            // Deletes the game's gta_sa.set from the user-files folder. The toast
                            // says whether there was anything to delete.
                            string gtaSetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GTA San Andreas User Files", "gta_sa.set");
                            if (File.Exists(gtaSetPath))
                            {
                                File.Delete(gtaSetPath);
                                PostJsonToWeb(new { action = "toast", message = "Ajustes de video restablecidos. gta_sa.set eliminado con éxito.", type = "success" });
                            }
                            else
                            {
                                PostJsonToWeb(new { action = "toast", message = "No se encontró gta_sa.set (la configuración ya está limpia).", type = "info" });
                            }
                        }
                        catch (Exception ex)
                        {
                            PostJsonToWeb(new { action = "toast", message = "Error: " + ex.Message, type = "error" });
                        }
                        break;
                    case "saveAllSettings":
                    case "saveDisplaySettings":
                        try
                        {
                            // Settings may be nested under "settings" or sent as top-level fields
                            // of the message itself.
                            JObject settingsToBeSaved = (msg["settings"] as JObject) ?? msg;
                            
                            // Save to user_settings.json so the web panel can re-populate its values
                            try
                            {
                                string usPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user_settings.json");
                                // With MergeArrayHandling.Replace, incoming arrays overwrite
                                // stored ones instead of being concatenated. Nested objects are
                                // merged key by key, and scalar values are overwritten.
                                JObject us = File.Exists(usPath) ? JObject.Parse(File.ReadAllText(usPath)) : new JObject();
                                
                                // Merge settings, replacing arrays with the incoming ones
                                us.Merge(settingsToBeSaved, new JsonMergeSettings
                                {
                                    MergeArrayHandling = MergeArrayHandling.Replace
                                });
                                
                                File.WriteAllText(usPath, us.ToString());
                            }
                            catch { }

                            string displayMode = (string)settingsToBeSaved["displayMode"] ?? (string)msg["mode"];
                            string resolution = (string)settingsToBeSaved["resolution"] ?? (string)msg["resolution"];
                            // Falls back from fpsLimit to the older "fps" key, then to 60. Each
                            // perf flag defaults to true when absent.
                            int fpsLimit = (int)(settingsToBeSaved["fpsLimit"] ?? msg["fps"] ?? 60);
                            bool perfMaster = (bool)(settingsToBeSaved["perfMaster"] ?? true);
                            bool perfClouds = (bool)(settingsToBeSaved["perfClouds"] ?? true);
                            bool perfHeatHaze = (bool)(settingsToBeSaved["perfHeatHaze"] ?? true);

                            // Modify directly the client's MixSets.ini performance file
                            try
                            {
                                string dirVal = (txtGamePath != null ? (txtGamePath.Text ?? "") : "").Trim();
                                string gExe, gDir, gNorm;
                                // MixSets.ini is changed only when the game path resolves and the
                                // file already exists in that folder.
                                if (TryResolveGamePath(dirVal, out gExe, out gDir, out gNorm))
                                {
                                    string mixSetsPath = Path.Combine(gDir, "MixSets.ini");
                                    if (File.Exists(mixSetsPath))
                                    {
                                        string mContent = File.ReadAllText(mixSetsPath);
                                        if (fpsLimit > 0)
                                        {
                                            // Rewrites only an existing key, with any spacing.
                                            // "FPSlimit=60" becomes "FPSlimit = 144" for a limit
                                            // of 144. No key is added if the file lacks it. A
                                            // limit of 0 or less leaves the line unchanged.
                                            mContent = System.Text.RegularExpressions.Regex.Replace(mContent, @"FPSlimit\s*=\s*\d+", "FPSlimit = " + fpsLimit.ToString());
                                        }
                                        // With perfMaster off, the cloud and heat-haze lines are
                                        // left as they are. With it on, a true flag writes 1 (for
                                        // example "NoClouds = 1").
                                        if (perfMaster)
                                        {
                                            mContent = System.Text.RegularExpressions.Regex.Replace(mContent, @"NoClouds\s*=\s*\d+", "NoClouds = " + (perfClouds ? "1" : "0"));
                                            mContent = System.Text.RegularExpressions.Regex.Replace(mContent, @"NoHeatHaze\s*=\s*\d+", "NoHeatHaze = " + (perfHeatHaze ? "1" : "0"));
                                        }
                                        File.WriteAllText(mixSetsPath, mContent);
                                    }
                                }
                            }
                            catch { }

                            // Stop or start Discord RPC based on toggle state
                            bool launchDiscordRpc = (bool)(settingsToBeSaved["launchDiscordRpc"] ?? true);
                            // Stops and releases the presence client when the toggle is off. A
                            // missing toggle counts as on. When the toggle is on and no client
                            // exists, a new one is created and its initial status set. In every
                            // other case nothing changes.
                            if (!launchDiscordRpc && _discordRpc != null)
                            {
                                try 
                                {
                                    _discordRpc.Stop();
                                    _discordRpc = null;
                                }
                                catch { }
                            }
                            else if (launchDiscordRpc && _discordRpc == null)
                            {
                                try
                                {
                                    _discordRpc = new DiscordRpcManager();
                                    _discordRpc.Initialize();
                                    _discordRpc.SetStatus("En el Launcher", "Esperando para jugar...");
                                }
                                catch { }
                            }
                        }
                        catch { }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the page the newest screenshots as URLs on the samp-screens virtual host. It can
        /// be called from any thread: off the form's thread it re-queues itself, and until the view
        /// is ready it does nothing.
        /// </summary>
        private void SendScreenshotsToWeb()
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired) { this.BeginInvoke(new Action(SendScreenshotsToWeb)); return; }
            if (webView == null || !_isWebViewReady || webView.CoreWebView2 == null) return;

            try
            {
                string screensDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GTA San Andreas User Files", "SAMP", "screens");
                if (!Directory.Exists(screensDir))
                {
                    try { Directory.CreateDirectory(screensDir); } catch { }
                }

                // Map the screenshots folder to a virtual host so WebView2 can load the images
                try
                {
                    // The mapping is repeated on every call, so the image URLs still resolve if
                    // the mapping made during initialization failed.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("samp-screens", screensDir, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                }
                catch { }

                DirectoryInfo di = new DirectoryInfo(screensDir);
                List<object> list = new List<object>();
                if (di.Exists)
                {
                    // Only .png and .jpg files count (".jpeg" does not), sorted newest first and
                    // capped at 120 entries.
                    FileInfo[] files = di.GetFiles("*.*")
                        .Where(f => f.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => f.LastWriteTime)
                        .Take(120)
                        .ToArray();

                    foreach (FileInfo f in files)
                    {
                        list.Add(new
                        {
                            name = f.Name,
                            url = "https://samp-screens/" + Uri.EscapeDataString(f.Name),
                            date = f.LastWriteTime.ToString("dd/MM/yyyy HH:mm"),
                            size = (f.Length / 1024.0 / 1024.0).ToString("0.00") + " MB",
                            sizeBytes = f.Length
                        });
                    }
                }

                PostJsonToWeb(new
                {
                    action = "screenshotsList",
                    screenshotsDir = screensDir,
                    count = list.Count,
                    screenshots = list
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Pushes the launcher state as one "statusUpdate" message. It uses the same thread and
        /// readiness guards as the other senders and is called again after most actions that change
        /// state.
        /// </summary>
        private void SyncStateToWeb()
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired) { this.BeginInvoke(new Action(SyncStateToWeb)); return; }
            if (webView == null || !_isWebViewReady || webView.CoreWebView2 == null) return;
            try
            {
                string dir = (txtGamePath != null ? (txtGamePath.Text ?? "") : "").Trim();
                // An empty path box is replaced with a fixed default folder, which is used both
                // for path resolution and for the free-space check.
                if (string.IsNullOrWhiteSpace(dir)) dir = "C:\\Juegos\\CyteBex";

                string gameExe, gameDir, normalized;
                bool canPlay = TryResolveGamePath(dir, out gameExe, out gameDir, out normalized);
                bool serverOnline = _lastServerInfo != null && _lastServerInfo.Online;
                int players = _lastServerInfo != null ? _lastServerInfo.Players : 0;
                int maxPlayers = _lastServerInfo != null ? _lastServerInfo.MaxPlayers : 0;

                // Computes the SHA-256 of the running executable as lowercase hex without dashes.
                // It reads the whole file on every sync. If reading fails, the hash is sent as an
                // empty string.
                string exeHash = "";
                try
                {
                    string currentExe = Application.ExecutablePath;
                    if (File.Exists(currentExe))
                    {
                        using (var sha256 = System.Security.Cryptography.SHA256.Create())
                        using (var stream = File.OpenRead(currentExe))
                        {
                            exeHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        }
                    }
                }
                catch { }

                string settingsJson = null;
                try
                {
                    string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user_settings.json");
                    if (File.Exists(settingsPath))
                    {
                        // The raw file text is sent as a JSON string, not as parsed data, or null
                        // when the file is missing or unreadable.
                        settingsJson = File.ReadAllText(settingsPath);
                    }
                }
                catch { }

                // The remote version is shown only when _launcherVersionVerified is set and the
                // remote value is not blank. Otherwise the local version is used.
                string launcherVersion = _launcherVersionVerified && !string.IsNullOrWhiteSpace(_remoteLauncherConfig?.version)
                    ? _remoteLauncherConfig.version.Trim()
                    : GetCurrentLauncherVersion();

                long freeSpace = 0;
                try
                {
                    // Free space is measured on the drive root of the path, so "D:\\Games\\x"
                    // checks "D:\\". It stays 0 when the root cannot be found or read.
                    string root = Path.GetPathRoot(dir);
                    if (!string.IsNullOrWhiteSpace(root)) freeSpace = new DriveInfo(root).AvailableFreeSpace;
                }
                catch { }

                PostJsonToWeb(new
                {
                    action = "statusUpdate",
                    serverOnline = serverOnline,
                    players = players,
                    maxPlayers = maxPlayers > 0 ? maxPlayers : ServerConfiguredMaxPlayers,
                    gameDirValid = canPlay,
                    filesVerified = canPlay && _modernFilesVerified,
                    updateReady = false,
                    gamePath = dir,
                    freeSpace = freeSpace,
                    os = Environment.Is64BitOperatingSystem ? "Windows 64 bits" : "Windows 32 bits",
                    safeMode = switchSafeMode != null ? switchSafeMode.Checked : _config != null && _config.SafeMode,
                    exeHash = exeHash,
                    version = "v" + launcherVersion,
                    integrity = "SHA-256",
                    status = _modernFilesVerified ? "Verificado" : "Pendiente de verificación",
                    user = !string.IsNullOrWhiteSpace(txtPlayerName?.Text) ? txtPlayerName.Text : "Jugador",
                    savedUser = txtPlayerName != null ? (txtPlayerName.Text ?? "").Trim() : "",
                    enbInstalled = CheckEnbInstalled(gameDir),
                    settings = settingsJson
                });
            }
            catch { }
        }

        /// <summary>
        /// Serializes obj and posts it to the page. A call from another thread is re-queued on the
        /// form's thread with the same object. A message sent before the view is ready, or after
        /// the form is disposed, is dropped, not queued. Serialization and posting errors are
        /// swallowed.
        /// </summary>
        private void PostJsonToWeb(object obj)
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                if (this.InvokeRequired) { this.BeginInvoke(new Action(() => PostJsonToWeb(obj))); return; }
                if (webView == null || !_isWebViewReady || webView.CoreWebView2 == null) return;

                string json = JsonConvert.SerializeObject(obj);
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch { }
        }

        /// <summary>
        /// Wraps progress values in a "downloadProgress" message without converting them. A null
        /// stage becomes "downloading" and a null message becomes an empty string. It is safe to
        /// call from worker threads because PostJsonToWeb moves the post onto the form's thread.
        /// </summary>
        private void SendDownloadProgressToWeb(int percent, double downloadedMB, double totalMB, double speedMBs, string eta, string stage = "downloading", string message = null)
        {
            var msg = new
            {
                action = "downloadProgress",
                progress = percent,
                downloaded = downloadedMB,
                total = totalMB,
                speed = speedMBs,
                eta = eta,
                stage = stage ?? "downloading",
                message = message ?? ""
            };
            PostJsonToWeb(msg);
        }

        /// <summary>
        /// Reads noticias.json (the www folder first, then the base directory) and sends it as
        /// parsed JSON, not as text. A missing or malformed file sends nothing.
        /// </summary>
        private void SendNewsToWeb()
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired) { this.BeginInvoke(new Action(SendNewsToWeb)); return; }
            if (webView == null || !_isWebViewReady || webView.CoreWebView2 == null) return;
            try
            {
                string newsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "noticias.json");
                if (!File.Exists(newsPath)) newsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "noticias.json");
                if (File.Exists(newsPath))
                {
                    string content = File.ReadAllText(newsPath);
                    var msg = new
                    {
                        action = "newsUpdate",
                        news = JToken.Parse(content)
                    };
                    PostJsonToWeb(msg);
                }
            }
            catch { }
        }



        /// <summary>
        /// Encrypts text with Windows DPAPI in CurrentUser scope and returns Base64. Only the same
        /// Windows user can decrypt it. Null or empty input, and any failure, return an empty
        /// string.
        /// </summary>
        private static string ProtectString(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                var enc = System.Text.Encoding.UTF8.GetBytes(plainText);
                var prot = System.Security.Cryptography.ProtectedData.Protect(enc, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(prot);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reverses ProtectString, so Protect("abc") followed by Unprotect returns "abc". Invalid
        /// Base64, data protected by another user, and any other failure all return an empty string
        /// instead of throwing.
        /// </summary>
        private static string UnprotectString(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return "";
            try
            {
                var enc = Convert.FromBase64String(cipherText);
                var dec = System.Security.Cryptography.ProtectedData.Unprotect(enc, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(dec);
            }
            catch { return ""; }
        }
    }
}
