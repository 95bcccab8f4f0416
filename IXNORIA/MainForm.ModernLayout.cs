using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Threading.Tasks;
using Guna.UI2.WinForms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace IXNORIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Extracts the embedded web UI files into a per-user folder under local application data,
        /// with one subfolder per hash of the running executable, so each build of the launcher
        /// gets its own copy. Each file is rewritten only when it is missing or its bytes differ. A
        /// missing resource or any I/O failure throws, and the caller treats that as the web UI not
        /// being available.
        /// </summary>
        private void PrepareWebUiResources()
        {
            string appHash = CalculateFileHashSha256(Application.ExecutablePath);
            _webUiDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorvoLia",
                "ui",
                appHash);
            // CreateDirectory does nothing when the folder already exists, so later starts reuse
            // the same folder.
            Directory.CreateDirectory(_webUiDirectory);
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // The list also holds the WebView2 loader DLL, which goes into the same folder that is
            // later added to the DLL search path.
            foreach (string resourceName in new[] { "index.html", "app.js", "style.css", "noticias.json", "hero_bg.png", "WebView2Loader.dll" })
            {
                // Resource names are the fixed prefix plus the file name; a name that matches no
                // embedded resource gives a null stream, which stops preparation at the first such
                // file.
                using (Stream resourceStream = executingAssembly.GetManifestResourceStream("CyteBex.Web." + resourceName))
                {
                    if (resourceStream == null)
                    {
                        throw new InvalidOperationException("Falta el recurso integrado " + resourceName);
                    }

                    using (MemoryStream resourceMemory = new MemoryStream())
                    {
                        // The whole resource is buffered in memory so its bytes can be compared
                        // with the file on disk before deciding whether to write.
                        resourceStream.CopyTo(resourceMemory);
                        string targetPath = Path.Combine(_webUiDirectory, resourceName);
                        byte[] resourceBytes = resourceMemory.ToArray();
                        // The || short-circuits, so ReadAllBytes only runs when the file exists,
                        // and a file with identical content is left untouched.
                        if (!File.Exists(targetPath) ||
                            !File.ReadAllBytes(targetPath).SequenceEqual(resourceBytes))
                        {
                            File.WriteAllBytes(targetPath, resourceBytes);
                        }
                    }
                }
            }

            _webUiAddress = new Uri(Path.Combine(_webUiDirectory, "index.html")).AbsoluteUri;
            // SetDllDirectory adds the extracted folder to the process DLL search path so the
            // loader DLL written above can be found; a false return aborts preparation.
            if (!SetDllDirectory(_webUiDirectory))
            {
                throw new InvalidOperationException("No se pudo preparar WebView2.");
            }
        }

        /// <summary>
        /// Checks the game files against the official list on demand, records the approved hashes
        /// and rejects a folder with blocking mods. It reports the outcome only through alerts and
        /// refreshes the play button and web state at the end.
        /// </summary>
        private async Task TriggerManualVerificationAsync()
        {
            // Refuses to run while the launcher's own version check is in progress or has not
            // succeeded yet.
            if (_isCheckingLauncherUpdate || !_launcherVersionVerified)
            {
                ShowCustomAlert("Comprobación de versión", "Espera a que termine la comprobación del launcher.");
                return;
            }

            string workingDir;
            string executableResult;
            string errorMessage;
            // txtGamePath?.Text passes null when the text box does not exist; only the resolved
            // working directory is used below.
            if (!TryResolveGamePath(txtGamePath?.Text, out executableResult, out workingDir, out errorMessage))
            {
                ShowCustomAlert("Ruta inválida", errorMessage);
                return;
            }

            // A running launch or game takes priority, and the request is then dropped without any
            // message, after the path was already validated.
            if (_isLaunching || _inGame) return;

            // _isLaunching serves as the busy flag, which blocks a second verification or a launch
            // in the meantime. The verified flag is cleared first so a failed run cannot leave an
            // earlier success in place.
            _isLaunching = true;
            _modernFilesVerified = false;
            ApplyPlayButtonState();

            try
            {
                ShowOperationProgress("Leyendo la lista oficial de archivos", 0);
                GameFileUpdateService updateService = new GameFileUpdateService(_http, _fileTransferHttp);
                // The service checks and fetches files in the working directory and reports its
                // progress through ReportGameFileProgress.
                GameFileUpdateService.UpdateResult updateResult = await updateService.EnsureFilesAsync(
                    workingDir,
                    ReportGameFileProgress,
                    false);

                // Approved hashes are added to the local hash database only when one is loaded;
                // otherwise they are dropped.
                if (_hashDb != null)
                {
                    foreach (string hash in updateResult.ApprovedHashes) _hashDb.AddHash(hash);
                }

                string blockingReason;
                // A mod finding becomes an exception so it ends in the same failure alert as a
                // download or hash error, and the verified flag stays false.
                if (IsGameBlockedByMods(workingDir, out blockingReason))
                {
                    throw new InvalidOperationException(blockingReason);
                }

                _modernFilesVerified = true;
                ShowCustomAlert("Verificación completada", "Los archivos oficiales se verificaron correctamente.");
            }
            catch (Exception ex)
            {
                ShowCustomAlert("No se pudo verificar", ex.Message);
            }
            finally
            {
                // Runs on success, failure or exception: it clears the busy flag, hides progress,
                // then pushes the new state to the button and the web page.
                _isLaunching = false;
                HideOperationProgress();
                ApplyPlayButtonState();
                SyncStateToWeb();
            }
        }

        /// <summary>
        /// Reinstalls the CEF bundle in the game folder, then runs the pre-launch CEF check. The
        /// outcome goes to the web page as a cefRepairResult message and, on failure, also to a
        /// native alert. It uses the same guards and busy flag as the manual verification.
        /// </summary>
        private async Task TriggerCefRepairAsync()
        {
            if (_isCheckingLauncherUpdate || !_launcherVersionVerified)
            {
                ShowCustomAlert("Comprobación de versión", "Espera a que termine la comprobación del launcher.");
                return;
            }

            string workingDir;
            string executableResult;
            string errorMessage;
            if (!TryResolveGamePath(txtGamePath?.Text, out executableResult, out workingDir, out errorMessage))
            {
                ShowCustomAlert("Ruta inválida", errorMessage);
                return;
            }

            // As in the manual verification, a running launch or game drops the request without
            // any message.
            if (_isLaunching || _inGame) return;

            // The verified flag is not cleared here, so an earlier result stays until this repair
            // succeeds.
            _isLaunching = true;
            ApplyPlayButtonState();

            try
            {
                SetLaunchStage("Reparando componentes CEF...", 96);
                GameFileUpdateService.UpdateResult repairResult = await RepairCefBundleAsync(workingDir);
                // PrepareCefForLaunchAsync reports a problem as text; null or empty means the
                // repaired bundle passed, and anything else becomes the failure message.
                string cefError = await PrepareCefForLaunchAsync(workingDir);
                if (!string.IsNullOrEmpty(cefError))
                {
                    throw new InvalidOperationException(cefError);
                }

                _modernFilesVerified = true;
                // State is synced before the result message so the page already sees the verified
                // flag when it handles success; the finally block syncs again once the busy flag
                // is cleared.
                SyncStateToWeb();
                // The message includes the count of reinstalled files, e.g. an UpdatedFiles of 3
                // gives "(3 archivos reinstalados)."
                PostJsonToWeb(new
                {
                    action = "cefRepairResult",
                    success = true,
                    message = "CEF se reparó y verificó correctamente (" +
                              repairResult.UpdatedFiles + " archivos reinstalados).",
                });
            }
            catch (Exception ex)
            {
                // On failure the page receives success = false with the exception text, and the
                // same text appears in a native alert.
                PostJsonToWeb(new
                {
                    action = "cefRepairResult",
                    success = false,
                    message = "No se pudo reparar CEF: " + ex.Message,
                });
                ShowCustomAlert("No se pudo reparar CEF", ex.Message);
            }
            finally
            {
                _isLaunching = false;
                HideOperationProgress();
                ApplyPlayButtonState();
                SyncStateToWeb();
            }
        }

        /// <summary>
        /// Replaces the form's controls with the borderless launcher layout: window frame and
        /// shadow, a native UI in rootPanel, and the web UI when its files could be prepared.
        /// Layout is suspended for the whole build and resumed at the end, so the docked panels are
        /// laid out once.
        /// </summary>
        private void InitializeModernCyteBexUI()
        {
            this.SuspendLayout();
            // Clearing the controls and creating a new container discards any earlier layout; the
            // new container owns the Guna components created below.
            this.Controls.Clear();
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            // Sets a minimum client size of 1100×680 and a starting size of 1180×720.
            MinimumSize = new Size(1100, 680);
            ClientSize = new Size(1180, 720);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = GLThemeBg;
            Text = "NorvoLia Launcher Oficial";

            // Prefers app2.ico beside the executable and otherwise the executable's own icon; any
            // failure is ignored and the default icon stays.
            try {
                string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app2.ico");
                if (File.Exists(logoPath)) this.Icon = new Icon(logoPath);
                else this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { }

            // The hero background is loaded only when the file exists beside the executable; an
            // error leaves the field unchanged.
            try {
                string heroPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hero_bg.png");
                if (File.Exists(heroPath)) _staticHeroBackground = Image.FromFile(heroPath);
            } catch { }

            // Modern Borderless Window Frame & Shadows
            borderlessForm = new Guna2BorderlessForm(components)
            {
                ContainerControl = this,
                BorderRadius = 18,
                ShadowColor = Color.FromArgb(140, 255, 0, 255)
            };

            // The shadow component draws a drop shadow around the form, which has no system
            // border.
            shadowForm = new Guna2ShadowForm(components)
            {
                TargetForm = this
            };

            // Any exception from preparing the web files only marks the web UI as not ready, and
            // the native controls are then shown instead.
            bool webUiReady;
            try
            {
                PrepareWebUiResources();
                webUiReady = true;
            }
            catch (Exception)
            {
                webUiReady = false;
            }

            // rootPanel holds the native UI and is visible only when the web UI could not be
            // prepared; it is built fully either way.
            rootPanel = new Guna2Panel
            {
                Dock = DockStyle.Fill,
                FillColor = GLThemeBg,
                BorderColor = GLThemeCardBorder,
                BorderThickness = 1,
                Visible = !webUiReady,
            };
            Controls.Add(rootPanel);

            // Each builder adds its panel to rootPanel; the content builder brings its panel to
            // the front so it fills only the space the other docked panels leave.
            BuildModernTopBar();
            BuildModernNavRail();
            BuildModernFooterBar();
            BuildModernContentArea();
            BuildModernToastNotification();

            // Every resize reruns LayoutModernViews for the new size.
            Resize += (s, e) => { LayoutModernViews(); };
            // Home is selected before the web view starts, which matches the active style given to
            // the Home nav button.
            SwitchToTab("Home");
            // Each time the window is activated with the web view ready, the news is sent again so
            // the page shows current data.
            Activated += (s, e) =>
            {
                if (_isWebViewReady) SendNewsToWeb();
            };

            // Starts the web view setup, which goes on asynchronously while the rest of this
            // method finishes.
            TryInitializeWebViewAsync();

            this.ResumeLayout(true);
        }

        /// <summary>
        /// Builds the 54-pixel header with a logo box, title texts at fixed positions and a
        /// right-docked group of settings, minimize and close buttons. The header also serves as
        /// the handle for moving the borderless window.
        /// </summary>
        private void BuildModernTopBar()
        {
            pnlHeaderBar = new Guna2Panel
            {
                Name = "pnlHeaderBar",
                Dock = DockStyle.Top,
                Height = 54,
                FillColor = GLThemeTopBar,
                BorderColor = GLThemeCardBorderSoft,
                CustomBorderColor = GLThemeCardBorderSoft,
                CustomBorderThickness = new Padding(0, 0, 0, 1),
                BackColor = Color.Transparent
            };
            rootPanel.Controls.Add(pnlHeaderBar);

            // Dragging on the header moves the window, since it has no system title bar.
            dragControl = new Guna2DragControl(components) { TargetControl = pnlHeaderBar };

            // Modern Logo container
            Guna2Panel logoBox = new Guna2Panel
            {
                Size = new Size(32, 32),
                Location = new Point(16, 11),
                BorderRadius = 8,
                FillColor = Color.FromArgb(20, 35, 50),
                BorderColor = GLThemeCyan,
                BorderThickness = 1
            };
            // The logo box is 32 tall at y 11 in the 54-pixel header, so (54 − 32) / 2 = 11
            // centers it; the 24-pixel icon at (4, 4) leaves 4 pixels on each side.
            Guna2PictureBox logoIcon = new Guna2PictureBox
            {
                Size = new Size(24, 24),
                Location = new Point(4, 4),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = GetLauncherIconImage(24)
            };
            logoBox.Controls.Add(logoIcon);
            pnlHeaderBar.Controls.Add(logoBox);

            // Branded text with "|" separator
            Label lblBranded = new Label
            {
                Text = "CYTEBEX ROLEPLAY",
                Font = new Font("Segoe UI Black", 11.5f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(56, 17),
                BackColor = Color.Transparent
            };
            pnlHeaderBar.Controls.Add(lblBranded);

            // The separator at x 245 and the subtitle at x 262 sit after the title that starts at
            // x 56; these positions are fixed and do not follow the title's measured width.
            Label lblSeparator = new Label
            {
                Text = "|",
                Font = new Font("Segoe UI Semibold", 11f),
                ForeColor = GLThemeCardBorder,
                AutoSize = true,
                Location = new Point(245, 17),
                BackColor = Color.Transparent
            };
            pnlHeaderBar.Controls.Add(lblSeparator);

            Label lblSubTitle = new Label
            {
                Text = "TU HISTORIA, NUESTRO MUNDO",
                Font = new Font("Segoe UI Semibold", 8.5f),
                ForeColor = GLThemeTextFaint,
                AutoSize = true,
                Location = new Point(262, 20),
                BackColor = Color.Transparent
            };
            pnlHeaderBar.Controls.Add(lblSubTitle);

            // Right actions panel
            Panel pnlWindowActions = new Panel
            {
                Name = "pnlWindowActions",
                Dock = DockStyle.Right,
                Width = 145,
                Height = 54,
                BackColor = Color.Transparent
            };
            pnlHeaderBar.Controls.Add(pnlWindowActions);

            // The three buttons are 38 wide at x 6, 50 and 94, with 6-pixel gaps, and the last
            // ends at 132 within the 145-pixel panel; being 32 tall at y 11 centers them in the
            // header.
            btnSettings = new Guna2Button
            {
                Text = "⚙",
                Font = new Font("Segoe UI", 12f),
                Size = new Size(38, 32),
                Location = new Point(6, 11),
                BorderRadius = 8,
                FillColor = Color.Transparent,
                ForeColor = GLThemeTextMuted,
                Cursor = Cursors.Hand
            };
            btnSettings.HoverState.FillColor = GLThemeInputFocus;
            btnSettings.HoverState.ForeColor = GLThemeCyan;
            btnSettings.Click += (s, e) => SwitchToTab("Settings");
            pnlWindowActions.Controls.Add(btnSettings);

            Guna2Button btnMinimize = new Guna2Button
            {
                Text = "—",
                Font = new Font("Segoe UI Black", 10f, FontStyle.Bold),
                Size = new Size(38, 32),
                Location = new Point(50, 11),
                BorderRadius = 8,
                FillColor = Color.Transparent,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnMinimize.HoverState.FillColor = GLThemeInputFocus;
            btnMinimize.HoverState.ForeColor = GLThemeCyan;
            btnMinimize.Click += (s, e) => { this.WindowState = FormWindowState.Minimized; };
            pnlWindowActions.Controls.Add(btnMinimize);

            Guna2Button btnClose = new Guna2Button
            {
                Text = "✕",
                Font = new Font("Segoe UI Black", 10.5f, FontStyle.Bold),
                Size = new Size(38, 32),
                Location = new Point(94, 11),
                BorderRadius = 8,
                FillColor = Color.Transparent,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            // Only the close button turns red on hover; the others use the input-focus fill.
            btnClose.HoverState.FillColor = Color.FromArgb(239, 68, 68);
            btnClose.HoverState.ForeColor = Color.White;
            // Close goes through Form.Close, so the form's normal closing events run.
            btnClose.Click += (s, e) => { this.Close(); };
            pnlWindowActions.Controls.Add(btnClose);

            // Bringing the action panel to the front keeps the buttons above the fixed-position
            // labels when a narrow window makes them overlap.
            pnlWindowActions.BringToFront();
        }

        /// <summary>
        /// Builds the 142-pixel left rail: an active-page indicator, five nav buttons stacked from
        /// y 20 and a bottom-docked footer with icon, name and launcher version.
        /// </summary>
        private void BuildModernNavRail()
        {
            pnlNavRail = new Guna2Panel
            {
                Name = "pnlNavRail",
                Dock = DockStyle.Left,
                Width = 142,
                FillColor = GLThemeNavRail,
                CustomBorderColor = GLThemeCardBorderSoft,
                CustomBorderThickness = new Padding(0, 0, 1, 0),
                BackColor = Color.Transparent
            };
            rootPanel.Controls.Add(pnlNavRail);

            // Active Page indicator (Cyan pill on left edge)
            pnlNavIndicator = new Guna2Panel
            {
                Size = new Size(3, 26),
                Location = new Point(0, 26),
                FillColor = GLThemeCyan,
                BorderRadius = 1
            };
            // The indicator at y 26 and 26 tall lines up with the Home button: the button is at y
            // 20 and 38 tall, (38 − 26) / 2 = 6, and 20 + 6 = 26.
            pnlNavRail.Controls.Add(pnlNavIndicator);

            // Navigation items
            btnNavHome = CreateNavButton("🏠  Inicio", 20, "Inicio", () => SwitchToTab("Home"));
            // Buttons step by 46, which is 38 of height plus an 8-pixel gap: 20, 66, 112, 158,
            // 204. Tab keys differ from labels: news opens "Security" and the store opens
            // "Components", while the Discord entry opens a web link instead of switching tabs.
            btnNavSecurity = CreateNavButton("📰  Noticias", 66, "Noticias", () => SwitchToTab("Security"));
            btnNavComponents = CreateNavButton("🛒  Tienda", 112, "Tienda", () => SwitchToTab("Components"));
            btnNavMods = CreateNavButton("🎮  Discord", 158, "Discord", () => OpenUrl("https://discord.gg/cytebex"));
            btnNavSettings = CreateNavButton("⚙  Ajustes", 204, "Ajustes", () => SwitchToTab("Settings"));

            // Style active button Home initially
            btnNavHome.FillColor = Color.FromArgb(22, 0, 224, 209);
            // Home is styled as active here because it is the tab selected at the end of the
            // build; the other buttons keep the transparent default.
            btnNavHome.ForeColor = GLThemeCyan;
            btnNavHome.BorderColor = Color.FromArgb(45, 0, 224, 209);
            btnNavHome.BorderThickness = 1;

            pnlNavRail.Controls.Add(btnNavHome);
            pnlNavRail.Controls.Add(btnNavSecurity);
            pnlNavRail.Controls.Add(btnNavComponents);
            pnlNavRail.Controls.Add(btnNavMods);
            pnlNavRail.Controls.Add(btnNavSettings);

            // Bottom Nav Footer branding
            Panel pnlNavRailFoot = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 65,
                BackColor = Color.Transparent
            };

            Guna2PictureBox footIcon = new Guna2PictureBox
            {
                Size = new Size(26, 26),
                Location = new Point(14, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = GetLauncherIconImage(26)
            };

            Label footLblLine1 = new Label
            {
                Text = "CyteBex Roleplay",
                Font = new Font("Segoe UI Semibold", 8f),
                ForeColor = Color.FromArgb(200, 210, 225),
                Location = new Point(46, 14),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            // Shows the value of GetCurrentLauncherVersion with a "v" prefix, the same text used
            // in the footer bar.
            Label footLblLine2 = new Label
            {
                Text = "v" + GetCurrentLauncherVersion(),
                Font = new Font("Segoe UI", 7.2f),
                ForeColor = GLThemeTextFaint,
                Location = new Point(46, 32),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            pnlNavRailFoot.Controls.Add(footIcon);
            pnlNavRailFoot.Controls.Add(footLblLine1);
            pnlNavRailFoot.Controls.Add(footLblLine2);
            // The rail footer is docked to the bottom of the rail and is 65 pixels tall.
            pnlNavRail.Controls.Add(pnlNavRailFoot);
        }

        /// <summary>
        /// Creates a left-aligned rail button 126 wide at x 8, leaving 8 pixels on each side within
        /// the 142-pixel rail; y sets its vertical place. The tooltip is set only when the shared
        /// tooltip exists, so without it the button has none.
        /// </summary>
        private Guna2Button CreateNavButton(string text, int y, string tooltip, Action onClick)
        {
            Guna2Button btn = new Guna2Button
            {
                Text = text,
                Font = new Font("Segoe UI Semibold", 9.2f),
                Size = new Size(126, 38),
                Location = new Point(8, y),
                BorderRadius = 8,
                FillColor = Color.Transparent,
                ForeColor = GLThemeTextMuted,
                TextAlign = HorizontalAlignment.Left,
                TextOffset = new Point(8, 0),
                Cursor = Cursors.Hand
            };
            btn.HoverState.FillColor = Color.FromArgb(14, 255, 255, 255);
            btn.HoverState.ForeColor = Color.White;
            
            if (_sharedToolTip != null)
            {
                _sharedToolTip.SetToolTip(btn, tooltip);
            }

            // The handler ignores the sender and event arguments and just runs the given action.
            btn.Click += (s, e) => onClick();
            return btn;
        }

        private void LayoutNavRailButtons()
        {
        }

        /// <summary>
        /// Builds the 28-pixel footer with the status text on the left, and the slogan plus a
        /// hidden server dot on the right.
        /// </summary>
        private void BuildModernFooterBar()
        {
            pnlFooterBar = new Guna2Panel
            {
                Name = "pnlFooterBar",
                Dock = DockStyle.Bottom,
                Height = 28,
                FillColor = GLThemeFooter,
                CustomBorderColor = GLThemeCardBorderSoft,
                CustomBorderThickness = new Padding(0, 1, 0, 0),
                BackColor = Color.Transparent
            };
            rootPanel.Controls.Add(pnlFooterBar);

            lblFooterStatusLeft = new Label
            {
                Text = "● Servidor en línea  |  CyteBex Roleplay  •  v" + GetCurrentLauncherVersion(),
                Font = new Font("Segoe UI Semibold", 7.8f),
                ForeColor = GLThemeTextFaint,
                AutoSize = true,
                Location = new Point(148, 7),
                BackColor = Color.Transparent
            };
            pnlFooterBar.Controls.Add(lblFooterStatusLeft);

            // The dot starts hidden, and Top|Right anchoring keeps its gap from the right edge on
            // resize. Its x comes from the form's client width at this point: 1180 − 280 = 900,
            // which is 20 pixels left of the slogan at 1180 − 260 = 920.
            dotFooterServer = new Guna2Panel
            {
                Size = new Size(7, 7),
                BorderRadius = 3,
                FillColor = GLThemeGreen,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(ClientSize.Width - 280, 10),
                Visible = false
            };
            pnlFooterBar.Controls.Add(dotFooterServer);

            lblFooterStatusRight = new Label
            {
                Text = "MÁS QUE UN JUEGO, UNA COMUNIDAD",
                Font = new Font("Segoe UI Black", 7.6f, FontStyle.Bold),
                ForeColor = GLThemeCyan,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(ClientSize.Width - 260, 7),
                BackColor = Color.Transparent
            };
            pnlFooterBar.Controls.Add(lblFooterStatusRight);
        }

        /// <summary>
        /// Creates the transparent, fill-docked content area and builds the five tab views inside
        /// it.
        /// </summary>
        private void BuildModernContentArea()
        {
            pnlContentArea = new Guna2Panel
            {
                Name = "pnlContentArea",
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                FillColor = Color.Transparent
            };
            rootPanel.Controls.Add(pnlContentArea);
            // WinForms docks controls from the back of the z-order forward, so bringing this Fill
            // panel to the front lays it out last and it takes only what remains after the header,
            // rail and footer.
            pnlContentArea.BringToFront();

            // Build views
            BuildTabHome();
            // The tab builders are named after the tab keys used by SwitchToTab, so the news view
            // is built by BuildTabSecurity and the store view by BuildTabComponents.
            BuildTabSecurity();
            BuildTabComponents();
            BuildTabMods();
            BuildTabSettings();
        }
    }
}
