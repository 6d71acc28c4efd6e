/*
 * Times direct UDP DNS A-record lookups against the connection's DNS servers and a list of public
 * resolvers. TestAll merges both lists into DnsServerResult entries, then starts one background
 * thread per server that calls Query for each domain in turn. Query sends a packet built by
 * BuildQuery to port 53 and waits for the reply carrying the same ID. It passes that reply to
 * ParseAnswer, which walks names with SkipName. Each server's Queries list collects the results,
 * and its Failures and AvgMs properties summarise them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalteRio
{
    public sealed class DnsQueryResult
    {
        public string Domain = ""; public bool Ok;
        public int Ms = -1;          // ms da busca
        public string Answer = "";   // IPv4 resolvido
        public string Error = "";   // motivo quando falha
    }

    public sealed class DnsServerResult
    {
        public IPAddress Server;
        public string Label = "";   // ex.: "Google Public DNS"
        public readonly List<DnsQueryResult> Queries = new List<DnsQueryResult>();
        /// <summary>
        /// Failures counts every query that is not Ok, timeouts included. AvgMs averages only
        /// successful queries and returns -1 when none succeeded: times of 20 and 40 ms plus one
        /// failure give 30.
        /// </summary>
        public int Failures { get { int n = 0; foreach (var q in Queries) if (!q.Ok) n++; return n; } }
        public double AvgMs { get { int n = 0; double s = 0; foreach (var q in Queries) if (q.Ok) { s += q.Ms; n++; } return n > 0 ? s / n : -1; } }
    }

    // Mede quanto cada servidor DNS demora para resolver nomes. Consulta DIRETA por UDP na
    // porta 53 do servidor escolhido — sem o cache do Windows, para medir o servidor em si.
    public static class DnsProbe
    {
        /// <summary>{ endereço, nome } dos DNS públicos comparados; a chave dns_publicos do config troca.</summary>
        public static string[][] PublicServers = { new[] { "8.8.8.8", "Google Public DNS" },
                                                   new[] { "1.1.1.1", "Cloudflare DNS" } };
        public static readonly string[] Domains = { "google.com", "youtube.com", "facebook.com",
                                                    "whatsapp.com", "netflix.com", "gov.br" };
        /// <summary>
        /// Query shares this counter across threads through Interlocked.Increment. Only the low 16
        /// bits are kept as the ID, so wrapping past 65535 does no harm.
        /// </summary>
        static int nextId = new Random().Next(1, 60000);

        public static List<DnsServerResult> TestAll(List<IPAddress> systemServers, Func<bool> cancel)
        {
            var servers = new List<DnsServerResult>();
            foreach (var ip in systemServers)
                servers.Add(new DnsServerResult { Server = ip, Label = "DNS da conexão (provedor/roteador)" });
            foreach (var known in PublicServers)
            {
                bool dup = false;
                // The match is on the textual address. A system server that equals a public one
                // keeps a single entry and takes the public label instead of being added twice.
                foreach (var s in servers) if (s.Server.ToString() == known[0]) { s.Label = known[1]; dup = true; }
                if (!dup) servers.Add(new DnsServerResult { Server = IPAddress.Parse(known[0]), Label = known[1] });
            }

            var threads = new List<Thread>();
            foreach (var srv in servers)
            {
                var s = srv;
                // Servers are measured in parallel while each server's domains run one after
                // another. A cancel is checked before each domain, so it can leave a partial
                // Queries list.
                var t = new Thread(delegate ()
                {
                    foreach (var domain in Domains)
                    {
                        if (cancel()) return;
                        var q = Query(s.Server, domain, 2500);
                        lock (s.Queries) s.Queries.Add(q);
                    }
                });
                t.IsBackground = true;
                threads.Add(t);
                t.Start();
            }
            // Join has no time limit. Each thread is bounded only by the receive timeout that
            // Query applies to every ReceiveFrom call.
            foreach (var t in threads) t.Join();
            return servers;
        }

        public static DnsQueryResult Query(IPAddress server, string domain, int timeoutMs)
        {
            var r = new DnsQueryResult { Domain = domain };
            // The ID ties the reply to this query. Datagrams shorter than the 12-byte header, or
            // carrying another ID, are skipped, and reading goes on until a matching reply arrives
            // or the timeout raises a SocketException.
            ushort id = (ushort)Interlocked.Increment(ref nextId);
            var query = BuildQuery(id, domain);
            try
            {
                using (var sock = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    sock.ReceiveTimeout = timeoutMs;
                    var ep = new IPEndPoint(server, 53);
                    var sw = Stopwatch.StartNew();
                    sock.SendTo(query, ep);
                    var buf = new byte[4096];
                    for (;;)
                    {
                        EndPoint from = new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6
                            ? IPAddress.IPv6Any : IPAddress.Any, 0);
                        int n = sock.ReceiveFrom(buf, ref from);
                        if (n < 12) continue;
                        int rid = (buf[0] << 8) | buf[1];
                        if (rid != id) continue; // resposta de outra consulta
                        // Elapsed time runs from the send to the arrival of the matching reply,
                        // before parsing. Ms stays -1 when no matching reply arrives.
                        r.Ms = (int)sw.ElapsedMilliseconds;
                        string err;
                        r.Answer = ParseAnswer(buf, n, out err);
                        r.Error = err;
                        r.Ok = err.Length == 0;
                        return r;
                    }
                }
            }
            catch (SocketException ex)
            {
                // A timeout becomes a fixed message, and other errors keep their own text. Ok
                // stays false in both cases.
                r.Error = ex.SocketErrorCode == SocketError.TimedOut ? "sem resposta" : ex.Message;
            }
            catch (Exception ex) { r.Error = ex.Message; }
            return r;
        }

        /// <summary>
        /// Builds a 12-byte header with the given ID, flags 0x0100 (recursion desired) and a
        /// question count of 1, followed by the name as length-prefixed ASCII labels. For example,
        /// "gov.br" becomes 3 g o v 2 b r, then the zero terminator, type 1 and class 1. Label
        /// length and characters are not checked.
        /// </summary>
        public static byte[] BuildQuery(ushort id, string domain)
        {
            var q = new List<byte>();
            q.Add((byte)(id >> 8)); q.Add((byte)id);
            q.AddRange(new byte[] { 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }); // RD, 1 pergunta
            foreach (var label in domain.Trim('.').Split('.'))
            {
                var lb = Encoding.ASCII.GetBytes(label);
                q.Add((byte)lb.Length);
                q.AddRange(lb);
            }
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 }); // fim do nome, type A, class IN
            return q.ToArray();
        }

        // Extrai o primeiro IPv4 da seção de respostas.
        public static string ParseAnswer(byte[] p, int n, out string error)
        {
            error = "";
            // RCODE is the low four bits of the fourth header byte. Any non-zero value yields an
            // empty answer and an error message.
            int rcode = p[3] & 0x0F;
            if (rcode != 0)
            {
                switch (rcode)
                {
                    case 3: error = "domínio não existe (NXDOMAIN)"; break;
                    case 2: error = "falha no servidor (SERVFAIL)"; break;
                    case 5: error = "consulta recusada (REFUSED)"; break;
                    default: error = "erro " + rcode; break;
                }
                return "";
            }
            int qd = (p[4] << 8) | p[5], an = (p[6] << 8) | p[7];
            int pos = 12;
            // Each question is skipped as its name plus 4 bytes of type and class.
            for (int i = 0; i < qd; i++) pos = SkipName(p, pos, n) + 4;
            for (int i = 0; i < an && pos < n; i++)
            {
                // Every answer has a name followed by 10 fixed bytes: type, class, a 4-byte TTL
                // and RDLENGTH. Only a type 1 record with 4 data bytes is returned, so CNAME
                // records before it are stepped over using rdlen.
                pos = SkipName(p, pos, n);
                if (pos + 10 > n) break;
                int type = (p[pos] << 8) | p[pos + 1];
                int rdlen = (p[pos + 8] << 8) | p[pos + 9];
                pos += 10;
                if (type == 1 && rdlen == 4 && pos + 4 <= n)
                    return p[pos] + "." + p[pos + 1] + "." + p[pos + 2] + "." + p[pos + 3];
                pos += rdlen;
            }
            error = an == 0 ? "resposta vazia" : "sem endereço IPv4";
            return "";
        }

        /// <summary>
        /// Returns the offset just past a name. A zero byte ends the labels, and a byte with its
        /// top two bits set is a two-byte compression pointer that ends the name in place; any
        /// other byte skips its label. Running past n returns n, which stops the answer loop.
        /// </summary>
        static int SkipName(byte[] p, int pos, int n)
        {
            while (pos < n)
            {
                byte b = p[pos];
                if (b == 0) return pos + 1;
                if ((b & 0xC0) == 0xC0) return pos + 2; // ponteiro de compressão
                pos += b + 1;
            }
            return n;
        }
    }
}
