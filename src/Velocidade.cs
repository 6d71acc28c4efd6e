/*
 * Holds two probes. SiteProbe resolves each listed host and opens a TCP connection to port 443 on
 * its first IPv4 address, with one thread per site. SpeedTest.Run picks Cloudflare or LibreSpeed
 * URLs and calls Measure for download and then upload. Measure starts Streams worker threads that
 * move data until a shared event is set, while the calling thread samples a shared byte counter
 * every 250 ms to update LiveMbps. After the warmup it computes the average rate. LivePhase and
 * LiveMbps change during the run for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalteRio
{
    public sealed class SiteResult
    {
        public string Name = "", Host = "";
        public string Ip = "";        // endereço IPv4 resolvido
        public string Error = "";    // motivo quando inacessível
        public int DnsMs = -1;       // -1 = não resolveu
        public int ConnectMs = -1;   // -1 = sem conexão na porta 443
        /// <summary>
        /// Ok depends only on a completed connection, so DnsMs can be set while Ok is false.
        /// </summary>
        public bool Ok { get { return ConnectMs >= 0; } }
    }

    // Verifica se sites e serviços comuns estão acessíveis: resolução de nome + conexão TCP na 443.
    public static class SiteProbe
    {
        public static readonly string[][] Sites = {
            new[] { "Google", "www.google.com" },
            new[] { "YouTube", "www.youtube.com" },
            new[] { "WhatsApp", "web.whatsapp.com" },
            new[] { "Facebook / Instagram", "www.instagram.com" },
            new[] { "Netflix", "www.netflix.com" },
            new[] { "gov.br", "www.gov.br" },
            new[] { "Microsoft", "www.microsoft.com" }
        };

        public static List<SiteResult> TestAll()
        {
            var list = new List<SiteResult>();
            var threads = new List<Thread>();
            foreach (var s in Sites)
            {
                var r = new SiteResult { Name = s[0], Host = s[1] };
                list.Add(r);
                var t = new Thread(delegate () { Test(r); });
                t.IsBackground = true;
                threads.Add(t);
                t.Start();
            }
            // The joins wait up to 15 s each, one after another. A thread still running is not
            // stopped, and its result may still be changing when the list is returned.
            foreach (var t in threads) t.Join(15000);
            return list;
        }

        public static void Test(SiteResult r)
        {
            // The same stopwatch first times name resolution and is then restarted for the
            // connection. The first IPv4 address in the returned order is used.
            var sw = Stopwatch.StartNew();
            IPAddress ip = null;
            try
            {
                foreach (var a in Dns.GetHostAddresses(r.Host))
                    if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
                r.DnsMs = (int)sw.ElapsedMilliseconds;
            }
            catch { r.Error = "nome não resolvido (DNS)"; return; }
            if (ip == null) { r.Error = "sem endereço IPv4"; return; }
            r.Ip = ip.ToString();
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                sw.Restart();
                var ar = tcp.BeginConnect(ip, 443, null, null);
                // WaitOne bounds the connection attempt at 5000 ms, and the using block then
                // disposes the client. EndConnect throws when the connection is refused or fails.
                if (!ar.AsyncWaitHandle.WaitOne(5000)) { r.Error = "sem resposta na porta 443"; return; }
                try
                {
                    tcp.EndConnect(ar);
                    r.ConnectMs = (int)sw.ElapsedMilliseconds;
                }
                catch (Exception ex) { r.Error = "conexão recusada (" + ex.Message + ")"; }
            }
        }
    }

    public sealed class SpeedResult
    {
        public double DownMbps = -1, UpMbps = -1;   // -1: não foi possível medir
        public double LiveMbps;                    // medição momentânea (gráfico)
        public string Server = "speed.cloudflare.com";
        public string Error = "";
        public string LivePhase = "";              // "download", "upload" ou "" quando parado
    }

    // Mede a velocidade da internet: baixa e envia dados em paralelo por alguns segundos,
    // descartando o início (aquecimento do TCP).
    // Usa o Cloudflare por padrão; se o usuário informar o endereço de um servidor LibreSpeed,
    // mede contra ele.
    public static class SpeedTest
    {
        public const int Streams = 6;   // conexões paralelas, como um browser moderno
        public const int Seconds = 10;  // duração de cada fase (download e upload)
        const int WarmupMs = 1500;      // início descartado (aquecimento do TCP)

        public static void Run(SpeedResult r, string libreSpeedUrl, Func<bool> cancel)
        {
            string downUrl = "https://speed.cloudflare.com/__down?bytes=50000000";
            string upUrl = "https://speed.cloudflare.com/__up";
            string custom = (libreSpeedUrl ?? "").Trim().TrimEnd('/');
            if (custom.Length > 0)
            {
                if (custom.IndexOf("http", StringComparison.OrdinalIgnoreCase) != 0)
                    custom = "https://" + custom;
                downUrl = custom + "/garbage.php?ckSize=100";
                upUrl = custom + "/empty.php";
                try { r.Server = new Uri(custom).Host + " (LibreSpeed)"; }
                catch { r.Server = custom; }
            }
            r.LivePhase = "download";
            r.DownMbps = Measure(true, downUrl, r, cancel);
            // A cancel between phases skips upload, leaving UpMbps at -1, and clears the phase.
            if (cancel()) { r.LivePhase = ""; return; }
            r.LivePhase = "upload";
            r.UpMbps = Measure(false, upUrl, r, cancel);
            r.LivePhase = "";
        }

        static double Measure(bool download, string url, SpeedResult r, Func<bool> cancel)
        {
            // All workers add to total with Interlocked, and the sampling loop reads it the same
            // way. Errors are counted across every stream. Done tells the workers to stop, and
            // requests is kept so Abort can break reads or writes that are blocked.
            long total = 0; int errors = 0;
            var done = new ManualResetEvent(false);
            var threads = new List<Thread>();
            var requests = new List<HttpWebRequest>();
            for (int i = 0; i < Streams; i++)
            {
                var t = new Thread(delegate ()
                {
                    var buf = new byte[65536];
                    // The upload buffer is filled with random bytes once per thread and reused for
                    // every chunk.
                    if (!download) new Random().NextBytes(buf);
                    while (!done.WaitOne(0))
                    {
                        try
                        {
                            if (download)
                            {
                                var req = Http.Create(url, 15000);
                                lock (requests) requests.Add(req);
                                using (var resp = req.GetResponse())
                                using (var stream = resp.GetResponseStream())
                                {
                                    int n;
                                    // Bytes are counted as they are read. When a body ends, the
                                    // outer loop opens a new request, so data keeps flowing for
                                    // the whole phase.
                                    while (!done.WaitOne(0) && (n = stream.Read(buf, 0, buf.Length)) > 0)
                                        Interlocked.Add(ref total, n);
                                }
                            }
                            else
                            {
                                // Lotes moderados por requisição: 15 MB no LibreSpeed, 25 MB no Cloudflare.
                                int size = url.Contains("empty.php") ? 15 * 1000 * 1000 : 25 * 1000 * 1000;
                                var req = Http.Create(url, 15000);
                                req.Method = "POST";
                                req.ContentType = "application/octet-stream";
                                req.ContentLength = size;
                                req.AllowWriteStreamBuffering = false;
                                lock (requests) requests.Add(req);
                                using (var stream = req.GetRequestStream())
                                {
                                    int sent = 0;
                                    while (sent < size && !done.WaitOne(0))
                                    {
                                        int c = Math.Min(buf.Length, size - sent);
                                        stream.Write(buf, 0, c);
                                        sent += c;
                                        // Upload bytes count when written to the request stream,
                                        // not when the server acknowledges them. Unbuffered
                                        // writing sends them to the connection instead of
                                        // collecting the whole body in memory.
                                        Interlocked.Add(ref total, c);
                                    }
                                }
                                // The response is read only while the phase is still running,
                                // finishing this POST before the next batch starts.
                                if (!done.WaitOne(0)) using (req.GetResponse()) { } // conclui a entrega
                            }
                        }
                        catch (Exception ex)
                        {
                            // Once done is set, Abort makes pending calls throw, and those
                            // failures are not counted.
                            if (done.WaitOne(0)) break; // falhou por causa do fim da medição
                            // The limit is shared: once failures across all streams pass 18, the
                            // failing thread records its message and exits. The others stop at
                            // their next failure or when done is set, and the sampling loop ends
                            // early.
                            if (Interlocked.Increment(ref errors) > 18) { r.Error = ex.Message; break; }
                            Thread.Sleep(200);
                        }
                    }
                });
                t.IsBackground = true;
                threads.Add(t);
                t.Start();
            }

            var sw = Stopwatch.StartNew();
            long bytesAt = -1; double secAt = 0;
            long prevB = 0; double prevS = 0;
            // A full phase lasts Seconds * 1000 + WarmupMs, which is 11.5 s, unless it is
            // cancelled or too many errors occur.
            while (sw.ElapsedMilliseconds < Seconds * 1000 + WarmupMs && !cancel())
            {
                Thread.Sleep(250);
                long now = Interlocked.Read(ref total);
                double sec = sw.Elapsed.TotalSeconds;
                // The warmup snapshot is taken at the first sample at or after 1500 ms. With 250
                // ms sleeps that falls roughly between 1.5 and 1.75 s.
                if (bytesAt < 0 && sw.ElapsedMilliseconds >= WarmupMs) { bytesAt = now; secAt = sec; }
                if (sec - prevS > 0)
                    r.LiveMbps = (now - prevB) * 8.0 / (sec - prevS) / 1e6 * 0.5 + r.LiveMbps * 0.5;
                prevB = now; prevS = sec;
                if (errors > 18) break;
            }
            // Bytes and time are both read when the measurement ends, before the workers are
            // stopped, so the window runs from the warmup snapshot to this point.
            long endBytes = Interlocked.Read(ref total);
            double endSec = sw.Elapsed.TotalSeconds - secAt;
            done.Set();
            // Aborting every request unblocks threads waiting on the network. Each join then waits
            // up to 3 s.
            lock (requests)
                foreach (var req in requests)
                    try { req.Abort(); } catch { }
            foreach (var t in threads) t.Join(3000);
            // Returns -1 when the phase ended before the warmup snapshot, no time passed, or no
            // bytes arrived after it. An error already recorded is kept. Otherwise, for example,
            // 125,000,000 bytes over 10 s gives 100 Mbps.
            if (bytesAt < 0 || endSec <= 0 || endBytes - bytesAt <= 0)
            {
                if (r.Error.Length == 0) r.Error = "não foi possível medir (" + (download ? "download" : "upload") + ")";
                return -1;
            }
            return (endBytes - bytesAt) * 8.0 / endSec / 1e6;
        }
    }
}
