/*
 * Opens MainForm and a LatencyChart on Lab.Ui's STA thread and checks them through their controls
 * and drawn pixels. Each nav button must select its own tab page and be the only one marked
 * selected. Every page must paint, and each chart target must leave a line of its own colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace TalteRio.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Walks child controls depth first, each parent before its children, so controls nested in
        /// panels are found too.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in All(x)) yield return y;
            }
        }

        [Fact]
        public void StartsWithEveryPageAndTheNavButtonsSwitchThem()
        {
            Lab.Ui(delegate
            {
                using (MainForm f = new MainForm(new string[0]))
                {
                    f.Show();
                    Application.DoEvents();
                    TabControl tabs = All(f).OfType<TabControl>().Single();
                    List<NavButton> nav = All(f).OfType<NavButton>().ToList();
                    Assert.Equal(new[] { "Diagnóstico", "Ping", "Rota (MTR)", "Wi-Fi", "DNS e sites", "Rede local", "Opções" }, nav.Select(b => b.Text).ToArray());
                    // Clicking from the last page down means no check passes just because the
                    // first page was selected at start.
                    for (int i = nav.Count - 1; i >= 0; i--)
                    {
                        // OnClick is non-public, so it is raised through Lab.Call just as a click
                        // would raise it.
                        Lab.Call(nav[i], "OnClick", EventArgs.Empty);
                        Assert.Equal(i, tabs.SelectedIndex);
                        Assert.Equal(new[] { i }, Enumerable.Range(0, nav.Count).Where(k => nav[k].Selected).ToArray());
                        // Painting each page to a bitmap makes any drawing exception fail the test
                        // through Lab.Ui.
                        using (Bitmap b = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                            f.DrawToBitmap(b, new Rectangle(Point.Empty, f.ClientSize));
                    }
                    Assert.StartsWith("NT LinkTest 1.0.0 - ", f.Text);
                }
            });
        }

        [Fact]
        public void LatencyChartDrawsALineForEachTarget()
        {
            Lab.Ui(delegate
            {
                List<Target> targets = new List<Target>();
                for (int k = 0; k < 2; k++)
                {
                    Target t = new Target { Host = "t" + k, Ip = IPAddress.Loopback };
                    // Target 0 sits at 20 ms and target 1 at 60 ms, each with one loss at sample
                    // 15.
                    for (int i = 0; i < 30; i++) t.AddSample(DateTime.Now.AddSeconds(i), i == 15 ? -1 : 20 + 40 * k);
                    targets.Add(t);
                }
                using (LatencyChart c = new LatencyChart { Width = 600, Height = 300, Targets = targets })
                using (Bitmap b = new Bitmap(600, 300))
                {
                    c.DrawToBitmap(b, new Rectangle(0, 0, 600, 300));
                    for (int k = 0; k < 2; k++)
                    {
                        Color want = LatencyChart.ColorOf(k, targets[k]);
                        // The line of target k runs across the middle of the plot.
                        bool found = false;
                        for (int y = 30; y < 270 && !found; y++)
                        {
                            Color p = b.GetPixel(200, y);
                            // A summed RGB difference under 40 counts as a match, which allows for
                            // blended edge pixels.
                            found = Math.Abs(p.R - want.R) + Math.Abs(p.G - want.G) + Math.Abs(p.B - want.B) < 40;
                        }
                        Assert.True(found, "no line for target " + k);
                    }
                }
            });
        }
    }
}
