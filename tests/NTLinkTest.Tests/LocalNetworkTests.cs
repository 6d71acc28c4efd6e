/*
 * Checks LocalNetwork.Collect against the lab's connection and against an English netsh listing
 * whose folder is chosen through NETSH_DIR, then passes the collected info on to
 * WifiScanner.Survey and Analyzer.Evaluate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TalteRio.Tests
{
    public class LocalNetworkTests
    {
        [Fact]
        public void CollectsTheLabConnectionAndItsWifi()
        {
            // Called with true, Collect fills PublicIp and PublicOrg, unlike the call with false
            // in the next test, which gets an empty PublicIp.
            LocalInfo li = LocalNetwork.Collect(true);
            Assert.Equal(Lab.Gateway, li.Gateway.ToString());
            Assert.Contains(li.DnsServers, a => a.ToString() == "203.0.113.5");
            Assert.Equal("2001:db8:50::10", li.Ipv6);
            Assert.True(li.Ipv6Any);
            Assert.Contains("192.168.50.0", li.RouteTable);
            Assert.Equal("192.168.50.10", li.PublicIp);
            Assert.Equal("AS64500 Lab Telecom", li.PublicOrg);

            // The netsh stand-in's adapter has the MAC of the PC's card: the connection is Wi-Fi.
            Assert.True(li.HasWifiAdapter);
            Assert.True(li.Wifi);
            Assert.Equal("Wi-Fi", li.ConnectionType);
            Assert.Equal("CasaLab", li.WifiSsid);
            Assert.Equal(78, li.WifiSignal);
            // The receive rate keeps a comma as its decimal mark.
            Assert.Equal("72,2", li.WifiRx);
            Assert.Contains(li.Rows(), r => r[0] == "Rede Wi-Fi (SSID)" && r[1] == "CasaLab");

            // The survey finds the own network on channel 6 and an Own5 entry, and suggests a
            // channel above zero.
            WifiSurvey w = WifiScanner.Survey(li);
            Assert.NotNull(w.Own);
            Assert.Equal(6, w.Own.Channel);
            Assert.NotNull(w.Own5);
            Assert.True(w.Suggested > 0);

            Diagnosis d = new Diagnosis(new DiagnosisOptions()) { Local = li, Wifi = w };
            // The findings must name the CasaLab_5G network and the suggested channel in their
            // Wi-Fi text.
            List<Finding> f = Analyzer.Evaluate(d, null);
            Assert.Contains(f, x => x.Area == "Wi-Fi" && x.Text.Contains("CasaLab_5G"));
            Assert.Contains(f, x => x.Area == "Wi-Fi" && x.Text.Contains("o canal " + w.Suggested + " está mais livre"));
        }

        [Fact]
        public void EnglishNetshAndADisconnectedAdapterMeanCable()
        {
            string old = Environment.GetEnvironmentVariable("NETSH_DIR");
            string dir = Path.Combine(Path.GetTempPath(), "netsh-en");
            Directory.CreateDirectory(dir);
            // The adapter is listed but disconnected, so its signal is still read while the
            // connection counts as cable.
            File.WriteAllText(Path.Combine(dir, "interfaces.txt"),
                "There is 1 interface on the system:\n    Name                   : Wi-Fi\n    GUID                   : 1\n" +
                "    Physical address       : 02:4c:54:00:00:10\n    State                  : disconnected\n    Signal                 : 40%\n");
            try
            {
                Environment.SetEnvironmentVariable("NETSH_DIR", dir);
                LocalInfo li = LocalNetwork.Collect(false);
                Assert.True(li.HasWifiAdapter);
                Assert.False(li.Wifi);
                Assert.Equal(40, li.WifiSignal);
                Assert.Equal("Cabo (Ethernet)", li.ConnectionType);
                Assert.Equal("", li.PublicIp);
            }
            finally { Environment.SetEnvironmentVariable("NETSH_DIR", old); }
            // A program that cannot be started yields an empty string rather than an exception.
            Assert.Equal("", LocalNetwork.Run("no-such-program", ""));
        }
    }
}
