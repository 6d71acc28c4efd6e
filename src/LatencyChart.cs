/*
 * Paints a live latency chart for the targets in Targets. Each repaint takes a snapshot of every
 * target's samples, finds the shared time range and the highest RTT, and then draws the legend,
 * the dashed value grid, the start and end times and one line per target. The list index gives
 * each target its color, so ColorOf keeps the chart and the ping grid in step. A lost sample (RTT
 * below zero) leaves a red tick at the base and breaks that target's line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalteRio
{
    // Gráfico da latência de cada destino ao longo do teste, com os pacotes perdidos marcados.
    internal sealed class LatencyChart : Panel
    {
        /// <summary>
        /// The caller fills this list, and it is read again on every paint; a target's position in
        /// it decides its color.
        /// </summary>
        public List<Target> Targets = new List<Target>();

        /// <summary>
        /// The colors repeat in a cycle: with eight entries, the ninth target gets the first color
        /// again.
        /// </summary>
        static readonly Color[] Palette =
        {
            Theme.Navy700, Theme.Cyan400, Color.FromArgb(0x7c, 0x3a, 0xed), Color.FromArgb(0xd9, 0x77, 0x06),
            Color.FromArgb(0x16, 0xa3, 0x4a), Color.FromArgb(0xdb, 0x27, 0x77), Theme.Blue500, Color.FromArgb(0x64, 0x74, 0x8b)
        };

        public LatencyChart()
        {
            // ResizeRedraw repaints the whole panel on resize because every position is derived
            // from Width and Height; double buffering keeps those full repaints from flickering.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        /// <summary>Cor da linha do destino na posição index; a mesma da amostra na grade de ping.</summary>
        public static Color ColorOf(int index, Target t)
        {
            // Example: index 9 with eight colors gives 9 % 8 = 1, which is the second color.
            return Palette[index % Palette.Length];
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            Func<int, int> s = Theme.S;

            var series = new List<List<Sample>>();
            // These start at the extremes; if no target has a sample, first stays at MaxValue and
            // the placeholder text is drawn.
            DateTime first = DateTime.MaxValue, last = DateTime.MinValue;
            int max = 0;
            foreach (Target t in Targets)
            {
                // A target without an address still adds an empty list, so series[i] stays aligned
                // with Targets[i] and its color.
                List<Sample> ss = t.Ip != null ? t.SamplesSnapshot() : new List<Sample>();
                series.Add(ss);
                foreach (Sample x in ss)
                {
                    if (x.Time < first) first = x.Time;
                    if (x.Time > last) last = x.Time;
                    // max starts at 0, so lost samples with RTT -1 never pull it down.
                    max = Math.Max(max, x.Rtt);
                }
            }
            if (first == DateTime.MaxValue)
            {
                TextRenderer.DrawText(g, "O gráfico da latência aparece quando o ping começa.", Theme.Base, ClientRectangle, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }

            // Margins: 60 on the left for value labels, 34 at the top for the legend, 20 on the
            // right, and 28 below for the time labels.
            Rectangle plot = new Rectangle(s(60), s(34), Width - s(80), Height - s(62));
            if (plot.Width <= 0 || plot.Height <= 0) return;
            // The highest RTT gets 10% of headroom before ReportBuilder.Nice rounds it to the top
            // of the scale.
            double top = ReportBuilder.Nice(max * 1.1);
            // Span is at least one second, so a single sample or samples at the same instant don't
            // divide by zero; they sit on the left edge.
            double span = Math.Max(1, (last - first).TotalSeconds);

            // Legenda: um traço com a cor de cada destino.
            int lx = plot.Left;
            for (int i = 0; i < Targets.Count; i++)
            {
                using (SolidBrush b = new SolidBrush(ColorOf(i, Targets[i])))
                    g.FillRectangle(b, lx, s(12), s(14), s(4));
                Size size = TextRenderer.MeasureText(Targets[i].Label, Theme.Small);
                TextRenderer.DrawText(g, Targets[i].Label, Theme.Small, new Point(lx + s(18), s(6)), Theme.Ink);
                // The next legend entry starts after this label's measured width plus room for the
                // next color dash.
                lx += size.Width + s(34);
            }

            using (Pen grid = new Pen(Theme.Line) { DashStyle = DashStyle.Dash })
                for (int m = 0; m <= 4; m++)
                {
                    // Five lines, m = 0 to 4. Example: with top 50 the labels read 0, 12.5, 25,
                    // 37.5 and 50 ms, formatted with Fmt.Br.
                    float y = plot.Bottom - plot.Height * m / 4f;
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string label = (top * m / 4).ToString("0.#", Fmt.Br) + " ms";
                    Size size = TextRenderer.MeasureText(label, Theme.Small);
                    TextRenderer.DrawText(g, label, Theme.Small, new Point(plot.Left - size.Width - s(4), (int)y - size.Height / 2), Theme.Muted);
                }
            TextRenderer.DrawText(g, first.ToString("HH:mm:ss"), Theme.Small, new Point(plot.Left, plot.Bottom + s(6)), Theme.Muted);
            string end = last.ToString("HH:mm:ss");
            TextRenderer.DrawText(g, end, Theme.Small, new Point(plot.Right - TextRenderer.MeasureText(end, Theme.Small).Width, plot.Bottom + s(6)), Theme.Muted);

            for (int i = 0; i < series.Count; i++)
            {
                Color color = ColorOf(i, Targets[i]);
                var line = new List<PointF>();
                using (Pen pen = new Pen(color, s(2)) { LineJoin = LineJoin.Round })
                using (Pen lost = new Pen(Color.FromArgb(160, Theme.Down), s(2)))
                {
                    foreach (Sample x in series[i])
                    {
                        // Example: over a 60 s span, a sample at 30 s on a 600 px plot lands 300
                        // px right of plot.Left.
                        float px = plot.Left + (float)((x.Time - first).TotalSeconds / span * plot.Width);
                        if (x.Rtt < 0)
                        {
                            // Perda: traço vermelho na base e a linha interrompida.
                            g.DrawLine(lost, px, plot.Bottom, px, plot.Bottom - s(10));
                            // A loss draws the points collected so far; Draw empties the list, so
                            // the line picks up again at the next reply.
                            Draw(g, pen, line);
                            continue;
                        }
                        // RTT is capped at top so a spike stays on the upper edge. Example: RTT
                        // 25, top 50, height 200 gives a point 100 px above the bottom.
                        line.Add(new PointF(px, plot.Bottom - (float)(Math.Min(x.Rtt, top) / top * plot.Height)));
                    }
                    // Draws the last segment after the final loss.
                    Draw(g, pen, line);
                }
            }
        }

        static void Draw(Graphics g, Pen pen, List<PointF> line)
        {
            // DrawLines needs at least two points, so a segment of one point becomes a 4 px dot;
            // Clear lets the caller reuse the list.
            if (line.Count > 1) g.DrawLines(pen, line.ToArray());
            else if (line.Count == 1) using (SolidBrush b = new SolidBrush(pen.Color)) g.FillEllipse(b, line[0].X - 2, line[0].Y - 2, 4, 4);
            line.Clear();
        }
    }
}
