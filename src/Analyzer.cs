/*
 * Turns a finished Diagnosis and optional CustomerInfo into a list of Finding records, each with a
 * Level, an area label and a Portuguese explanation. Evaluate drives everything: it appends
 * findings for the local network, the gateway ping, external ping targets and routes, IPv6, the
 * Wi-Fi survey, outages, DNS, sites and speed, in that order, all into one shared list. The
 * gateway is judged before the internet targets because its result decides whether internet
 * problems are blamed on the internal network or on the path past the router. Shared thresholds
 * and MinSamples decide which statistics count. Worst and Headline summarize the finished list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace TalteRio
{
    // Interpreta os resultados e escreve em português o que cada achado significa.
    public static class Analyzer
    {
        /// <summary>
        /// Loss thresholds in percent, used by LossLevel only together with a minimum count of lost
        /// packets.
        /// </summary>
        public const double LossWarn = 1.0;
        public const double LossBad = 3.0;
        /// <summary>
        /// Average-latency thresholds in ms, applied to IPv4 targets and the IPv6 mean; LatencyBad
        /// also marks a slow DNS server of the connection.
        /// </summary>
        public const double LatencyWarn = 80;
        public const double LatencyBad = 150;
        public const double JitterWarn = 20;
        public const double JitterBad = 40;
        /// <summary>
        /// Targets and hops with fewer pings sent than this are skipped, so a short run yields no
        /// finding from too few samples.
        /// </summary>
        public const int MinSamples = 10;

        /// <summary>
        /// Keeps the highest level by the enum's ordering; an empty list gives Level.Ok.
        /// </summary>
        public static Level Worst(List<Finding> f)
        {
            Level w = Level.Ok;
            foreach (Finding x in f)
                if (x.Level > w) w = x.Level;
            return w;
        }

        /// <summary>
        /// Needs both a percentage and an absolute count, so small samples are not alarmed by one
        /// lost ping. For example, 1 lost of 20 is 5% but stays Ok; 2 of 20 is Warn; 3 of 100 (3%)
        /// is Bad.
        /// </summary>
        public static Level LossLevel(PingStats s)
        {
            if (s.LossPct >= LossBad && s.Lost >= 3) return Level.Bad;
            if (s.LossPct >= LossWarn && s.Lost >= 2) return Level.Warn;
            return Level.Ok;
        }

        /// <summary>
        /// Every level other than Bad and Warn, Info included, gets the normal-connection headline.
        /// </summary>
        public static string Headline(Level l)
        {
            switch (l)
            {
                case Level.Bad: return "Problema detectado na conexão";
                case Level.Warn: return "Conexão com instabilidade";
                default: return "Conexão funcionando normalmente";
            }
        }

        /// <summary>
        /// With no LocalInfo, an empty list is returned and no other section runs. Later sections
        /// and WifiFinding therefore read d.Local without a null check.
        /// </summary>
        public static List<Finding> Evaluate(Diagnosis d, CustomerInfo c)
        {
            List<Finding> f = new List<Finding>();
            LocalInfo L = d.Local;
            if (L == null) return f;

            if (L.Gateway == null)
                Add(f, Level.Bad, "Rede local", "O computador não tem gateway configurado: não está conectado a nenhum roteador ou o cabo/Wi-Fi está desconectado.");

            if (L.Wifi)
            {
                // A negative WifiSignal is treated as unknown: it skips the weak-signal warning
                // and leaves the percentage out of the Info text.
                if (L.WifiSignal >= 0 && L.WifiSignal < 50)
                    Add(f, Level.Warn, "Wi-Fi", "Sinal Wi-Fi fraco (" + L.WifiSignal + "%). Aproxime-se do roteador ou faça o teste com cabo: o Wi-Fi fraco causa lentidão e perdas que não são culpa da operadora.");
                else
                    Add(f, Level.Info, "Wi-Fi", "Teste feito pelo Wi-Fi" + (L.WifiSignal >= 0 ? " (sinal " + L.WifiSignal + "%)" : "") + ". Para reclamar com a operadora, o ideal é repetir o teste com o computador ligado por cabo ao roteador.");
            }

            // Gateway / rede local
            Target gw = d.GatewayTarget();
            // Set only when the gateway answers but shows loss or high latency, never when it is
            // silent. Later internet findings read it to pick their advice.
            bool gwProblem = false;
            if (gw != null)
            {
                PingStats s = gw.PingSnapshot();
                if (s.Sent >= MinSamples)
                {
                    // A gateway average above 10 ms on cable, or above 30 ms on Wi-Fi, counts as
                    // unstable even with no loss. For example, 15 ms is Warn on cable but Ok on
                    // Wi-Fi.
                    double warnAvg = L.Wifi ? 30 : 10;
                    // A gateway that never answers is only Info, since routers may block ping, and
                    // gwProblem stays false.
                    if (s.Recv == 0)
                        Add(f, Level.Info, "Rede local", "O roteador (" + gw.Host + ") não responde a ping. Alguns roteadores bloqueiam ping; isso sozinho não indica defeito.");
                    else if (LossLevel(s) == Level.Bad)
                    {
                        gwProblem = true;
                        Add(f, Level.Bad, "Rede local", "Perda de " + Fmt.Pct(s.LossPct) + " até o seu próprio roteador. O problema está na rede interna (cabo, Wi-Fi ou roteador), antes da operadora.");
                    }
                    else if (LossLevel(s) == Level.Warn || s.Avg > warnAvg)
                    {
                        gwProblem = true;
                        Add(f, Level.Warn, "Rede local", "Rede interna instável até o roteador: perda " + Fmt.Pct(s.LossPct) + ", latência média " + Fmt.Ms(s.Avg) + " ms" + (L.Wifi ? " (comum em Wi-Fi com interferência)." : "."));
                    }
                    else
                        Add(f, Level.Ok, "Rede local", "Conexão com o roteador estável: perda " + Fmt.Pct(s.LossPct) + ", latência média " + Fmt.Ms(s.Avg) + " ms.");
                }
            }

            // Internet
            List<Target> ext = d.External();
            // resolved counts IPv4 external targets with enough samples, and silent counts those
            // of them that never answered. When the two are equal, every such target failed.
            int resolved = 0, silent = 0;
            // Runs over all targets, not just the external ones, and reports each non-gateway
            // target without an IP address with its stored error text, whatever its sample count.
            foreach (Target t in d.Targets)
                if (!t.IsGateway && t.Ip == null)
                    Add(f, Level.Warn, "Destinos", t.Label + ": " + t.Error + ".");
            foreach (Target t in ext)
            {
                PingStats s = t.PingSnapshot();
                if (s.Sent < MinSamples) continue;
                // IPv6 targets are left out of resolved and silent; Ipv6Finding judges them. Here
                // they only get route analysis when traced and answering.
                if (t.IsV6)
                {
                    // destinos IPv6 entram só na seção de IPv6; aqui vão só os traceados
                    if (t.Mtr && s.Recv > 0) RouteFinding(f, t, s);
                    continue;
                }
                resolved++;
                if (s.Recv == 0) { silent++; continue; }
                List<string> probs = new List<string>();
                // Each metric can only raise lv. Bad is assigned directly, while Warn goes through
                // Max so an earlier Bad is kept. For example, loss Warn, then average 160 ms makes
                // it Bad, and jitter 25 ms leaves it Bad.
                Level lv = Level.Ok;
                Level lo = LossLevel(s);
                if (lo != Level.Ok) { lv = lo; probs.Add("perda de " + Fmt.Pct(s.LossPct) + " (" + s.Lost + " pacotes)"); }
                if (s.Avg >= LatencyBad) { lv = Level.Bad; probs.Add("latência alta (" + Fmt.Ms(s.Avg) + " ms)"); }
                else if (s.Avg >= LatencyWarn) { lv = Max(lv, Level.Warn); probs.Add("latência elevada (" + Fmt.Ms(s.Avg) + " ms)"); }
                if (s.Jitter >= JitterBad) { lv = Level.Bad; probs.Add("variação (jitter) alta de " + Fmt.Ms(s.Jitter) + " ms"); }
                else if (s.Jitter >= JitterWarn) { lv = Max(lv, Level.Warn); probs.Add("variação (jitter) de " + Fmt.Ms(s.Jitter) + " ms"); }

                string stats = s.Sent + " pacotes, perda " + Fmt.Pct(s.LossPct) + ", média " + Fmt.Ms(s.Avg) + " ms, jitter " + Fmt.Ms(s.Jitter) + " ms";
                if (lv == Level.Ok)
                {
                    Add(f, Level.Ok, "Internet", t.Label + ": sem problemas (" + stats + ").");
                }
                else
                {
                    // Advice depends on the gateway: with gwProblem, fix the internal network
                    // first; if the gateway answered at least one ping, the fault is past the
                    // router; with a silent or absent gateway, no sentence is added.
                    string scope = gwProblem ? " Como a rede interna também apresentou falhas, corrija-a primeiro."
                        : (gw != null && gw.PingSnapshot().Recv > 0 ? " A rede interna está estável, então a falha está depois do seu roteador (rede da operadora ou da internet)." : "");
                    Add(f, lv, "Internet", t.Label + ": " + string.Join(", ", probs.ToArray()) + "." + scope + " (" + stats + ")");
                }
                // Reached only for answering IPv4 targets with enough samples, and runs whether or
                // not a problem was found for the target.
                if (t.Mtr) RouteFinding(f, t, s);
            }
            // One Bad finding replaces per-target ones when every counted target was silent.
            // Otherwise the loop repeats the counting conditions to warn about each silent IPv4
            // target.
            if (resolved > 0 && silent == resolved)
                Add(f, Level.Bad, "Internet", "Nenhum destino da internet respondeu durante o teste: sem acesso à internet." + (gw != null && gw.PingSnapshot().Recv > 0 ? " O roteador responde, então o problema está no link da operadora." : ""));
            else if (silent > 0)
                foreach (Target t in ext)
                    if (!t.IsV6 && t.PingSnapshot().Sent >= MinSamples && t.PingSnapshot().Recv == 0)
                        Add(f, Level.Warn, "Internet", t.Label + " não respondeu a nenhum ping (pode bloquear ping).");

            Ipv6Finding(f, d);
            WifiFinding(f, d, c);

            // Quedas observadas pelo monitoramento contínuo
            List<Outage> outages = d.InternetOutages();
            // Sums the durations of all outages and quotes the start time of the list's first
            // element.
            if (outages.Count > 0)
            {
                TimeSpan total = TimeSpan.Zero;
                foreach (Outage o in outages) total += o.Duration;
                Add(f, Level.Bad, "Quedas", outages.Count + (outages.Count == 1 ? " queda" : " quedas")
                    + " de internet durante o teste (todos os destinos sem resposta), somando " + Fmt.Duration(total)
                    + ". Primeira às " + outages[0].Start.ToString("HH:mm:ss") + ".");
            }

            // DNS
            if (d.Dns != null)
                foreach (DnsServerResult r in d.Dns)
                {
                    // Matches this server against the DNS servers configured on the connection. A
                    // total failure of such a server is Bad, while for any other server it is only
                    // Warn.
                    bool fromConnection = L.DnsServers.Exists(a => a.Equals(r.Server));
                    if (r.Queries.Count == 0) continue;
                    // First match wins: all queries failed, then two or more failures, then
                    // slowness (over LatencyBad) or an Ok line, both only for the connection's
                    // servers. Another server with zero or one failure adds nothing.
                    if (r.Failures == r.Queries.Count)
                        Add(f, fromConnection ? Level.Bad : Level.Warn, "DNS", "Servidor DNS " + r.Server + " (" + r.Label + ") não respondeu" + (fromConnection ? ": os sites não abrem pelo nome. Peça à operadora para verificar o DNS ou configure 8.8.8.8 / 1.1.1.1." : "."));
                    else if (r.Failures >= 2)
                        Add(f, Level.Warn, "DNS", "Servidor DNS " + r.Server + " falhou em " + r.Failures + " de " + r.Queries.Count + " consultas.");
                    else if (fromConnection && r.AvgMs > LatencyBad)
                        Add(f, Level.Warn, "DNS", "DNS da conexão (" + r.Server + ") lento: " + Fmt.Ms(r.AvgMs) + " ms em média. Os sites demoram para começar a abrir.");
                    else if (fromConnection)
                        Add(f, Level.Ok, "DNS", "DNS da conexão (" + r.Server + ") respondendo em " + Fmt.Ms(r.AvgMs) + " ms.");
                }
            // Sites
            if (d.Sites != null)
            {
                List<string> dead = new List<string>();
                foreach (SiteResult r in d.Sites) if (!r.Ok) dead.Add(r.Name + " (" + r.Error + ")");
                // The Count > 0 guard keeps an empty Sites list from reading as all failed. An
                // empty list produces no finding.
                if (dead.Count == d.Sites.Count && dead.Count > 0)
                    Add(f, Level.Bad, "Sites", "Nenhum site testado abriu conexão.");
                else if (dead.Count > 0)
                    Add(f, Level.Warn, "Sites", "Sem acesso a: " + string.Join("; ", dead.ToArray()) + ".");
                else if (d.Sites.Count > 0)
                    Add(f, Level.Ok, "Sites", "Todos os " + d.Sites.Count + " sites testados responderam.");
            }
            // Velocidade
            if (d.Speed != null)
            {
                SpeedResult sp = d.Speed;
                // A negative Mbps value means not measured. Both negative gives one Warn, with the
                // error text appended when it is not empty.
                if (sp.DownMbps < 0 && sp.UpMbps < 0)
                    Add(f, Level.Warn, "Velocidade", "Não foi possível medir a velocidade" + (sp.Error.Length > 0 ? ": " + sp.Error : "") + ".");
                else
                {
                    Level lv = Level.Ok;
                    string txt = "Download " + Fmt.Mbps(sp.DownMbps) + ", upload " + Fmt.Mbps(sp.UpMbps) + ".";
                    // Percent of the contracted plan: below 40 is Bad, below 80 Warn. For example,
                    // 200 of 300 Mbps is 66.7%, printed as 67, and gives Warn. Upload is merged
                    // with Max, so the worse direction wins, and a negative value skips its
                    // comparison.
                    if (c != null && c.PlanDown > 0 && sp.DownMbps >= 0)
                    {
                        double pct = sp.DownMbps / c.PlanDown * 100;
                        txt += " Equivale a " + pct.ToString("0", Fmt.Br) + "% do download contratado (" + Fmt.Mbps(c.PlanDown) + ").";
                        lv = pct < 40 ? Level.Bad : pct < 80 ? Level.Warn : Level.Ok;
                    }
                    if (c != null && c.PlanUp > 0 && sp.UpMbps >= 0)
                    {
                        double pct = sp.UpMbps / c.PlanUp * 100;
                        txt += " Upload em " + pct.ToString("0", Fmt.Br) + "% do contratado (" + Fmt.Mbps(c.PlanUp) + ").";
                        lv = Max(lv, pct < 40 ? Level.Bad : pct < 80 ? Level.Warn : Level.Ok);
                    }
                    // The cable hint is added only when speed fell short of the plan on Wi-Fi.
                    if (lv != Level.Ok && L.Wifi) txt += " Pelo Wi-Fi a velocidade costuma ser menor que a do plano; confirme com cabo.";
                    Add(f, lv, "Velocidade", txt);
                }
            }
            return f;
        }

        // Localiza a parte da rota que concentra a perda ou o aumento de tempo
        static void RouteFinding(List<Finding> f, Target t, PingStats dest)
        {
            // The last visible hop stands in for the destination. Analysis stops when no
            // destination TTL was found or that hop has too few samples.
            List<Hop> hops = t.VisibleHops();
            if (hops.Count == 0) return;
            Hop last = hops[hops.Count - 1];
            if (t.DestTtl == 0 || last.Stats.Sent < MinSamples) return;

            double destLoss = last.Stats.LossPct;
            // Walks back from the destination over consecutive answering hops whose loss is at
            // least half the destination's, skipping silent hops. For example, with destination
            // loss 10% and hop losses 0, 1, 6, 8, 10, start moves to index 3 (8%), then index 2
            // (6%), and stops at index 1 (1% < 5%).
            if (LossLevel(last.Stats) != Level.Ok)
            {
                int start = hops.Count - 1;
                for (int k = hops.Count - 2; k >= 0; k--)
                {
                    PingStats sk = hops[k].Stats;
                    if (sk.Recv == 0) continue; // salto sem resposta no caminho: ignora
                    if (sk.LossPct >= destLoss * 0.5) start = k;
                    else break;
                }
                Hop h = hops[start];
                Add(f, LossLevel(last.Stats), "Rota", "Rota até " + t.Label + ": a perda começa no salto " + h.Ttl + " (" + HopText(h) + ", " + Classify(h.Address, start) + ") e continua até o destino.");
            }
            // Compares each answering hop with the nearest earlier answering one. It needs a jump
            // of at least 60 ms there, and the destination must still be at least 50 ms above the
            // earlier hop, so a single slow router is ignored. For example, 20 → 90 with
            // destination 85 warns, and only the first such jump is reported.
            for (int i = 1; i < hops.Count; i++)
            {
                PingStats prev = PrevResponding(hops, i);
                PingStats cur = hops[i].Stats;
                if (prev == null || cur.Recv == 0) continue;
                if (cur.Avg - prev.Avg >= 60 && last.Stats.Avg - prev.Avg >= 50)
                {
                    Add(f, Level.Warn, "Rota", "Rota até " + t.Label + ": a latência sobe " + Fmt.Ms(cur.Avg - prev.Avg) + " ms a partir do salto " + hops[i].Ttl + " (" + HopText(hops[i]) + ", " + Classify(hops[i].Address, i) + ").");
                    break;
                }
            }
        }

        static void Ipv6Finding(List<Finding> f, Diagnosis d)
        {
            Ipv6Result v = d.Ipv6;
            // Nothing is reported unless the IPv6 test ran; with no global address, one Info
            // explains it according to OnlyLocal.
            if (v == null || !v.Tested) return;
            if (!v.HasGlobal)
            {
                Add(f, Level.Info, "IPv6", v.OnlyLocal ? "O computador tem só IPv6 local, sem endereço público: o roteador não está recebendo ou não está repassando o IPv6 da operadora."
                    : "IPv6 não está ativo nesta conexão (nenhum endereço IPv6 público). O provedor pode não entregar IPv6 ou ele está desligado no roteador.");
                return;
            }
            // n counts IPv6 targets with enough samples and rep those that answered. worst is the
            // highest loss, and sumAvg becomes the mean of the answering targets' averages.
            int n = 0, rep = 0;
            double worst = 0, sumAvg = 0;
            Level lv = Level.Ok;
            foreach (Target t in d.ExternalV6())
            {
                PingStats s = t.PingSnapshot();
                if (s.Sent < MinSamples) continue;
                n++;
                if (s.Recv == 0) continue;
                rep++;
                worst = Math.Max(worst, s.LossPct);
                lv = Max(lv, LossLevel(s));
                sumAvg += s.Avg;
            }
            if (rep > 0) sumAvg /= rep;
            // A comma in the gateway text is taken as more than one advertised IPv6 gateway.
            if (v.Gateway.Contains(","))
                Add(f, Level.Warn, "IPv6", "Mais de um gateway IPv6 anunciado nesta rede (" + v.Gateway + "): dois roteadores, ou duas interfaces do mesmo roteador, estão enviando anúncios (RA). Normalmente só um deve anunciar; o outro pode desviar o tráfego IPv6.");
            // An error, or every sampled target silent, gives Bad and stops. If no target reached
            // MinSamples, the silent-target rule cannot fire.
            if (v.Error.Length > 0 || (n > 0 && rep == 0))
            {
                Add(f, Level.Bad, "IPv6", "IPv6 configurado (" + v.Address + ") mas não navega: " + (v.Error.Length > 0 ? v.Error : "nenhum destino IPv6 respondeu") + (n > 0 && rep == 0 && v.Error.Length > 0 ? " e nenhum destino IPv6 respondeu ao ping" : "") + ". Isso pode deixar sites e aplicativos lentos para abrir, porque o sistema tenta o IPv6 primeiro. Peça à operadora para verificar o IPv6 do seu acesso.");
                return;
            }
            string txt = "IPv6 ativo e navegando" + (v.PublicIp.Length > 0 ? " (IP " + v.PublicIp + ")" : "")
                + (v.TcpMs >= 0 ? ", conexão HTTPS por IPv6 em " + Fmt.Ms(v.TcpMs) + " ms" : "");
            // The level comes from the worst per-target LossLevel or the mean latency, checked
            // against the IPv4 latency thresholds.
            Level outLevel = Level.Ok;
            if (rep > 0)
            {
                txt += ", ping perda " + Fmt.Pct(worst) + " e média " + Fmt.Ms(sumAvg) + " ms";
                if (lv == Level.Bad || sumAvg >= LatencyBad) outLevel = Level.Bad;
                else if (lv == Level.Warn || sumAvg >= LatencyWarn) outLevel = Level.Warn;
                if (outLevel != Level.Ok) txt += ". O IPv6 está pior que o normal: a operadora deve verificar a rota IPv6";
            }
            Add(f, outLevel, "IPv6", txt + ".");
        }

        static void WifiFinding(List<Finding> f, Diagnosis d, CustomerInfo c)
        {
            WifiSurvey w = d.Wifi;
            LocalInfo L = d.Local;
            // Evaluate already returned when Local was null, so L is set here; the survey matters
            // only on a Wi-Fi connection.
            if (w == null || !L.Wifi) return;
            if (w.Networks.Count == 0)
            {
                Add(f, Level.Info, "Wi-Fi", "Não foi possível analisar as redes vizinhas: " + w.Error + ".");
                return;
            }
            WifiNetwork own = w.Own;
            if (own == null)
            {
                Add(f, Level.Info, "Wi-Fi", "O ponto de acesso atual não apareceu na varredura; análise de canal indisponível.");
                return;
            }
            string band = "canal " + own.Channel + (own.Radio.Length > 0 ? ", " + own.Radio : "");
            // Being on 2.4 GHz is a Warn only when a 5 GHz network of the same router (Own5) was
            // seen; otherwise it is Info.
            if (own.Is24)
                Add(f, w.Own5 != null ? Level.Warn : Level.Info, "Wi-Fi", "Conectado em 2,4 GHz (" + band + "), a banda mais lenta e com mais interferência. "
                    + (w.Own5 != null ? "Há rede 5 GHz do seu roteador disponível (\"" + w.Own5.Ssid + "\", sinal " + w.Own5.Signal + "%): conecte nela para mais velocidade."
                                      : "Se o roteador tiver 5 GHz, prefira-a quando estiver perto dele."));
            else Add(f, Level.Ok, "Wi-Fi", "Conectado em " + own.BandShort + " (" + band + ").");

            int competing = w.Interferers.Count;
            if (competing == 0)
                Add(f, Level.Ok, "Wi-Fi", "Canal " + own.Channel + " sem redes vizinhas fortes" + (own.Is24 ? " no mesmo canal ou em canais sobrepostos." : " no mesmo canal.") + " (" + w.Networks.Count + " pontos de acesso na varredura)");
            else
            {
                // Congestion is bad with any strong interferer, or with at least 4 competitors on
                // 2.4 GHz and 3 otherwise. Up to the first three interferers, in list order, are
                // named, and Suggested > 0 adds a channel to switch to.
                bool bad = w.Strong >= 1 || competing >= (own.Is24 ? 4 : 3);
                List<string> parts = new List<string>();
                for (int k = 0; k < Math.Min(3, competing); k++)
                    parts.Add((w.Interferers[k].Ssid.Length > 0 ? "\"" + w.Interferers[k].Ssid + "\"" : "rede oculta") + " " + w.Interferers[k].Signal + "% canal " + w.Interferers[k].Channel);
                Add(f, bad ? Level.Warn : Level.Info, "Wi-Fi", "Canal " + own.Channel + " disputado com " + competing + (competing == 1 ? " rede vizinha" : " redes vizinhas") + (own.Is24 ? " (mesmo canal ou sobreposto)" : "") + (w.Strong > 0 ? ", " + w.Strong + " com sinal forte" : "") + ": " + string.Join("; ", parts.ToArray()) + "." + (w.Suggested > 0 ? " Na varredura, o canal " + w.Suggested + " está mais livre: altere no roteador." : (bad ? " Os outros canais também estão ocupados; usar 5 GHz ajuda." : "")));
            }

            // Taxa da própria conexão
            double rx;
            // The comma is swapped for a dot before an invariant parse, so "866,7" and "866.7"
            // both give 866.7. Unparsable or non-positive rates are skipped. For example, a 144
            // Mbps link on a 300 Mbps plan warns about the plan, and 40 Mbps with no plan warns
            // about the low rate.
            if (double.TryParse(L.WifiRx.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out rx) && rx > 0)
            {
                if (c != null && c.PlanDown > 0 && rx < c.PlanDown)
                    Add(f, Level.Warn, "Wi-Fi", "A conexão Wi-Fi deste computador está em " + Fmt.Mbps(rx) + ", abaixo do plano de " + Fmt.Mbps(c.PlanDown) + ": pelo Wi-Fi não é possível atingir a velocidade contratada.");
                else if (rx < 50)
                    Add(f, Level.Warn, "Wi-Fi", "Taxa da conexão Wi-Fi baixa (" + Fmt.Mbps(rx) + "): sinal fraco, distância ou interferência.");
            }
        }

        /// <summary>
        /// Returns the stats of the nearest earlier hop that answered, or null when none did.
        /// </summary>
        static PingStats PrevResponding(List<Hop> hops, int i)
        {
            for (int k = i - 1; k >= 0; k--)
                if (hops[k].Stats.Recv > 0) return hops[k].Stats;
            return null;
        }

        public static string HopText(Hop h)
        {
            // A hop with no address is shown as unanswered; a host name is appended after the
            // address when present.
            if (h.Address == null) return "sem resposta";
            return h.HostName.Length > 0 ? h.Address.ToString() + " " + h.HostName : h.Address.ToString();
        }

        public static string Classify(IPAddress a, int index)
        {
            if (a == null) return "desconhecido";
            byte[] b = a.GetAddressBytes();
            if (b.Length == 4)
            {
                if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))
                    return index == 0 ? "seu roteador" : "IP privado (rede interna)";
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return "IP de operadora (100.64/10)";
            }
            return "IP público";
        }

        static Level Max(Level a, Level b) { return a > b ? a : b; }

        static void Add(List<Finding> f, Level l, string area, string text)
        {
            f.Add(new Finding(){Level = l, Area = area, Text = text});
        }
    }
}
