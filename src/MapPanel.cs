using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NvmeDoctor
{
    // A panel that draws the block-map cells: one solid square per sampled
    // region, coloured by read speed, with double buffering.
    class MapPanel : Panel
    {
        /// <summary>
        /// Total is the expected cell count, so the grid holds its final layout while Cells is
        /// still filling.
        /// </summary>
        public int Total;
        public bool Active;
        /// <summary>
        /// Cell value: 0 not read, positive read or write speed, -1 a problem area (read or write
        /// error), -2 a problem area rewritten that the final scan rechecks.
        /// </summary>
        public List<double> Cells = new List<double>();

        public MapPanel()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker when the panel is
            // repainted during a scan.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Console;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Console);
            int n = Math.Max(Total, Cells.Count);
            if (n == 0) return;

            // Typical read speed over the whole drive: marks fast and slow regions.
            var vals = new List<double>();
            foreach (double v in Cells) if (v > 0) vals.Add(v);
            vals.Sort();
            // Median of positive speeds only, so unread and failed cells do not pull it down.
            double med = vals.Count > 0 ? vals[vals.Count / 2] : 0;

            int avW = Math.Max(10, ClientSize.Width - 8);
            int avH = Math.Max(10, ClientSize.Height - 8);
            // size the tiles so the whole drive fits in this area, square cells packed in rows
            int cell = (int)Math.Max(3, Math.Floor(Math.Sqrt((double)avW * avH / n)));
            // The square-root estimate ignores the part-filled last column and row; shrink until
            // the rows really fit.
            while (cell > 3 && (n + avW / cell - 1) / (avW / cell) * cell > avH) cell--;
            int cols = Math.Max(1, avW / cell);

            using (var bPending = new SolidBrush(Theme.Raised))
            using (var bGood = new SolidBrush(Theme.Accent))
            using (var bSlow = new SolidBrush(Theme.Amber))
            using (var bBad = new SolidBrush(Theme.Red))
            using (var bRewritten = new SolidBrush(Color.FromArgb(60, 150, 230)))
            using (var penProblem = new Pen(Color.White, 2f))
            using (var penRewritten = new Pen(Color.FromArgb(190, 225, 255), 2f))
            using (var penHead = new Pen(Color.White, 1f))
            {
                for (int i = 0; i < n; i++)
                {
                    int x = 4 + (i % cols) * cell;
                    int y = 4 + (i / cols) * cell;
                    // Rows that would cross the bottom edge are skipped, so at the 3 px minimum
                    // the tail of a large drive is not drawn.
                    if (y + cell > avH + 4) break; // no room left in the panel
                    Brush b = bPending;
                    int emph = 0; // 1 = problem, 2 = rewritten, 3 = scan head
                    if (i < Cells.Count)
                    {
                        double v = Cells[i];
                        if (v == 0) b = bPending;
                        else if (v <= -1.5) { b = bRewritten; emph = 2; }   // rewritten, recheck
                        else if (v < 0) { b = bBad; emph = 1; }      // problem area
                        else if (med > 0 && v < med * 0.25) b = bSlow; // notably slower than typical read speed
                        else b = bGood;
                    }
                    else if (Active && i == Cells.Count) emph = 3;
                    g.FillRectangle(b, x, y, cell - 1, cell - 1);
                    // Outlines are drawn only when cells are at least 5 px, otherwise the border
                    // would cover the fill.
                    if (emph > 0 && cell >= 5)
                        g.DrawRectangle(emph == 2 ? penRewritten : (emph == 1 ? penProblem : penHead), x, y, cell - 2, cell - 2);
                }
            }

        }
    }
}
