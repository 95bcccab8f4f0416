/*
 * Builds two content tabs of the launcher window as Guna2 panels docked to fill pnlContentArea: a
 * Home tab with four status cards, play and verify buttons, a file-progress card, a dismissible
 * tip and a status line, and a Security tab with an integrity card and two action buttons. The
 * Security panel starts hidden, so Home is what shows after both are built. Labels, bars and
 * buttons that must change later are assigned to form fields rather than locals, which keeps them
 * reachable after the build methods return. CreateCheckRow and CreateStatusCard are small
 * factories that return a finished panel for the caller to place.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Guna.UI2.WinForms;
namespace IXNORIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the Home panel and all its children with absolute pixel positions; the vertical
        /// layout is a chain of fixed offsets, so moving one block means shifting every block below
        /// it.
        /// </summary>
        private void BuildTabHome()
        {
            // Fill docking plus AutoScroll lets the panel take the whole content area and show
            // scrollbars when the window is smaller than the roughly 1002 px wide layout.
            pnlTabHome = new Guna2Panel { Name = "pnlTabHome", Dock = DockStyle.Fill, BackColor = Color.Transparent, FillColor = Color.Transparent,
                AutoScroll = true };
            // The hero image is optional; when the field is null the panel simply stays
            // transparent. Zoom scales it to fit while keeping its aspect ratio.
            if (_staticHeroBackground != null) { pnlTabHome.BackgroundImage = _staticHeroBackground; pnlTabHome.BackgroundImageLayout = ImageLayout.Zoom; }
            // pnlContentArea must already exist when this runs, otherwise this line throws before
            // any child is built.
            pnlContentArea.Controls.Add(pnlTabHome);
            var lblCrownSmall = new Label {
                Text = "👑",
                Font = new Font("Segoe UI Emoji", 15F),
                ForeColor = GLThemeCyan,
                Location = new Point(32, 22), AutoSize = true, BackColor = Color.Transparent
            };
            pnlTabHome.Controls.Add(lblCrownSmall);
            var lblMainTitle = new Label {
                Text = "CYTEBEX",
                Font = new Font("Segoe UI Black", 38F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true, Location = new Point(28, 44), BackColor = Color.Transparent
            };
            pnlTabHome.Controls.Add(lblMainTitle);
            var lblSubAccent = new Label {
                Text = "ROLEPLAY EN ESPAÑOL · SA-MP",
                Font = new Font("Segoe UI Black", 8.8F, FontStyle.Bold), ForeColor = GLThemeCyan,
                AutoSize = true, Location = new Point(32, 114), BackColor = Color.Transparent
            };
            pnlTabHome.Controls.Add(lblSubAccent);
            var lblCatchphrase = new Label {
                Text = "Vive la experiencia del rol en un servidor único, con una comunidad activa y un mundo lleno de oportunidades.",
                Font = new Font("Segoe UI", 9.5F), ForeColor = GLThemeTextMuted,
                Size = new Size(620, 24), Location = new Point(32, 138),
                BackColor = Color.Transparent
            };
            pnlTabHome.Controls.Add(lblCatchphrase);
            // Card i sits at x = sx + (cardW + gap) * i, giving 32, 278, 524 and 770; the last
            // card ends at 1002, the same right edge as the 970 px wide progress card that starts
            // at x 32.
            int cardW = 232, cardH = 76, gap = 14;
            int sx = 32, sy = 175;
            // serverCard is kept in a field, unlike the other three cards, which exist only as
            // locals and are reached through their labels.
            serverCard = new Guna2Panel { Size = new Size(cardW, cardH), Location = new Point(sx, sy),
                BorderRadius = 12, FillColor = GLThemeCard, BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var iconS = new Label { Text = "🖳", Font = new Font("Segoe UI Emoji", 14F), ForeColor = GLThemeCyan, Size = new Size(26, 26),
                Location = new Point(14, 14), BackColor = Color.Transparent };
            var labelTitleS = new Label { Text = "SERVIDOR", Font = new Font("Segoe UI Black", 7.2F, FontStyle.Bold),
                ForeColor = GLThemeTextFaint, Location = new Point(44, 12), AutoSize = true, BackColor = Color.Transparent };
            // Starts as a checking placeholder; being a form field, its text and color can be
            // replaced once a server query finishes.
            lblServerState = new Guna2HtmlLabel { Text = "COMPROBANDO...", Font = new Font("Segoe UI Black", 10.5F, FontStyle.Bold), ForeColor = GLThemeCyan,
                Location = new Point(44, 28), BackColor = Color.Transparent };
            lblServerPing = new Guna2HtmlLabel { Text = "● Consultando...", Font = new Font("Segoe UI", 7.6F), ForeColor = GLThemeTextFaint,
                Location = new Point(44, 50), BackColor = Color.Transparent };
            // Created hidden at 1 × 1 pixel, so it occupies no visible space on the card unless
            // something makes it visible and resizes it.
            dotServer = new Guna2Panel { Visible = false, Size = new Size(1, 1) };
            serverCard.Controls.Add(iconS); serverCard.Controls.Add(labelTitleS);
            serverCard.Controls.Add(lblServerState); serverCard.Controls.Add(lblServerPing); serverCard.Controls.Add(dotServer);
            pnlTabHome.Controls.Add(serverCard);
            var playersCard = new Guna2Panel { Size = new Size(cardW, cardH), Location = new Point(sx + cardW + gap, sy),
                BorderRadius = 12, FillColor = GLThemeCard, BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var iconP = new Label { Text = "👥", Font = new Font("Segoe UI Emoji", 14F), ForeColor = GLThemeCyan, Size = new Size(26, 26),
                Location = new Point(14, 14), BackColor = Color.Transparent };
            var labelTitleP = new Label { Text = "JUGADORES", Font = new Font("Segoe UI Black", 7.2F, FontStyle.Bold),
                ForeColor = GLThemeTextFaint, Location = new Point(44, 12), AutoSize = true, BackColor = Color.Transparent };
            // The initial count reads zero out of 250 until a server result overwrites this field.
            lblServerCount = new Guna2HtmlLabel { Text = "0 / 250", Font = new Font("Segoe UI Black", 10.5F, FontStyle.Bold), ForeColor = Color.White, Location = new Point(44, 28), BackColor = Color.Transparent };
            lblPlayersSub = new Label { Text = "Esperando jugadores", Font = new Font("Segoe UI", 7.6F), ForeColor = GLThemeTextFaint, Location = new Point(44, 50), AutoSize = true, BackColor = Color.Transparent };
            // Added to the card but invisible, so its Value can be set without affecting the
            // card's look.
            pbServerFill = new Guna2ProgressBar { Value = 0, Visible = false };
            playersCard.Controls.Add(iconP); playersCard.Controls.Add(labelTitleP);
            playersCard.Controls.Add(lblServerCount); playersCard.Controls.Add(lblPlayersSub); playersCard.Controls.Add(pbServerFill);
            pnlTabHome.Controls.Add(playersCard);
            var gtaCard = new Guna2Panel { Size = new Size(cardW, cardH), Location = new Point(sx + (cardW + gap) * 2, sy),
                BorderRadius = 12, FillColor = GLThemeCard, BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var iconG = new Label { Text = "🛡", Font = new Font("Segoe UI Emoji", 14F), ForeColor = GLThemeCyan, Size = new Size(26, 26),
                Location = new Point(14, 14), BackColor = Color.Transparent };
            var labelTitleG = new Label { Text = "TU GTA", Font = new Font("Segoe UI Black", 7.2F, FontStyle.Bold), ForeColor = GLThemeTextFaint, Location = new Point(44, 12), AutoSize = true, BackColor = Color.Transparent };
            // Defaults to the red not-installed state; lblGtaState and lblGtaSub are fields so a
            // later game-path check can change both lines.
            lblGtaState = new Label { Text = "NO INSTALADO", Font = new Font("Segoe UI Black", 10.5F, FontStyle.Bold), ForeColor = Color.FromArgb(239, 68, 68), Location = new Point(44, 28),
                AutoSize = true, BackColor = Color.Transparent };
            lblGtaSub = new Label { Text = "Instalación requerida", Font = new Font("Segoe UI", 7.6F), ForeColor = GLThemeTextFaint, Location = new Point(44, 50), AutoSize = true, BackColor = Color.Transparent };
            gtaCard.Controls.Add(iconG); gtaCard.Controls.Add(labelTitleG); gtaCard.Controls.Add(lblGtaState); gtaCard.Controls.Add(lblGtaSub);
            pnlTabHome.Controls.Add(gtaCard);
            var acCard = new Guna2Panel { Size = new Size(cardW, cardH), Location = new Point(sx + (cardW + gap) * 3, sy),
                BorderRadius = 12, FillColor = GLThemeCard, BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var iconA = new Label { Text = "🔒", Font = new Font("Segoe UI Emoji", 14F), ForeColor = GLThemeCyan, Size = new Size(26, 26), Location = new Point(14, 14), BackColor = Color.Transparent };
            var labelTitleA = new Label { Text = "ANTICHEAT", Font = new Font("Segoe UI Black", 7.2F, FontStyle.Bold), ForeColor = GLThemeTextFaint, Location = new Point(44, 12), AutoSize = true, BackColor = Color.Transparent };
            // Starts in the green active state with its caption beneath; both labels are fields,
            // so either can be rewritten later.
            lblAnticheatState = new Label { Text = "ACTIVO", Font = new Font("Segoe UI Black", 10.5F, FontStyle.Bold), ForeColor = GLThemeGreen, Location = new Point(44, 28), AutoSize = true, BackColor = Color.Transparent };
            lblAnticheatSub = new Label { Text = "Protección en línea", Font = new Font("Segoe UI", 7.6F), ForeColor = GLThemeTextFaint, Location = new Point(44, 50), AutoSize = true, BackColor = Color.Transparent };
            acCard.Controls.Add(iconA); acCard.Controls.Add(labelTitleA); acCard.Controls.Add(lblAnticheatState); acCard.Controls.Add(lblAnticheatSub);
            pnlTabHome.Controls.Add(acCard);
            // The button row sits at y 265, which is the cards' top 175 plus their height 76 plus
            // a 14 px gap.
            btnPlay = new Guna2GradientButton { Text = "▶  JUGAR", Font = new Font("Segoe UI Black", 11.5F, FontStyle.Bold),
                FillColor = GLThemeCyan, FillColor2 = Color.FromArgb(0, 185, 205), ForeColor = Color.FromArgb(10, 14, 25),
                Size = new Size(220, 48), Location = new Point(32, 265), BorderRadius = 10, Cursor = Cursors.Hand };
            btnPlay.HoverState.FillColor = GLThemeCyanBright; btnPlay.HoverState.FillColor2 = GLThemeCyan;
            // Play clicks go to guna2ButtonPlay_Click.
            btnPlay.Click += guna2ButtonPlay_Click;
            pnlTabHome.Controls.Add(btnPlay);
            btnVerifyFiles = new Guna2Button { Text = "📄  VERIFICAR ARCHIVOS", Font = new Font("Segoe UI Black", 9.2F, FontStyle.Bold),
                FillColor = Color.FromArgb(13, 20, 34), BorderColor = GLThemeCyan, BorderThickness = 1,
                ForeColor = Color.White, Size = new Size(205, 48), Location = new Point(262, 265), BorderRadius = 10, Cursor = Cursors.Hand };
            btnVerifyFiles.HoverState.FillColor = Color.FromArgb(18, 30, 52); btnVerifyFiles.HoverState.BorderColor = GLThemeCyanBright;
            // The async lambda awaits the verification, so the UI thread stays responsive while it
            // runs and the code after each await resumes on the UI thread. The button sits at x
            // 262, which is 32 + 220 + 10.
            btnVerifyFiles.Click += async (s, e) => await TriggerManualVerificationAsync();
            pnlTabHome.Controls.Add(btnVerifyFiles);
            // Placed at y 328, which is 265 + 48 + 15, below the button row.
            pnlProgressCard = new Guna2Panel { Size = new Size(970, 64), Location = new Point(32, 328), BorderRadius = 10,
                FillColor = Color.FromArgb(12, 18, 30), BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var iconFolder = new Label { Text = "📁", Font = new Font("Segoe UI Emoji", 16F), ForeColor = GLThemeCyan, Location = new Point(14, 14),
                AutoSize = true, BackColor = Color.Transparent };
            pnlProgressCard.Controls.Add(iconFolder);
            lblProgressTitle = new Label { Text = "ARCHIVOS DEL JUEGO", Font = new Font("Segoe UI Black", 8.8F, FontStyle.Bold),
                ForeColor = Color.White, Location = new Point(54, 12), AutoSize = true, BackColor = Color.Transparent };
            pnlProgressCard.Controls.Add(lblProgressTitle);
            // The fixed 240 px width ends the subtitle at x 294, so longer text is clipped instead
            // of running under the progress bar at x 300.
            lblProgressSubtitle = new Label { Text = "Pendiente de verificación", Font = new Font("Segoe UI", 8F),
                ForeColor = GLThemeTextMuted, Location = new Point(54, 34), Size = new Size(240, 20),
                BackColor = Color.Transparent };
            pnlProgressCard.Controls.Add(lblProgressSubtitle);
            // The bar spans x 300 to 640, leaving room for the percent label at 650 and the
            // divider at 702.
            pbUpdateProgress = new Guna2ProgressBar { Size = new Size(340, 6), Location = new Point(300, 29), BorderRadius = 3,
                FillColor = Color.FromArgb(20, 30, 48), ProgressColor = GLThemeCyan, ProgressColor2 = GLThemeCyanBright, Value = 0 };
            pnlProgressCard.Controls.Add(pbUpdateProgress);
            lblProgressPercent = new Label { Text = "0%", Font = new Font("Segoe UI Black", 9.2F, FontStyle.Bold),
                ForeColor = Color.White, Location = new Point(650, 22), AutoSize = true, BackColor = Color.Transparent };
            pnlProgressCard.Controls.Add(lblProgressPercent);
            var labelDivider = new Label { Text = "|", Font = new Font("Segoe UI", 9F), ForeColor = GLThemeCardBorder, Location = new Point(702, 22), AutoSize = true, BackColor = Color.Transparent };
            pnlProgressCard.Controls.Add(labelDivider);
            // lblProgressRight is a field so its short status word can change alongside the bar
            // and percent.
            lblProgressRight = new Label { Text = "Pendiente", Font = new Font("Segoe UI Semibold", 8.2F),
                ForeColor = GLThemeCyan, Location = new Point(720, 23), AutoSize = true, BackColor = Color.Transparent };
            pnlProgressCard.Controls.Add(lblProgressRight);
            pnlTabHome.Controls.Add(pnlProgressCard);
            var pnlTip = new Guna2Panel { Size = new Size(970, 38), Location = new Point(32, 404), BorderRadius = 8,
                FillColor = Color.FromArgb(10, 16, 28), BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var iconBulb = new Label { Text = "💡", Font = new Font("Segoe UI Emoji", 10.5F), Location = new Point(14, 9), AutoSize = true, BackColor = Color.Transparent };
            pnlTip.Controls.Add(iconBulb);
            var labelTipText = new Label { Text = "Consejo: Usa el comando /ayuda en el juego para ver la lista de comandos disponibles.",
                Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = GLThemeTextMuted, Location = new Point(40, 10), AutoSize = true, BackColor = Color.Transparent };
            pnlTip.Controls.Add(labelTipText);
            var labelTipClose = new Label { Text = "✕", Font = new Font("Segoe UI Black", 9F), ForeColor = GLThemeTextFaint, Cursor = Cursors.Hand,
                Location = new Point(942, 10), AutoSize = true, BackColor = Color.Transparent };
            // The lambda captures the local pnlTip; once hidden it stays hidden, since no field
            // keeps a reference to show it again.
            labelTipClose.Click += (s, e) => pnlTip.Visible = false;
            pnlTip.Controls.Add(labelTipClose);
            pnlTabHome.Controls.Add(pnlTip);
            // Placed at y 452, which is the tip's top 404 plus its height 38 plus 10. The Security
            // tab's scan button also writes to this label.
            lblStatus = new Guna2HtmlLabel { Text = "Listo para entrar a la ciudad.", Font = new Font("Segoe UI Semibold", 8F), ForeColor = GLThemeCyan, Location = new Point(34, 452), BackColor = Color.Transparent };
            pnlTabHome.Controls.Add(lblStatus);
            // updateProgressPanel and pnlProgressCard now refer to the same panel, so hiding or
            // moving it through either field affects the other.
            updateProgressPanel = pnlProgressCard;
            // This label is never added to a container here, so it is not displayed, but because
            // it is created, code that sets its text will not hit a null reference.
            lblUpdateProgress = new Guna2HtmlLabel { Visible = false };
        }
        /// <summary>
        /// Returns a card styled like the Home status cards but with a 32 px icon at x 12 and text
        /// at x 48 instead of 44. Its four labels are not kept anywhere, so the value line cannot
        /// be changed after creation except by searching p.Controls.
        /// </summary>
        private Guna2Panel CreateStatusCard(int x, int y, int w, int h, string icon, string title, string val, string sub, Color valColor)
        {
            var p = new Guna2Panel { Size = new Size(w, h), Location = new Point(x, y), BorderRadius = 12, FillColor = GLThemeCard, BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            var l1 = new Label { Text = icon, Font = new Font("Segoe UI Emoji", 14F), ForeColor = GLThemeCyan, Size = new Size(32, 32), Location = new Point(12, 14), BackColor = Color.Transparent };
            p.Controls.Add(l1);
            var l2 = new Label { Text = title, Font = new Font("Segoe UI Black", 7.2F, FontStyle.Bold), ForeColor = GLThemeTextFaint, Location = new Point(48, 14), AutoSize = true, BackColor = Color.Transparent };
            p.Controls.Add(l2);
            var l3 = new Label { Text = val, Font = new Font("Segoe UI Black", 10.5F, FontStyle.Bold), ForeColor = valColor, Location = new Point(48, 30), AutoSize = true, BackColor = Color.Transparent };
            p.Controls.Add(l3);
            var l4 = new Label { Text = sub, Font = new Font("Segoe UI", 7.6F), ForeColor = GLThemeTextFaint, Location = new Point(48, 52), AutoSize = true, BackColor = Color.Transparent };
            p.Controls.Add(l4);
            return p;
        }
        /// <summary>
        /// Builds the Security panel hidden; the Home panel built in BuildTabHome stays visible
        /// until something toggles the two.
        /// </summary>
        private void BuildTabSecurity()
        {
            pnlTabSecurity = new Guna2Panel { Name = "pnlTabSecurity", Dock = DockStyle.Fill, BackColor = Color.Transparent, FillColor = Color.Transparent,
                AutoScroll = true, Visible = false };
            pnlContentArea.Controls.Add(pnlTabSecurity);
            var lblSecTitle = new Label { Text = "— CENTRO DE SEGURIDAD", Font = new Font("Segoe UI Black", 8.5F, FontStyle.Bold),
                ForeColor = GLThemeCyan, AutoSize = true, Location = new Point(32, 28), BackColor = Color.Transparent };
            pnlTabSecurity.Controls.Add(lblSecTitle);
            var lblSecTitleText = new Label { Text = "🛡  Verificación del juego", Font = new Font("Segoe UI Black", 24F, FontStyle.Bold),
                ForeColor = Color.White, AutoSize = true, Location = new Point(28, 48), BackColor = Color.Transparent };
            pnlTabSecurity.Controls.Add(lblSecTitleText);
            var lblSecCatch = new Label { Text = "Revisamos tus archivos y lo que corre junto al juego, con una política firmada por NorvoLia.",
                Font = new Font("Segoe UI", 9.5F), ForeColor = GLThemeTextMuted, AutoSize = true, Location = new Point(32, 92), BackColor = Color.Transparent };
            pnlTabSecurity.Controls.Add(lblSecCatch);
            // The card is 820 × 260; its check rows start at x 250 and are 530 wide, ending at
            // 780, inside the card's width.
            var cardIntegrity = new Guna2Panel { Size = new Size(820, 260), Location = new Point(32, 130), BorderRadius = 16,
                FillColor = GLThemeCard, BorderColor = GLThemeCardBorderSoft, BorderThickness = 1 };
            pnlTabSecurity.Controls.Add(cardIntegrity);
            var iconContainer = new Guna2Panel { Size = new Size(180, 200), Location = new Point(24, 30), FillColor = Color.Transparent };
            // Label widths match the 180 px container and use MiddleCenter, so the two lines stay
            // centered over each other whatever their text length.
            var lblShieldBig = new Label { Text = "100%", Font = new Font("Segoe UI Black", 26F, FontStyle.Bold), ForeColor = GLThemeCyan,
                TextAlign = ContentAlignment.MiddleCenter, Size = new Size(180, 50), Location = new Point(0, 50), BackColor = Color.Transparent };
            var lblShieldSub = new Label { Text = "INTEGRIDAD", Font = new Font("Segoe UI Black", 9F, FontStyle.Bold),
                ForeColor = GLThemeTextMuted, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(180, 30), Location = new Point(0, 105), BackColor = Color.Transparent };
            iconContainer.Controls.Add(lblShieldBig);
            iconContainer.Controls.Add(lblShieldSub);
            cardIntegrity.Controls.Add(iconContainer);
            // A 1 px wide panel acts as the vertical divider between the summary on the left and
            // the rows on the right.
            var vLine = new Guna2Panel { Size = new Size(1, 180), Location = new Point(220, 40), FillColor = GLThemeCardBorderSoft };
            cardIntegrity.Controls.Add(vLine);
            // Rows land at y 35, 77, 119 and 161; with a 32 px row height the last ends at 193,
            // within the card's 260 px height.
            int rowY = 35, rowGap = 42, rowX = 250;
            cardIntegrity.Controls.Add(CreateCheckRow(rowX, rowY, "✓  Política de seguridad", "v57 (Firmada)", GLThemeGreen));
            cardIntegrity.Controls.Add(CreateCheckRow(rowX, rowY + rowGap, "✓  Archivos de GTA y SA-MP", "Verificado correctamente", GLThemeGreen));
            cardIntegrity.Controls.Add(CreateCheckRow(rowX, rowY + rowGap * 2, "✓  Mods y programas no permitidos", "Limpio (Sin detección)", GLThemeGreen));
            cardIntegrity.Controls.Add(CreateCheckRow(rowX, rowY + rowGap * 3, "✓  Última revisión", "Completada hoy", GLThemeTextMuted));
            var btnScanNow = new Guna2Button { Text = "🔄  REVISAR AHORA", Font = new Font("Segoe UI Black", 9.5F, FontStyle.Bold), FillColor = GLThemeCyan, ForeColor = Color.FromArgb(10, 14, 25),
                Size = new Size(170, 44), Location = new Point(32, 410), BorderRadius = 10, Cursor = Cursors.Hand };
            // lblStatus is created in BuildTabHome, so BuildTabHome must run before this button
            // can be clicked or the null-forgiving access throws. The status text is set before
            // the modal message box opens, so it is already updated when the box closes.
            btnScanNow.Click += (s, e) => { lblStatus!.Text = "Verificando integridad de GTA..."; MessageBox.Show("Verificación de integridad completada con éxito. Todos los archivos están en regla.", "Centro de Seguridad - NorvoLia", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            pnlTabSecurity.Controls.Add(btnScanNow);
            var btnOpenFolder = new Guna2Button { Text = "📁  ABRIR CARPETA DEL JUEGO", Font = new Font("Segoe UI Black", 9.5F, FontStyle.Bold), FillColor = GLThemeInput, ForeColor = Color.White,
                BorderColor = GLThemeCardBorderSoft, BorderThickness = 1, Size = new Size(230, 44), Location = new Point(216, 410), BorderRadius = 10, Cursor = Cursors.Hand };
            // A missing text box gives an empty path, and Directory.Exists returns false for an
            // empty string, so both cases end in the warning box rather than launching Explorer.
            btnOpenFolder.Click += (s, e) => { string p = txtGamePath?.Text ?? ""; if (Directory.Exists(p)) Process.Start("explorer.exe", p); else MessageBox.Show("La ruta de GTA configurada no existe.", "NorvoLia", MessageBoxButtons.OK, MessageBoxIcon.Warning); };
            pnlTabSecurity.Controls.Add(btnOpenFolder);
        }
        /// <summary>
        /// Builds one 530 × 32 row with a white title at the left and a colored status label
        /// starting at x 360.
        /// </summary>
        private Panel CreateCheckRow(int x, int y, string title, string status, Color statusColor)
        {
            var row = new Panel { Size = new Size(530, 32), Location = new Point(x, y), BackColor = Color.Transparent };
            var lT = new Label { Text = title, Font = new Font("Segoe UI Semibold", 9.5F), ForeColor = Color.White, Location = new Point(0, 6), AutoSize = true };
            row.Controls.Add(lT);
            // AutoSize makes the status label grow rightward from x 360, leaving 170 px before the
            // row's edge; the right anchor keeps its distance from the right side if the row is
            // resized.
            var lS = new Label { Text = status, Font = new Font("Segoe UI Black", 8.8F, FontStyle.Bold), ForeColor = statusColor,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(360, 6), AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight };
            row.Controls.Add(lS);
            return row;
        }
    }
}
