// A stand-in for the MRG.Controls.UI LoadingCircle spinner, which no registry serves: a ring of
// spokes that turns while Active.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MRG.Controls.UI
{
    public class LoadingCircle : Control
    {
        private const int SPOKES = 12;

        private readonly Timer m_timer = new Timer { Interval = 80 };
        private int m_position;

        public LoadingCircle()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            m_timer.Tick += (sender, e) =>
            {
                m_position = (m_position + 1) % SPOKES;
                Invalidate();
            };
        }

        /// <summary>
        /// Gets and sets whether the circle turns.
        /// </summary>
        public bool Active
        {
            get
            {
                return m_timer.Enabled;
            }
            set
            {
                m_timer.Enabled = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float outer = Math.Min(Width, Height) / 2f - 3;
            float inner = outer / 2;
            for (int i = 0; i < SPOKES; i++)
            {
                // The spoke at the current position is the darkest; the ones behind it fade.
                int alpha = 40 + 215 * ((i - m_position + SPOKES) % SPOKES) / (SPOKES - 1);
                double angle = 2 * Math.PI * i / SPOKES;
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);
                using (var pen = new Pen(Color.FromArgb(alpha, ForeColor), 3) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    e.Graphics.DrawLine(pen, Width / 2f + inner * cos, Height / 2f + inner * sin, Width / 2f + outer * cos, Height / 2f + outer * sin);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
