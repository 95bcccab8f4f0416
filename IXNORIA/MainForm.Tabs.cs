/*
 * Builds the Components, Mods and Settings tab pages inside pnlContentArea and switches between
 * them. Every page is created hidden, and SwitchToTab then makes exactly one visible. On the
 * Components page, each dependency row gets labels whose names include a key, so
 * ApplyDependencyResultsToUi can later find them by name and write the check results into them.
 * The Settings page stores its inputs in form fields, and their change events call
 * SaveRememberedValuesIfEnabled and ApplyPlayButtonState. The Build methods must run before
 * SwitchToTab or ApplyDependencyResultsToUi can affect anything; until then, null guards make
 * those two methods skip the missing panels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;
using Guna.UI2.WinForms;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System.ComponentModel;


namespace IXNORIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the Components page and keeps the count and summary labels in form fields so
        /// later result updates can reach them without searching the control tree.
        /// </summary>
        private void BuildTabComponents()
        {
            // Dock Fill makes every tab panel cover the same content area, so they overlap.
            // Visible starts false so that only SwitchToTab decides which page shows.
            pnlTabComponents = new Guna2Panel
            {
                Name = "pnlTabComponents",
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                FillColor = Color.Transparent,
                AutoScroll = true,
                Visible = false
            };
            pnlContentArea.Controls.Add(pnlTabComponents);

            // Eyebrow title
            var lblEyebrow = new Label
            {
                Text = "— COMPONENTES",
                Font = new Font("Segoe UI Black", 8.5f, FontStyle.Bold),
                ForeColor = GLThemeCyan,
                AutoSize = true,
                Location = new Point(32, 28),
                BackColor = Color.Transparent
            };
            pnlTabComponents.Controls.Add(lblEyebrow);

            var lblTitle = new Label
            {
                Text = "📦  Componentes",
                Font = new Font("Segoe UI Black", 24f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(28, 48),
                BackColor = Color.Transparent
            };
            pnlTabComponents.Controls.Add(lblTitle);

            var lblSub = new Label
            {
                Text = "Revisa .NET, DirectX 9 y Visual C++ x86. Si falta algo, el launcher descarga el instalador oficial firmado; Windows puede pedir permiso para instalarlo.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = GLThemeTextMuted,
                AutoSize = true,
                Location = new Point(32, 92),
                BackColor = Color.Transparent
            };
            pnlTabComponents.Controls.Add(lblSub);

            // Left body card
            var bodyCard = new Guna2Panel
            {
                Size = new Size(840, 360),
                Location = new Point(32, 125),
                BorderRadius = 16,
                FillColor = GLThemeCard,
                BorderColor = GLThemeCardBorderSoft,
                BorderThickness = 1
            };
            pnlTabComponents.Controls.Add(bodyCard);

            // Left aside
            var asideCard = new Guna2Panel
            {
                Size = new Size(180, 260),
                Location = new Point(20, 40),
                FillColor = Color.Transparent
            };
            // The "—/3" placeholder stays until ApplyDependencyResultsToUi writes the real ready
            // count, such as "2/3".
            var lblDepsProgress = new Label
            {
                Name = "dependencyCount",
                Text = "—/3",
                Font = new Font("Segoe UI Black", 34f, FontStyle.Bold),
                ForeColor = GLThemeCyan,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(180, 60),
                Location = new Point(0, 60),
                BackColor = Color.Transparent
            };
            var lblDepsTag = new Label
            {
                Name = "dependencySummary",
                Text = "SIN REVISAR",
                Font = new Font("Segoe UI Black", 11f, FontStyle.Bold),
                ForeColor = GLThemeTextMuted,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(180, 30),
                Location = new Point(0, 125),
                BackColor = Color.Transparent
            };
            // ApplyDependencyResultsToUi updates these fields directly and null-checks them, so it
            // does nothing to the aside until this method has run.
            lblDependencyCount = lblDepsProgress;
            lblDependencySummary = lblDepsTag;
            asideCard.Controls.Add(lblDepsProgress);
            asideCard.Controls.Add(lblDepsTag);
            bodyCard.Controls.Add(asideCard);

            // Separator vertical
            var pnlSep = new Guna2Panel
            {
                Size = new Size(1, 300),
                Location = new Point(210, 30),
                FillColor = GLThemeCardBorderSoft
            };
            bodyCard.Controls.Add(pnlSep);

            // Right list of check rows
            var rowsData = new string[,]
            {
                { "NET48", ".NET Framework 4.8", "Necesario para abrir el launcher" },
                { "VCPP", "Visual C++ Redistributable x86", "GTA, SA-MP y complementos" },
                { "DX9", "DirectX 9.0c", "Bibliotecas que requiere GTA y SA-MP" }
            };

            // Rows are 40 px high and placed 64 px apart, at y 20, 84 and 148. The x of 230 puts
            // them just right of the separator at 210.
            int currentY = 20;
            // The bound of 3 is fixed and must match the number of rows in rowsData. Adding a
            // component means changing both.
            for (int i = 0; i < 3; i++)
            {
                var row = CreateRuntimeRow(rowsData[i, 0], 230, currentY, rowsData[i, 1], rowsData[i, 2], "NECESARIO");
                bodyCard.Controls.Add(row);
                currentY += 64;
            }

            // Botón secundario de revisión y reparación
            var btnRecheck = new Guna2Button
            {
                Text = "🔧  REVISAR Y REPARAR",
                Font = new Font("Segoe UI Black", 9.5f, FontStyle.Bold),
                FillColor = GLThemeInput,
                ForeColor = Color.White,
                BorderColor = GLThemeCardBorderSoft,
                BorderThickness = 1,
                Size = new Size(190, 44),
                Location = new Point(236, 500),
                BorderRadius = 10,
                Cursor = Cursors.Hand
            };
            // In WinForms, code after the await resumes on the UI thread, so the button and the
            // MessageBox calls below run there.
            btnRecheck.Click += async (s, e) =>
            {
                // Disabling the button blocks a second overlapping check while
                // EnsureDependenciesAsync is still running. The finally block turns it back on.
                btnRecheck.Enabled = false;
                btnRecheck.Text = "REVISANDO...";

                try
                {
                    var results = await EnsureDependenciesAsync();
                    // Any status other than Installed counts as a failure, including Installing
                    // and Checking, not only Missing or Error.
                    var failures = results.Where(d => d.Status != DependencyChecker.DepStatus.Installed).ToList();
                    if (failures.Count == 0)
                    {
                        MessageBox.Show("Los tres componentes necesarios están detectados y listos.", "Ciudad Nova",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // Builds one bullet line per failure. It uses Details when it is non-null
                        // and falls back to the enum name otherwise, for example "• DirectX 9.0c:
                        // Missing".
                        string detail = string.Join("\n", failures.Select(d => "• " + d.Description + ": " + (d.Details ?? d.Status.ToString())));
                        MessageBox.Show("No se pudo completar la reparación. Comprueba Internet y acepta la solicitud de Windows si apareció.\n\n" + detail,
                            "Revisión de componentes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo revisar o reparar los componentes.\n\n" + ex.Message,
                        "Revisión de componentes", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The finally block restores the button's enabled state and label however the
                    // check ended: success, partial failure or exception.
                    btnRecheck.Enabled = true;
                    btnRecheck.Text = "🔧  REVISAR Y REPARAR";
                }
            };
            pnlTabComponents.Controls.Add(btnRecheck);
        }

        /// <summary>
        /// Builds one 590x40 dependency row with an icon, name, description, tag chip and status
        /// label. The icon and status labels are named "dependency-icon-" and "dependency-status-"
        /// plus the key, and ApplyDependencyResultsToUi looks them up by exactly those names.
        /// </summary>
        private Panel CreateRuntimeRow(string key, int x, int y, string name, string desc, string tag)
        {
            var row = new Panel { Size = new Size(590, 40), Location = new Point(x, y), BackColor = Color.Transparent };
            // This label starts as a hollow circle with muted color. ApplyDependencyResultsToUi
            // changes it to ✓, … or • depending on the status.
            var lblIcon = new Label
            {
                Name = "dependency-icon-" + key,
                Text = "○",
                Font = new Font("Segoe UI Black", 10f, FontStyle.Bold),
                ForeColor = GLThemeTextMuted,
                Location = new Point(0, 4),
                Size = new Size(20, 20)
            };
            row.Controls.Add(lblIcon);

            var lblName = new Label
            {
                Text = name,
                Font = new Font("Segoe UI Black", 9.2f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(24, 2),
                AutoSize = true
            };
            row.Controls.Add(lblName);

            var lblDesc = new Label
            {
                Text = desc,
                Font = new Font("Segoe UI", 7.8f),
                ForeColor = GLThemeTextFaint,
                Location = new Point(24, 20),
                AutoSize = true
            };
            row.Controls.Add(lblDesc);

            // Badge necesario/opcional
            var tagChip = new Guna2Panel
            {
                Size = new Size(88, 22),
                Location = new Point(410, 8),
                BorderRadius = 6,
                FillColor = (tag == "NECESARIO") ? Color.FromArgb(20, 45, 55) : Color.FromArgb(25, 25, 38)
            };
            var lblTagText = new Label
            {
                Text = tag,
                Font = new Font("Segoe UI Black", 6.8f, FontStyle.Bold),
                ForeColor = (tag == "NECESARIO") ? GLThemeCyan : GLThemeTextMuted,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            tagChip.Controls.Add(lblTagText);
            row.Controls.Add(tagChip);

            // Starts as "Sin revisar" with AutoSize. The first result update switches it to a
            // fixed, right-aligned width.
            var lblStatus = new Label
            {
                Name = "dependency-status-" + key,
                Text = "Sin revisar",
                Font = new Font("Segoe UI Black", 8.8f, FontStyle.Bold),
                ForeColor = GLThemeTextMuted,
                Location = new Point(488, 11),
                AutoSize = true
            };
            row.Controls.Add(lblStatus);
            return row;
        }

        /// <summary>
        /// For each of the three runtime keys, finds the first result whose Name matches, ignoring
        /// case, and updates that row's icon and status label. It also counts how many are
        /// Installed to fill the aside's count and summary.
        /// </summary>
        private void ApplyDependencyResultsToUi(List<DependencyChecker.DepResult> results)
        {
            // Returns without change if there are no results, the Components page hasn't been
            // built yet, or the form is already disposed.
            if (results == null || pnlTabComponents == null || IsDisposed) return;
            string[] runtimeKeys = new[] { "NET48", "VCPP", "DX9" };
            int ready = 0;
            foreach (string key in runtimeKeys)
            {
                var runtime = results.FirstOrDefault(item => string.Equals(item.Name, key, StringComparison.OrdinalIgnoreCase));
                // A key with no matching result is shown as Checking. It displays "Comprobando…"
                // and does not count as ready.
                var runtimeState = runtime == null ? DependencyChecker.DepStatus.Checking : runtime.Status;
                bool installed = runtimeState == DependencyChecker.DepStatus.Installed;
                if (installed) ready++;
                // Maps each status to text: Installed gives "Listo", Installing gives
                // "Instalando…", Error gives "No se pudo reparar", Missing gives "Falta", and
                // anything else, Checking included, gives "Comprobando…".
                string text = installed ? "Listo" : runtimeState == DependencyChecker.DepStatus.Installing ? "Instalando…" : (runtimeState == DependencyChecker.DepStatus.Error ? "No se pudo reparar" : (runtimeState == DependencyChecker.DepStatus.Missing ? "Falta" : "Comprobando…"));
                // Only Error gets the warning color and only Installed gets green. Missing,
                // Installing and Checking all stay muted.
                Color color = installed ? GLThemeGreen : (runtimeState == DependencyChecker.DepStatus.Error ? GLThemeWarning : GLThemeTextMuted);
                // The "as Label" cast yields null when no control has that name or the control
                // isn't a Label, and the null checks below then skip that update.
                var badge = FindControlRecursive(pnlTabComponents, "dependency-status-" + key) as Label;
                var icon = FindControlRecursive(pnlTabComponents, "dependency-icon-" + key) as Label;
                // Fixing the width at 94 with right alignment makes status texts of any length end
                // at the same edge. Starting at x 488, the label ends at 582, inside the 590-wide
                // row. The current height is kept.
                if (badge != null) { badge.Text = text; badge.ForeColor = color; badge.AutoSize = false; badge.Size = new Size(94, badge.Height); badge.TextAlign = ContentAlignment.MiddleRight; }
                if (icon != null) { icon.Text = installed ? "✓" : (runtimeState == DependencyChecker.DepStatus.Installing ? "…" : "•"); icon.ForeColor = color; }
            }
            // With 2 of 3 installed, the count reads "2/3" in the warning color and the summary
            // reads "REVISAR". Only 3 of 3 gives cyan "3/3" and "LISTOS".
            if (lblDependencyCount != null) { lblDependencyCount.Text = ready + "/" + runtimeKeys.Length; lblDependencyCount.ForeColor = ready == runtimeKeys.Length ? GLThemeCyan : GLThemeWarning; }
            if (lblDependencySummary != null) lblDependencySummary.Text = ready == runtimeKeys.Length ? "LISTOS" : "REVISAR";
        }
        /// <summary>
        /// Creates the hidden Mods page with a header, a warning banner and four fixed mod cards
        /// laid out in a two-by-two grid.
        /// </summary>
        private void BuildTabMods()
        {
            pnlTabMods = new Guna2Panel
            {
                Name = "pnlTabMods",
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                FillColor = Color.Transparent,
                AutoScroll = true,
                Visible = false
            };
            pnlContentArea.Controls.Add(pnlTabMods);

            var lblEyebrow = new Label
            {
                Text = "— OPCIONALES",
                Font = new Font("Segoe UI Black", 8.5f, FontStyle.Bold),
                ForeColor = GLThemeCyan,
                AutoSize = true,
                Location = new Point(32, 28),
                BackColor = Color.Transparent
            };
            pnlTabMods.Controls.Add(lblEyebrow);

            var lblTitle = new Label
            {
                Text = "🧩  Mods",
                Font = new Font("Segoe UI Black", 24f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(28, 48),
                BackColor = Color.Transparent
            };
            pnlTabMods.Controls.Add(lblTitle);

            var lblSub = new Label
            {
                Text = "Mods aprobados por Ciudad Nova. Se descargan verificados, los acepta el antitrampas y los puedes quitar cuando quieras.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = GLThemeTextMuted,
                AutoSize = true,
                Location = new Point(32, 92),
                BackColor = Color.Transparent
            };
            pnlTabMods.Controls.Add(lblSub);

            // Banner riesgo
            var bannerRisk = new Guna2Panel
            {
                Size = new Size(820, 42),
                Location = new Point(32, 125),
                BorderRadius = 10,
                FillColor = Color.FromArgb(30, 24, 15),
                BorderColor = Color.FromArgb(100, 255, 184, 77),
                BorderThickness = 1
            };
            var lblRiskText = new Label
            {
                Text = "⚠  Instala uno por uno y ve probando, no son compatibles con todas las computadoras.",
                Font = new Font("Segoe UI Semibold", 9f),
                ForeColor = GLThemeWarning,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0),
                BackColor = Color.Transparent
            };
            bannerRisk.Controls.Add(lblRiskText);
            pnlTabMods.Controls.Add(bannerRisk);

            // Separator header
            var lblStablTag = new Label
            {
                Text = "ESTABILIDAD",
                Font = new Font("Segoe UI Black", 9f, FontStyle.Bold),
                ForeColor = GLThemeCyan,
                AutoSize = true,
                Location = new Point(32, 185),
                BackColor = Color.Transparent
            };
            pnlTabMods.Controls.Add(lblStablTag);

            // The grid columns start at x 32 and at 32 + 400 + 20 = 452. The rows start at y 210
            // and at 210 + 110 + 16 = 336.
            int cardW = 400;
            int cardH = 110;
            int padX = 20;
            int startX = 32;
            int startY = 210;
            pnlTabMods.Controls.Add(CreateModCard(startX, startY, cardW, cardH, "Anticrasher", "Evita cierres del juego por paquetes o modelos dañados en SA-MP 0.3.7.", "0,1 MB"));
            pnlTabMods.Controls.Add(CreateModCard(startX + cardW + padX, startY, cardW, cardH, "Refresh Rate Fix", "Usa la frecuencia real de tu monitor (60, 144 Hz...) en vez de una fija.", "0,1 MB"));
            pnlTabMods.Controls.Add(CreateModCard(startX, startY + cardH + 16, cardW, cardH, "Solución 800x600 y pantalla ancha", "Arregla el error de resolución 800x600x32 y adapta la imagen a pantallas anchas.", "0,3 MB"));
            pnlTabMods.Controls.Add(CreateModCard(startX + cardW + padX, startY + cardH + 16, cardW, cardH, "Pantalla panorámica (lite)", "Ajusta la imagen a monitores anchos (16:9). No se usa con el ENB.", "0,1 MB"));
        }

        /// <summary>
        /// Lays out one mod card with positions derived from its width. The description is w - 32
        /// wide, leaving 16 px on each side. The 110-wide button sits at w - 126, so it ends 16 px
        /// from the right edge. The size argument is only shown as text.
        /// </summary>
        private Guna2Panel CreateModCard(int x, int y, int w, int h, string title, string desc, string size)
        {
            var card = new Guna2Panel
            {
                Size = new Size(w, h),
                Location = new Point(x, y),
                BorderRadius = 14,
                FillColor = GLThemeCard,
                BorderColor = GLThemeCardBorderSoft,
                BorderThickness = 1
            };

            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Black", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(16, 12),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            card.Controls.Add(lblTitle);

            var lblDesc = new Label
            {
                Text = desc,
                Font = new Font("Segoe UI", 8.2f),
                ForeColor = GLThemeTextMuted,
                Size = new Size(w - 32, 34),
                Location = new Point(16, 34),
                BackColor = Color.Transparent
            };
            card.Controls.Add(lblDesc);

            var lblSizeTag = new Label
            {
                Text = size,
                Font = new Font("Segoe UI Semibold", 8f),
                ForeColor = GLThemeTextFaint,
                Location = new Point(16, 75),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            card.Controls.Add(lblSizeTag);

            var btnInstall = new Guna2Button
            {
                Text = "⬇  INSTALAR",
                Font = new Font("Segoe UI Black", 8.2f, FontStyle.Bold),
                FillColor = GLThemeCyan,
                ForeColor = Color.FromArgb(10, 14, 25),
                Size = new Size(110, 32),
                Location = new Point(w - 126, 68),
                BorderRadius = 8,
                Cursor = Cursors.Hand
            };
            // Toggles between two looks based on the current button text. "✓ INSTALADO" does not
            // contain "INSTALAR", so each click switches to the other state. The state lives only
            // in the button's text, so renaming either caption affects this test.
            btnInstall.Click += (s, e) =>
            {
                if (btnInstall.Text.Contains("INSTALAR"))
                {
                    btnInstall.Text = "✓ INSTALADO";
                    btnInstall.FillColor = GLThemeInput;
                    btnInstall.ForeColor = GLThemeGreen;
                }
                else
                {
                    btnInstall.Text = "⬇  INSTALAR";
                    btnInstall.FillColor = GLThemeCyan;
                    btnInstall.ForeColor = Color.FromArgb(10, 14, 25);
                }
            };
            card.Controls.Add(btnInstall);

            return card;
        }

        /// <summary>
        /// Creates the hidden Settings page and assigns the form fields txtPlayerName, txtGamePath,
        /// btnBrowse, switchRemember and switchSafeMode, which code elsewhere in the form reads.
        /// </summary>
        private void BuildTabSettings()
        {
            pnlTabSettings = new Guna2Panel
            {
                Name = "pnlTabSettings",
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                FillColor = Color.Transparent,
                AutoScroll = true,
                Visible = false
            };
            pnlContentArea.Controls.Add(pnlTabSettings);

            var lblEyebrow = new Label
            {
                Text = "— CONFIGURACIÓN",
                Font = new Font("Segoe UI Black", 8.5f, FontStyle.Bold),
                ForeColor = GLThemeCyan,
                AutoSize = true,
                Location = new Point(32, 28),
                BackColor = Color.Transparent
            };
            pnlTabSettings.Controls.Add(lblEyebrow);

            var lblTitle = new Label
            {
                Text = "⚙  Ajustes",
                Font = new Font("Segoe UI Black", 24f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(28, 48),
                BackColor = Color.Transparent
            };
            pnlTabSettings.Controls.Add(lblTitle);

            var lblSub = new Label
            {
                Text = "Personaliza la ruta del juego y opciones avanzadas de ejecución.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = GLThemeTextMuted,
                AutoSize = true,
                Location = new Point(32, 92),
                BackColor = Color.Transparent
            };
            pnlTabSettings.Controls.Add(lblSub);

            var settingsCard = new Guna2Panel
            {
                Size = new Size(820, 380),
                Location = new Point(32, 130),
                BorderRadius = 16,
                FillColor = GLThemeCard,
                BorderColor = GLThemeCardBorderSoft,
                BorderThickness = 1
            };
            pnlTabSettings.Controls.Add(settingsCard);

            // row: cuenta
            var lblAccount = new Label { Text = "NOMBRE DE CUENTA", Font = new Font("Segoe UI Black", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(24, 20), AutoSize = true, BackColor = Color.Transparent };
            settingsCard.Controls.Add(lblAccount);

            txtPlayerName = new Guna2TextBox
            {
                PlaceholderText = "Escribe el nombre de tu cuenta",
                FillColor = GLThemeInput,
                BorderColor = GLThemeCardBorderSoft,
                ForeColor = Color.White,
                PlaceholderForeColor = GLThemeTextFaint,
                BorderRadius = 12,
                Size = new Size(420, 42),
                Location = new Point(24, 46),
                Font = new Font("Segoe UI Semibold", 10f),
                TextOffset = new Point(8, 0)
            };
            // On each edit, saves only when the remember switch exists and is on, then
            // re-evaluates the play button. The null check covers any text change that happens
            // before switchRemember is created further down in this method.
            txtPlayerName.TextChanged += (s, e) =>
            {
                if (switchRemember != null && switchRemember.Checked)
                {
                    SaveRememberedValuesIfEnabled();
                }
                ApplyPlayButtonState();
            };
            settingsCard.Controls.Add(txtPlayerName);

            // row: ruta
            var lblPath = new Label { Text = "DIRECTORIO DE GTA SAN ANDREAS", Font = new Font("Segoe UI Black", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(24, 105), AutoSize = true, BackColor = Color.Transparent };
            settingsCard.Controls.Add(lblPath);

            txtGamePath = new Guna2TextBox
            {
                PlaceholderText = "C:\\GTA San Andreas",
                FillColor = GLThemeInput,
                BorderColor = GLThemeCardBorderSoft,
                ForeColor = Color.White,
                PlaceholderForeColor = GLThemeTextFaint,
                BorderRadius = 12,
                Size = new Size(580, 42),
                Location = new Point(24, 130),
                Font = new Font("Segoe UI Semibold", 9.5f),
                TextOffset = new Point(8, 0)
            };
            // Same rule as the account name box: save only while remembering is on, and always
            // refresh the play button after a path edit.
            txtGamePath.TextChanged += (s, e) =>
            {
                if (switchRemember != null && switchRemember.Checked)
                {
                    SaveRememberedValuesIfEnabled();
                }
                ApplyPlayButtonState();
            };
            settingsCard.Controls.Add(txtGamePath);

            btnBrowse = new Guna2Button
            {
                Text = "BUSCAR",
                Font = new Font("Segoe UI Black", 8.8f, FontStyle.Bold),
                FillColor = GLThemeCyan,
                ForeColor = Color.FromArgb(10, 14, 25),
                Size = new Size(120, 42),
                Location = new Point(620, 130),
                BorderRadius = 12,
                Cursor = Cursors.Hand
            };
            // The browse button is wired to guna2ButtonBrowse_Click, which is defined elsewhere in
            // the form.
            btnBrowse.Click += guna2ButtonBrowse_Click;
            settingsCard.Controls.Add(btnBrowse);

            // row: toggles
            int top = 195;
            // The toggles are stacked 45 px apart from top = 195, at y 195, 240 and 285. Each text
            // label sits 2 px lower to line up with the 22-px-high switch.
            switchRemember = new Guna2ToggleSwitch
            {
                Size = new Size(42, 22),
                Location = new Point(24, top),
                Cursor = Cursors.Hand
            };
            switchRemember.CheckedState.FillColor = GLThemeCyan;
            switchRemember.UncheckedState.FillColor = GLThemeCardBorder;
            // Turning remembering on saves the current values right away. Turning it off does not
            // call anything here.
            switchRemember.CheckedChanged += (s, e) =>
            {
                if (switchRemember.Checked)
                {
                    SaveRememberedValuesIfEnabled();
                }
            };
            settingsCard.Controls.Add(switchRemember);
            var lblRemLabel = new Label { Text = "Recordar nombre de cuenta y ruta del juego", Font = new Font("Segoe UI Semibold", 9f), ForeColor = Color.White, Location = new Point(76, top + 2), AutoSize = true, BackColor = Color.Transparent };
            settingsCard.Controls.Add(lblRemLabel);

            switchSafeMode = new Guna2ToggleSwitch
            {
                Size = new Size(42, 22),
                Location = new Point(24, top + 45),
                Cursor = Cursors.Hand
            };
            switchSafeMode.CheckedState.FillColor = GLThemeWarning;
            switchSafeMode.UncheckedState.FillColor = GLThemeCardBorder;
            // Calls the save on every change in either direction. Whether anything is written is
            // left to SaveRememberedValuesIfEnabled.
            switchSafeMode.CheckedChanged += (s, e) =>
            {
                SaveRememberedValuesIfEnabled();
            };
            settingsCard.Controls.Add(switchSafeMode);
            var lblSafLabel = new Label { Text = "Compatibilidad de pantalla en el próximo inicio", Font = new Font("Segoe UI Semibold", 9f), ForeColor = Color.White, Location = new Point(76, top + 47), AutoSize = true, BackColor = Color.Transparent };
            settingsCard.Controls.Add(lblSafLabel);

            var switchPerformance = new Guna2ToggleSwitch
            {
                Size = new Size(42, 22),
                Location = new Point(24, top + 90),
                Cursor = Cursors.Hand
            };
            switchPerformance.CheckedState.FillColor = GLThemeGreen;
            switchPerformance.UncheckedState.FillColor = GLThemeCardBorder;
            settingsCard.Controls.Add(switchPerformance);

            var lblPerfLabel = new Label { Text = "Modo Rendimiento (Reduce el uso de CPU y RAM mientras juegas)", Font = new Font("Segoe UI Semibold", 9f), ForeColor = Color.White, Location = new Point(76, top + 92), AutoSize = true, BackColor = Color.Transparent };
            settingsCard.Controls.Add(lblPerfLabel);
        }
        /// <summary>
        /// Stores the active tab name, shows only the panel whose name matches, clears every nav
        /// button's highlight and then highlights the matching one. An unknown name hides all
        /// panels but still highlights btnNavHome, because activeBtn starts as that button and no
        /// case changes it.
        /// </summary>
        private void SwitchToTab(string tabName)
        {
            _activeTabName = tabName;
            // Each panel is null-checked, so this can run before every Build method has created
            // its page.
            if (pnlTabHome != null) pnlTabHome.Visible = (tabName == "Home");
            if (pnlTabSecurity != null) pnlTabSecurity.Visible = (tabName == "Security");
            if (pnlTabComponents != null) pnlTabComponents.Visible = (tabName == "Components");
            if (pnlTabMods != null) pnlTabMods.Visible = (tabName == "Mods");
            if (pnlTabSettings != null) pnlTabSettings.Visible = (tabName == "Settings");

            // Restablecer el estilo de los botones de navegación
            ResetNavButton(btnNavHome);
            // Every button is reset before the new highlight is applied, so the previously active
            // button loses its style whichever tab it was.
            ResetNavButton(btnNavSecurity);
            ResetNavButton(btnNavComponents);
            ResetNavButton(btnNavMods);
            ResetNavButton(btnNavSettings);

            // Highlight nav button activo y desplazar el indicador
            Guna2Button activeBtn = btnNavHome;
            switch (tabName)
            {
                case "Home": activeBtn = btnNavHome; break;
                case "Security": activeBtn = btnNavSecurity; break;
                case "Components": activeBtn = btnNavComponents; break;
                case "Mods": activeBtn = btnNavMods; break;
                case "Settings": activeBtn = btnNavSettings; break;
            }

            if (activeBtn != null)
            {
                activeBtn.ForeColor = GLThemeCyan;
                // Fill and border use the same RGB at alpha 22 and 45, giving a faint tinted fill
                // with a slightly stronger outline.
                activeBtn.FillColor = Color.FromArgb(22, 0, 224, 209);
                activeBtn.BorderColor = Color.FromArgb(45, 0, 224, 209);
                activeBtn.BorderThickness = 1;

                if (pnlNavIndicator != null)
                {
                    // The indicator keeps x 0 and sits 6 px below the active button's top. A
                    // button at y 120 puts it at y 126.
                    pnlNavIndicator.Location = new Point(0, activeBtn.Location.Y + 6);
                }
            }
        }

        /// <summary>
        /// Does nothing for a null button. It sets the border thickness to 0 rather than resetting
        /// BorderColor, so the highlight color stays assigned but is not drawn.
        /// </summary>
        private void ResetNavButton(Guna2Button btn)
        {
            if (btn == null) return;
            btn.FillColor = Color.Transparent;
            btn.ForeColor = GLThemeTextMuted;
            btn.BorderThickness = 0;
        }
        /// <summary>
        /// Layout currently consists only of arranging the nav rail buttons.
        /// </summary>
        private void LayoutModernViews()
        {
            LayoutNavRailButtons();
        }

    }
}
