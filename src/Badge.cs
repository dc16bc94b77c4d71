/*
 * Shows a borderless, topmost badge: a dark rounded rectangle with the Message text centred in
 * white, on a magenta background that the TransparencyKey makes see-through. The caller sets
 * Message, size and location, then shows the form; OnPaint draws everything from the current Width
 * and Height. The window takes the extended styles from CreateParams and shows without activation,
 * so it does not take focus. Once the handle exists, it asks for display affinity, and any
 * exception from that call is ignored.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RendaRio
{
    // does not steal focus and is not capturable
    internal class Badge : Form
    {
        /// <summary>
        /// Only OnPaint reads this field, so a new value appears only after the caller repaints or
        /// reshows the badge.
        /// </summary>
        public string Message = "";

        public Badge()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            DoubleBuffered = true;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // This needs a real window handle, so it runs after base.OnHandleCreated; any
            // exception is swallowed so the badge still shows where the call fails.
            try { NativeMethods.SetWindowDisplayAffinity(Handle, 0x11); }
            catch (Exception) { }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The flags are OR'ed onto the base styles, so the styles WinForms already set are
                // kept.
                cp.ExStyle |= 0x00080000 /*WS_EX_LAYERED*/ | 0x00000080 /*TOOLWINDOW*/ | 0x00000020 /*TRANSPARENT*/ | 0x00000008 /*TOPMOST*/ | 0x08000000 /*NOACTIVATE*/;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Without anti-aliasing, the edge pixels stay either fully dark or exactly magenta, so
            // no blended pink fringe survives the transparency key.
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The corner radius scales with height: for a Height of 60, r is 20 and each corner
            // arc is drawn in a 40 by 40 box.
            int r = Height / 3;
            // Width - 1 and Height - 1 keep the right and bottom arcs inside the client area.
            Rectangle re = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddArc(re.X, re.Y, r * 2, r * 2, 180, 90);
                p.AddArc(re.Right - r * 2, re.Y, r * 2, r * 2, 270, 90);
                p.AddArc(re.Right - r * 2, re.Bottom - r * 2, r * 2, r * 2, 0, 90);
                p.AddArc(re.X, re.Bottom - r * 2, r * 2, r * 2, 90, 90);
                p.CloseFigure();
                using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 40, 48))) g.FillPath(b, p);
            }
            // A pixel-sized font keeps the text at 15 pixels whatever the form font is; the text
            // is centred in the full client rectangle.
            using (Font f = new Font("Yu Gothic UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Message, f, Brushes.White, new RectangleF(0, 0, Width, Height), sf);
        }
    }
}
