/*
 * Gathers what the machine knows about its own network into a LocalInfo. Collect scans the
 * interfaces that are up and takes the first one with an IPv4 gateway as the connection, then
 * reads DNS, addresses and IPv6 gateways from it. It then stores the output of netsh and route
 * through Run, lets ReadWifi parse the Wi-Fi text (which can switch the connection type to Wi-Fi),
 * and can also fetch the public IP and provider as JSON. Rows turns the result into label and
 * value pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace TalteRio
{
    /// <summary>O que o computador sabe da própria rede: conexão, endereços, Wi-Fi e IP público.</summary>
    public sealed class LocalInfo
    {
        /// <summary>
        /// Stays null when no up interface has an IPv4 gateway; Rows then shows "nenhum".
        /// </summary>
        public IPAddress Gateway;
        public readonly List<IPAddress> DnsServers = new List<IPAddress>();
        public string Computer = "", ConnectionType = "", Ipv4 = "";
        public string Ipv6 = "", Ipv6Gateway = "";
        /// <summary>
        /// Set by any interface that is up and not loopback, not only by the connection.
        /// </summary>
        public bool Ipv6Any;
        /// <summary>
        /// HasWifiAdapter means a Wi-Fi adapter exists; Wifi means the gateway connection actually
        /// goes through it.
        /// </summary>
        public bool HasWifiAdapter, Wifi;
        public string WifiSsid = "", WifiBssid = "", WifiRx = "", WifiTx = "", WifiRaw = "";
        /// <summary>
        /// -1 means no signal line was parsed; Rows then leaves the value empty.
        /// </summary>
        public int WifiSignal = -1;
        public string RouteTable = "";
        public string PublicIp = "", PublicOrg = "";

        /// <summary>Item e valor da página Rede local e do "Ambiente do teste" do relatório.</summary>
        public List<string[]> Rows()
        {
            var dns = new List<string>();
            foreach (IPAddress a in DnsServers) dns.Add(a.ToString());
            var rows = new List<string[]>
            {
                new[] { "Computador", Computer },
                new[] { "Tipo de conexão", ConnectionType },
                new[] { "Endereço IPv4", Ipv4 },
                new[] { "Gateway", Gateway != null ? Gateway.ToString() : "nenhum" },
                new[] { "Servidores DNS", string.Join(", ", dns.ToArray()) },
                new[] { "Endereço IPv6", Ipv6.Length > 0 ? Ipv6 : "nenhum" },
                new[] { "Gateway IPv6", Ipv6Gateway },
            };
            // The Wi-Fi rows appear only when ReadWifi confirmed that the connection runs through
            // Wi-Fi.
            if (Wifi)
            {
                rows.Add(new[] { "Rede Wi-Fi (SSID)", WifiSsid });
                rows.Add(new[] { "BSSID", WifiBssid });
                rows.Add(new[] { "Sinal Wi-Fi", WifiSignal >= 0 ? WifiSignal + "%" : "" });
                // Example: rates 300 and 150 read "300 / 150 Mbps"; with no receive rate the value
                // is empty.
                rows.Add(new[] { "Taxa Wi-Fi", WifiRx.Length > 0 ? WifiRx + " / " + WifiTx + " Mbps" : "" });
            }
            rows.Add(new[] { "IP público", PublicIp });
            rows.Add(new[] { "Provedor", PublicOrg });
            return rows;
        }
    }

    public static class LocalNetwork
    {
        public static LocalInfo Collect(bool publicIp)
        {
            var li = new LocalInfo { Computer = Environment.MachineName };
            NetworkInterface conn = null;
            // Any exception while scanning ends the scan, and whatever was already filled in stays
            // as it is.
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties p = n.GetIPProperties();
                    foreach (UnicastIPAddressInformation u in p.UnicastAddresses)
                        if (u.Address.AddressFamily == AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(u.Address)) li.Ipv6Any = true;
                    // Once the connection is found, later interfaces only feed Ipv6Any.
                    if (conn != null) continue;
                    // A placa que leva o gateway padrão é a conexão.
                    foreach (GatewayIPAddressInformation g in p.GatewayAddresses)
                        if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) { li.Gateway = g.Address; conn = n; break; }
                }
                if (conn != null)
                {
                    IPInterfaceProperties p = conn.GetIPProperties();
                    foreach (IPAddress a in p.DnsAddresses) li.DnsServers.Add(a);
                    var v6 = new List<string>();
                    foreach (GatewayIPAddressInformation g in p.GatewayAddresses)
                        if (g.Address.AddressFamily == AddressFamily.InterNetworkV6) v6.Add(g.Address.ToString());
                    li.Ipv6Gateway = string.Join(", ", v6.ToArray());
                    foreach (UnicastIPAddressInformation u in p.UnicastAddresses)
                    {
                        IPAddress a = u.Address;
                        // Keeps the first IPv4 address of the connection.
                        if (a.AddressFamily == AddressFamily.InterNetwork && li.Ipv4.Length == 0) li.Ipv4 = a.ToString();
                        // Um endereço global vem antes de link-local e ULA.
                        if (a.AddressFamily == AddressFamily.InterNetworkV6 && (li.Ipv6.Length == 0 || (Ipv6Probe.IsGlobal(a) && !IsGlobalText(li.Ipv6))))
                            li.Ipv6 = a.ToString();
                    }
                    // Types other than Wi-Fi and Ethernet show the enum name as it is.
                    li.ConnectionType = conn.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi"
                        : conn.NetworkInterfaceType == NetworkInterfaceType.Ethernet || conn.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ? "Cabo (Ethernet)"
                        : conn.NetworkInterfaceType.ToString();
                }
            }
            catch { }

            // Holds "" when netsh can't run, and ReadWifi then finds no keys.
            li.WifiRaw = Run("netsh", "wlan show interfaces");
            ReadWifi(li, conn);
            // A "GUID" key in the netsh output also counts as proof of an adapter.
            li.HasWifiAdapter = WifiScanner.HasWifiAdapter() || li.WifiRaw.Contains("GUID");
            li.RouteTable = Run("route", "print -4");

            if (publicIp)
            {
                string json = Http.Get("https://ipinfo.io/json", 6000);
                // JsonField gives "" for a missing field, so a failed lookup leaves both values
                // empty.
                li.PublicIp = JsonField(json, "ip");
                li.PublicOrg = JsonField(json, "org");
            }
            return li;
        }

        /// <summary>
        /// Reads "netsh wlan show interfaces" in Portuguese or English. The connection goes through
        /// Wi-Fi when the adapter is connected and is the one that carries the gateway.
        /// </summary>
        static void ReadWifi(LocalInfo li, NetworkInterface conn)
        {
            bool connected = false;
            string mac = "";
            // Lines split at the first colon only, so values with colons, such as the BSSID, stay
            // whole. With several adapters, later lines overwrite earlier values.
            foreach (string raw in li.WifiRaw.Split('\n'))
            {
                int i = raw.IndexOf(':');
                if (i < 0) continue;
                string k = raw.Substring(0, i).Trim().ToLowerInvariant(), v = raw.Substring(i + 1).Trim();
                if (k == "ssid") li.WifiSsid = v;
                else if (k == "bssid") li.WifiBssid = v;
                else if (k == "estado" || k == "state") connected = v.ToLowerInvariant().StartsWith("conectado") || v.ToLowerInvariant().StartsWith("connected");
                else if (k.StartsWith("endere") || k == "physical address") mac = v.Replace(":", "").Replace("-", "").ToUpperInvariant();
                else if (k == "sinal" || k == "signal") { int x; if (int.TryParse(v.TrimEnd('%', ' '), out x)) li.WifiSignal = x; }
                else if (k.StartsWith("taxa de rece") || k.StartsWith("receive rate")) li.WifiRx = v;
                else if (k.StartsWith("taxa de trans") || k.StartsWith("transmit rate")) li.WifiTx = v;
            }
            // Wi-Fi needs a connected state and a gateway connection that is either a wireless
            // interface or has the MAC netsh reported.
            li.Wifi = connected && conn != null && (conn.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                || (mac.Length > 0 && conn.GetPhysicalAddress().ToString() == mac));
            if (li.Wifi) li.ConnectionType = "Wi-Fi";
        }

        static bool IsGlobalText(string s)
        {
            IPAddress a;
            // Parses the text stored in Ipv6 so it can be tested as an address; text that doesn't
            // parse counts as not global.
            return IPAddress.TryParse(s, out a) && Ipv6Probe.IsGlobal(a);
        }

        static string JsonField(string json, string name)
        {
            // Matches only quoted string values: "ip": "x" gives x, while a numeric field gives
            // "".
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>Runs a console program without a window; what it printed, or "" when it can't run.</summary>
        public static string Run(string file, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    // Os comandos do console escrevem na página de código OEM (850 no Brasil).
                    StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                };
                using (Process p = Process.Start(psi))
                {
                    // Output is read in full before waiting, so a full pipe can't stall the child;
                    // the wait is capped at 15 s.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    return output;
                }
            }
            catch { return ""; }
        }
    }
}
