// STAND-IN for the Guna.UI2.WinForms package (not served by the package registry here).
// Only the types and members the launcher calls, each drawn or forwarded on plain WinForms.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Guna.UI2.WinForms.Enums
{
    public enum ControlBoxType { CloseBox, MinimizeBox }
}

namespace Guna.UI2.WinForms
{
    public class StateColors
    {
        public Color FillColor { get; set; } = Color.Empty;
        public Color FillColor2 { get; set; } = Color.Empty;
        public Color ForeColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public Color IconColor { get; set; } = Color.Empty;
        public Color InnerColor { get; set; } = Color.White;
    }

    public class ShadowDecoration
    {
        public bool Enabled { get; set; }
        public Color Color { get; set; } = Color.Black;
        public int Depth { get; set; } = 50;
        public int BorderRadius { get; set; }
        public Padding Shadow { get; set; }
    }

    internal static class Painting
    {
        [DllImport("user32.dll")] internal static extern bool ReleaseCapture();
        [DllImport("user32.dll")] internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        internal static GraphicsPath Round(Rectangle r, int radius)
        {
            var path = new GraphicsPath();
            int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 1) { path.AddRectangle(r); return path; }
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        internal static void Box(Graphics g, Rectangle r, int radius, Color fill, Color fill2, Color border, int thickness)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            r.Width -= 1; r.Height -= 1;
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var path = Round(r, radius))
            {
                if (fill.A > 0 || fill2.A > 0)
                {
                    using (Brush b = fill2.IsEmpty ? (Brush)new SolidBrush(fill) : new LinearGradientBrush(r, fill, fill2, LinearGradientMode.Horizontal))
                        g.FillPath(b, path);
                }
                if (thickness > 0 && border.A > 0)
                    using (var p = new Pen(border, thickness)) g.DrawPath(p, path);
            }
        }

        // Moves the form as if its caption were dragged (WM_NCLBUTTONDOWN, HTCAPTION).
        internal static void DragForm(Form form)
        {
            if (form == null) return;
            try { ReleaseCapture(); SendMessage(form.Handle, 0xA1, 2, 0); } catch (Exception) { }
        }
    }

    public class Guna2Panel : Panel
    {
        public Guna2Panel() { SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true); BackColor = Color.Transparent; }
        public Color FillColor { get; set; } = Color.Transparent;
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderThickness { get; set; }
        public int BorderRadius { get; set; }
        public Color CustomBorderColor { get; set; } = Color.Empty;
        public Padding CustomBorderThickness { get; set; }
        public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            if (ShadowDecoration.Enabled)
                using (var b = new SolidBrush(Color.FromArgb(Math.Min(255, ShadowDecoration.Depth), ShadowDecoration.Color)))
                    e.Graphics.FillRectangle(b, ClientRectangle.Right - 3, 3, 3, Height - 3);
            Painting.Box(e.Graphics, ClientRectangle, BorderRadius, FillColor, Color.Empty, BorderColor, BorderThickness);
            var t = CustomBorderThickness;
            if (CustomBorderColor.A > 0 && t != Padding.Empty)
                using (var b = new SolidBrush(CustomBorderColor))
                {
                    e.Graphics.FillRectangle(b, 0, 0, t.Left, Height);
                    e.Graphics.FillRectangle(b, 0, 0, Width, t.Top);
                    e.Graphics.FillRectangle(b, Width - t.Right, 0, t.Right, Height);
                    e.Graphics.FillRectangle(b, 0, Height - t.Bottom, Width, t.Bottom);
                }
        }
    }

    public class Guna2Button : Control
    {
        private bool _hover;
        public Guna2Button()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.Transparent; ForeColor = Color.White; Cursor = Cursors.Hand; Size = new Size(180, 45);
        }
        public Color FillColor { get; set; } = Color.FromArgb(94, 148, 255);
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderThickness { get; set; }
        public int BorderRadius { get; set; }
        public HorizontalAlignment TextAlign { get; set; } = HorizontalAlignment.Center;
        public Point TextOffset { get; set; }
        public StateColors HoverState { get; } = new StateColors();
        public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();

        protected virtual Color SecondFill => Color.Empty;
        protected bool Hovered => _hover && Enabled;
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected static Color Pick(bool hover, Color state, Color normal) => hover && !state.IsEmpty ? state : normal;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var fill = Pick(Hovered, HoverState.FillColor, FillColor);
            var fill2 = Pick(Hovered, HoverState.FillColor2, SecondFill);
            if (!Enabled) { fill = ControlPaint.Dark(fill, 0.2f); if (!fill2.IsEmpty) fill2 = ControlPaint.Dark(fill2, 0.2f); }
            Painting.Box(e.Graphics, ClientRectangle, BorderRadius, fill, fill2, Pick(Hovered, HoverState.BorderColor, BorderColor), BorderThickness);
            var bounds = ClientRectangle; bounds.Offset(TextOffset);
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                (TextAlign == HorizontalAlignment.Left ? TextFormatFlags.Left : TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, Enabled ? Pick(Hovered, HoverState.ForeColor, ForeColor) : Color.Gray, flags);
        }
    }

    public class Guna2GradientButton : Guna2Button
    {
        public Color FillColor2 { get; set; } = Color.FromArgb(77, 67, 255);
        protected override Color SecondFill => FillColor2;
    }

    public class Guna2ControlBox : Guna2Button
    {
        public Guna2ControlBox() { FillColor = Color.Transparent; Size = new Size(45, 29); }
        public Enums.ControlBoxType ControlBoxType { get; set; } = Enums.ControlBoxType.CloseBox;
        public Color IconColor { get; set; } = Color.White;

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            var form = FindForm();
            if (form == null) return;
            switch (ControlBoxType)
            {
                case Enums.ControlBoxType.MinimizeBox: form.WindowState = FormWindowState.Minimized; break;
                default: form.Close(); break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Text = string.Empty;
            base.OnPaint(e);
            int cx = Width / 2, cy = Height / 2;
            using (var p = new Pen(Pick(Hovered, HoverState.IconColor, IconColor), 1.5f))
            {
                if (ControlBoxType == Enums.ControlBoxType.MinimizeBox) e.Graphics.DrawLine(p, cx - 5, cy + 3, cx + 5, cy + 3);
                else { e.Graphics.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5); e.Graphics.DrawLine(p, cx + 5, cy - 5, cx - 5, cy + 5); }
            }
        }
    }

    public class Guna2HtmlLabel : Label
    {
        public Guna2HtmlLabel() { BackColor = Color.Transparent; AutoSize = true; }
        public ContentAlignment TextAlignment { get => TextAlign; set => TextAlign = value; }

        // Shows the visible text of the HTML-like markup the launcher sets (tags such as <span style=…> are dropped).
        public override string Text
        {
            get => base.Text;
            set => base.Text = value == null ? null : System.Text.RegularExpressions.Regex.Replace(value, "<[^>]*>", string.Empty).Replace("&nbsp;", " ").Replace("&amp;", "&");
        }
    }

    public class Guna2PictureBox : PictureBox
    {
        public Guna2PictureBox() { BackColor = Color.Transparent; }
        public Color FillColor { get => BackColor; set => BackColor = value; }
    }

    public class Guna2ProgressBar : Control
    {
        private int _value, _minimum, _maximum = 100;
        public Guna2ProgressBar() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true); BackColor = Color.Transparent; }
        public int Minimum { get => _minimum; set { _minimum = value; Value = _value; } }
        public int Maximum { get => _maximum; set { _maximum = value; Value = _value; } }
        public int Value { get => _value; set { _value = Math.Max(_minimum, Math.Min(_maximum, value)); Invalidate(); } }
        public int BorderRadius { get; set; }
        public Color FillColor { get; set; } = Color.FromArgb(200, 213, 218, 223);
        public Color ProgressColor { get; set; } = Color.FromArgb(94, 148, 255);
        public Color ProgressColor2 { get; set; } = Color.Empty;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Painting.Box(e.Graphics, ClientRectangle, BorderRadius, FillColor, Color.Empty, Color.Empty, 0);
            int span = Math.Max(1, _maximum - _minimum);
            int w = (int)((long)Width * (_value - _minimum) / span);
            if (w > 1) Painting.Box(e.Graphics, new Rectangle(0, 0, w, Height), BorderRadius, ProgressColor, ProgressColor2, Color.Empty, 0);
        }
    }

    public class Guna2TextBox : Control
    {
        private readonly TextBox _inner = new TextBox { BorderStyle = BorderStyle.None };
        private Point _textOffset;

        public Guna2TextBox()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent; Size = new Size(200, 36); Cursor = Cursors.IBeam;
            _inner.TextChanged += (s, e) => { OnTextChanged(e); _inner.Invalidate(); };
            _inner.GotFocus += (s, e) => { ApplyColors(); Invalidate(); };
            _inner.LostFocus += (s, e) => { ApplyColors(); Invalidate(); };
            _inner.KeyDown += (s, e) => OnKeyDown(e);
            _inner.Paint += PaintPlaceholder;
            Controls.Add(_inner);
            ApplyColors(); LayoutInner();
        }

        public Color FillColor { get; set; } = Color.White;
        public Color BorderColor { get; set; } = Color.FromArgb(213, 218, 223);
        public int BorderRadius { get; set; }
        public string PlaceholderText { get; set; } = string.Empty;
        public Color PlaceholderForeColor { get; set; } = Color.Gray;
        public StateColors FocusedState { get; } = new StateColors();
        public Point TextOffset { get => _textOffset; set { _textOffset = value; LayoutInner(); } }
        public override string Text { get => _inner.Text; set => _inner.Text = value; }
        public override Font Font { get => base.Font; set { base.Font = value; _inner.Font = value; LayoutInner(); } }
        public override Color ForeColor { get => base.ForeColor; set { base.ForeColor = value; _inner.ForeColor = value; } }

        private Color CurrentFill => _inner.Focused && !FocusedState.FillColor.IsEmpty ? FocusedState.FillColor : FillColor;

        private void ApplyColors()
        {
            var fill = CurrentFill;
            _inner.BackColor = fill.A == 255 ? fill : Color.FromArgb(255, fill);
        }

        private void LayoutInner()
        {
            int h = _inner.PreferredHeight;
            _inner.SetBounds(8 + _textOffset.X, Math.Max(0, (Height - h) / 2) + _textOffset.Y, Math.Max(10, Width - 16 - _textOffset.X), h);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutInner(); }
        protected override void OnClick(EventArgs e) { _inner.Focus(); base.OnClick(e); }
        protected override void OnGotFocus(EventArgs e) { _inner.Focus(); base.OnGotFocus(e); }

        private void PaintPlaceholder(object sender, PaintEventArgs e)
        {
            if (_inner.TextLength == 0 && !string.IsNullOrEmpty(PlaceholderText))
                TextRenderer.DrawText(e.Graphics, PlaceholderText, Font, _inner.ClientRectangle, PlaceholderForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            ApplyColors();
            var border = _inner.Focused && !FocusedState.BorderColor.IsEmpty ? FocusedState.BorderColor : BorderColor;
            Painting.Box(e.Graphics, ClientRectangle, BorderRadius, CurrentFill, Color.Empty, border, 1);
            if (_inner.TextLength == 0 && !_inner.Focused && !string.IsNullOrEmpty(PlaceholderText))
                TextRenderer.DrawText(e.Graphics, PlaceholderText, Font, _inner.Bounds, PlaceholderForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }

    public class Guna2ToggleSwitch : Control
    {
        private bool _checked;
        public Guna2ToggleSwitch()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent; Size = new Size(35, 20); Cursor = Cursors.Hand;
            CheckedState.FillColor = Color.FromArgb(94, 148, 255);
            UncheckedState.FillColor = Color.FromArgb(125, 137, 149);
        }
        public event EventHandler CheckedChanged;
        public StateColors CheckedState { get; } = new StateColors();
        public StateColors UncheckedState { get; } = new StateColors();
        public bool Checked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }

        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var state = _checked ? CheckedState : UncheckedState;
            Painting.Box(e.Graphics, ClientRectangle, Height / 2, state.FillColor, Color.Empty, Color.Empty, 0);
            int d = Height - 6;
            int x = _checked ? Width - d - 3 : 3;
            using (var b = new SolidBrush(state.InnerColor)) e.Graphics.FillEllipse(b, x, 3, d, d);
        }
    }

    public class Guna2BorderlessForm : Component
    {
        private ContainerControl _container;
        public Guna2BorderlessForm() { }
        public Guna2BorderlessForm(IContainer container) { container?.Add(this); }
        public int BorderRadius { get; set; }
        public Color ShadowColor { get; set; } = Color.Black;

        // The form it turns borderless: dragging its surface moves it, and its corners are rounded.
        public ContainerControl ContainerControl
        {
            get => _container;
            set
            {
                _container = value;
                if (!(value is Form form)) return;
                form.FormBorderStyle = FormBorderStyle.None;
                form.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Painting.DragForm(form); };
                form.Resize += (s, e) => ApplyRegion(form);
                ApplyRegion(form);
            }
        }

        private void ApplyRegion(Form form)
        {
            if (BorderRadius <= 0 || form.Width <= 0 || form.Height <= 0) return;
            using (var path = Painting.Round(new Rectangle(0, 0, form.Width, form.Height), BorderRadius))
                form.Region = new Region(path);
        }
    }

    public class Guna2ShadowForm : Component
    {
        public Guna2ShadowForm(IContainer container) { container?.Add(this); }
        public Form TargetForm { get; set; }
    }

    public class Guna2DragControl : Component
    {
        private Control _target;
        public Guna2DragControl(IContainer container) { container?.Add(this); }

        // Pressing the left button on the target drags the form that holds it.
        public Control TargetControl
        {
            get => _target;
            set
            {
                if (_target != null) _target.MouseDown -= OnTargetMouseDown;
                _target = value;
                if (_target != null) _target.MouseDown += OnTargetMouseDown;
            }
        }

        private void OnTargetMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) Painting.DragForm(_target.FindForm());
        }
    }
}
