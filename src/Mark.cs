/*
 * Shows the pointer mark as a borderless, red, topmost window that does not take focus when it
 * appears. Put maps the phone's 0 to 1 coordinates into a target rectangle. It then clips the
 * window to an arrow shape in arrow mode, or stretches it into a thin bar from the left edge in
 * page mode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaneTix
{
    /// <summary>
    /// スマホでなぞったところに出す赤い印。枠のない最前面の小さな窓で、フォーカスを取らない。
    /// </summary>
    internal class Mark : Form
    {
        /// <summary>矢印の形（先が左上）</summary>
        readonly GraphicsPath arrow = new GraphicsPath();

        public Mark()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Red;
            // The tip is at (0, 0), and the points reach x 22 and y 30, which fits the 23 by 31
            // bounds Put gives the arrow.
            arrow.AddPolygon(new[]
            {
                new Point(0, 0), new Point(0, 26), new Point(7, 19), new Point(12, 30),
                new Point(17, 28), new Point(12, 17), new Point(22, 17),
            });
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // These styles keep the mark from taking focus even when clicked, and keep it off
                // the Alt+Tab list.
                p.ExStyle |= 0x08000000 | 0x80; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                return p;
            }
        }

        /// <summary>
        /// r の中の (x, y)（0〜1）に印を出す。mode は arrow＝矢印、page＝ページの左端から走る線。
        /// </summary>
        public void Put(Rectangle r, double x, double y, string mode)
        {
            // Example: for r at (0, 0), 1920 by 1080, with x 0.5 and y 0.25, px is 960 and py is
            // 270. The casts truncate toward zero.
            int px = r.Left + (int)(x * r.Width), py = r.Top + (int)(y * r.Height);
            if (mode == "page")
            {
                // Setting Region disposes the old one, so the arrow is made anew when it comes back.
                Region = null;
                // The bar runs from the left edge to px and is 6 pixels high, centred on py. Its
                // width is at least 1, so x = 0 still shows a sliver.
                Bounds = new Rectangle(r.Left, py - 3, Math.Max(px - r.Left, 1), 6);
            }
            else
            {
                if (Region == null) Region = new Region(arrow);
                Bounds = new Rectangle(px, py, 23, 31);
            }
            // Show runs only once; after that, moving Bounds is enough, and Invalidate repaints.
            if (!Visible) Show();
            Invalidate();
        }
    }
}
