/*
 * Combines formatting helpers with a Wi-Fi neighbourhood survey. WifiScanner.Survey asks the
 * native WLAN API for a fresh scan on every interface, captures netsh's per-BSSID listing and
 * parses it into WifiNetwork entries. When the connection info reports Wi-Fi, WifiSurvey.Analyze
 * marks the connected access point, collects overlapping neighbours and suggests a less loaded
 * channel. It also looks for the same network outside 2.4 GHz. Fmt renders times, percentages and
 * speeds with the pt-BR culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TalteRio
{
    public static class Fmt
    {
        public static readonly CultureInfo Br = new CultureInfo("pt-BR");

        /// <summary>
        /// Negative values give "-" and values below 1 give "&lt;1". Values below 10 get one
        /// decimal and larger ones none, using a comma separator: 4.27 becomes "4,3" and 37.6
        /// becomes "38".
        /// </summary>
        public static string Ms(double v) { return v < 0 ? "-" : (v < 1 ? "<1" : v.ToString(v < 10 ? "0.0" : "0", Br)); }
        public static string Ms(int v) { return v < 0 ? "-" : (v < 1 ? "<1" : v.ToString(Br)); }
        /// <summary>
        /// Zero and values of 10 or more are whole numbers, and values in between get one decimal:
        /// 2.5 becomes "2,5%".
        /// </summary>
        public static string Pct(double v) { return v.ToString(v == 0 || v >= 10 ? "0" : "0.0", Br) + "%"; }
        public static string Mbps(double v)
        {
            if (v < 0) return "-";
            // From 1000 upward the value switches to Gbps with up to two decimals: 1250 becomes
            // "1,25 Gbps", and 9.5 becomes "9,5 Mbps".
            return v >= 1000 ? (v / 1000).ToString("0.##", Br) + " Gbps" : v.ToString(v < 10 ? "0.0" : "0", Br) + " Mbps";
        }
        public static string Duration(TimeSpan t)
        {
            // For example, 75 minutes gives "1h15min", 90 s gives "1min 30s" and exactly 60 s
            // gives "1min". Negative spans clamp to "0s".
            if (t.TotalHours >= 1) return (int)t.TotalHours + "h" + t.Minutes.ToString("00") + "min";
            if (t.TotalMinutes >= 1) return (int)t.TotalMinutes + "min" + (t.Seconds > 0 ? " " + t.Seconds.ToString("00") + "s" : "");
            return Math.Max(0, (int)t.TotalSeconds) + "s";
        }
        public static string Clock(TimeSpan t)
        {
            // Hours appear only when there is at least one: 3725 s gives "1:02:05" and 65 s gives
            // "01:05".
            return ((int)t.TotalHours > 0 ? (int)t.TotalHours + ":" : "") + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }
    }


    public sealed class WifiNetwork
    {
        public string Ssid = "", Bssid = "", Auth = "", Radio = "";
        public string Band = "";              // "2.4 GHz", "5 GHz"... (vazio em sistemas antigos)
        public int Channel, Signal = -1;       // sinal em % (-1 = desconhecido)
        public bool Own, SameNetwork;
        /// <summary>
        /// When the band text is empty, a channel from 1 to 14 means 2.4 GHz. Is6 relies only on
        /// the band text, and BandShort treats anything that is neither as 5 GHz.
        /// </summary>
        public bool Is24 { get { return Band.StartsWith("2") || (Band.Length == 0 && Channel > 0 && Channel <= 14); } }
        public bool Is6 { get { return Band.StartsWith("6"); } }
        public string BandShort { get { return Is24 ? "2,4 GHz" : (Is6 ? "6 GHz" : "5 GHz"); } }
    }

    public sealed class WifiSurvey
    {
        public readonly List<WifiNetwork> Networks = new List<WifiNetwork>();
        public string Raw = "", Error = "";
        public bool LocationBlocked;
        public WifiNetwork Own;                // rede conectada
        public readonly List<WifiNetwork> Interferers = new List<WifiNetwork>();
        public int Strong;                     // interferentes fortes (sinal ≥ 60)
        public int Suggested;                  // canal menos cheio na mesma banda (0 = manter)
        public WifiNetwork Own5;                // mesma rede fora dos 2,4 GHz (banda steering)
        public const int HearThreshold = 35;
        public const int StrongThreshold = 60;
        public static readonly int[] Channels24 = { 1, 6, 11 };
        public static readonly int[] Channels5 = { 36, 40, 44, 48, 149, 153, 157, 161 };

        // Em 2,4 GHz os canais são largos e se sobrepõem quando distam menos de 5;
        // nas outras bandas só interfere quem está no mesmo canal.
        public static bool Overlaps(WifiNetwork a, int channel, bool band24)
        {
            // In 2.4 GHz, channel 6 overlaps networks on channels 2 through 10, while channels 1
            // and 6, five apart, do not overlap. Elsewhere only an exact channel match counts, and
            // 5 GHz and 6 GHz networks are not told apart.
            if (band24) return a.Is24 && Math.Abs(a.Channel - channel) < 5;
            return (!a.Is24) && a.Channel == channel;
        }

        /// <summary>
        /// Sums the signal fractions of foreign networks at 20% or more that overlap the channel;
        /// neighbours at 80% and 40% give 1.2. Own and SameNetwork must already be marked by
        /// Analyze, or the user's own network counts as load.
        /// </summary>
        public double Load(int channel, bool band24)
        {
            double x = 0;
            foreach (var n in Networks)
                if (!n.Own && !n.SameNetwork && n.Signal >= 20 && Overlaps(n, channel, band24))
                    x += n.Signal / 100.0;
            return x;
        }

        public void Analyze(string ownBssid, string ownSsid)
        {
            foreach (var n in Networks)
            {
                // The BSSID match is case-insensitive. Other access points with the same SSID
                // count as the same network and are never treated as interferers.
                if (ownBssid.Length > 0 && string.Equals(n.Bssid, ownBssid, StringComparison.OrdinalIgnoreCase))
                { n.Own = true; Own = n; }
                else if (ownSsid.Length > 0 && n.Ssid == ownSsid) n.SameNetwork = true;
            }
            if (Own == null) return;   // adaptador desligado ou sem rede conectada
            bool band24 = Own.Is24;
            // Interferers are foreign networks at or above HearThreshold that overlap the
            // connected channel. They are sorted strongest first.
            foreach (var n in Networks)
                if (!n.Own && !n.SameNetwork && n.Signal >= HearThreshold && Overlaps(n, Own.Channel, band24))
                {
                    Interferers.Add(n);
                    if (n.Signal >= StrongThreshold) Strong++;
                }
            Interferers.Sort(delegate (WifiNetwork a, WifiNetwork b) { return b.Signal.CompareTo(a.Signal); });
            int[] cand = band24 ? Channels24 : Channels5;
            if (Own.Is6) cand = new int[0];   // 6 GHz: sem sugestão de canal
            double best = double.MaxValue;
            // The lowest-load candidate wins. Because of the 0.001 margin, a tie keeps the earlier
            // channel in the list.
            foreach (int c in cand)
            {
                double l = Load(c, band24);
                if (l < best - 0.001) { best = l; Suggested = c; }
            }
            // The suggestion is dropped unless it cuts load by at least 0.3. A current load of 1.0
            // against a best of 0.8 keeps the channel, while 1.2 against 0.4 suggests the change.
            if (Suggested == Own.Channel || Load(Own.Channel, band24) - best < 0.3) Suggested = 0;

            // banda steering: a mesma rede em outra faixa (ex.: "Rede" 2,4 GHz + "Rede 5G" 5 GHz)
            if (band24)
                foreach (var n in Networks)
                    if (n.SameNetwork && !n.Is24) { if (Own5 == null || n.Signal > Own5.Signal) Own5 = n; }
            // The fallback accepts a non-2.4 GHz network whose SSID starts with the connected SSID
            // (ignoring case), is longer and contains a "5" after that prefix, such as "Casa" and
            // "Casa_5G". The strongest match wins.
            if (band24 && Own5 == null && ownSsid.Length > 0)
                foreach (var n in Networks)
                    if (!n.Is24 && n.Ssid.Length > ownSsid.Length
                        && n.Ssid.StartsWith(ownSsid, StringComparison.OrdinalIgnoreCase)
                        && n.Ssid.IndexOf("5", ownSsid.Length) >= 0)
                    { if (Own5 == null || n.Signal > Own5.Signal) Own5 = n; }
        }
    }

    public static class WifiScanner
    {
        // ---- WLAN API nativa: força uma nova varredura antes de listar as redes ----
        [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(uint clientVersion,
            IntPtr reserved, out uint negotiatedVersion, out IntPtr handle);
        [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(IntPtr handle, IntPtr reserved);
        [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(IntPtr handle,
            IntPtr reserved, out IntPtr list);
        [DllImport("wlanapi.dll")] static extern int WlanScan(IntPtr handle, ref Guid iface,
            IntPtr ssid, IntPtr ie, IntPtr reserved);
        [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(IntPtr memory);

        public static bool HasWifiAdapter()
        {
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) return true;
            }
            catch { }
            return false;
        }

        // Dispara uma varredura ativa e espera o driver concluir (bloqueia ~4,5 s).
        public static void RequestScan()
        {
            IntPtr h = IntPtr.Zero, list = IntPtr.Zero;
            try
            {
                uint neg;
                // Uses client version 2. Any non-zero return ends quietly, and the finally block
                // frees the list and closes the handle whichever step was reached.
                if (WlanOpenHandle(2, IntPtr.Zero, out neg, out h) != 0) return;
                if (WlanEnumInterfaces(h, IntPtr.Zero, out list) != 0) return;
                int count = Marshal.ReadInt32(list, 0);
                // The interface list starts with two 4-byte fields, count and index, so entries
                // begin at offset 8 and are spaced by this size.
                const int infoSize = 16 + 256 * 2 + 4;   // guid + descrição WCHAR[256] + estado
                for (int i = 0; i < count; i++)
                {
                    var guid = (Guid)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8 + i * infoSize), typeof(Guid));
                    WlanScan(h, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
                // The wait happens only when an interface exists. WlanScan results are ignored.
                if (count > 0) Thread.Sleep(4500);
            }
            catch { }
            finally
            {
                if (list != IntPtr.Zero) WlanFreeMemory(list);
                if (h != IntPtr.Zero) WlanCloseHandle(h, IntPtr.Zero);
            }
        }

        public static WifiSurvey Survey(LocalInfo li)
        {
            var s = new WifiSurvey();
            RequestScan();
            s.Raw = LocalNetwork.Run("netsh", "wlan show networks mode=bssid");
            Parse(s);
            string low = s.Raw.ToLowerInvariant();
            // With no networks listed, output mentioning location in Portuguese or English is read
            // as the location permission block. Analyze still runs afterwards when the connection
            // is Wi-Fi.
            if (s.Networks.Count == 0 && (low.Contains("localiza") || low.Contains("location")))
            {
                s.LocationBlocked = true;
                s.Error = "o Windows exige que a Localização esteja ativada para listar as redes Wi-Fi vizinhas (Configurações > Privacidade > Localização)";
            }
            else if (s.Networks.Count == 0)
                s.Error = "nenhuma rede Wi-Fi encontrada (adaptador desligado ou sem redes ao alcance)";
            if (li != null && li.Wifi) s.Analyze(li.WifiBssid, li.WifiSsid);
            return s;
        }

        public static void Parse(WifiSurvey s)
        {
            string ssid = "", auth = "";
            WifiNetwork cur = null;
            // Lines are split at the first colon, so BSSID values keep their own colons, and keys
            // are matched in Portuguese or English. An SSID line resets auth and the current
            // network, and each BSSID line starts a new entry inheriting that SSID and auth. The
            // trailing space in "ssid " keeps it from matching a BSSID line. Signal, radio, band
            // and channel apply only once a BSSID has been seen.
            foreach (var raw in s.Raw.Split('\n'))
            {
                int i = raw.IndexOf(':');
                if (i < 0) continue;
                string k = raw.Substring(0, i).Trim().ToLowerInvariant(), v = raw.Substring(i + 1).Trim();
                if (k.StartsWith("ssid "))
                {
                    ssid = v; auth = ""; cur = null;
                }
                else if (k.StartsWith("bssid "))
                {
                    cur = new WifiNetwork { Ssid = ssid, Bssid = v, Auth = auth };
                    s.Networks.Add(cur);
                }
                else if (k.StartsWith("autentica") || k == "authentication") { auth = v; }
                else if (cur != null)
                {
                    if (k == "sinal" || k == "signal") { int x; if (int.TryParse(v.TrimEnd('%', ' '), out x)) cur.Signal = x; }
                    else if (k.StartsWith("tipo de r") || k == "radio type") cur.Radio = v;
                    else if (k == "banda" || k == "faixa" || k == "band") cur.Band = v;
                    else if (k == "canal" || k == "channel") { int x; if (int.TryParse(v, out x)) cur.Channel = x; }
                }
            }
        }
    }

    // ================= IPv6 =================
    public sealed class Ipv6Result
    {
        public string Address = "", Gateway = "", PublicIp = "", AaaaAddress = "", Error = "";
        public bool HasGlobal, OnlyLocal, Tested;
        public int TcpMs = -1;
    }
}
