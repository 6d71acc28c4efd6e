/*
 * Draws a Wi-Fi channel chart from the Survey field: a 2.4 GHz band in the top half and a 5 GHz
 * band in the bottom half, each with signal percentage on the vertical axis. OnPaint chooses the
 * channel axis for each band and calls Plot twice. Plot draws the grid, the channel numbers, one
 * shape per network and at most one label per channel. If Survey is null or has no networks, a
 * centred message is drawn instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalteRio
{
    // Gráfico de canais da rede Wi-Fi.
    internal sealed class ChannelChart : Panel
    {
        /// <summary>
        /// Read on every repaint. Callers must call Invalidate after replacing it, because nothing
        /// here watches for changes.
        /// </summary>
        public WifiSurvey Survey;

        public ChannelChart()
        {
            // Double buffering avoids flicker from the many fills. ResizeRedraw is needed because
            // every position is computed from the current size.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            if (Survey == null || Survey.Networks.Count == 0)
            {
                // A null survey shows a fixed hint. An existing survey with no networks shows its
                // Error text.
                string message = Survey == null
                    ? "A análise do Wi-Fi aparece no início do teste (computadores com placa Wi-Fi)."
                    : Survey.Error;
                TextRenderer.DrawText(g, message, Theme.Base, ClientRectangle, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }

            // The height minus a gap of S(10) is split equally. At 410 px with S as identity, each
            // band is 200 px and the second band starts at 210.
            int half = (Height - Theme.S(10)) / 2;
            var channels5 = new List<int>();
            foreach (WifiNetwork network in Survey.Networks)
            {
                // The 5 GHz axis holds every channel used by a network that is neither 2.4 nor 6
                // GHz, plus the WifiSurvey.Channels5 list, without duplicates and sorted
                // ascending.
                if (!network.Is24 && !network.Is6 && network.Channel > 0 && !channels5.Contains(network.Channel))
                    channels5.Add(network.Channel);
            }
            foreach (int channel in WifiSurvey.Channels5)
            {
                if (!channels5.Contains(channel))
                    channels5.Add(channel);
            }
            channels5.Sort();

            var channels24 = new List<int>();
            // The 2.4 GHz axis is always the fixed channels 1 to 13.
            for (int channel = 1; channel <= 13; channel++)
                channels24.Add(channel);

            Plot(g, new Rectangle(0, 0, Width, half), "2,4 GHz", channels24, true);
            Plot(g, new Rectangle(0, half + Theme.S(10), Width, half), "5 GHz", channels5, false);
        }

        private void Plot(Graphics g, Rectangle area, string title, List<int> channels, bool b24)
        {
            Func<int, int> s = Theme.S;
            // The inner plot leaves 48 px on the left for the percent labels, 30 px on top for the
            // title, and room below for the channel numbers.
            Rectangle plot = new Rectangle(area.Left + s(48), area.Top + s(30),
                area.Width - s(70), area.Height - s(58));

            TextRenderer.DrawText(g, title, Theme.Bold, new Point(area.Left + s(16), area.Top + s(6)), Theme.Navy800);

            using (Pen gridPen = new Pen(Theme.Line) { DashStyle = DashStyle.Dash })
            {
                for (int marker = 0; marker <= 4; marker++)
                {
                    // Five dashed lines mark 0, 25, 50, 75 and 100 percent, from the bottom up.
                    float y = plot.Bottom - plot.Height * marker / 4f;
                    g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                    string label = (marker * 25) + "%";
                    Size size = TextRenderer.MeasureText(label, Theme.Small);
                    TextRenderer.DrawText(g, label, Theme.Small,
                        new Point(plot.Left - size.Width - s(4), (int)y - size.Height / 2), Theme.Muted);
                }
            }

            float slot;              // largura de um canal no data space
            Func<int, float> slotX;  // centro do canal, em pixels
            if (b24)
            {
                // The 2.4 GHz width is split into 16 slots, and channel c is centred at c + 1.5
                // slots. On a 320 px plot, a slot is 20 px and channel 1 sits 50 px from the left.
                slot = plot.Width / 16f;
                slotX = channel => plot.Left + slot * (channel + 1.5f);
            }
            else
            {
                // Each 5 GHz channel gets an equal slot, placed by its index in the sorted list.
                // Max(1, …) prevents division by zero. With 20 channels on 400 px, the third
                // channel is centred at 50 px.
                slot = (float)plot.Width / Math.Max(1, channels.Count);
                slotX = channel => plot.Left + slot * (channels.IndexOf(channel) + 0.5f);
            }

            // The own network's channel is used only when that network is on this band and not on
            // 6 GHz. Otherwise -1 matches no channel.
            int own = Survey.Own != null && Survey.Own.Is24 == b24 && !Survey.Own.Is6 ? Survey.Own.Channel : -1;
            foreach (int channel in channels)
            {
                // The own channel is blue. The suggested channel is highlighted only when the own
                // network is on this same band.
                Color color = channel == own ? Theme.Blue500
                    : channel == Survey.Suggested && Survey.Own != null && Survey.Own.Is24 == b24 ? Theme.Up
                    : Theme.Muted;
                string text = channel.ToString();
                Size size = TextRenderer.MeasureText(text, channel == own ? Theme.Bold : Theme.Small);
                TextRenderer.DrawText(g, text, channel == own ? Theme.Bold : Theme.Small,
                    new Point((int)(slotX(channel) - size.Width / 2), plot.Bottom + s(4)), color);
            }

            var networks = new List<WifiNetwork>();
            foreach (WifiNetwork network in Survey.Networks)
            {
                // A network is kept only if it is in this band, not on 6 GHz and has a positive
                // channel. For 5 GHz, its channel must also be on the axis.
                if (network.Is24 != b24 || network.Is6 || network.Channel <= 0)
                    continue;
                if (!b24 && !channels.Contains(network.Channel))
                    continue;
                networks.Add(network);
            }
            // Sorting false before true puts the own network last, so it is painted over the
            // others.
            networks.Sort((a, b) => a.Own.CompareTo(b.Own));

            // Rede que leva o rótulo em cada canal e quantidade de redes por canal.
            var stronger = new Dictionary<int, WifiNetwork>();
            var count = new Dictionary<int, int>();
            foreach (WifiNetwork network in networks)
            {
                int n;
                count.TryGetValue(network.Channel, out n);
                count[network.Channel] = n + 1;
                WifiNetwork current;
                // Picks the label holder for each channel: the first network seen, replaced by the
                // own network or by a stronger signal. A network never replaces the own network.
                if (!stronger.TryGetValue(network.Channel, out current)
                    || network.Own
                    || (!current.Own && network.Signal > current.Signal))
                {
                    stronger[network.Channel] = network;
                }
            }

            foreach (WifiNetwork network in networks)
            {
                float center = slotX(network.Channel);
                // Signal is clamped to 0–100 and mapped to height. A signal of 75 reaches the
                // three-quarter grid line.
                float top = plot.Bottom - plot.Height * Math.Min(100, Math.Max(0, network.Signal)) / 100f;
                // A 2.4 GHz network is a trapezoid reaching 2 slots on each side of its centre. A
                // 5 GHz network is a bar 0.84 slots wide.
                float halfW = b24 ? slot * 2f : slot * 0.42f;

                PointF[] shape = b24
                    ? new[]
                    {
                        new PointF(center - halfW, plot.Bottom),
                        new PointF(center - halfW * 0.55f, top),
                        new PointF(center + halfW * 0.55f, top),
                        new PointF(center + halfW, plot.Bottom),
                    }
                    : new[]
                    {
                        new PointF(center - halfW, plot.Bottom),
                        new PointF(center - halfW, top),
                        new PointF(center + halfW, top),
                        new PointF(center + halfW, plot.Bottom),
                    };

                Color color = network.Own ? Theme.Cyan400 : network.SameNetwork ? Theme.Navy700 : Theme.Muted;
                // The own network is filled much more opaquely (alpha 110) than the others (alpha
                // 35).
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(network.Own ? 110 : 35, color)))
                    g.FillPolygon(fill, shape);
                using (Pen stroke = new Pen(color, network.Own ? s(2) : 1))
                    g.DrawLines(stroke, shape);

                // Only the chosen network of each channel is labelled, and a weak signal below
                // HearThreshold is labelled only if it is the own network.
                if (!ReferenceEquals(stronger[network.Channel], network))
                    continue;
                if (network.Signal < WifiSurvey.HearThreshold && !network.Own)
                    continue;

                string label = network.Ssid.Length > 0 ? network.Ssid : "(oculta)";
                // Names longer than 18 characters keep 17 characters plus an ellipsis.
                if (label.Length > 18)
                    label = label.Substring(0, 17) + "…";
                // Adds the number of other networks on the same channel. Three networks give "+2".
                if (count[network.Channel] > 1)
                    label += " +" + (count[network.Channel] - 1);
                Size size = TextRenderer.MeasureText(label, network.Own ? Theme.Bold : Theme.Small);
                TextRenderer.DrawText(g, label, network.Own ? Theme.Bold : Theme.Small,
                    new Point((int)(center - size.Width / 2), (int)top - size.Height),
                    network.Own ? Theme.Navy800 : Theme.Muted);
            }
        }
    }
}
