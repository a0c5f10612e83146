/*
 * Draws a rounded, vertically shaded footswitch with a status LED, a main label, an optional
 * smaller second line and an optional top-right badge, all in one OnPaint pass. The mouse handlers
 * only toggle the hover and pressed flags and call Invalidate, so every visual change flows
 * through that one repaint. Changes to Active, Text and Enabled also repaint, but the public
 * color, Badge, SubText and Data fields are plain fields, so editing them shows only after the
 * next repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// LED-style preset footswitch button: a rounded colored slab with a green LED
    /// that lights up when the button is "active" (preset selected), labeled with the
    /// preset number/name. Click area = the whole button.
    /// </summary>
    public class LedButton : Control
    {
        /// <summary>
        /// Drives body color, border, LED and text color; change it through Active so the control
        /// repaints.
        /// </summary>
        private bool active;
        private bool hover;
        /// <summary>
        /// Set only by a left-button press and cleared on mouse up or leave, so dragging off the
        /// button drops the pressed shading.
        /// </summary>
        private bool pressed;

        public Color ActiveColor = Color.FromArgb(34, 150, 60);
        public Color InactiveColor = Color.FromArgb(70, 74, 84);
        public Color ActiveTextColor = Color.White;
        public Color InactiveTextColor = Color.FromArgb(205, 208, 214);
        /// <summary>Small marker shown top-right.</summary>
        public string Badge = "";
        public Color BadgeColor = Color.FromArgb(255, 196, 0);
        public string SubText = "";     // smaller line under the main label (e.g. preset name)
        public object Data;             // free-use tag

        public LedButton()
        {
            // OnPaint fills the whole surface itself, so double buffering with all painting in
            // WM_PAINT avoids flicker, and ResizeRedraw is needed because every rectangle below is
            // computed from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
            Size = new Size(96, 40);
            BackColor = Color.Transparent;
        }

        public bool Active
        {
            get { return active; }
            // Repaints only on an actual change, so setting the same value repeatedly costs
            // nothing.
            set { if (active != value) { active = value; Invalidate(); } }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

        /// <summary>
        /// Joins four corner arcs of diameter 2*radius, clockwise from the top-left, and the path
        /// fills in the straight edges between them; with radius 6 each corner arc spans 12 pixels.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundRect(RectangleF r, float radius)
        {
            float d = radius * 2f;
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            Color panel = Parent != null ? Parent.BackColor : SystemColors.Control;
            // Clearing to the parent's BackColor makes the corners outside the rounded path look
            // transparent.
            g.Clear(panel);  // transparent to the parent panel

            // Body color: active/inactive, then disabled, pressed or hover shading.
            Color body = active ? ActiveColor : InactiveColor;
            // Disabled overrides every other state, and pressed wins over hover because both flags
            // are true while the mouse is held down over the button.
            if (!Enabled) body = Color.FromArgb(200, 202, 206);
            else if (pressed) body = ControlPaint.Dark(body, 0.1f);
            else if (hover) body = ControlPaint.Light(body, 0.25f);

            // The half-pixel offset and 2-pixel shrink keep the 1-pixel border on pixel centers
            // and inside the client area; a 96x40 button gives a 94x38 outline starting at (0.5,
            // 0.5).
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 2, Height - 2);
            using (System.Drawing.Drawing2D.GraphicsPath path = RoundRect(r, 6f))
            {
                using (System.Drawing.Drawing2D.LinearGradientBrush lg = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, Width, Height), ControlPaint.Light(body, 0.15f), body,
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillPath(lg, path);

                // Active buttons get a border darker than their body, and inactive ones a fixed
                // dark gray.
                using (Pen p = new Pen(active ? ControlPaint.Dark(body, 0.2f) : Color.FromArgb(40, 42, 48), 1f))
                    g.DrawPath(p, path);
            }

            // Status LED top-left: bright green when active, dim red otherwise.
            Color led = active ? Color.FromArgb(120, 255, 120) : Color.FromArgb(90, 40, 40);
            if (!Enabled) led = Color.Silver;
            using (SolidBrush lb = new SolidBrush(led))
                g.FillEllipse(lb, 6, 6, 7, 7);

            Color textColor = !Enabled ? Color.Gray : (active ? ActiveTextColor : InactiveTextColor);
            // centered main text
            Rectangle textRect = new Rectangle(2, 2, Width - 4, string.IsNullOrEmpty(SubText) ? Height - 4 : Height / 2 + 4);
            // With SubText the main label is bottom-aligned in the top Height/2+4 pixels so it
            // sits just above the second line; at height 40 that is a 24-pixel label area, with
            // the sub-line at y=24 and 14 pixels high.
            TextRenderer.DrawText(g, Text, Font, textRect, textColor,
                TextFormatFlags.HorizontalCenter | (string.IsNullOrEmpty(SubText) ? TextFormatFlags.VerticalCenter : TextFormatFlags.Bottom) |
                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            if (!string.IsNullOrEmpty(SubText))
            {
                // The second line is 1.5 points smaller than the main font but never below 6.5, so
                // the default 8.25 becomes 6.75.
                using (Font sub = new Font(Font.FontFamily, Math.Max(6.5f, Font.Size - 1.5f), FontStyle.Regular))
                    TextRenderer.DrawText(g, SubText, sub, new Rectangle(2, Height / 2 + 4, Width - 4, Height / 2 - 6),
                        textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
            }

            // Badge: small marker top-right, drawn separately from the main text.
            if (!string.IsNullOrEmpty(Badge))
            {
                using (Font badgeFont = new Font("Microsoft Sans Serif", 8f, FontStyle.Bold))
                using (SolidBrush bb = new SolidBrush(BadgeColor))
                {
                    SizeF sz = g.MeasureString(Badge, badgeFont);
                    // Measuring the badge first lets it be right-aligned 5 pixels from the right
                    // edge, whatever its length.
                    g.DrawString(Badge, badgeFont, bb, Width - sz.Width - 5, 3);
                }
            }
        }
    }
}
