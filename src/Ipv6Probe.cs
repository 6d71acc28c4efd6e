/*
 * Decides whether the machine has global IPv6 and, if so, checks it end to end. FromLocal builds
 * an Ipv6Result from the collected local info. Test must follow it on the same result, because
 * Test returns early unless HasGlobal is set. Test then fills in the public IPv6 address, the AAAA
 * address and the TCP connect time, and it stops at the first failure, recording it in Error.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalteRio
{
    /// <summary>O que a máquina enxerga em IPv6 e se a rede entrega IPv6 para o cliente.</summary>
    public static class Ipv6Probe
    {
        public static string[][] Targets = {
            new[] { "2001:4860:4860::8888", "Google (IPv6)" },
            new[] { "2606:4700:4700::1111", "Cloudflare (IPv6)" },
        };

        /// <summary>Endereço unicast global (excluindo link-local e todo o ULA fc00::/7).</summary>
        public static bool IsGlobal(IPAddress a)
        {
            if (a.AddressFamily != AddressFamily.InterNetworkV6) return false;
            // IsIPv6SiteLocal covers only fec0::/10; ULA addresses fail the 2000::/3 test below,
            // since 0xFD & 0xE0 gives 0xE0, not 0x20.
            if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal) return false;
            byte[] b = a.GetAddressBytes();
            // Example: 2001:… has first byte 0x20, and 0x20 & 0xE0 = 0x20, so it counts as global.
            return (b[0] & 0xE0) == 0x20;   // 2000::/3
        }

        public static Ipv6Result FromLocal(LocalInfo li)
        {
            var r = new Ipv6Result { Address = li.Ipv6, Gateway = li.Ipv6Gateway };
            IPAddress addr;
            r.HasGlobal = li.Ipv6.Length > 0 && IPAddress.TryParse(li.Ipv6, out addr) && IsGlobal(addr);
            // True when some IPv6 exists locally but none of it is global.
            r.OnlyLocal = !r.HasGlobal && li.Ipv6Any;
            return r;
        }

        public static void Test(Ipv6Result r)
        {
            // Set before the early return, so a result without global IPv6 still reads as tested.
            r.Tested = true;
            if (!r.HasGlobal) return;

            r.PublicIp = Http.Get("https://api6.ipify.org", 6000).Trim();

            IPAddress v6 = null;
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses("www.google.com"))
                    if (a.AddressFamily == AddressFamily.InterNetworkV6) { v6 = a; break; }
            }
            catch { /* DNS sem IPv6, ou sem rota */ }

            if (v6 == null)
            {
                r.Error = "o DNS não devolveu endereço IPv6 (AAAA) para www.google.com";
                return;
            }
            r.AaaaAddress = v6.ToString();

            Stopwatch sw;
            try
            {
                using (var c = new TcpClient(AddressFamily.InterNetworkV6))
                {
                    sw = Stopwatch.StartNew();
                    IAsyncResult ar = c.BeginConnect(v6, 443, null, null);
                    // Bounds the connect to 5 seconds; on timeout TcpMs stays unset and the using
                    // block disposes the client.
                    if (!ar.AsyncWaitHandle.WaitOne(5000)) { r.Error = "sem resposta na conexão HTTPS por IPv6"; return; }
                    c.EndConnect(ar);
                    r.TcpMs = (int)sw.ElapsedMilliseconds;
                }
            }
            catch (Exception ex) { r.Error = "falha na conexão HTTPS por IPv6 (" + ex.Message + ")"; }
        }
    }
}
