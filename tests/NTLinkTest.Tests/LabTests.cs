/*
 * Drives MainForm end to end inside the lab. One run is started with --auto and writes its reports
 * and screenshots to a folder. Another works the window's private checkboxes, methods and buttons
 * through Lab's reflection helpers. Two smaller tests call SpeedTest and the config loading
 * directly. Window code runs on Lab.Ui's STA thread, which the clipboard calls also need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TalteRio.Tests
{
    /// <summary>Whole jobs of the window against the lab, started the way the user starts them.</summary>
    public class LabTests
    {
        /// <summary>
        /// Takes the 23-character verification code of hex digits and dashes, with or without the
        /// HTML code tag. A missing code yields an empty string, which the tests reject.
        /// </summary>
        static string Code(string text) { return Regex.Match(text, "Código de verificação: (?:<code>)?([0-9A-F-]{23})").Groups[1].Value; }

        [Fact]
        public void AutoRunTestsEveryPhaseAndLeavesTheReportAndScreenshots()
        {
            string dir = Path.Combine(Path.GetTempPath(), "auto-" + Guid.NewGuid().ToString("N"));
            // Application.Run returns only when the form closes, so the auto run must finish and
            // close on its own before the files are checked.
            Lab.Ui(delegate { Application.Run(new MainForm(new[] { "--auto", "12", "--out", dir })); });

            Assert.False(File.Exists(Path.Combine(dir, "erro.txt")));
            for (int i = 0; i < 7; i++) Assert.True(File.Exists(Path.Combine(dir, "tela" + i + ".png")));
            string txt = File.ReadAllText(Directory.GetFiles(dir, "Teste_*.txt").Single());
            string html = File.ReadAllText(Directory.GetFiles(dir, "Teste_*.html").Single());
            Assert.Equal(Code(txt), Code(html));
            Assert.NotEqual("", Code(txt));

            // The config's settings sent the public DNS test to the lab's servers.
            Assert.Matches(@"203\.0\.113\.53 +Google Public DNS.*falhas 0/6", txt);
            Assert.Matches(@"203\.0\.113\.5 +DNS da conexão.*falhas 0/6", txt);
            Assert.Matches(@"Download: [0-9,]+ [GM]bps +Upload: [0-9,]+ [GM]bps", txt);
            Assert.Matches(@"IPv6 público: +sim \(2001:db8:50::10\)", txt);
            Assert.Contains("HTTPS por IPv6:", txt);
            Assert.Contains("Google (IPv6) [2001:db8:113::8888]", txt);
            Assert.Contains("ROTA (MTR) ATÉ Google [203.0.113.8]", txt);
            Assert.Contains("bng1.operadora.example [100.64.10.1]", txt);
            // One " OK  DNS " line per entry of SiteProbe.Sites means every site passed.
            Assert.Equal(SiteProbe.Sites.Length, Regex.Matches(txt, @" OK  DNS ").Count);
            Assert.Contains("<td>Operadora / provedor</td><td>Lab Telecom</td>", html);
            Assert.Contains("AS64500 Lab Telecom", html);
            Assert.Matches(@"RESULTADO: \S.*\n  \[", txt);
        }

        [Fact]
        public void ButtonsAfterATestCopyTheSummaryAndRouteAndOpenTheReportsFolder()
        {
            Lab.Ui(delegate
            {
                using (MainForm f = new MainForm(new string[0]))
                {
                    f.Show();
                    foreach (string chk in new[] { "chkDns", "chkSites", "chkSpeed", "chkIpv6", "chkWifi", "chkPublic" })
                        Lab.Field<CheckBox>(f, chk).Checked = false;
                    Lab.Call(f, "StartDiagnosis", 4);
                    // btnReport becoming enabled is taken as the sign that the run has ended.
                    Assert.True(Lab.Pump(() => Lab.Field<Button>(f, "btnReport").Enabled, 40));

                    Lab.Call(f, "CopySummary");
                    string summary = Clipboard.GetText();
                    Assert.StartsWith(new string('=', 78), summary);
                    Assert.NotEqual("", Code(summary));

                    Lab.Call(f, "CopyMtr");
                    // The route text starts with its title line, then CRLF and a column header
                    // with # and Host.
                    Assert.Matches(@"^Rota \(MTR\) até Google \[203\.0\.113\.8\][^\n]*\r\n +# +Host", Clipboard.GetText());
                    Assert.Contains("gateway.lan [192.168.50.1]", Clipboard.GetText());

                    string log = Path.Combine(Environment.GetEnvironmentVariable("LAB") ?? "/tmp/ntlab", "explorer.log");
                    // The log may already hold earlier entries, so the check waits for it to grow
                    // past its length from before the call.
                    long before = File.Exists(log) ? new FileInfo(log).Length : 0;
                    Lab.Call(f, "OpenReportsFolder");
                    Assert.True(Lab.Pump(() => File.Exists(log) && new FileInfo(log).Length > before, 10));
                    Assert.Contains(MainForm.ReportsFolder, File.ReadAllText(log));

                    // A run started with 0 is stopped after 2 s of pumping, and btnStart enabled
                    // again shows the stop took effect.
                    Lab.Call(f, "StartDiagnosis", 0);
                    Lab.Pump(() => false, 2);
                    Lab.Call(f, "StopDiagnosis");
                    Assert.True(Lab.Pump(() => Lab.Field<Button>(f, "btnStart").Enabled, 10));
                }
            });
        }

        [Fact]
        public void LibreSpeedServerMeasuresBothWays()
        {
            SpeedResult r = new SpeedResult();
            SpeedTest.Run(r, "http://speed.lab.example/backend", () => false);
            Assert.Equal("speed.lab.example (LibreSpeed)", r.Server);
            Assert.True(r.DownMbps > 0 && r.UpMbps > 0, r.Error);
        }

        [Fact]
        public void ConfigKeysReplaceThePublicServersAndAbsentKeysLeaveThem()
        {
            string old = Environment.GetEnvironmentVariable("TALTERIO_CONFIG");
            string[][] dns = DnsProbe.PublicServers, v6 = Ipv6Probe.Targets;
            string file = Path.Combine(Path.GetTempPath(), "keys-config.ini");
            try
            {
                Environment.SetEnvironmentVariable("TALTERIO_CONFIG", file);
                // The value holds a literal backslash-n, and the single expected entry shows that
                // the # part after it adds no server while the two spaces split address from name.
                File.WriteAllText(file, "dns_publicos=10.9.9.9  Outro DNS\\n# comentário\r\n");
                Lab.Ui(delegate { new MainForm().Dispose(); });
                Assert.Equal(new[] { new[] { "10.9.9.9", "Outro DNS" } }, DnsProbe.PublicServers);
                // Assert.Same checks the very array instance, so an absent key must not rebuild
                // the IPv6 list.
                Assert.Same(v6, Ipv6Probe.Targets);

                File.WriteAllText(file, "");
                Lab.Ui(delegate { new MainForm().Dispose(); });
                // An empty file leaves the earlier value in place instead of restoring defaults,
                // which is why finally puts the saved arrays and variable back.
                Assert.Equal("10.9.9.9", DnsProbe.PublicServers[0][0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TALTERIO_CONFIG", old);
                DnsProbe.PublicServers = dns; Ipv6Probe.Targets = v6;
            }
        }
    }
}
