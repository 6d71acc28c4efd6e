using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalteRio
{
    /// <summary>
    /// Ping contínuo de cada destino e rota (MTR) como no WinMTR: um fluxo por salto, com TTL 1,
    /// 2, 3..., cada um a cada IntervalMs. Cada pacote espera até 2 s pela resposta.
    /// </summary>
    public sealed class ProbeRunner
    {
        public int IntervalMs = 1000;
        public int PacketSize = 32;
        public const int TimeoutMs = 2000;
        public const int MaxHops = 30;

        volatile bool stop;
        readonly List<Thread> threads = new List<Thread>();

        public void Start(List<Target> targets)
        {
            foreach (Target t in targets)
            {
                if (t.Ip == null) continue;
                Target target = t;
                Spawn(delegate { PingLoop(target); });
                if (!t.Mtr) continue;
                for (int ttl = 1; ttl <= MaxHops; ttl++)
                {
                    int hop = ttl;
                    Spawn(delegate { HopLoop(target, hop); });
                }
            }
        }

        public void Stop()
        {
            stop = true;
            Stopwatch sw = Stopwatch.StartNew();
            foreach (Thread t in threads) t.Join(Math.Max(0, TimeoutMs + 1000 - (int)sw.ElapsedMilliseconds));
        }

        void Spawn(ThreadStart body)
        {
            Thread t = new Thread(body);
            t.IsBackground = true;
            threads.Add(t);
            t.Start();
        }

        /// <summary>
        /// One probe every IntervalMs, each in its own thread, so a probe that waits its 2 s does
        /// not delay the next one.
        /// </summary>
        void PingLoop(Target t)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long next = 0;
            while (!stop)
            {
                DateTime sent = DateTime.Now;
                Thread probe = new Thread(delegate ()
                {
                    EchoResult r = Icmp.Echo(t.Ip, 128, PacketSize, TimeoutMs);
                    // Probes still in flight when the test stops are not counted.
                    if (!stop) t.AddSample(sent, r.Reached ? r.Rtt : -1);
                });
                probe.IsBackground = true;
                probe.Start();
                next += IntervalMs;
                WaitUntil(sw, next);
            }
        }

        void HopLoop(Target t, int ttl)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long next = 0;
            while (!stop)
            {
                // Hops past the destination have nothing to measure.
                if (t.DestTtl == 0 || ttl <= t.DestTtl)
                {
                    EchoResult r = Icmp.Echo(t.Ip, ttl, PacketSize, TimeoutMs);
                    if (stop) break;
                    Hop h = t.AddHop(ttl, r);
                    if (h != null) ThreadPool.QueueUserWorkItem(delegate { h.HostName = ReverseName(h.Address); });
                }
                next = Math.Max(next + IntervalMs, sw.ElapsedMilliseconds);
                WaitUntil(sw, next);
            }
        }

        void WaitUntil(Stopwatch sw, long ms)
        {
            while (!stop && sw.ElapsedMilliseconds < ms) Thread.Sleep((int)Math.Min(100, ms - sw.ElapsedMilliseconds));
        }

        static string ReverseName(IPAddress a)
        {
            try
            {
                string name = Dns.GetHostEntry(a).HostName;
                // Sem nome reverso, volta o próprio endereço em texto.
                IPAddress literal;
                return IPAddress.TryParse(name, out literal) ? "" : name;
            }
            catch { return ""; }
        }
    }

    /// <summary>Eco ICMP pela API do Windows (iphlpapi.dll), que não exige administrador.</summary>
    static class Icmp
    {
        const uint IP_SUCCESS = 0, IP_TTL_EXPIRED_TRANSIT = 11013, IP_GENERAL_FAILURE = 11050;

        [StructLayout(LayoutKind.Sequential)]
        struct IpOptions { public byte Ttl, Tos, Flags, OptionsSize; public IntPtr OptionsData; }

        [DllImport("iphlpapi.dll", SetLastError = true)] static extern IntPtr IcmpCreateFile();
        [DllImport("iphlpapi.dll", SetLastError = true)] static extern IntPtr Icmp6CreateFile();
        [DllImport("iphlpapi.dll", SetLastError = true)] static extern bool IcmpCloseHandle(IntPtr handle);
        [DllImport("iphlpapi.dll", SetLastError = true)] static extern uint IcmpSendEcho2(IntPtr handle, IntPtr evt, IntPtr apc, IntPtr apcContext,
            uint destination, byte[] data, ushort size, ref IpOptions options, IntPtr reply, uint replySize, uint timeout);
        [DllImport("iphlpapi.dll", SetLastError = true)] static extern uint Icmp6SendEcho2(IntPtr handle, IntPtr evt, IntPtr apc, IntPtr apcContext,
            byte[] source, byte[] destination, byte[] data, ushort size, ref IpOptions options, IntPtr reply, uint replySize, uint timeout);

        /// <summary>
        /// One echo request with the given TTL. The reply layouts are ICMP_ECHO_REPLY (address at
        /// 0, status at 4, time at 8) and ICMPV6_ECHO_REPLY (address at 6, scope at 22, status at
        /// 28, time at 32).
        /// </summary>
        public static EchoResult Echo(IPAddress ip, int ttl, int size, int timeoutMs)
        {
            EchoResult r = new EchoResult { Rtt = -1, Status = IP_GENERAL_FAILURE };
            bool v6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            int replySize = 256 + size;
            IntPtr h = new IntPtr(-1), buf = Marshal.AllocHGlobal(replySize);
            try
            {
                h = v6 ? Icmp6CreateFile() : IcmpCreateFile();
                if (h == new IntPtr(-1)) return r;
                // Os mesmos dados do ping do Windows: abcdefghijklmnopqrstuvw repetido.
                byte[] data = new byte[size];
                for (int i = 0; i < size; i++) data[i] = (byte)('a' + i % 23);
                IpOptions o = new IpOptions { Ttl = (byte)ttl };
                uint n = v6
                    ? Icmp6SendEcho2(h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, SockAddr6(IPAddress.IPv6Any), SockAddr6(ip), data, (ushort)size, ref o, buf, (uint)replySize, (uint)timeoutMs)
                    : IcmpSendEcho2(h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, BitConverter.ToUInt32(ip.GetAddressBytes(), 0), data, (ushort)size, ref o, buf, (uint)replySize, (uint)timeoutMs);
                r.Status = n > 0 ? (uint)Marshal.ReadInt32(buf, v6 ? 28 : 4) : (uint)Marshal.GetLastWin32Error();
                // A TTL-expired may come back as zero replies with the status as the last error;
                // the buffer still holds the router that answered.
                if (n == 0 && r.Status != IP_TTL_EXPIRED_TRANSIT) return r;
                r.Reply = r.Status == IP_SUCCESS || r.Status == IP_TTL_EXPIRED_TRANSIT;
                r.Reached = r.Status == IP_SUCCESS;
                byte[] a = new byte[v6 ? 16 : 4];
                Marshal.Copy(new IntPtr(buf.ToInt64() + (v6 ? 6 : 0)), a, 0, a.Length);
                r.From = v6 ? new IPAddress(a, (uint)Marshal.ReadInt32(buf, 22)) : new IPAddress(a);
                r.Rtt = Marshal.ReadInt32(buf, v6 ? 32 : 8);
                return r;
            }
            // Without the ICMP API every probe counts as lost.
            catch (DllNotFoundException) { return r; }
            catch (EntryPointNotFoundException) { return r; }
            finally
            {
                Marshal.FreeHGlobal(buf);
                if (h != new IntPtr(-1)) IcmpCloseHandle(h);
            }
        }

        /// <summary>sockaddr_in6 do Windows: família 23, porta, flowinfo, endereço no byte 8, escopo no 24.</summary>
        static byte[] SockAddr6(IPAddress ip)
        {
            byte[] s = new byte[28];
            s[0] = 23;
            Array.Copy(ip.GetAddressBytes(), 0, s, 8, 16);
            BitConverter.GetBytes((uint)ip.ScopeId).CopyTo(s, 24);
            return s;
        }
    }
}
