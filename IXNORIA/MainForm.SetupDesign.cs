/*
 * Builds the launcher window's whole control tree in code and provides the painting and sizing
 * helpers it relies on. SetupCustomDesign makes a borderless, rounded, draggable form and loads an
 * optional icon, hero background and logo from the application folder, ignoring any missing or
 * unreadable file. It then nests a top bar, a hero panel whose transparent overlay holds the login
 * card, and a hidden settings panel under a single root panel. Text and switch events save
 * remembered values and refresh the play button, and a resize handler re-runs layout.
 * HeroSliderPanel_Paint draws the current slide or the static background, cropped by
 * DrawImageCoverSmart, and lays fades over it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using IXNORIA.Services;

namespace IXNORIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates and wires every control. The event lambdas read fields assigned further down
        /// this method, such as switchRemember and lblStatus, so they must not fire before setup
        /// ends. The null checks on switchRemember cover that gap.
        /// </summary>
        private void SetupCustomDesign()
        {
            // Components built with this container register with it: the borderless form, the
            // shadow form and the drag control.
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            // ClientSize is set before any ScaleX or ScaleY call, and 1180x720 is the base those
            // helpers divide by, so the factors start at exactly 1.0. At the minimum size,
            // 980/1180 ≈ 0.83 is clamped to 0.85 and 620/720 ≈ 0.86.
            MinimumSize = new Size(980, 620);
            ClientSize = new Size(1180, 720);
            StartPosition = FormStartPosition.CenterScreen;
            // With no system border there is no title bar, so the Guna borderless form supplies
            // the rounding and the drag control below supplies window moving.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = PalBgDeep;
            Text = "Sunset City Launcher";

            try
            {
                // Uses app2.ico next to the executable if it exists, otherwise the icon associated
                // with the executable. Any exception leaves the form's default icon.
                string iconFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app2.ico");
                Icon = File.Exists(iconFile)
                    ? new Icon(iconFile)
                    : System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            try
            {
                string bgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hero_bg.png");
                // Image.FromFile keeps the file open for the life of the image. If the file is
                // absent, _staticHeroBackground stays null and the hero shows only its colour and
                // fades.
                if (File.Exists(bgPath)) _staticHeroBackground = Image.FromFile(bgPath);
            }
            catch { }

            Image logoImage = null;
            try
            {
                string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png");
                // logoImage decides the hero's content: heroImage is visible only when a logo
                // loaded, and lblHeroTitle only when none did.
                if (File.Exists(logoPath)) logoImage = Image.FromFile(logoPath);
            }
            catch { }

            borderlessForm = new Guna2BorderlessForm(components) { ContainerControl = this, BorderRadius = 24, ShadowColor = PalMagenta };
            shadowForm = new Guna2ShadowForm(components) { TargetForm = this };

            rootPanel = new Guna2Panel { Dock = DockStyle.Fill, FillColor = PalBgDeep, BorderColor = PalBorder, BorderThickness = 1 };
            Controls.Add(rootPanel);

            // ScaleY runs here at the 720-pixel starting height, so the bar is 54 pixels high. It
            // is not rescaled by this method on resize.
            topBar = new Guna2Panel { Name = "topBar", Dock = DockStyle.Top, Height = ScaleY(54), FillColor = PalBgPanel, BackColor = Color.Transparent };
            rootPanel.Controls.Add(topBar);

            // Dragging anywhere on topBar moves the window. This stands in for the missing title
            // bar.
            dragControl = new Guna2DragControl(components) { TargetControl = topBar };

            // GetLauncherIconImage can return null, which leaves the logo box empty.
            appLogoPicture = new Guna2PictureBox
            {
                Name = "appLogoPicture",
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                FillColor = Color.Transparent,
                Image = GetLauncherIconImage(40)
            };
            topBar.Controls.Add(appLogoPicture);

            // No ControlBoxType is set, so this box keeps the Guna default type. The minimize box
            // below sets its own type.
            btnClose = new Guna2ControlBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right, FillColor = Color.Transparent, IconColor = Color.White,
                Size = new Size(42, 34), BorderRadius = 12, BorderColor = PalBorder, BorderThickness = 1, Cursor = Cursors.Hand
            };
            btnClose.HoverState.FillColor = Color.FromArgb(239, 68, 68);
            btnClose.HoverState.IconColor = Color.White;
            topBar.Controls.Add(btnClose);

            btnMinimize = new Guna2ControlBox
            {
                ControlBoxType = Guna.UI2.WinForms.Enums.ControlBoxType.MinimizeBox, Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FillColor = Color.Transparent, IconColor = Color.White, Size = new Size(42, 34), BorderRadius = 12,
                BorderColor = PalBorder, BorderThickness = 1, Cursor = Cursors.Hand
            };
            btnMinimize.HoverState.FillColor = PalBgInputFocus;
            btnMinimize.HoverState.IconColor = PalCyan;
            topBar.Controls.Add(btnMinimize);

            btnSettings = new Guna2Button
            {
                Name = "btnSettings", Text = "⚙", Font = new Font("Segoe UI", 13, FontStyle.Regular),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, FillColor = Color.Transparent, ForeColor = Color.FromArgb(200, 210, 224),
                Size = new Size(42, 34), BorderRadius = 12, BorderColor = PalBorder, BorderThickness = 1, Cursor = Cursors.Hand
            };
            btnSettings.HoverState.FillColor = PalBgInputFocus;
            btnSettings.HoverState.ForeColor = PalCyan;
            btnSettings.HoverState.BorderColor = PalCyan;
            // Toggles the settings panel. BringToFront is needed because settingsPanel is added to
            // rootPanel after heroSliderPanel, which puts it lower in the z-order and would hide
            // it behind the hero.
            btnSettings.Click += (s, e) =>
            {
                if (settingsPanel == null) return;
                settingsPanel.Visible = !settingsPanel.Visible;
                if (settingsPanel.Visible) settingsPanel.BringToFront();
            };
            topBar.Controls.Add(btnSettings);

            // A plain Panel drawn entirely by HeroSliderPanel_Paint. Its BackColor only shows if
            // painting fails before the first fill.
            heroSliderPanel = new Panel { Name = "heroPanel", BackColor = PalBgDeep };
            heroSliderPanel.Paint += HeroSliderPanel_Paint;
            rootPanel.Controls.Add(heroSliderPanel);

            heroImage = new Guna2PictureBox
            {
                Name = "heroImage",
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                FillColor = Color.Transparent,
                Image = logoImage,
                Visible = logoImage != null
            };
            // The overlay fills the hero and is transparent, so the painted background shows
            // behind the logo, title, card and buttons placed on it.
            heroOverlay = new Guna2Panel { Name = "heroOverlay", Dock = DockStyle.Fill, BackColor = Color.Transparent, FillColor = Color.Transparent };
            heroSliderPanel.Controls.Add(heroOverlay);
            heroOverlay.BringToFront();
            heroOverlay.Controls.Add(heroImage);
            heroImage.BringToFront();

            lblHeroTitle = new Label
            {
                Name = "lblHeroTitle", Text = "SUNSET CITY",
                Font = new Font("Segoe UI Black", 40, FontStyle.Bold), ForeColor = PalCyanBright,
                BackColor = Color.Transparent, AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, Visible = logoImage == null
            };
            heroOverlay.Controls.Add(lblHeroTitle);

            lblHeroSubtitle = new Label
            {
                Name = "lblHeroSubtitle", Text = "Launcher oficial con acceso rápido, estado del servidor y novedades.",
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Regular), ForeColor = PalTextMuted,
                BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter
            };
            heroOverlay.Controls.Add(lblHeroSubtitle);

            lblSlideCounter = new Label
            {
                Name = "lblSlideCounter", Text = "01 / 04",
                Font = new Font("Segoe UI Black", 9, FontStyle.Bold), ForeColor = PalCyanBright,
                BackColor = Color.Transparent, AutoSize = true
            };
            heroOverlay.Controls.Add(lblSlideCounter);
            // The dots are added with a zero offset and then hidden below together with the
            // counter.
            AddSliderDots(heroOverlay, 0, 0);

            // Ocultamos contador y puntos del overlay.
            if (lblSlideCounter != null) lblSlideCounter.Visible = false;
            // Only direct children of heroOverlay are checked. A dot nested deeper would keep its
            // visibility.
            foreach (Control c in heroOverlay.Controls)
                if (c.Name != null && c.Name.StartsWith("sliderDot_")) c.Visible = false;

            // Kept only as a local. Later code can reach it through its Name "formCard", for
            // example with FindControlRecursive. Alpha 230 lets a little of the hero show through.
            var formCard = new Guna2Panel
            {
                Name = "formCard", BorderRadius = 26, FillColor = Color.FromArgb(230, 12, 16, 30),
                BorderColor = Color.FromArgb(130, 70, 85, 130), BorderThickness = 1, BackColor = Color.Transparent
            };
            formCard.ShadowDecoration.Enabled = true;
            formCard.ShadowDecoration.Color = Color.FromArgb(150, 0, 0, 0);
            formCard.ShadowDecoration.Depth = 32;
            // The bottom padding (28) is larger than the top (10), so the shadow falls below the
            // card.
            formCard.ShadowDecoration.Shadow = new Padding(16, 10, 16, 28);
            formCard.ShadowDecoration.BorderRadius = 26;
            heroOverlay.Controls.Add(formCard);
            formCard.BringToFront();

            serverCard = new Guna2Panel { Name = "serverCard", BorderRadius = 18, FillColor = PalBgPanel, BorderColor = PalBorderSoft, BorderThickness = 1, BackColor = Color.Transparent };
            formCard.Controls.Add(serverCard);

            // An 8x8 panel with radius 4 renders as a circle.
            dotServer = new Guna2Panel { Size = new Size(8, 8), BorderRadius = 4, FillColor = PalOnline };
            serverCard.Controls.Add(dotServer);
            // The texts here, "EN LÍNEA" and "0 / 0 jugadores", are initial values and are not
            // queried from anywhere in this method.
            lblServerState = new Guna2HtmlLabel { Text = "EN LÍNEA", Font = new Font("Segoe UI Black", 7.8f, FontStyle.Bold), ForeColor = PalOnline, AutoSize = true, BackColor = Color.Transparent };
            serverCard.Controls.Add(lblServerState);
            lblServerCount = new Guna2HtmlLabel { Text = "0 / 0 jugadores", Font = new Font("Segoe UI Semibold", 7.8f), ForeColor = PalTextMuted, AutoSize = true, BackColor = Color.Transparent };
            serverCard.Controls.Add(lblServerCount);

            pingBadge = new Guna2Panel { Name = "pingBadge", BorderRadius = 10, FillColor = Color.FromArgb(18, 46, 58), BorderColor = Color.FromArgb(70, 0, 224, 209), BorderThickness = 1, BackColor = Color.Transparent };
            serverCard.Controls.Add(pingBadge);
            // Docked to fill the badge so the centred text stays in the middle of the pill.
            lblServerPing = new Guna2HtmlLabel { Text = "-- MS", Font = new Font("Segoe UI Black", 7.2f, FontStyle.Bold), ForeColor = PalCyanBright, AutoSize = false, Dock = DockStyle.Fill, TextAlignment = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            pingBadge.Controls.Add(lblServerPing);

            pbServerFill = new Guna2ProgressBar { Visible = false, BorderRadius = 3, FillColor = PalBgInput, ProgressColor = PalCyan, ProgressColor2 = PalMagenta, Value = 0 };
            formCard.Controls.Add(pbServerFill);

            // Location (0,0) is only an initial position.
            var lblName = SmallLabel("NOMBRE DE CUENTA", 0, 0);
            lblName.Name = "lblName";
            formCard.Controls.Add(lblName);

            txtPlayerName = new Guna2TextBox
            {
                PlaceholderText = "Nombre de tu cuenta", FillColor = PalBgInput, BorderColor = PalBorder,
                ForeColor = Color.White, PlaceholderForeColor = PalTextFaint, BorderRadius = 15,
                Font = new Font("Segoe UI Semibold", 10.3f), TextOffset = new Point(10, 0), Cursor = Cursors.IBeam
            };
            txtPlayerName.FocusedState.BorderColor = PalCyan;
            txtPlayerName.FocusedState.FillColor = PalBgInputFocus;
            // Each edit saves again, but only while the remember switch exists and is on. The play
            // button state is then recomputed from the new text. The handler is attached after the
            // initializer, so the initial property values do not fire it.
            txtPlayerName.TextChanged += (s, e) =>
            {
                if (switchRemember != null && switchRemember.Checked) SaveRememberedValuesIfEnabled();
                ApplyPlayButtonState();
            };
            formCard.Controls.Add(txtPlayerName);

            // Parented to rootPanel rather than the card so it can float over the hero area. It
            // starts hidden and appears only through btnSettings.
            settingsPanel = new Guna2Panel
            {
                Name = "settingsPanel",
                BorderRadius = 20,
                FillColor = PalBgCard,
                BorderColor = PalBorder,
                BorderThickness = 1,
                BackColor = Color.Transparent,
                Visible = false
            };
            settingsPanel.ShadowDecoration.Enabled = true;
            settingsPanel.ShadowDecoration.Color = Color.FromArgb(130, 0, 0, 0);
            settingsPanel.ShadowDecoration.Depth = 24;
            settingsPanel.ShadowDecoration.Shadow = new Padding(10, 6, 10, 18);
            settingsPanel.ShadowDecoration.BorderRadius = 20;
            rootPanel.Controls.Add(settingsPanel);

            var lblSettingsTitle = new Label
            {
                Name = "lblSettingsTitle",
                Text = "AJUSTES",
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Black", 8.5f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            settingsPanel.Controls.Add(lblSettingsTitle);

            var lblPath = SmallLabel("DIRECTORIO DEL JUEGO", 0, 0);
            lblPath.Name = "lblPath";
            settingsPanel.Controls.Add(lblPath);
            txtGamePath = new Guna2TextBox
            {
                PlaceholderText = "C:\\GTA San Andreas",
                FillColor = PalBgInput,
                BorderColor = PalBorder,
                ForeColor = Color.FromArgb(200, 235, 238),
                PlaceholderForeColor = PalTextFaint,
                BorderRadius = 14,
                Font = new Font("Segoe UI Semibold", 9.3f),
                TextOffset = new Point(8, 0),
                Cursor = Cursors.IBeam
            };
            txtGamePath.FocusedState.BorderColor = PalCyan;
            txtGamePath.FocusedState.FillColor = PalBgInputFocus;
            // Same rule as the player name: save only when remembering is on, then recompute the
            // play button.
            txtGamePath.TextChanged += (s, e) =>
            {
                if (switchRemember != null && switchRemember.Checked) SaveRememberedValuesIfEnabled();
                ApplyPlayButtonState();
            };
            settingsPanel.Controls.Add(txtGamePath);

            btnBrowse = new Guna2Button
            {
                Text = "BUSCAR", Font = new Font("Segoe UI Black", 8.6f, FontStyle.Bold), FillColor = PalBgInput, ForeColor = Color.White,
                BorderColor = PalBorder, BorderThickness = 1, BorderRadius = 14, Cursor = Cursors.Hand
            };
            btnBrowse.HoverState.FillColor = PalCyan;
            btnBrowse.HoverState.BorderColor = PalCyan;
            btnBrowse.HoverState.ForeColor = Color.FromArgb(5, 7, 10);
            btnBrowse.Click += guna2ButtonBrowse_Click;
            settingsPanel.Controls.Add(btnBrowse);

            switchRemember = new Guna2ToggleSwitch { Size = new Size(40, 21), Cursor = Cursors.Hand };
            switchRemember.CheckedState.FillColor = PalCyan;
            switchRemember.CheckedState.InnerColor = Color.White;
            switchRemember.UncheckedState.FillColor = PalBorder;
            switchRemember.UncheckedState.InnerColor = Color.White;
            // Turning the switch off deletes the saved file and clears RememberMe, name and path
            // in the config before saving it and clearing user data. Exceptions are swallowed so
            // the toggle itself never fails. Turning it on saves the current values at once.
            switchRemember.CheckedChanged += (s, e) =>
            {
                if (!switchRemember.Checked)
                {
                    DeleteUserSaveFile();
                    if (_config != null)
                    {
                        try { _config.RememberMe = false; _config.PlayerName = ""; _config.GamePath = ""; _config.Save(); _config.ClearUserData(); }
                        catch { }
                    }
                }
                else
                {
                    SaveRememberedValuesIfEnabled();
                }
            };
            settingsPanel.Controls.Add(switchRemember);
            var lblRemember = new Label { Name = "lblRemember", Text = "Recordar credenciales", AutoSize = true, ForeColor = PalTextMuted, Font = new Font("Segoe UI Semibold", 8f), BackColor = Color.Transparent };
            settingsPanel.Controls.Add(lblRemember);

            switchSafeMode = new Guna2ToggleSwitch { Size = new Size(40, 21), Cursor = Cursors.Hand };
            switchSafeMode.CheckedState.FillColor = PalWarning;
            switchSafeMode.CheckedState.InnerColor = Color.White;
            switchSafeMode.UncheckedState.FillColor = PalBorder;
            switchSafeMode.UncheckedState.InnerColor = Color.White;
            // Saves on both states, but writes the status message only when turning the mode on.
            // Turning it off leaves the previous status text in place. lblStatus is created later
            // in this method, so Checked must not change before then.
            switchSafeMode.CheckedChanged += (s, e) =>
            {
                SaveRememberedValuesIfEnabled();
                if (switchSafeMode.Checked) lblStatus.Text = "Modo de compatibilidad activo: sin optimización de pantalla completa.";
            };
            settingsPanel.Controls.Add(switchSafeMode);
            var lblSafeMode = new Label { Name = "lblSafeMode", Text = "Compatibilidad de pantalla (próximo inicio)", AutoSize = true, ForeColor = PalTextMuted, Font = new Font("Segoe UI Semibold", 8f), BackColor = Color.Transparent };
            settingsPanel.Controls.Add(lblSafeMode);

            btnPlay = new Guna2GradientButton
            {
                Text = "JUGAR AHORA", Font = new Font("Segoe UI Black", 12, FontStyle.Bold), FillColor = PalCyan, FillColor2 = PalMagenta,
                ForeColor = Color.White, BorderRadius = 26, Cursor = Cursors.Hand
            };
            btnPlay.HoverState.FillColor = PalCyanBright;
            btnPlay.HoverState.FillColor2 = PalMagenta;
            btnPlay.HoverState.ForeColor = Color.FromArgb(255, 255, 255);
            btnPlay.ShadowDecoration.Enabled = true;
            btnPlay.ShadowDecoration.Color = Color.FromArgb(100, 0, 224, 209);
            btnPlay.ShadowDecoration.Depth = 24;
            btnPlay.ShadowDecoration.Shadow = new Padding(6, 4, 6, 14);
            btnPlay.ShadowDecoration.BorderRadius = 26;
            btnPlay.Click += guna2ButtonPlay_Click;
            formCard.Controls.Add(btnPlay);

            // Hidden by default. The bar runs from 0 to 100, so callers set progress as a
            // percentage.
            updateProgressPanel = new Guna2Panel { FillColor = Color.FromArgb(22, 30, 54), BorderColor = Color.FromArgb(45, 76, 112), BorderThickness = 1, BorderRadius = 11, Visible = false };
            lblUpdateProgress = new Guna2HtmlLabel { Text = "Preparando...", Font = new Font("Segoe UI Semibold", 7.6f), ForeColor = PalTextMuted, BackColor = Color.Transparent, AutoSize = false, TextAlignment = ContentAlignment.MiddleCenter };
            pbUpdateProgress = new Guna2ProgressBar { Minimum = 0, Maximum = 100, Value = 0, FillColor = Color.FromArgb(10, 15, 30), ProgressColor = PalCyan, ProgressColor2 = PalMagenta, BorderRadius = 5 };
            updateProgressPanel.Controls.Add(lblUpdateProgress);
            updateProgressPanel.Controls.Add(pbUpdateProgress);
            formCard.Controls.Add(updateProgressPanel);

            // The initial message matches the empty name box.
            lblStatus = new Guna2HtmlLabel { Text = "⚠ Escribe el nombre de tu cuenta para continuar.", Font = new Font("Segoe UI Semibold", 7.8f), ForeColor = PalWarning, AutoSize = false, TextAlignment = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            formCard.Controls.Add(lblStatus);

            // Each call gets a caption, an icon URL and a target URL, and the buttons go on the
            // overlay.
            AddSocialImageButton(heroOverlay, "Discord", "https://api.launcher-assets.example/imagenes/icons/discord.png", "https://discord.gg/INVITE_CODE");
            AddSocialImageButton(heroOverlay, "Web", "https://api.launcher-assets.example/imagenes/icons/web.png", "https://www.sunsetcity.example/");

            // Version markup is created hidden.
            lblVersion = new Guna2HtmlLabel
            {
                Text = "<span style='color:#8089A8; font-family:Segoe UI Semibold; font-size:7px;'>VERSION 1.8.0</span>",
                BackColor = Color.Transparent,
                AutoSize = true,
                Visible = false
            };
            heroOverlay.Controls.Add(lblVersion);

            // Setting ClientSize earlier fired Resize before this handler was attached, so the
            // layout also runs once by hand. The play button state is then applied to the initial
            // empty fields.
            Resize += (s, e) => LayoutDalvoVexLauncher();
            LayoutDalvoVexLauncher();
            ApplyPlayButtonState();
        }

        /// <summary>
        /// Paints in layers: solid background, the cover-cropped image, a fade over the top half, a
        /// full-height darkening, then a soft pink glow near the bottom.
        /// </summary>
        private void HeroSliderPanel_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Rectangle r = heroSliderPanel.ClientRectangle;

                // Filled first so the panel is never left unpainted when there is no image.
                using (SolidBrush bg = new SolidBrush(PalBgDeep))
                    e.Graphics.FillRectangle(bg, r);

                // The carousel's current slide takes precedence. If there is no carousel or slide,
                // the static background is used, and if both are null only the fills are drawn.
                Image imgToDraw = _slideCarouselManager?.CurrentSlideImage ?? _staticHeroBackground;
                if (imgToDraw != null)
                {
                    // Zoom 1.0 adds no extra zoom. Focus 0.5 centres the crop horizontally, and
                    // 0.32 keeps more of the image's upper part when it is cropped vertically.
                    DrawImageCoverSmart(e.Graphics, imgToDraw, r, 1.00f, 0.50f, 0.32f);
                }

                // At 90° the gradient runs downward from alpha 150 to fully clear across the top
                // half. Math.Max keeps the brush rectangle at least one pixel high, since a
                // zero-height gradient rectangle throws.
                using (var topFade = new LinearGradientBrush(
                    new Rectangle(r.X, r.Y, r.Width, Math.Max(1, r.Height / 2)),
                    Color.FromArgb(150, 9, 12, 24),
                    Color.FromArgb(0, 9, 12, 24),
                    90f))
                    e.Graphics.FillRectangle(topFade, new Rectangle(r.X, r.Y, r.Width, r.Height / 2));

                // Also vertical at 90°, so the panel darkens from alpha 15 at the top to 210 at
                // the bottom. Overlay content near the bottom then sits on a dark area.
                using (var sideFade = new LinearGradientBrush(r,
                    Color.FromArgb(15, 9, 12, 24),
                    Color.FromArgb(210, 9, 12, 24),
                    90f))
                    e.Graphics.FillRectangle(sideFade, r);

                // A 520x420 ellipse centred horizontally and starting 220 pixels above the bottom,
                // so its lower half is clipped. For a 1180x666 panel it is drawn at (330, 446).
                using (SolidBrush aura = new SolidBrush(Color.FromArgb(34, 232, 51, 199)))
                    e.Graphics.FillEllipse(aura, new Rectangle(r.Width / 2 - 260, r.Height - 220, 520, 420));
            }
            catch
            {
                // If any step above throws, the panel is repainted as a plain background instead.
                using (SolidBrush bg = new SolidBrush(PalBgDeep))
                    e.Graphics.FillRectangle(bg, heroSliderPanel.ClientRectangle);
            }
        }

        /// <summary>
        /// Cover-fit: picks the largest crop with the destination's aspect ratio, reduced further
        /// by zoom, and slides it across the image using focus values from 0 to 1. For a 2000x1000
        /// image in a 1200x800 rectangle (aspect 2.0 &gt; 1.5), cropH = 1000, cropW = 1500 and sx =
        /// 500 × 0.5 = 250. For a 1000x1000 image in 1000x500 with focusY 0.32, cropH = 500 and sy
        /// = 160.
        /// </summary>
        private void DrawImageCoverSmart(Graphics g, Image img, Rectangle dest, float zoom, float focusX, float focusY)
        {
            // The size check avoids dividing by a zero height when destAspect is computed.
            if (img == null || dest.Width <= 0 || dest.Height <= 0) return;
            // Zoom below 1 would ask for a crop larger than the image, so it is raised to 1.
            if (zoom < 1f) zoom = 1f;
            focusX = Math.Max(0f, Math.Min(1f, focusX));
            focusY = Math.Max(0f, Math.Min(1f, focusY));

            float imgAspect = (float)img.Width / img.Height;
            float destAspect = (float)dest.Width / dest.Height;
            float cropW, cropH;

            if (imgAspect > destAspect)
            {
                cropH = img.Height / zoom;
                cropW = cropH * destAspect;
            }
            else
            {
                cropW = img.Width / zoom;
                cropH = cropW / destAspect;
            }

            // Caps the crop at the image size to absorb floating-point overshoot, which keeps sx
            // and sy from going negative.
            cropW = Math.Min(cropW, img.Width);
            cropH = Math.Min(cropH, img.Height);
            float sx = (img.Width - cropW) * focusX;
            float sy = (img.Height - cropH) * focusY;
            RectangleF src = new RectangleF(sx, sy, cropW, cropH);
            g.DrawImage(img, dest, src, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Wraps the text in a styled HTML span without escaping it, so markup in text would be
        /// interpreted. Every call shown passes a fixed caption.
        /// </summary>
        private Guna2HtmlLabel SmallLabel(string text, int x, int y)
        {
            return new Guna2HtmlLabel
            {
                Text = "<span style='color:#647090; font-family:Segoe UI Semibold; font-size:7.5px; letter-spacing:1.8px; font-weight:bold;'>" + text + "</span>",
                BackColor = Color.Transparent,
                Location = new Point(x, y),
                AutoSize = true
            };
        }

        /// <summary>
        /// The factor is the current width over 1180, clamped to 0.85–1.35. At width 2000 the
        /// factor is capped at 1.35, and at 980 it is raised to 0.85.
        /// </summary>
        private int ScaleX(int value)
        {
            double factor = Math.Max(0.85, Math.Min(1.35, ClientSize.Width / 1180.0));
            return (int)Math.Round(value * factor);
        }

        /// <summary>
        /// Same as ScaleX, using height over 720. At height 900 the factor is 1.25, so 54 gives
        /// 67.5, which Math.Round's default to-even rounding turns into 68.
        /// </summary>
        private int ScaleY(int value)
        {
            double factor = Math.Max(0.85, Math.Min(1.35, ClientSize.Height / 720.0));
            return (int)Math.Round(value * factor);
        }

        /// <summary>
        /// Searches depth first, checking each child before its own descendants, and returns the
        /// first match. The parent itself is never compared, and a null parent gives null.
        /// </summary>
        private Control FindControlRecursive(Control parent, string name)
        {
            if (parent == null) return null;
            foreach (Control c in parent.Controls)
            {
                if (c.Name == name) return c;
                Control found = FindControlRecursive(c, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Returns a bitmap of the launcher icon, or null if both sources fail. The Icon
        /// constructor picks the image in app2.ico closest to the requested size. The bitmap stays
        /// usable after the using block disposes the icon. The fallback uses the executable's
        /// associated icon at its own size.
        /// </summary>
        private Image GetLauncherIconImage(int size)
        {
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app2.ico");
                if (File.Exists(iconPath))
                {
                    using (var ico = new Icon(iconPath, size, size)) return ico.ToBitmap();
                }
                var ext = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ext != null) return ext.ToBitmap();
            }
            catch { }
            return null;
        }
    }
}
