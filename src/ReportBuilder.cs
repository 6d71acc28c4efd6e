/*
 * Builds a connection test report in two forms from a Diagnosis, optional customer data and a list
 * of findings: a fixed-width plain text report and a single HTML page that carries its own
 * stylesheet, a base64 logo and SVG charts. ToText writes its sections in a fixed order, each only
 * when its data is present, then hashes everything written so far and appends a verification code.
 * ToHtml calls ToText first and recomputes that same code from the text body, so the HTML footer
 * shows the code of the matching .txt file. Both forms share the same helpers: Sorted for
 * findings, blank-skipping key/value writers, WifiSorted and WifiStatus, and the Analyzer
 * thresholds used for coloring and verdicts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TalteRio
{
    /// <summary>Gera o relatório em texto claro e também uma versão HTML autocontida.</summary>
    public static class ReportBuilder
    {
        /// <summary>
        /// Wraps HtmlEncode and turns null into an empty string, so callers can pass optional
        /// fields straight through. Every user- or system-supplied string placed in the HTML goes
        /// through here.
        /// </summary>
        static string H(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Formats the assembly version with three components (major.minor.build). Both report
        /// footers and the text header show it.
        /// </summary>
        public static string Version { get { return typeof(ReportBuilder).Assembly.GetName().Version.ToString(3); } }

        /// <summary>Código de verificação do conteúdo do relatório (para conferir que o .txt enviado
        /// ao cliente não foi editado). SHA-256 dos 10 primeiros bytes, agrupado em 4 blocos de 5.</summary>
        public static string Fingerprint(string text)
        {
            // Hashes the UTF-8 bytes of the whole text and keeps only the first 10 bytes of the
            // digest. Those bytes become 20 uppercase hex characters, which are split into four
            // groups of five, for example "ABCDE-F0123-45678-9ABCD". Any change to the hashed text
            // changes the code, so both callers must hash exactly the same string.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                // Each byte gives two hex digits, so indexes 0 to 19 of the builder are filled.
                // This is what makes the four Substring ranges below valid.
                for (int i = 0; i < 10; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString(0, 5) + "-" + sb.ToString(5, 5) + "-" + sb.ToString(10, 5) + "-" + sb.ToString(15, 5);
            }
        }

        // ---------------------------------------------------------------- texto

        public static string ToText(Diagnosis d, CustomerInfo c, List<Finding> findings)
        {
            StringBuilder sb = new StringBuilder();
            // A 78-character rule of '=' frames the header and closes the body. The closing rule
            // sits just before the verification code.
            string line = new string('=', 78);
            sb.AppendLine(line);
            sb.AppendLine("RELATÓRIO DE TESTE DE CONEXÃO - NT LinkTest " + Version + " - Exemplar Telecom");
            sb.AppendLine(line);
            // The duration is Finished minus Started, and the time zone label is computed when the
            // report is built, not when the test ran.
            sb.AppendLine("Início: " + d.Started.ToString("dd/MM/yyyy HH:mm:ss") +
                          "   Fim: " + d.Finished.ToString("dd/MM/yyyy HH:mm:ss") +
                          "   Duração: " + Fmt.Duration(d.Finished - d.Started) +
                          "   Fuso: " + TimeZoneLabel());

            // With no customer record, the whole customer block is left out. Kv drops each blank
            // field on its own, so a partly filled record prints only the filled lines.
            if (c != null)
            {
                Kv(sb, "Cliente", c.Name);
                Kv(sb, "Contato", c.Contact);
                Kv(sb, "Endereço", c.Address);
                Kv(sb, "Operadora", c.Provider);
                Kv(sb, "Circuito / contrato", c.Circuit);
                Kv(sb, "Protocolo", c.Protocol);
                // The plan line appears when either speed is positive. The other speed is still
                // printed, even if it is zero.
                if (c.PlanDown > 0 || c.PlanUp > 0) Kv(sb, "Plano contratado", Fmt.Mbps(c.PlanDown) + " download / " + Fmt.Mbps(c.PlanUp) + " upload");
                // The problem text goes in its own block after a blank line, trimmed. It is
                // printed only when something remains after trimming.
                if (c.Problem.Trim().Length > 0) { sb.AppendLine(); sb.AppendLine("Problema relatado:"); sb.AppendLine(c.Problem.Trim()); }
            }

            sb.AppendLine();
            // The headline comes from the worst level among all the findings. The list is then
            // printed worst-first, and findings of equal level keep their original order (see
            // Sorted).
            sb.AppendLine("RESULTADO: " + Analyzer.Headline(Analyzer.Worst(findings)).ToUpper(Fmt.Br));
            foreach (Finding f in Sorted(findings))
                sb.AppendLine("  [" + LevelText(f.Level) + "] " + f.Area + ": " + f.Text);

            if (d.Local != null)
            {
                sb.AppendLine();
                sb.AppendLine("AMBIENTE DO TESTE");
                foreach (string[] row in d.Local.Rows()) Kv(sb, row[0], row[1]);
            }
            if (d.Ipv6 != null)
            {
                sb.AppendLine();
                sb.AppendLine("IPV6");
                Kv(sb, "IPv6 público", d.Ipv6.HasGlobal ? "sim (" + d.Ipv6.Address + ")" : "não");
                Kv(sb, "Visto na internet", d.Ipv6.PublicIp);
                if (d.Ipv6.HasGlobal) Kv(sb, "HTTPS por IPv6", d.Ipv6.TcpMs >= 0 ? Fmt.Ms(d.Ipv6.TcpMs) + " ms" : d.Ipv6.Error);
            }
            if (d.Wifi != null) WifiText(sb, d);

            sb.AppendLine();
            sb.AppendLine("PING (" + Fmt.Ms(d.Options.IntervalMs) + " ms entre pacotes, " + d.Options.PacketSize + " bytes)");
            // The header and data rows use the same format string, so the columns line up. The
            // widths are 38 for the destination, then 6, 6, 7, 6, 6, 6 and 7.
            sb.AppendLine(string.Format("  {0,-38} {1,6} {2,6} {3,7} {4,6} {5,6} {6,6} {7,7}", "Destino", "Env", "Rec", "Perda", "Mín", "Méd", "Máx", "Jitter"));
            foreach (Target t in d.Targets)
            {
                // A target with no IP, for example one whose name could not be resolved, prints
                // its label and error instead of statistics and gets no further processing.
                if (t.Ip == null) { sb.AppendLine("  " + Cut(t.Label, 38) + "  " + t.Error); continue; }
                PingStats s = t.PingSnapshot();
                // The destination column shows the name, or the host when the name is empty, with
                // the IP in brackets. Cut keeps the cell at 38 characters so the numeric columns
                // stay aligned.
                sb.AppendLine(string.Format("  {0,-38} {1,6} {2,6} {3,7} {4,6} {5,6} {6,6} {7,7}",
                    Cut((t.Name.Length > 0 ? t.Name : t.Host) + " [" + t.Ip + "]", 38),
                    s.Sent, s.Recv, Fmt.Pct(s.LossPct), Fmt.Ms(s.Best), Fmt.Ms(s.Avg), Fmt.Ms(s.Worst), Fmt.Ms(s.Jitter)));
            }

            // This section is written only when InternetOutages returns at least one entry. Each
            // line shows the start with its date and only the time of the end.
            List<Outage> inet = d.InternetOutages();
            if (inet.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("QUEDAS DE INTERNET (todos os destinos sem resposta)");
                foreach (Outage o in inet)
                    sb.AppendLine("  " + o.Start.ToString("dd/MM HH:mm:ss") + " até " + o.End.ToString("HH:mm:ss") + "  (" + Fmt.Duration(o.Duration) + ")");
            }

            // Only external targets with the Mtr flag set get a route table. The table text comes
            // from MtrText, which the caller can also use on its own.
            foreach (Target t in d.External())
            {
                if (!t.Mtr) continue;
                sb.AppendLine();
                sb.AppendLine("ROTA (MTR) ATÉ " + t.Label + " [" + t.Ip + "]");
                sb.Append(MtrText(t));
            }

            if (d.Dns != null)
            {
                sb.AppendLine();
                sb.AppendLine("DNS");
                foreach (DnsServerResult r in d.Dns)
                    sb.AppendLine(string.Format("  {0,-16} {1,-36} média {2,6} ms  falhas {3}/{4}",
                        r.Server, Cut(r.Label, 36), Fmt.Ms(r.AvgMs), r.Failures, r.Queries.Count));
            }

            if (d.Sites != null)
            {
                sb.AppendLine();
                sb.AppendLine("ACESSO A SITES (conexão HTTPS, porta 443)");
                foreach (SiteResult s in d.Sites)
                    sb.AppendLine(string.Format("  {0,-22} {1,-20} {2}", s.Name, s.Host,
                        s.Ok ? "OK  DNS " + Fmt.Ms(s.DnsMs) + " ms, conexão " + Fmt.Ms(s.ConnectMs) + " ms" : "FALHA: " + s.Error));
            }

            if (d.Speed != null)
            {
                sb.AppendLine();
                // The stream count and per-direction seconds are SpeedTest's own values. They
                // describe the method used, not anything measured in this run.
                sb.AppendLine("VELOCIDADE (servidor " + d.Speed.Server + ", " + SpeedTest.Streams + " conexões, " + SpeedTest.Seconds + " s cada sentido)");
                // A non-empty speed error is appended in parentheses after the two rates, which
                // are still shown.
                sb.AppendLine("  Download: " + Fmt.Mbps(d.Speed.DownMbps) + "   Upload: " + Fmt.Mbps(d.Speed.UpMbps) + (d.Speed.Error.Length > 0 ? "   (" + d.Speed.Error + ")" : ""));
            }

            sb.AppendLine();
            sb.AppendLine(line);
            // The body ends with the closing rule and its newline. Everything up to that point is
            // hashed, so the verification and footer lines that follow are not covered by the
            // code.
            string body = sb.ToString();
            // ToHtml finds this "Código de verificação" marker again to cut the text back to the
            // body. The wording of this line and the body must therefore stay in this order.
            return body + "Código de verificação: " + Fingerprint(body) + "\r\n" +
                   "Gerado pelo NT LinkTest " + Version + " - Exemplar Telecom - exemplartelecom.example\r\n";
        }

        public static string MtrText(Target t)
        {
            StringBuilder sb = new StringBuilder();
            // The header and rows share one format string: TTL right-aligned in 3 characters, host
            // left-aligned in 46, and seven numeric columns.
            sb.AppendLine(string.Format("  {0,3}  {1,-46} {2,6} {3,5} {4,5} {5,5} {6,5} {7,5} {8,5}", "#", "Host", "Perda", "Env", "Rec", "Melh", "Méd", "Pior", "Últ"));
            foreach (Hop h in t.VisibleHops())
            {
                PingStats s = h.Stats;
                // A hop that never replied shows a placeholder. A hop with a resolved name shows
                // "name [address]", and otherwise just the address.
                string name = h.Address == null ? "??? (sem resposta)" : (h.HostName.Length > 0 ? h.HostName + " [" + h.Address + "]" : h.Address.ToString());
                sb.AppendLine(string.Format("  {0,3}  {1,-46} {2,6} {3,5} {4,5} {5,5} {6,5} {7,5} {8,5}",
                    h.Ttl, Cut(name, 46), Fmt.Pct(s.LossPct), s.Sent, s.Recv, Fmt.Ms(s.Best), Fmt.Ms(s.Avg), Fmt.Ms(s.Worst), Fmt.Ms(s.Last)));
            }
            return sb.ToString();
        }

        static void Kv(StringBuilder sb, string k, string v)
        {
            // Null, empty or whitespace-only values write nothing. This lets callers pass optional
            // fields without checking them first.
            if (string.IsNullOrEmpty(v) || v.Trim().Length == 0) return;
            // The key plus its colon is padded to 22 characters so the values line up. A longer
            // key pushes its value to the right instead of being cut.
            sb.AppendLine("  " + (k + ":").PadRight(22) + v);
        }

        /// <summary>
        /// Strings longer than n keep n−1 characters plus an ellipsis, for a total of n. For
        /// example, Cut("abcdef", 4) gives "abc…". Shorter strings are returned unchanged.
        /// </summary>
        static string Cut(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        /// <summary>
        /// Every level other than Bad, Warn and Info, including Ok, is labeled "OK".
        /// </summary>
        public static string LevelText(Level l) { switch (l) { case Level.Bad: return "PROBLEMA"; case Level.Warn: return "ATENÇÃO"; case Level.Info: return "INFO"; default: return "OK"; } }

        /// <summary>
        /// Uses the offset in effect right now. The sign is added by hand because the "hh\:mm"
        /// TimeSpan format drops it, so an offset of −3 hours becomes "UTC-03:00".
        /// </summary>
        static string TimeZoneLabel() { TimeSpan off = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now); return "UTC" + (off < TimeSpan.Zero ? "-" : "+") + off.ToString("hh\\:mm"); }

        // ---------------------------------------------------------------- html

        /// <summary>logoPng: PNG da logo da empresa (bytes).</summary>
        public static string ToHtml(Diagnosis d, CustomerInfo c, List<Finding> findings, byte[] logoPng)
        {
            string text = ToText(d, c, findings);
            // LastIndexOf finds the footer marker even if the same phrase appears earlier, for
            // instance inside the customer's problem text. The substring is then exactly the body
            // that ToText hashed, so this code matches the one printed in the .txt.
            string fp = Fingerprint(text.Substring(0, text.LastIndexOf("Código de verificação", StringComparison.Ordinal)));
            Level overall = Analyzer.Worst(findings);

            StringBuilder sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            // The title uses the customer name when present, otherwise the computer name from the
            // local info, otherwise nothing, followed by the start time.
            sb.Append("<title>Teste de conexão - ").Append(H(c != null && c.Name.Length > 0 ? c.Name : d.Local != null ? d.Local.Computer : "")).Append(" - ").Append(d.Started.ToString("dd/MM/yyyy HH:mm")).Append("</title><style>");
            // The stylesheet is inline so the page stands alone. The class names used below (v-*,
            // c-*, t-*, bad, warn, good, kv, print) are defined here, and the print media rule
            // hides the PDF hint box.
            sb.Append("\n:root{--navy-900:#05202e;--navy-800:#0a2d40;--navy-700:#136a85;--blue-500:#0a7cad;--cyan-400:#00aeef;--ink:#0f1a2e;--muted:#5a6880;--line:#e3e8f0;--bg-alt:#f4f7fb;--ok:#16a34a;--warn:#c2410c;--bad:#dc2626;--info:#0a7cad}\n*{box-sizing:border-box}body{margin:0;font-family:'Segoe UI',system-ui,Roboto,sans-serif;color:var(--ink);background:var(--bg-alt);font-size:14px}\nheader{background:linear-gradient(90deg,var(--navy-900),var(--navy-700));color:#fff;padding:22px 32px;border-bottom:4px solid var(--cyan-400);display:flex;align-items:center;gap:18px}\nheader img{width:58px;height:58px}header h1{margin:0;font-size:24px}header p{margin:4px 0 0;color:#aadcf0}\nmain{max-width:1100px;margin:0 auto;padding:24px 32px 48px}\n.verdict{border-radius:12px;padding:18px 22px;margin-bottom:20px;color:#fff;display:flex;justify-content:space-between;align-items:center;gap:16px;flex-wrap:wrap}\n.verdict h2{margin:0;font-size:22px;color:#fff}.verdict p{margin:4px 0 0;opacity:.9}.v-ok{background:var(--ok)}.v-warn{background:var(--warn)}.v-bad{background:var(--bad)}\n.cards{display:flex;flex-wrap:wrap;gap:12px;margin-bottom:20px}.card{background:#fff;border:1px solid var(--line);border-left:4px solid var(--cyan-400);border-radius:10px;padding:12px 18px;min-width:150px;flex:1}\n.card small{display:block;color:var(--muted);text-transform:uppercase;font-size:11px;letter-spacing:.04em}.card b{font-size:20px;color:var(--navy-800)}\n.card.c-warn{border-left-color:var(--warn)}.card.c-bad{border-left-color:var(--bad)}.card.c-ok{border-left-color:var(--ok)}\n.box{background:#fff;border:1px solid var(--line);border-radius:12px;padding:18px 22px;margin-bottom:22px;break-inside:avoid}\nh2{margin:0 0 10px;color:var(--navy-800);font-size:18px}h2 span{color:var(--muted);font-weight:400;font-size:13px}h3{margin:16px 0 6px;color:var(--navy-700);font-size:15px}\ntable{width:100%;border-collapse:collapse;font-size:13px}th{background:var(--navy-800);color:#fff;text-align:left;padding:7px 9px;font-weight:600}\ntd{padding:6px 9px;border-bottom:1px solid var(--line);vertical-align:top}tr:nth-child(even) td{background:#f8fafc}td.n,th.n{text-align:right;white-space:nowrap}\ncode{font-family:Consolas,monospace;font-size:12px;color:var(--navy-700)}.muted{color:var(--muted);font-size:12px}\n.kv td:first-child{color:var(--muted);width:210px}\n.f{display:flex;gap:10px;padding:8px 0;border-bottom:1px solid var(--line)}.f:last-child{border-bottom:0}.f .tag{flex:0 0 92px;font-size:11px;font-weight:700;border-radius:6px;padding:3px 0;text-align:center;color:#fff;height:fit-content}\n.t-ok{background:var(--ok)}.t-warn{background:var(--warn)}.t-bad{background:var(--bad)}.t-info{background:var(--info)}.f .area{font-weight:600;color:var(--navy-800)}\n.bad{color:var(--bad);font-weight:600}.warn{color:var(--warn);font-weight:600}.good{color:var(--ok)}\nsvg{width:100%;height:auto;display:block}pre{background:#f8fafc;border:1px solid var(--line);border-radius:8px;padding:10px;font-size:11px;overflow:auto;white-space:pre}\n.print{background:#e0f5fd;border:1px solid #9bdcf5;color:var(--navy-800);border-radius:10px;padding:10px 16px;margin-bottom:18px;font-size:13px}\nfooter{text-align:center;color:var(--muted);font-size:12px;padding:20px}\n@media print{body{background:#fff}.print{display:none}main{padding:12px}.box{border-color:#ccc}header{-webkit-print-color-adjust:exact;print-color-adjust:exact}.verdict,.f .tag,th{-webkit-print-color-adjust:exact;print-color-adjust:exact}}\n");
            sb.Append("</style></head><body><header>");
            // The logo is embedded as a base64 data URI. When no bytes are given, the header has
            // no image.
            if (logoPng != null) sb.Append("<img alt=\"\" src=\"data:image/png;base64,").Append(Convert.ToBase64String(logoPng)).Append("\">");
            sb.Append("<div><h1>Relatório de Teste de Conexão</h1><p>");
            if (c != null && c.Name.Length > 0) sb.Append(H(c.Name)).Append(" &middot; ");
            sb.Append(d.Started.ToString("dd/MM/yyyy HH:mm")).Append(" &middot; duração ").Append(H(Fmt.Duration(d.Finished - d.Started))).Append("</p></div></header><main>");

            sb.Append("<div class=\"print\">Para salvar em PDF: pressione <b>Ctrl+P</b> e escolha <b>Salvar como PDF</b>. Anexe também o arquivo .txt gerado junto com este relatório.</div>");

            // Only Bad and Warn get their own verdict color. Info and Ok both fall through to
            // v-ok.
            string vcls = overall == Level.Bad ? "v-bad" : overall == Level.Warn ? "v-warn" : "v-ok";
            // A cancelled run adds a note to the verdict line, so readers know the measurement
            // ended early.
            sb.Append("<div class=\"verdict ").Append(vcls).Append("\"><div><h2>").Append(H(Analyzer.Headline(overall))).Append("</h2><p>Teste de ").Append(H(d.Started.ToString("dd/MM/yyyy HH:mm:ss"))).Append(" a ").Append(H(d.Finished.ToString("HH:mm:ss"))).Append(" (").Append(TimeZoneLabel()).Append(")").Append(d.Cancelled ? " &middot; interrompido pelo usuário" : "").Append("</p></div></div>");

            Cards(sb, d);

            // The && operator binds tighter than ||, so both branches require a non-null customer.
            // The box appears if any text field is non-blank, or if only a plan value was
            // entered.
            if (c != null && (c.Name + c.Contact + c.Address + c.Provider + c.Circuit + c.Protocol + c.Problem).Trim().Length > 0 || (c != null && (c.PlanDown > 0 || c.PlanUp > 0)))
            {
                sb.Append("<div class=\"box\"><h2>Dados do cliente e do chamado</h2><table class=\"kv\">");
                Row(sb, "Cliente", c.Name); Row(sb, "Contato", c.Contact); Row(sb, "Endereço da instalação", c.Address);
                Row(sb, "Operadora / provedor", c.Provider); Row(sb, "Circuito / contrato", c.Circuit); Row(sb, "Protocolo de atendimento", c.Protocol);
                if (c.PlanDown > 0 || c.PlanUp > 0) Row(sb, "Plano contratado", Fmt.Mbps(c.PlanDown) + " download / " + Fmt.Mbps(c.PlanUp) + " upload");
                // Row skips this when the trimmed problem text is empty, the same rule the text
                // report applies.
                Row(sb, "Problema relatado", c.Problem.Trim());
                sb.Append("</table></div>");
            }

            sb.Append("<div class=\"box\"><h2>Conclusões</h2>");
            foreach (Finding f in Sorted(findings))
            {
                // Each finding's tag class follows its level. Unlike the verdict, Info gets its
                // own t-info class here.
                string tag = f.Level == Level.Bad ? "t-bad" : f.Level == Level.Warn ? "t-warn" : f.Level == Level.Info ? "t-info" : "t-ok";
                sb.Append("<div class=\"f\"><span class=\"tag ").Append(tag).Append("\">").Append(LevelText(f.Level)).Append("</span><div><span class=\"area\">").Append(H(f.Area)).Append(":</span> ").Append(H(f.Text)).Append("</div></div>");
            }
            // Only the HTML form prints this message for an empty findings list. The text form
            // leaves the RESULTADO list empty.
            if (findings.Count == 0) sb.Append("<p class=\"muted\">Sem medições suficientes para concluir.</p>");
            sb.Append("</div>");

            if (d.Local != null)
            {
                sb.Append("<div class=\"box\"><h2>Ambiente do teste</h2><table class=\"kv\">");
                foreach (string[] row in d.Local.Rows()) Row(sb, row[0], row[1]);
                sb.Append("</table></div>");
            }

            if (d.Ipv6 != null) Ipv6Html(sb, d);
            if (d.Wifi != null) WifiHtml(sb, d);

            // The 2-second timeout is fixed text here, not read from the options.
            sb.Append("<div class=\"box\"><h2>Ping <span>").Append(d.Options.IntervalMs).Append(" ms entre pacotes &middot; ").Append(d.Options.PacketSize).Append(" bytes &middot; tempo limite 2 s</span></h2>");
            sb.Append("<table><tr><th>Destino</th><th>IP</th><th class=\"n\">Enviados</th><th class=\"n\">Recebidos</th><th class=\"n\">Perda</th><th class=\"n\">Mín</th><th class=\"n\">Média</th><th class=\"n\">Máx</th><th class=\"n\">Jitter</th></tr>");
            foreach (Target t in d.Targets)
            {
                if (t.Ip == null) { sb.Append("<tr><td>").Append(H(t.Label)).Append("</td><td colspan=\"8\" class=\"warn\">").Append(H(t.Error)).Append("</td></tr>"); continue; }
                PingStats s = t.PingSnapshot();
                sb.Append("<tr><td>").Append(H(t.Name.Length > 0 ? t.Name : t.Host)).Append("</td><td><code>").Append(H(t.Ip.ToString())).Append("</code></td><td class=\"n\">").Append(s.Sent).Append("</td><td class=\"n\">").Append(s.Recv).Append("</td>");
                // Loss is colored red when it is at or above Analyzer.LossBad, else orange when at
                // or above LossWarn. Otherwise the class stays just "n ", with no color.
                sb.Append("<td class=\"n ").Append(s.LossPct >= Analyzer.LossBad ? "bad" : s.LossPct >= Analyzer.LossWarn ? "warn" : "").Append("\">").Append(Fmt.Pct(s.LossPct)).Append("</td>");
                // Average latency and jitter use the same two-step threshold rule against their
                // own Analyzer limits. Minimum and maximum are never colored.
                sb.Append("<td class=\"n\">").Append(Fmt.Ms(s.Best)).Append(" ms</td><td class=\"n ").Append(s.Avg >= Analyzer.LatencyBad ? "bad" : s.Avg >= Analyzer.LatencyWarn ? "warn" : "").Append("\">").Append(Fmt.Ms(s.Avg)).Append(" ms</td><td class=\"n\">").Append(Fmt.Ms(s.Worst)).Append(" ms</td><td class=\"n ").Append(s.Jitter >= Analyzer.JitterBad ? "bad" : s.Jitter >= Analyzer.JitterWarn ? "warn" : "").Append("\">").Append(Fmt.Ms(s.Jitter)).Append(" ms</td></tr>");
            }
            sb.Append("</table>");
            foreach (Target t in d.Targets)
            {
                if (t.Ip == null) continue;
                List<Sample> ss = t.SamplesSnapshot();
                // Requiring at least two samples keeps an empty list away from Svg, which reads
                // samples[0] and the last sample for its time labels.
                if (ss.Count < 2) continue;
                sb.Append("<h3>").Append(H(t.Label)).Append("</h3>").Append(Svg(ss));
            }
            sb.Append("<p class=\"muted\">Linha azul: latência (média por intervalo). Faixas vermelhas: pacotes perdidos.</p></div>");

            List<Outage> outages = d.InternetOutages();
            // Internet outages and gateway (local network) outages are listed in one table,
            // internet first. The box appears if either list has entries.
            List<Outage> lanOut = d.GatewayOutages();
            if (outages.Count > 0 || lanOut.Count > 0)
            {
                sb.Append("<div class=\"box\"><h2>Quedas registradas</h2><table><tr><th>Início</th><th>Fim</th><th class=\"n\">Duração</th><th>Onde</th></tr>");
                foreach (Outage o in outages) OutageRow(sb, o, "Internet (todos os destinos externos sem resposta)");
                foreach (Outage o in lanOut) OutageRow(sb, o, "Rede local (roteador sem resposta)");
                sb.Append("</table></div>");
            }

            foreach (Target t in d.External())
            {
                if (!t.Mtr) continue;
                List<Hop> hops = t.VisibleHops();
                // A positive DestTtl is shown as the hop count to the destination. Zero or less
                // means the destination never replied to the route probes.
                sb.Append("<div class=\"box\"><h2>Rota (MTR) até ").Append(H(t.Label)).Append(" <span>").Append(H(t.Ip.ToString())).Append(t.DestTtl > 0 ? " &middot; " + t.DestTtl + " saltos" : " &middot; destino não respondeu").Append("</span></h2>");
                sb.Append("<table><tr><th class=\"n\">#</th><th>Host</th><th class=\"n\">Perda</th><th class=\"n\">Env</th><th class=\"n\">Rec</th><th class=\"n\">Melhor</th><th class=\"n\">Média</th><th class=\"n\">Pior</th><th class=\"n\">Última</th></tr>");
                foreach (Hop h in hops)
                {
                    PingStats s = h.Stats;
                    sb.Append("<tr><td class=\"n\">").Append(h.Ttl).Append("</td><td>");
                    if (h.Address == null) sb.Append("<span class=\"muted\">??? (sem resposta)</span>");
                    else
                    {
                        sb.Append("<code>").Append(H(h.Address.ToString())).Append("</code>");
                        if (h.HostName.Length > 0) sb.Append(" <span class=\"muted\">").Append(H(h.HostName)).Append("</span>");
                    }
                    // A hop is colored only when it replied at least once and LossPct is 3 or
                    // more. A hop that never answered stays uncolored even at full loss.
                    sb.Append("</td><td class=\"n ").Append(s.Recv > 0 && s.LossPct >= 3 ? "warn" : "").Append("\">").Append(Fmt.Pct(s.LossPct)).Append("</td><td class=\"n\">").Append(s.Sent).Append("</td><td class=\"n\">").Append(s.Recv).Append("</td><td class=\"n\">").Append(Fmt.Ms(s.Best)).Append("</td><td class=\"n\">").Append(Fmt.Ms(s.Avg)).Append("</td><td class=\"n\">").Append(Fmt.Ms(s.Worst)).Append("</td><td class=\"n\">").Append(Fmt.Ms(s.Last)).Append("</td></tr>");
                }
                sb.Append("</table><p class=\"muted\">Perda apenas em saltos intermediários (que não continua até o destino) normalmente é limitação de resposta ICMP do roteador, não defeito.</p></div>");
            }

            if (d.Dns != null)
            {
                sb.Append("<div class=\"box\"><h2>DNS <span>consulta direta (registro A), sem o cache do Windows</span></h2><table><tr><th>Servidor</th><th>Tipo</th><th class=\"n\">Média</th><th class=\"n\">Falhas</th><th>Detalhes</th></tr>");
                foreach (DnsServerResult r in d.Dns)
                {
                    List<string> parts = new List<string>();
                    // Each query shows its domain with either the time or the error in
                    // parentheses. The joined detail string is encoded once, as a whole.
                    foreach (DnsQueryResult q in r.Queries) parts.Add(q.Domain + " " + (q.Ok ? Fmt.Ms(q.Ms) + " ms" : "(" + q.Error + ")"));
                    sb.Append("<tr><td><code>").Append(H(r.Server.ToString())).Append("</code></td><td>").Append(H(r.Label)).Append("</td><td class=\"n\">").Append(Fmt.Ms(r.AvgMs)).Append(" ms</td><td class=\"n ").Append(r.Failures > 0 ? "bad" : "").Append("\">").Append(r.Failures).Append("/").Append(r.Queries.Count).Append("</td><td class=\"muted\">").Append(H(string.Join(" · ", parts.ToArray()))).Append("</td></tr>");
                }
                sb.Append("</table></div>");
            }

            if (d.Sites != null)
            {
                sb.Append("<div class=\"box\"><h2>Acesso a sites <span>resolução DNS + conexão HTTPS (porta 443)</span></h2><table><tr><th>Serviço</th><th>Endereço</th><th>IP</th><th class=\"n\">DNS</th><th class=\"n\">Conexão</th><th>Resultado</th></tr>");
                // A successful site shows a green OK. A failure shows its encoded error in red,
                // and the DNS and connect times are printed in either case.
                foreach (SiteResult s in d.Sites)
                    sb.Append("<tr><td>").Append(H(s.Name)).Append("</td><td>").Append(H(s.Host)).Append("</td><td><code>").Append(H(s.Ip)).Append("</code></td><td class=\"n\">").Append(Fmt.Ms(s.DnsMs)).Append(" ms</td><td class=\"n\">").Append(Fmt.Ms(s.ConnectMs)).Append(" ms</td><td class=\"").Append(s.Ok ? "good" : "bad").Append("\">").Append(s.Ok ? "OK" : H(s.Error)).Append("</td></tr>");
                sb.Append("</table></div>");
            }

            // The box appears when either raw capture is non-empty. Each capture is HTML-encoded
            // inside a pre block so its column layout is kept.
            if (d.Local != null && (d.Local.WifiRaw.Length > 0 || d.Local.RouteTable.Length > 0))
            {
                sb.Append("<div class=\"box\"><h2>Detalhes técnicos</h2>");
                if (d.Local.WifiRaw.Length > 0) sb.Append("<h3>Wi-Fi (netsh wlan show interfaces)</h3><pre>").Append(H(d.Local.WifiRaw)).Append("</pre>");
                if (d.Local.RouteTable.Length > 0) sb.Append("<h3>Tabela de rotas IPv4 (route print -4)</h3><pre>").Append(H(d.Local.RouteTable)).Append("</pre>");
                sb.Append("</div>");
            }

            sb.Append("<div class=\"box\"><h2>Como o teste foi feito</h2><p class=\"muted\" style=\"font-size:13px\">");
            sb.Append("Ping: pacotes ICMP de ").Append(d.Options.PacketSize).Append(" bytes a cada ").Append(d.Options.IntervalMs).Append(" ms para cada destino; perda = pacotes sem resposta em 2 s. ");
            sb.Append("Jitter: variação média entre respostas consecutivas. Rota (MTR): pacotes com TTL crescente, um fluxo por salto, como no WinMTR. ");
            // When there is no speed result, the method text names a fixed host instead of a
            // measured server.
            sb.Append("Velocidade: ").Append(SpeedTest.Streams).Append(" conexões HTTPS simultâneas com ").Append(H(d.Speed != null ? d.Speed.Server : "speed.cloudflare.com")).Append(", ").Append(SpeedTest.Seconds).Append(" s por sentido, descartando o início. ");
            sb.Append("Quedas: 3 ou mais pacotes seguidos perdidos em todos os destinos externos ao mesmo tempo. ");
            sb.Append("Os horários são do relógio deste computador.</p></div>");

            // The footer shows the code computed from the text report, not a hash of this HTML.
            sb.Append("</main><footer>Gerado pelo NT LinkTest ").Append(Version).Append(" &middot; Exemplar Telecom &middot; exemplartelecom.example<br>Código de verificação: <code>").Append(fp).Append("</code></footer></body></html>");
            return sb.ToString();
        }

        static void Ipv6Html(StringBuilder sb, Diagnosis d)
        {
            Ipv6Result iv = d.Ipv6;
            // Returns without writing anything when there is no IPv6 result, so a call with null
            // leaves the page unchanged.
            if (iv == null) return;
            sb.Append("<div class=\"box\"><h2>IPv6</h2><table class=\"kv\">");
            // Three answers are possible: yes when a global address exists, "only a local address"
            // when OnlyLocal is set, and otherwise no.
            Row(sb, "IPv6 público no computador", iv.HasGlobal ? "sim" : (iv.OnlyLocal ? "não (só endereço local)" : "não"));
            Row(sb, "Endereço", iv.Address);
            Row(sb, "Gateway IPv6", iv.Gateway);
            Row(sb, "IP público IPv6 (visto na internet)", iv.PublicIp);
            Row(sb, "DNS AAAA (www.google.com)", iv.AaaaAddress);
            // The HTTPS row is added only when there is a global address. A negative TcpMs means
            // the connection failed, so the error is shown instead of a time.
            if (iv.HasGlobal)
                Row(sb, "Conexão HTTPS por IPv6", iv.TcpMs >= 0 ? Fmt.Ms(iv.TcpMs) + " ms" : iv.Error);
            sb.Append("</table></div>");
        }

        static string WifiStatus(WifiSurvey w, WifiNetwork n)
        {
            // The checks run in order, so a network that is both the user's own and listed as an
            // interferer is reported as the user's connection.
            if (n.Own) return "sua conexão";
            if (n.SameNetwork) return "sua rede (outro rádio/ponto)";
            // An interferer counts as strong when its signal is at or above StrongThreshold.
            // Networks that match none of the cases get an empty status.
            if (w.Interferers.Contains(n)) return n.Signal < WifiSurvey.StrongThreshold ? "interfere" : "interfere (forte)";
            return "";
        }

        static List<WifiNetwork> WifiSorted(WifiSurvey w)
        {
            // Sorts a copy, so the order of w.Networks stays as it was for other readers.
            List<WifiNetwork> list = new List<WifiNetwork>(w.Networks);
            list.Sort(delegate(WifiNetwork a, WifiNetwork b)
            {
                // Comparing b to a puts networks with Own set first, then the rest by signal from
                // strongest down. List.Sort is not stable, so networks with equal signal may come
                // out in any order.
                if (a.Own != b.Own) return b.Own.CompareTo(a.Own);
                return b.Signal.CompareTo(a.Signal);
            });
            return list;
        }

        static void WifiHtml(StringBuilder sb, Diagnosis d)
        {
            WifiSurvey w = d.Wifi;
            if (w == null) return;
            sb.Append("<div class=\"box\"><h2>Wi-Fi <span>").Append(w.Networks.Count).Append(" pontos de acesso na varredura");
            // The connected band, channel and number of same-channel neighbors are shown only when
            // the survey found the user's own network.
            if (w.Own != null) sb.Append(" &middot; conectado em ").Append(H(w.Own.BandShort)).Append(", canal ").Append(w.Own.Channel).Append(" &middot; ").Append(w.Interferers.Count).Append(" vizinho(s) no canal");
            if (w.Suggested > 0) sb.Append(" &middot; canal mais livre: ").Append(w.Suggested);
            sb.Append("</span></h2>");
            // When the scan found no networks, the error is shown and the box is closed here,
            // before any table is opened.
            if (w.Networks.Count == 0) { sb.Append("<p class=\"muted\">").Append(H(w.Error)).Append("</p></div>"); return; }
            // When the local info says the test did not run over Wi-Fi, a note explains that the
            // list shows nearby networks only.
            if (d.Local != null && !d.Local.Wifi) sb.Append("<p class=\"muted\">O teste foi feito pelo cabo; a lista mostra as redes Wi-Fi ao redor do computador.</p>");
            sb.Append("<table><tr><th>Rede (SSID)</th><th class=\"n\">Sinal</th><th>Banda</th><th class=\"n\">Canal</th><th>Padrão</th><th>Situação</th><th>BSSID</th></tr>");
            int cnt = 0;
            foreach (WifiNetwork n in WifiSorted(w))
            {
                // The pre-increment writes rows 1 to 40. The 41st network stops the loop.
                if (++cnt > 40) break;
                string st = WifiStatus(w, n);
                // The cell class is taken from the status text: "interfere" with "forte" gets bad,
                // plain "interfere" gets warn, and the rest get none. Changing the wording in
                // WifiStatus changes the colors.
                sb.Append("<tr><td>").Append(n.Own ? "<b>" : "").Append(H(n.Ssid.Length > 0 ? n.Ssid : "(rede oculta)")).Append(n.Own ? "</b>" : "").Append("</td><td class=\"n\">").Append(n.Signal).Append("%</td><td>").Append(H(n.BandShort)).Append("</td><td class=\"n\">").Append(n.Channel).Append("</td><td class=\"muted\">").Append(H(n.Radio)).Append("</td><td class=\"").Append(st.StartsWith("interfere") ? (st.Contains("forte") ? "bad" : "warn") : "").Append("\">").Append(H(st)).Append("</td><td><code>").Append(H(n.Bssid)).Append("</code></td></tr>");
            }
            sb.Append("</table><p class=\"muted\">Interfere = rede vizinha no mesmo canal (em 2,4 GHz, também canais a menos de 5 de distância) com sinal a partir de ").Append(WifiSurvey.HearThreshold).Append("%. Forte = a partir de ").Append(WifiSurvey.StrongThreshold).Append("%.</p></div>");
        }

        static void WifiText(StringBuilder sb, Diagnosis d)
        {
            WifiSurvey w = d.Wifi;
            if (w == null) return;
            sb.AppendLine();
            sb.AppendLine("WI-FI (" + w.Networks.Count + " pontos de acesso na varredura" + (w.Suggested > 0 ? ", canal mais livre: " + w.Suggested : "") + ")");
            // An empty scan prints only the survey error, indented, and writes no table.
            if (w.Networks.Count == 0) { sb.AppendLine("  " + w.Error); return; }
            int cnt = 0;
            foreach (WifiNetwork n in WifiSorted(w))
            {
                // The text report lists at most 25 networks, fewer than the 40 in the HTML.
                if (++cnt > 25) break;
                sb.AppendLine(string.Format("  {0,-30} {1,4}%  {2,-7} canal {3,-4} {4}", Cut(n.Ssid.Length > 0 ? n.Ssid : "(oculta)", 30), n.Signal, n.BandShort, n.Channel, WifiStatus(w, n)));
            }
        }

        static List<Finding> Sorted(List<Finding> f)
        {
            // Sorts a copy so the caller's list keeps its order.
            List<Finding> l = new List<Finding>(f);
            Dictionary<Finding, int> order = new Dictionary<Finding, int>();
            // Records each finding's original position to break ties, because List.Sort is not
            // stable. If the same instance appears twice, the later index is kept. For example,
            // [Info A, Bad B, Info C] sorts to B, A, C.
            for (int i = 0; i < l.Count; i++) order[l[i]] = i;
            // Comparing b's rank to a's puts higher ranks first. Findings of the same level are
            // then ordered by their original position.
            l.Sort(delegate(Finding a, Finding b) { int c = Rank(b.Level).CompareTo(Rank(a.Level)); return c != 0 ? c : order[a].CompareTo(order[b]); });
            return l;
        }

        /// <summary>
        /// Maps levels to 3, 2, 1 and 0 for sorting. Any level besides Bad, Warn and Info ranks
        /// with Ok at 0.
        /// </summary>
        static int Rank(Level l) { switch (l) { case Level.Bad: return 3; case Level.Warn: return 2; case Level.Info: return 1; default: return 0; } }

        static void Cards(StringBuilder sb, Diagnosis d)
        {
            // Loss and jitter track the worst value over the IPv4 external targets. Latency is
            // summed and divided by n, so the card shows the mean of the per-target averages.
            double worstLoss = 0, sumAvg = 0, worstJit = 0; int n = 0; Level worstLevel = Level.Ok;
            foreach (Target t in d.ExternalV4())
            {
                PingStats s = t.PingSnapshot();
                // Targets that sent nothing or got no replies at all are skipped. A fully
                // unreachable target therefore raises neither the loss card nor the latency card.
                if (s.Sent == 0 || s.Recv == 0) continue;
                worstLoss = Math.Max(worstLoss, s.LossPct);
                // Keeps the highest loss level by the enum's own ordering. This level, not the raw
                // worst loss, decides the loss card's color.
                if (Analyzer.LossLevel(s) > worstLevel) worstLevel = Analyzer.LossLevel(s);
                sumAvg += s.Avg; worstJit = Math.Max(worstJit, s.Jitter); n++;
            }
            sb.Append("<div class=\"cards\">");
            // With no answering external IPv4 target, the loss, latency and jitter cards are left
            // out entirely.
            if (n > 0)
            {
                Card(sb, "Maior perda", Fmt.Pct(worstLoss), worstLevel == Level.Bad ? "c-bad" : worstLevel == Level.Warn ? "c-warn" : "c-ok");
                // For example, targets averaging 20 ms and 40 ms give a card of 30 ms, and 30 is
                // the value compared to the latency thresholds.
                Card(sb, "Latência média", Fmt.Ms(sumAvg / n) + " ms", (sumAvg / n) >= Analyzer.LatencyBad ? "c-bad" : (sumAvg / n) >= Analyzer.LatencyWarn ? "c-warn" : "c-ok");
                Card(sb, "Maior jitter", Fmt.Ms(worstJit) + " ms", worstJit >= Analyzer.JitterBad ? "c-bad" : worstJit >= Analyzer.JitterWarn ? "c-warn" : "c-ok");
            }
            int outs = d.InternetOutages().Count;
            // The outage card is always shown. It is red when at least one internet outage was
            // recorded.
            Card(sb, "Quedas", outs.ToString(), outs > 0 ? "c-bad" : "c-ok");
            if (d.Speed != null)
            {
                Card(sb, "Download", Fmt.Mbps(d.Speed.DownMbps), "");
                Card(sb, "Upload", Fmt.Mbps(d.Speed.UpMbps), "");
            }
            // IPv6 shows as active (green) when there is a global address and the TCP test worked,
            // failed (red) when the address exists but TCP failed, and inactive (uncolored) with
            // no global address.
            if (d.Ipv6 != null) Card(sb, "IPv6", d.Ipv6.HasGlobal ? (d.Ipv6.TcpMs >= 0 ? "Ativo" : "Falha") : "Inativo", d.Ipv6.HasGlobal ? (d.Ipv6.TcpMs >= 0 ? "c-ok" : "c-bad") : "");
            // Wi-Fi connections always get the warning color, with the signal added when it is not
            // negative. Wired connections show the connection type with no color.
            if (d.Local != null) Card(sb, "Conexão", d.Local.Wifi ? "Wi-Fi" + (d.Local.WifiSignal >= 0 ? " " + d.Local.WifiSignal + "%" : "") : d.Local.ConnectionType, d.Local.Wifi ? "c-warn" : "");
            sb.Append("</div>");
        }

        static void Card(StringBuilder sb, string label, string value, string cls)
        {
            // The label and value are encoded, but cls is inserted as given, so callers pass only
            // fixed class names.
            sb.Append("<div class=\"card ").Append(cls).Append("\"><small>").Append(H(label)).Append("</small><b>").Append(H(value)).Append("</b></div>");
        }

        static void Row(StringBuilder sb, string k, string v)
        {
            if (string.IsNullOrEmpty(v) || v.Trim().Length == 0) return;
            // Encoding runs before the newline replacement, so the inserted <br> tags survive
            // while any markup in the value stays escaped. Carriage returns are left in place.
            sb.Append("<tr><td>").Append(H(k)).Append("</td><td>").Append(H(v).Replace("\n", "<br>")).Append("</td></tr>");
        }

        static void OutageRow(StringBuilder sb, Outage o, string where)
        {
            // The start is shown with its full date and the end only as a time, matching the text
            // report.
            sb.Append("<tr><td>").Append(o.Start.ToString("dd/MM/yyyy HH:mm:ss")).Append("</td><td>").Append(o.End.ToString("HH:mm:ss")).Append("</td><td class=\"n\">").Append(H(Fmt.Duration(o.Duration))).Append("</td><td>").Append(H(where)).Append("</td></tr>");
        }

        // ---------------------------------------------------------------- gráfico

        /// <summary>Gráfico de linha dos tempos de resposta com faixas vermelhas onde houve perda. Agrupa em até 400 colunas.</summary>
        public static string Svg(List<Sample> samples)
        {
            // The plot area is 936 by 134 inside a 1000 by 170 viewBox, spanning x from 52 to 988
            // and y from 10 to 144. The local H hides the encoding helper inside this method.
            // There can be at most 400 columns, fewer when there are fewer samples.
            int W = 936, H = 134, cols = Math.Min(samples.Count, 400);
            double[] avg = new double[cols];
            bool[] lost = new bool[cols];
            int[] count = new int[cols];
            double max = 0;
            for (int i = 0; i < samples.Count; i++)
            {
                // The long cast keeps i*cols from overflowing. With 1000 samples and 400 columns,
                // sample 2 maps to column 0, sample 3 to column 1, and sample 999 to column 399.
                int c = (int)((long)i * cols / samples.Count);
                // A negative RTT marks a lost packet, which flags the column. Only answered
                // samples are added to the column's sum.
                if (samples[i].Rtt < 0) lost[c] = true; else { avg[c] += samples[i].Rtt; count[c]++; }
            }
            for (int i = 0; i < cols; i++)
            {
                // Columns with no answered sample get −1. This breaks the line there, and it never
                // raises max because max starts at 0.
                if (count[i] > 0) avg[i] /= count[i]; else avg[i] = -1;
                max = Math.Max(max, avg[i]);
            }
            // Adds 10% headroom, then rounds up with Nice. For example, a peak of 20 ms becomes
            // 22, then 25 ms; a peak of 47 ms becomes 51.7, then 100 ms.
            max = Nice(max * 1.1);
            StringBuilder sb = new StringBuilder();
            sb.Append("<svg viewBox=\"0 0 1000 170\" xmlns=\"http://www.w3.org/2000/svg\" font-family=\"Segoe UI,sans-serif\" font-size=\"11\">");
            // Draws five grid lines from the baseline (g=0, solid, at y=144) to the top (y=10),
            // each labeled with a quarter of max.
            for (int g = 0; g <= 4; g++)
            {
                double y = 10 + H - H * g / 4.0;
                sb.Append("<line x1=\"52\" x2=\"988\" y1=\"" + F(y) + "\" y2=\"" + F(y) + "\" stroke=\"#e3e8f0\"" + (g == 0 ? "" : " stroke-dasharray=\"4 4\"") + "/>");
                sb.Append("<text x=\"46\" y=\"" + F(y + 4) + "\" text-anchor=\"end\" fill=\"#5a6880\">" + F(max * g / 4) + " ms</text>");
            }
            // With 400 columns, each one is 2.34 units wide.
            double barW = (double)W / cols;
            for (int i = 0; i < cols; i++)
            {
                if (!lost[i]) continue;
                // Red bands span the full plot height and are at least 1.5 units wide. They are
                // darker (0.55) where every packet in the column was lost and lighter (0.25) where
                // only some were.
                sb.Append("<rect x=\"" + F(52 + i * barW) + "\" y=\"10\" width=\"" + F(Math.Max(barW, 1.5)) + "\" height=\"" + H + "\" fill=\"#dc2626\" opacity=\"" + (count[i] == 0 ? "0.55" : "0.25") + "\"/>");
            }
            StringBuilder path = new StringBuilder();
            bool open = false;
            for (int i = 0; i < cols; i++)
            {
                // A column without replies ends the current segment. The next answered column
                // starts a new one with M instead of L.
                if (avg[i] < 0) { open = false; continue; }
                // Each point sits at the middle of its column. Its height is the average scaled
                // against max, with values above max held at the top.
                double x = 52 + (i + 0.5) * barW, y = 10 + H - H * Math.Min(avg[i], max) / max;
                path.Append(open ? "L" : "M").Append(F(x)).Append(' ').Append(F(y));
                open = true;
            }
            sb.Append("<path d=\"" + path + "\" fill=\"none\" stroke=\"#0a7cad\" stroke-width=\"1.6\" stroke-linejoin=\"round\"/>");
            // The axis labels are the times of the first and last samples, whatever the bucketing.
            sb.Append("<text x=\"52\" y=\"164\" fill=\"#5a6880\">" + samples[0].Time.ToString("HH:mm:ss") + "</text>");
            sb.Append("<text x=\"988\" y=\"164\" text-anchor=\"end\" fill=\"#5a6880\">" + samples[samples.Count - 1].Time.ToString("HH:mm:ss") + "</text>");
            sb.Append("</svg>");
            return sb.ToString();
        }

        public static double Nice(double v)
        {
            // Zero or negative input, as when every packet was lost, gives a 10 ms scale.
            if (v <= 0) return 10;
            // mag is the power of ten at or below v. The loop returns the first of 1, 2, 2.5, 5 or
            // 10 times mag that reaches v, but never less than 10. For example, v=3 gives 5, which
            // is then raised to 10.
            double mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
            foreach (double f in new double[] { 1, 2, 2.5, 5, 10 })
                if (f * mag >= v) return Math.Max(10, f * mag);
            return 10 * mag;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Uses the invariant culture so SVG coordinates always use a '.' decimal point, with at
        /// most one decimal place. For example, 2.34 becomes "2.3" and 10.0 becomes "10".
        /// </summary>
        static string F(double v) { return v.ToString("0.#", Inv); }
    }
}
