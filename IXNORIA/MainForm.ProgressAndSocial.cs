/*
 * Sizes and places the launcher window's controls for the current client size, reports download,
 * integrity-check and launch progress to native controls and to a web view, and builds the hero
 * area's social buttons and slide dots. LayoutDalvoVexLauncher is the central pass: it lays out
 * the top bar, hero, form card and settings panel, then hands off to LayoutSliderDots and
 * LayoutSocialButtons, so dots and pills must already exist to be placed. Progress from worker
 * code goes through BeginInvoke onto the UI thread before ShowOperationProgress touches controls.
 * Many controls are found by Name strings ("heroPanel", "formCard", "sliderDot_N", "social_..."),
 * so a rename makes the lookup quietly miss. The icon painters share DrawIconDelegate and are
 * drawn inside pill buttons that open a URL through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Forms;
using Newtonsoft.Json;
using IXNORIA.Services;

namespace IXNORIA
{
    /// <summary>
    /// Signature shared by the Draw*Icon painters below; AddSocialPillButton calls it from a Paint
    /// handler with a 17-pixel square and the current icon colour.
    /// </summary>
    public delegate void DrawIconDelegate(Graphics g, Rectangle r, Color c);

    public partial class MainForm : Form
    {
        /// <summary>
        /// Recomputes launcher control bounds from ClientSize, top to bottom, so it can be re-run
        /// after any resize or state change. Each control is null-checked and skipped when absent,
        /// but a missing heroOverlay or formCard ends the pass early and leaves every later control
        /// (settings panel, social row, version label) where it was.
        /// </summary>
        private void LayoutDalvoVexLauncher()
        {
            if (rootPanel == null || topBar == null) return;

            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // Windows narrower than 1080 pixels get smaller padding, fonts and a narrower form
            // card.
            bool compact = w < 1080;

            int topHeight = Math.Max(50, ScaleY(54));
            int padding = compact ? ScaleX(14) : ScaleX(18);
            int contentTop = topHeight + padding;
            // The hero fills the height under the top bar minus padding above and below; children
            // of heroOverlay are placed relative to it, so heroHeight, not h, is their bottom
            // edge.
            int heroHeight = h - topHeight - (padding * 2);

            topBar.Height = topHeight;

            if (appLogoPicture != null)
            {
                appLogoPicture.Size = new Size(ScaleX(34), ScaleY(34));
                appLogoPicture.Location = new Point(ScaleX(14), ScaleY(10));
            }

            if (btnClose != null)
            {
                btnClose.Size = new Size(ScaleX(42), ScaleY(34));
                // Window buttons are anchored from the right edge in 46-pixel steps (55, 101,
                // 147), leaving a 4-pixel gap between the 42-wide buttons.
                btnClose.Location = new Point(w - ScaleX(55), ScaleY(10));
            }
            if (btnMinimize != null)
            {
                btnMinimize.Size = new Size(ScaleX(42), ScaleY(34));
                btnMinimize.Location = new Point(w - ScaleX(101), ScaleY(10));
            }
            if (btnSettings != null)
            {
                btnSettings.Size = new Size(ScaleX(42), ScaleY(34));
                btnSettings.Location = new Point(w - ScaleX(147), ScaleY(10));
            }

            Control heroPanel = FindControlRecursive(rootPanel, "heroPanel");
            if (heroPanel != null)
            {
                heroPanel.Location = new Point(padding, contentTop);
                heroPanel.Size = new Size(w - padding * 2, heroHeight);
                heroPanel.Invalidate();
            }

            if (heroOverlay == null) return;
            // Horizontal centre of the hero area, used to centre the image, title, subtitle and
            // form card.
            int cx = (w - padding * 2) / 2;

            // Image width is the free width minus 80, capped at ScaleX(520); the height starts as
            // a 3:1 box and is replaced below once an image is loaded.
            int heroImgW = Math.Min(w - (padding * 2) - ScaleX(80), ScaleX(520));
            int heroImgH = heroImgW / 3;
            int heroTop = ScaleY(50);

            if (heroImage != null)
            {
                if (heroImage.Image != null)
                {
                    // Keeps the image's aspect ratio: a 1200x400 image at width 520 becomes 520 *
                    // (400/1200) = 173 pixels tall.
                    heroImgH = (int)(heroImgW * ((float)heroImage.Image.Height / heroImage.Image.Width));
                }
                heroImage.Size = new Size(heroImgW, heroImgH);
                heroImage.Location = new Point(cx - heroImgW / 2, heroTop);
            }

            int titleY = heroTop;
            int titleH = compact ? ScaleY(50) : ScaleY(58);
            int titleW = Math.Min(w - (padding * 2) - ScaleX(60), ScaleX(760));

            if (lblHeroTitle != null)
            {
                // A new Font is created on every layout pass; compact windows use a fixed 28pt,
                // wider ones at least 32pt.
                lblHeroTitle.Font = new Font("Segoe UI Black", compact ? 28f : Math.Max(32f, ScaleY(36)), FontStyle.Bold);
                lblHeroTitle.Size = new Size(titleW, titleH);
                lblHeroTitle.Location = new Point(cx - titleW / 2, titleY);
            }

            // The subtitle goes under the image when it is visible, otherwise under the title
            // label, which starts at the same top as the image.
            int titleBottom = heroImage != null && heroImage.Visible ? heroTop + heroImgH : titleY + titleH;

            int subtitleY = titleBottom + ScaleY(10);
            int subtitleH = ScaleY(26);
            int subtitleW = Math.Min(w - (padding * 2) - ScaleX(80), ScaleX(560));
            if (lblHeroSubtitle != null)
            {
                lblHeroSubtitle.Font = new Font("Segoe UI Semibold", compact ? 9.3f : Math.Max(10f, ScaleY(11)), FontStyle.Regular);
                lblHeroSubtitle.Size = new Size(subtitleW, subtitleH);
                lblHeroSubtitle.Location = new Point(cx - subtitleW / 2, subtitleY);
            }

            int subtitleBottom = subtitleY + subtitleH;

            if (lblSlideCounter != null)
                lblSlideCounter.Location = new Point(padding + ScaleX(6), heroHeight - ScaleY(30));

            int slideCount = _slideCarouselManager != null ? _slideCarouselManager.SlideCount : 1;
            int dotsCount = slideCount;
            // Estimated dot-row width (16 per slide plus 26), used only to right-align the row; 3
            // slides give 74.
            int dotsW = dotsCount * ScaleX(16) + ScaleX(26);
            LayoutSliderDots(heroOverlay, (w - padding * 2) - dotsW - ScaleX(24), heroHeight - ScaleY(30));

            Control formCard = FindControlRecursive(heroOverlay, "formCard");
            if (formCard == null) return;

            int cardPad = ScaleX(26);
            // Compact windows use w minus four paddings clamped to 320..380; wide ones use 36% of
            // w clamped to 400..460, so w = 1280 gives 460 and w = 1100 gives 400.
            int cardW = compact ? Math.Max(320, Math.Min(380, w - padding * 4)) : Math.Max(400, Math.Min(460, (int)(w * 0.36)));
            int cardInner = cardW - cardPad * 2;
            int serverH = ScaleY(36);
            int nameLabelH = ScaleY(14);
            int fieldH = Math.Max(42, ScaleY(46));
            int playH = ScaleY(52);
            int statusH = ScaleY(20);
            // The progress panel only takes space while visible, so showing it grows the card by
            // its height plus the gap.
            int progressPanelH = updateProgressPanel != null && updateProgressPanel.Visible ? ScaleY(44) : 0;
            int progressGap = progressPanelH > 0 ? ScaleY(8) : 0;

            // Card height is the sum of its vertical stack; at a 1:1 scale and with no progress
            // panel that is 26+36+22+14+6+46+18+52+10+20+26 = 276, or 328 with the panel.
            int cardH = cardPad + serverH + ScaleY(22) + nameLabelH + ScaleY(6) + fieldH + ScaleY(18) + playH + ScaleY(10) + progressPanelH + progressGap + statusH + cardPad;
            // Anchors the card 86 pixels above the hero bottom, but never closer than 26 pixels
            // under the subtitle; on short windows the subtitle bound wins.
            int cardY = Math.Max(subtitleBottom + ScaleY(26), heroHeight - cardH - ScaleY(86));

            formCard.Location = new Point(cx - cardW / 2, cardY);
            formCard.Size = new Size(cardW, cardH);

            if (serverCard != null)
            {
                serverCard.Location = new Point(cardPad, cardPad);
                serverCard.Size = new Size(cardInner, serverH);
                // A radius of half the height gives the server strip fully rounded ends.
                serverCard.BorderRadius = serverH / 2;
            }
            // Dot, state label and ping badge are centred on the strip's midline with fixed
            // offsets from serverH / 2.
            if (dotServer != null) dotServer.Location = new Point(ScaleX(14), (serverH / 2) - 4);
            if (lblServerState != null) lblServerState.Location = new Point(ScaleX(28), (serverH / 2) - ScaleY(7));
            if (pingBadge != null && serverCard != null)
            {
                pingBadge.Size = new Size(ScaleX(58), ScaleY(20));
                pingBadge.Location = new Point(serverCard.Width - ScaleX(70), (serverH / 2) - ScaleY(10));
                pingBadge.BorderRadius = pingBadge.Height / 2;
            }
            if (lblServerCount != null && serverCard != null)
                lblServerCount.Location = new Point(serverCard.Width / 2 - lblServerCount.Width / 2, (serverH / 2) - ScaleY(7));

            int nameY = cardPad + serverH + ScaleY(22);
            Control lblNameLocal = FindControlRecursive(formCard, "lblName");
            if (lblNameLocal != null)
                lblNameLocal.Location = new Point(cardPad, nameY);

            // 20 is the name label height 14 plus its 6-pixel gap, the same two terms counted in
            // cardH.
            int fieldY = nameY + ScaleY(20);
            if (txtPlayerName != null)
            {
                txtPlayerName.Location = new Point(cardPad, fieldY);
                txtPlayerName.Size = new Size(cardInner, fieldH);
            }

            int playY = fieldY + fieldH + ScaleY(18);
            if (btnPlay != null)
            {
                btnPlay.Location = new Point(cardPad, playY);
                btnPlay.Size = new Size(cardInner, playH);
                btnPlay.BorderRadius = playH / 2;
                btnPlay.ShadowDecoration.BorderRadius = playH / 2;
            }

            // When the progress panel is hidden its height and gap are zero, so the status line
            // sits 8 pixels under the play button.
            int progressY = playY + playH + ScaleY(8);
            if (updateProgressPanel != null)
            {
                updateProgressPanel.Location = new Point(cardPad, progressY);
                // The panel is still positioned while hidden, with a height of zero.
                updateProgressPanel.Size = new Size(cardInner, progressPanelH);
                updateProgressPanel.BorderRadius = ScaleY(11);
                if (lblUpdateProgress != null)
                {
                    lblUpdateProgress.Location = new Point(ScaleX(10), ScaleY(3));
                    lblUpdateProgress.Size = new Size(cardInner - ScaleX(20), ScaleY(16));
                }
                if (pbUpdateProgress != null)
                {
                    pbUpdateProgress.Location = new Point(ScaleX(12), ScaleY(24));
                    pbUpdateProgress.Size = new Size(cardInner - ScaleX(24), ScaleY(8));
                    pbUpdateProgress.BorderRadius = pbUpdateProgress.Height / 2;
                }
            }

            if (lblStatus != null)
            {
                lblStatus.Size = new Size(cardInner, statusH);
                lblStatus.Location = new Point(cardPad, progressY + progressPanelH + progressGap);
            }

            if (settingsPanel != null)
            {
                int settingsPad = ScaleX(20);
                int settingsW = ScaleX(300);
                int settingsPathH = ScaleY(16);
                int settingsFieldH = Math.Max(38, ScaleY(42));
                int settingsBrowseW = ScaleX(84);
                int settingsRowH = ScaleY(22);
                // Settings height sums its rows; at a 1:1 scale 20+18+14+16+6+42+18+22+14+22+20 =
                // 212.
                int settingsH = settingsPad + ScaleY(18) + ScaleY(14) + settingsPathH + ScaleY(6) + settingsFieldH + ScaleY(18) + settingsRowH + ScaleY(14) + settingsRowH + settingsPad;
                settingsPanel.Size = new Size(settingsW, settingsH);
                // Right-aligned under the top bar, but never further left than the padding on very
                // narrow windows.
                settingsPanel.Location = new Point(Math.Max(padding, w - settingsW - padding), topHeight + ScaleY(8));

                Control lblSet = FindControlRecursive(settingsPanel, "lblSettingsTitle");
                if (lblSet != null) lblSet.Location = new Point(settingsPad, settingsPad);

                Control lblPathLocal = FindControlRecursive(settingsPanel, "lblPath");
                int settingsPathY = settingsPad + ScaleY(32);
                if (lblPathLocal != null) lblPathLocal.Location = new Point(settingsPad, settingsPathY);

                // The path field takes the inner width minus the Browse button and an 8-pixel gap:
                // 300-40-84-8 = 168 at a 1:1 scale.
                int settingsPathW = settingsW - settingsPad * 2 - settingsBrowseW - ScaleX(8);
                int settingsPathFieldY = settingsPathY + settingsPathH + ScaleY(2);
                if (txtGamePath != null)
                {
                    txtGamePath.Location = new Point(settingsPad, settingsPathFieldY);
                    txtGamePath.Size = new Size(settingsPathW, settingsFieldH);
                }
                if (btnBrowse != null)
                {
                    btnBrowse.Location = new Point(settingsPad + settingsPathW + ScaleX(8), settingsPathFieldY);
                    btnBrowse.Size = new Size(settingsBrowseW, settingsFieldH);
                }

                int settingsRememberY = settingsPathFieldY + settingsFieldH + ScaleY(18);
                if (switchRemember != null)
                    switchRemember.Location = new Point(settingsPad, settingsRememberY);
                Control lblRem = FindControlRecursive(settingsPanel, "lblRemember");
                // Labels sit 50 pixels right of their switch and 2 lower to line up with it.
                if (lblRem != null) lblRem.Location = new Point(settingsPad + ScaleX(50), settingsRememberY + ScaleY(2));

                int settingsSafeY = settingsRememberY + settingsRowH + ScaleY(14);
                if (switchSafeMode != null)
                    switchSafeMode.Location = new Point(settingsPad, settingsSafeY);
                Control lblSafe = FindControlRecursive(settingsPanel, "lblSafeMode");
                if (lblSafe != null) lblSafe.Location = new Point(settingsPad + ScaleX(50), settingsSafeY + ScaleY(2));
            }

            int socialStartY = heroHeight - ScaleY(40);
            // The social row starts 44 left of centre with 88 of width; LayoutSocialButtons
            // derives pill size and gap from that width.
            LayoutSocialButtons(heroOverlay, cx - ScaleX(44), socialStartY, ScaleX(88));

            if (lblVersion != null)
                lblVersion.Location = new Point(padding + ScaleX(2), heroHeight - ScaleY(18));

            heroOverlay.Invalidate();
        }

        /// <summary>
        /// Posts to the web view before the null checks, so web clients get progress even when the
        /// native panel is absent; percent is clamped to 0..100 and null text becomes a default
        /// message.
        /// </summary>
        private void ShowOperationProgress(string text, int percent)
        {
            PostJsonToWeb(new { type = "operationProgress", message = text ?? "Preparando...", percent = Math.Max(0, Math.Min(100, percent)) });
            if (updateProgressPanel == null || pbUpdateProgress == null || lblUpdateProgress == null) return;
            int p = Math.Max(0, Math.Min(100, percent));
            lblUpdateProgress.Text = text ?? "Preparando...";
            pbUpdateProgress.Value = p;
            if (lblProgressSubtitle != null) lblProgressSubtitle.Text = text ?? "Preparando...";
            if (lblProgressPercent != null) lblProgressPercent.Text = p + "%";
            // The first report makes the panel visible and re-runs the layout, because the form
            // card's height depends on that visibility.
            if (!updateProgressPanel.Visible)
            {
                updateProgressPanel.Visible = true;
                LayoutModernViews();
            }
        }

        private void HideOperationProgress()
        {
            // Notifies the web view and refreshes the right-hand label from _modernFilesVerified;
            // panel visibility is left as it is.
            PostJsonToWeb(new { type = "operationFinished" });
            if (lblProgressRight != null)
                lblProgressRight.Text = _modernFilesVerified ? "✓ Archivos comprobados" : "Pendiente";
        }

        /// <summary>
        /// Writes the status line and sends the same clamped value through ShowOperationProgress,
        /// then posts a separate launchStage message, so each call yields both an operationProgress
        /// and a launchStage event. lblStatus must exist before this runs, as it is used without a
        /// null check.
        /// </summary>
        private void SetLaunchStage(string text, int percent)
        {
            int p = Math.Max(0, Math.Min(100, percent));
            string label = string.IsNullOrWhiteSpace(text) ? "Preparando inicio..." : text;
            lblStatus.Text = label;
            ShowOperationProgress(label, p);
            PostJsonToWeb(new { type = "launchStage", message = label, percent = p });
        }

        /// <summary>
        /// Maps per-file download progress into the 5..55 band of the overall bar and applies it on
        /// the UI thread.
        /// </summary>
        private void ReportGameFileProgress(GameFileUpdateService.FileUpdateProgress progress)
        {
            if (progress == null || IsDisposed) return;
            try
            {
                // BeginInvoke queues the update without blocking the caller; it throws when the
                // window handle is unavailable, which the empty catch absorbs.
                BeginInvoke((MethodInvoker)(() =>
                {
                    // Checked again because the form can be disposed between queueing and running
                    // the delegate.
                    if (IsDisposed) return;

                    // A file count of 0 becomes 1 to avoid dividing by zero, and the index is
                    // clamped to 1..fileCount.
                    int fileCount = Math.Max(1, progress.FileCount);
                    int fileIndex = Math.Max(1, Math.Min(progress.FileIndex, fileCount));
                    int filePercent = 0;
                    if (progress.TotalBytes.HasValue && progress.TotalBytes.Value > 0)
                        filePercent = (int)Math.Min(100, (progress.BytesReceived * 100) / progress.TotalBytes.Value);

                    // With a known size, finished files plus the current file's share are
                    // averaged: 4 files, index 3, half done gives (200+50)/4 = 62. Without one
                    // only finished files count, capped at 99: (2*100)/4 = 50.
                    int overallFilePercent = !progress.TotalBytes.HasValue || progress.TotalBytes.Value <= 0
                        ? (int)Math.Min(99, ((fileIndex - 1) * 100L) / fileCount)
                        : (int)Math.Min(100, (((fileIndex - 1) * 100L) + filePercent) / fileCount);
                    // Scales 0..100 into 5..55, so 62 is shown as 5 + 31 = 36.
                    int displayPercent = 5 + ((overallFilePercent * 50) / 100);

                    string details = progress.Status + " · " + progress.FileName;
                    // Shows bytes transferred when the size is known, otherwise the file position
                    // such as 3/4.
                    if (progress.TotalBytes.HasValue)
                    {
                        details += " · " + FormatTransferSize(progress.BytesReceived) + " de " + FormatTransferSize(progress.TotalBytes.Value);
                    }
                    else
                    {
                        details += " · " + fileIndex + "/" + fileCount;
                    }

                    lblStatus.Text = progress.Status + ": " + progress.FileName;
                    ShowOperationProgress(details, displayPercent);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Maps the integrity scan into the 86..94 band of the launch bar, on the UI thread.
        /// </summary>
        private void ReportIntegrityScanProgress(int currentFile, int totalFiles, string fileName)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (IsDisposed) return;

                    int total = Math.Max(1, totalFiles);
                    int boundedCurrent = Math.Max(0, Math.Min(currentFile, total));
                    // 5 of 10 files gives 86 + 40/10 = 90; the last file gives 94.
                    int displayPercent = 86 + ((boundedCurrent * 8) / total);
                    string safeName = string.IsNullOrWhiteSpace(fileName) ? "archivos del juego" : fileName;
                    SetLaunchStage("Verificando integridad: " + boundedCurrent + "/" + total + " · " + safeName, displayPercent);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Uses binary units and one decimal in the current culture's number format: 1536 gives 1.5
        /// KB, 1048576 gives 1.0 MB; under 1024 the raw count is shown.
        /// </summary>
        private static string FormatTransferSize(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L) return (bytes / (1024d * 1024d * 1024d)).ToString("0.0") + " GB";
            if (bytes >= 1024L * 1024L) return (bytes / (1024d * 1024d)).ToString("0.0") + " MB";
            if (bytes >= 1024L) return (bytes / 1024d).ToString("0.0") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// Creates a round pill holding an icon loaded from iconUrl. The "social_" name prefix is
        /// what LayoutSocialButtons searches for, and the icon gets its size and position only from
        /// that layout pass.
        /// </summary>
        private void AddSocialImageButton(Control parent, string label, string iconUrl, string targetUrl)
        {
            Guna.UI2.WinForms.Guna2Panel pill = new Guna.UI2.WinForms.Guna2Panel
            {
                Name = "social_" + label,
                Size = new Size(38, 38), // Standardize to 38x38
                BorderRadius = 19,
                FillColor = PalBgPanel,
                BorderColor = PalBorderSoft,
                BorderThickness = 1,
                Cursor = Cursors.Hand,
                Tag = targetUrl
            };

            Guna.UI2.WinForms.Guna2PictureBox icon = new Guna.UI2.WinForms.Guna2PictureBox
            {
                Name = "social_icon_" + label,
                SizeMode = PictureBoxSizeMode.Zoom,
                ImageLocation = iconUrl,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Tag = targetUrl
            };

            // Hover handlers go on both controls because the icon covers most of the pill and
            // receives the mouse events over that area.
            icon.MouseEnter += (s, e) => { pill.FillColor = PalCyan; pill.BorderColor = PalCyanBright; };
            icon.MouseLeave += (s, e) => { pill.FillColor = PalBgPanel; pill.BorderColor = PalBorderSoft; };

            pill.MouseEnter += (s, e) => { pill.FillColor = PalCyan; pill.BorderColor = PalCyanBright; };
            pill.MouseLeave += (s, e) => { pill.FillColor = PalBgPanel; pill.BorderColor = PalBorderSoft; };

            // Both handlers read the target from Tag when clicked, so changing Tag later changes
            // where a click goes.
            pill.Click += (s, e) => OpenUrl((string)pill.Tag);
            icon.Click += (s, e) => OpenUrl((string)icon.Tag);

            if (_sharedToolTip != null)
            {
                _sharedToolTip.SetToolTip(pill, label);
                _sharedToolTip.SetToolTip(icon, label);
            }

            pill.Controls.Add(icon);
            parent.Controls.Add(pill);
        }

        /// <summary>
        /// Puts the "social_" pills that are direct children of parent in one row; pills made by
        /// AddSocialPillButton have no name and are not touched.
        /// </summary>
        private void LayoutSocialButtons(Control parent, int startX, int y, int availableWidth)
        {
            List<Control> pills = new List<Control>();
            foreach (Control child in parent.Controls)
            {
                if (child.Name != null && child.Name.StartsWith("social_") && !child.Name.StartsWith("social_icon_"))
                {
                    pills.Add(child);
                }
            }
            if (pills.Count == 0) return;

            // Pill size is a seventh of the width clamped to 34..42, and the gap shares the
            // leftover width but is at least 6. With 88 width and 3 pills, size is 34 and
            // (88-102)/2 is negative, so the gap is 6 and the row is 114 wide.
            int size = Math.Max(34, Math.Min(42, availableWidth / 7));
            int totalWidth = pills.Count * size;
            int gap = pills.Count > 1 ? Math.Max(6, (availableWidth - totalWidth) / (pills.Count - 1)) : 0;
            int x = startX;

            foreach (Control pill in pills)
            {
                pill.Size = new Size(size, size);
                pill.Location = new Point(x, y);

                Guna.UI2.WinForms.Guna2Panel gunaPanel = pill as Guna.UI2.WinForms.Guna2Panel;
                if (gunaPanel != null)
                {
                    gunaPanel.BorderRadius = size / 2;
                }

                foreach (Control icon in pill.Controls)
                {
                    // The icon is inset 7 pixels on every side, so a 34-pixel pill gets a 20-pixel
                    // icon.
                    icon.Location = new Point(7, 7);
                    icon.Size = new Size(size - 14, size - 14);
                }

                x += size + gap;
            }
        }

        /// <summary>
        /// Creates one dot per slide at unscaled sizes: the active one is an 18x6 bar, the others
        /// 6x6. The "sliderDot_N" names are how later passes find them, and with no carousel
        /// manager a single active dot is made.
        /// </summary>
        private void AddSliderDots(Control parent, int x, int y)
        {
            if (parent == null) return;
            int slideCount = _slideCarouselManager != null ? _slideCarouselManager.SlideCount : 1;
            int activeSlide = _slideCarouselManager != null ? _slideCarouselManager.CurrentSlideIndex : 0;

            for (int i = 0; i < slideCount; i++)
            {
                bool active = (i == activeSlide);
                Guna.UI2.WinForms.Guna2Panel dot = new Guna.UI2.WinForms.Guna2Panel
                {
                    Name = "sliderDot_" + i,
                    Size = active ? new Size(18, 6) : new Size(6, 6),
                    BorderRadius = 3,
                    FillColor = active ? PalCyan : PalBorderSoft,
                    Location = new Point(x, y),
                    BackColor = Color.Transparent
                };
                parent.Controls.Add(dot);
                // Advances past the dot plus a 4-pixel gap: 18+4 for the active bar, 6+4
                // otherwise.
                x += active ? 22 : 10;
            }
        }

        /// <summary>
        /// Rescales and re-places existing dots from the carousel manager's current index; a
        /// missing dot is skipped without moving x forward.
        /// </summary>
        private void LayoutSliderDots(Control parent, int x, int y)
        {
            if (parent == null) return;
            int slideCount = _slideCarouselManager != null ? _slideCarouselManager.SlideCount : 1;
            int activeSlide = _slideCarouselManager != null ? _slideCarouselManager.CurrentSlideIndex : 0;

            int currentX = x;
            for (int i = 0; i < slideCount; i++)
            {
                Control dotControl = FindControlRecursive(parent, "sliderDot_" + i);
                if (dotControl != null)
                {
                    bool active = (i == activeSlide);
                    dotControl.Size = active ? new Size(ScaleX(18), ScaleY(6)) : new Size(ScaleX(6), ScaleY(6));
                    dotControl.Location = new Point(currentX, y);

                    Guna.UI2.WinForms.Guna2Panel dotPanel = dotControl as Guna.UI2.WinForms.Guna2Panel;
                    if (dotPanel != null)
                    {
                        // Half-height radius, but never below 3.
                        dotPanel.BorderRadius = Math.Max(3, dotControl.Height / 2);
                        dotPanel.FillColor = active ? PalCyan : PalBorderSoft;
                    }

                    currentX += active ? ScaleX(22) : ScaleX(10);
                }
            }
        }

        /// <summary>
        /// Restyles the dots for activeIndex, then runs the full layout, whose LayoutSliderDots
        /// call restyles them again from the manager's CurrentSlideIndex, so the final look follows
        /// that index. Any exception is swallowed.
        /// </summary>
        private void UpdateSliderDotsByIndex(int activeIndex)
        {
            try
            {
                // heroOverlay is found by name under heroPanel here rather than read from the
                // field.
                Control heroPanel = FindControlRecursive(rootPanel, "heroPanel");
                Control hero = heroPanel != null ? FindControlRecursive(heroPanel, "heroOverlay") : null;
                if (hero == null) return;

                int slideCount = _slideCarouselManager != null ? _slideCarouselManager.SlideCount : 1;
                for (int i = 0; i < slideCount; i++)
                {
                    Control dotControl = FindControlRecursive(hero, "sliderDot_" + i);
                    if (dotControl != null)
                    {
                        bool active = (i == activeIndex);
                        dotControl.Size = active ? new Size(ScaleX(18), ScaleY(6)) : new Size(ScaleX(6), ScaleY(6));

                        Guna.UI2.WinForms.Guna2Panel dotPanel = dotControl as Guna.UI2.WinForms.Guna2Panel;
                        if (dotPanel != null)
                        {
                            dotPanel.BorderRadius = Math.Max(3, dotControl.Height / 2);
                            dotPanel.FillColor = active ? PalCyan : PalBorderSoft;
                        }
                    }
                }
                LayoutDalvoVexLauncher();
            }
            catch { }
        }

        /// <summary>
        /// Builds a fixed 31x35 pill whose icon is painted by drawIcon. x is passed by ref and
        /// advanced by width plus gap, so consecutive calls form a row.
        /// </summary>
        private void AddSocialPillButton(Control parent, ref int x, int y, int gap, string label, Color c1, Color c2, DrawIconDelegate drawIcon, string url)
        {
            int pillW = 31;
            int pillH = 35;

            Guna.UI2.WinForms.Guna2Panel pill = new Guna.UI2.WinForms.Guna2Panel
            {
                Location = new Point(x, y),
                Size = new Size(pillW, pillH),
                BorderRadius = 10,
                FillColor = Color.FromArgb(26, 16, 53),
                BorderColor = Color.FromArgb(52, 40, 88),
                BorderThickness = 1,
                Cursor = Cursors.Hand
            };

            PictureBox canvas = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };

            canvas.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Hover state is read back from the fill colour: at the resting fill the icon is
                // lilac, otherwise white. Both colours come from FromArgb, so Color equality
                // matches on their ARGB values.
                Color iconColor = pill.FillColor == Color.FromArgb(26, 16, 53) ? Color.FromArgb(176, 133, 220) : Color.White;
                // A 17-pixel square at x 7 centres the icon in the 31-wide pill (7 + 17 + 7).
                drawIcon(e.Graphics, new Rectangle(7, 8, 17, 17), iconColor);
            };

            canvas.MouseEnter += (s, e) =>
            {
                pill.FillColor = c1;
                pill.BorderColor = c2;
                // Invalidate forces a repaint so the icon colour follows the new fill.
                canvas.Invalidate();
            };

            canvas.MouseLeave += (s, e) =>
            {
                pill.FillColor = Color.FromArgb(26, 16, 53);
                pill.BorderColor = Color.FromArgb(52, 40, 88);
                canvas.Invalidate();
            };

            if (_sharedToolTip != null)
            {
                _sharedToolTip.SetToolTip(canvas, label);
                _sharedToolTip.SetToolTip(pill, label);
            }
            canvas.Click += (s, e) => OpenUrl(url);
            pill.Click += (s, e) => OpenUrl(url);

            pill.Controls.Add(canvas);
            parent.Controls.Add(pill);

            // Moves the caller's x past this pill and the gap for the next call.
            x += pillW + gap;
        }

        private void DrawWebIcon(Graphics g, Rectangle r, Color c)
        {
            // Globe icon: circle, cross lines and an inner ellipse. Width and height are reduced
            // by 1 so the outline stays inside r.
            using (Pen pen = new Pen(c, 1.5f))
            {
                // outer circle
                g.DrawEllipse(pen, r.Left, r.Top, r.Width - 1, r.Height - 1);

                // Vertical line
                int cx = r.Left + (r.Width / 2);
                int cy = r.Top + (r.Height / 2);
                g.DrawLine(pen, cx, r.Top, cx, r.Bottom - 1);

                // Horizontal line
                g.DrawLine(pen, r.Left, cy, r.Right - 1, cy);

                // Elliptical arcs
                int padX = r.Width / 4;
                // A full 360-degree arc inset by a quarter width on each side draws the inner
                // ellipse; for a 17-wide square padX is 4 and the ellipse is 8 wide.
                g.DrawArc(pen, r.Left + padX, r.Top, r.Width - (padX * 2) - 1, r.Height - 1, 0, 360);
            }
        }

        private void DrawXIcon(Graphics g, Rectangle r, Color c)
        {
            using (Pen pen = new Pen(c, 2.2f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Two diagonals with round caps, inset 1 pixel from each corner.
                g.DrawLine(pen, r.Left + 1, r.Top + 1, r.Right - 1, r.Bottom - 1);
                g.DrawLine(pen, r.Right - 1, r.Top + 1, r.Left + 1, r.Bottom - 1);
            }
        }

        private void DrawTikTokIcon(Graphics g, Rectangle r, Color c)
        {
            using (Pen pen = new Pen(c, 2.2f))
            using (SolidBrush brush = new SolidBrush(c))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // The stem sits 2 pixels right of centre, leaving room for the filled bulb at the
                // lower left.
                int cx = r.Left + (r.Width / 2) + 2;
                g.DrawLine(pen, cx, r.Top + 2, cx, r.Bottom - 5); // stem
                g.DrawLine(pen, cx, r.Top + 3, r.Right - 1, r.Top + 6); // hook
                g.FillEllipse(brush, r.Left + 2, r.Bottom - 8, 8, 8); // note bulb
                g.DrawArc(pen, r.Left + 2, r.Bottom - 11, 12, 11, 15, 225); // note loop
            }
        }

        private void DrawDiscordIcon(Graphics g, Rectangle r, Color c)
        {
            using (SolidBrush brush = new SolidBrush(c))
            using (Pen borderPen = new Pen(Color.FromArgb(52, 40, 88), 1f))
            {
                // The body is an ellipse 4 pixels shorter than r, leaving room under it for the
                // tail triangle.
                Rectangle body = new Rectangle(r.Left, r.Top + 2, r.Width - 1, r.Height - 6);
                g.FillEllipse(brush, body);

                // Eyes (dark hole)
                using (SolidBrush eyeBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                {
                    // Eyes are translucent black (alpha 200), so they darken the body colour
                    // instead of cutting holes.
                    g.FillEllipse(eyeBrush, r.Left + 4, r.Top + 8, 5, 5);
                    g.FillEllipse(eyeBrush, r.Right - 9, r.Top + 8, 5, 5);
                }

                // tail
                Point[] tail = new Point[]
                {
                    new Point(r.Left + 4, body.Bottom - 1),
                    new Point(r.Left + 4, body.Bottom + 5),
                    new Point(r.Left + 12, body.Bottom - 1)
                };
                // The tail runs 6 pixels below the body's bottom edge at the left side.
                g.FillPolygon(brush, tail);
            }
        }

        private void DrawInstagramIcon(Graphics g, Rectangle r, Color c)
        {
            using (Pen pen = new Pen(c, 1.5f))
            {
                // A rounded square made from four 90-degree corner arcs of radius 5 joined by four
                // straight edges.
                int radius = 5;
                // Outer rounded rectangle
                g.DrawArc(pen, r.Left, r.Top, radius * 2, radius * 2, 180, 90);
                g.DrawArc(pen, r.Right - radius * 2 - 1, r.Top, radius * 2, radius * 2, 270, 90);
                g.DrawArc(pen, r.Right - radius * 2 - 1, r.Bottom - radius * 2 - 1, radius * 2, radius * 2, 0, 90);
                g.DrawArc(pen, r.Left, r.Bottom - radius * 2 - 1, radius * 2, radius * 2, 90, 90);
                g.DrawLine(pen, r.Left + radius, r.Top, r.Right - radius - 1, r.Top);
                g.DrawLine(pen, r.Right - 1, r.Top + radius, r.Right - 1, r.Bottom - radius - 1);
                g.DrawLine(pen, r.Right - radius - 1, r.Bottom - 1, r.Left + radius, r.Bottom - 1);
                g.DrawLine(pen, r.Left, r.Bottom - radius - 1, r.Left, r.Top + radius);

                // Inner circle
                int ir = 6;
                // Centres a radius-6 circle: for a 17-pixel square at x 7 its left edge is 7 + 8 -
                // 6 = 9.
                int ix = r.Left + (r.Width / 2) - ir;
                int iy = r.Top + (r.Height / 2) - ir;
                g.DrawEllipse(pen, ix, iy, ir * 2, ir * 2);

                // Small flash dot
                using (SolidBrush brush = new SolidBrush(c))
                {
                    g.FillEllipse(brush, r.Right - 8, r.Top + 3, 4, 4);
                }
            }
        }

        private void DrawYouTubeIcon(Graphics g, Rectangle r, Color c)
        {
            using (SolidBrush brush = new SolidBrush(c))
            {
                // Fills a band 4 pixels in from top and bottom in the icon colour.
                Rectangle bgRect = new Rectangle(r.Left, r.Top + 4, r.Width, r.Height - 8);
                g.FillRectangle(brush, bgRect);
            }
            using (SolidBrush whiteBrush = new SolidBrush(Color.White))
            {
                Point[] triangle = new Point[]
                {
                    new Point(r.Left + (r.Width / 3), r.Top + 7),
                    new Point(r.Right - (r.Width / 4) - 1, r.Top + (r.Height / 2)),
                    new Point(r.Left + (r.Width / 3), r.Bottom - 7)
                };
                // The play triangle is white whatever colour c is, so it stays white on top of the
                // band.
                g.FillPolygon(whiteBrush, triangle);
            }
        }

        private void DrawFacebookIcon(Graphics g, Rectangle r, Color c)
        {
            using (Pen pen = new Pen(c, 2f))
            {
                int cx = r.Left + (r.Width / 2) - 1;
                // The stem is 1 pixel left of centre; the arc and crossbar below are placed from
                // it.
                g.DrawLine(pen, cx, r.Top + 2, cx, r.Bottom - 2);
                // horizontal crossbar swoosh at top half
                g.DrawArc(pen, cx - 1, r.Top + 2, 8, 7, 180, -180);
                int cy = r.Top + (r.Height / 2) - 1;
                g.DrawLine(pen, cx - 4, cy, cx + 5, cy);
            }
        }

        /// <summary>
        /// Opens url with the shell's default handler. UseShellExecute is set because .NET Core
        /// defaults it to false, and without it a URL cannot be started. Any failure is ignored, so
        /// a bad or empty url does nothing visible.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
