using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace TalteRio
{
    /// <summary>Uma observação do diagnóstico, já com nível para a tela colorir.</summary>
    public sealed class Finding
    {
        public Level    Level;
        public string   Area = "";
        public string   Text = "";
    }

    public sealed class TargetSpec
    {
        public string Host = "";
        public string Name = "";
    }

    public sealed class DiagnosisOptions
    {
        public readonly List<TargetSpec> Targets = new List<TargetSpec>();

        /// <summary>Uma linha por alvo: "host" ou "host nome". Linhas vazias e com # são ignoradas.</summary>
        public static List<TargetSpec> ParseTargets(string text)
        {
            var list = new List<TargetSpec>();
            // Splitting on '\n' and trimming also strips the '\r' of CRLF text such as
            // DefaultTargets.
            foreach (string raw in text.Split('\n'))
            {
                string l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                int c = l.IndexOfAny(new[] { ' ', '\t' });
                string host = c < 0 ? l : l.Substring(0, c);
                string name = c < 0 ? "" : l.Substring(c).Trim();
                list.Add(new TargetSpec { Host = host, Name = name });
            }
            return list;
        }
        public bool   Gateway = true;
        public bool   Dns = true;
        public bool   Sites = true;
        public bool   Speed = true;
        public bool   Mtr = true;          // rota por destino com rastreamento de perda por HOP
        public bool   PublicIp = true;
        public bool   Ipv6 = true;         // testa IPv6
        public bool   Wifi = true;         // varredura de redes Wi-Fi (usa o adaptador sem fio)
        public string SpeedUrl = "";
        /// <summary>
        /// Zero means ping until cancelled, per the wait loop in Run.
        /// </summary>
        public int    DurationSec = 300;   // 5 min de ping contínuo
        public int    IntervalMs = 1000;
        public int    PacketSize = 32;

        public static readonly string DefaultTargets =
            "8.8.8.8  Google\r\n1.1.1.1  Cloudflare\r\nwww.google.com.br  Google (site)";
    }

    public sealed class CustomerInfo
    {
        public string Name = "", Contact = "", Address = "", Provider = "", Circuit = "", Protocol = "", Problem = "";
        public double PlanDown, PlanUp;
    }

    /// <summary>
    /// Um diagnóstico. Roda em thread separada e vai reportando a fase atual e os
    /// resultados parciais, para que a tela se atualize sem travar e o cliente possa
    /// cancelar um teste de velocidade longo.
    /// </summary>
    public sealed class Diagnosis
    {
        public readonly DiagnosisOptions Options;
        public DateTime Started;
        public DateTime Finished;

        public LocalInfo              Local;
        /// <summary>
        /// Replaced as a whole list once resolution finishes, so the screen reading it never sees a
        /// half-built list.
        /// </summary>
        public volatile List<Target>  Targets = new List<Target>();
        public List<DnsServerResult>  Dns;
        public List<SiteResult>       Sites;
        public SpeedResult            Speed;
        public Ipv6Result             Ipv6;
        public WifiSurvey             Wifi;

        /// <summary>Em que passo está. Lida pela tela enquanto o diagnóstico roda.</summary>
        public volatile string Phase = "";
        public volatile bool   Done;
        private volatile bool  cancel;

        public DateTime PingStarted;            // referência de tempo do vazio
        private ProbeRunner runner;

        public Diagnosis(DiagnosisOptions o) { Options = o; }

        public bool Cancelled { get { return cancel; } }
        public void Cancel()  { cancel = true; }

        public TimeSpan Elapsed { get { return (Done ? Finished : DateTime.Now) - Started; } }
        /// <summary>
        /// Zero until the ping phase starts, since PingStarted keeps DateTime.MinValue until then.
        /// </summary>
        public double PingSeconds { get { return PingStarted == DateTime.MinValue ? 0 : ((Done ? Finished : DateTime.Now) - PingStarted).TotalSeconds; } }

        public void Run()
        {
            Started = DateTime.Now;
            try
            {
                Phase = "Coletando informações da rede local";
                Local = LocalNetwork.Collect(Options.PublicIp);

                // ---- alvos: gateway + os que o cliente digitou ----------------
                Phase = "Resolvendo destinos";
                var targets = new List<Target>();

                // Gateway goes first so it is present even if every typed target fails to resolve.
                if (Options.Gateway && Local.Gateway != null)
                    targets.Add(new Target { Name = "Seu roteador (gateway)", Host = Local.Gateway.ToString(), Ip = Local.Gateway, IsGateway = true });

                foreach (TargetSpec spec in Options.Targets)
                {
                    var t = new Target { Name = spec.Name, Host = spec.Host, Mtr = Options.Mtr };
                    // A failed lookup still adds the target, with Ip null and the error text, so
                    // it shows on screen but External() leaves it out.
                    try { t.Ip = Resolve(spec.Host); }
                    catch (Exception ex) { t.Error = "não foi possível resolver o nome (" + ex.Message + ")"; }
                    targets.Add(t);
                }

                // alvos IPv6 só vão para o ping se a rede local entrega IPv6 global
                Ipv6Result v6 = Options.Ipv6 ? Ipv6Probe.FromLocal(Local) : null;
                // IPv6 targets are added only with a global address, so hosts without IPv6 routing
                // don't report them as total loss.
                if (v6 != null && v6.HasGlobal)
                    foreach (string[] t in Ipv6Probe.Targets)
                        targets.Add(new Target { Name = t[1], Host = t[0], Ip = IPAddress.Parse(t[0]), Mtr = Options.Mtr });

                // Published before the long steps so the screen can list destinations while Wi-Fi,
                // DNS, sites and speed run.
                Targets = targets;

                // ordem importa: o Wi-Fi é antes do ping para evitar distorcer a leitura do sinal
                if (Options.Wifi && Local.HasWifiAdapter && !cancel)
                {
                    Phase = "Analisando redes Wi-Fi ao redor";
                    Wifi = WifiScanner.Survey(Local);
                }

                if (v6 != null && !cancel)
                {
                    Phase = "Testando IPv6";
                    Ipv6Probe.Test(v6);
                    Ipv6 = v6;
                }

                // DNS antes da velocidade: o TCP derrubaria o ping do UDP/53 e daria semi-outages falsos
                if (Options.Dns && !cancel)
                {
                    Phase = "Testando DNS";
                    Dns = DnsProbe.TestAll(Local.DnsServers, () => cancel);
                }

                // sites depois do DNS e antes da velocidade
                if (Options.Sites && !cancel)
                {
                    Phase = "Testando acesso a sites";
                    Sites = SiteProbe.TestAll();
                }

                if (Options.Speed && !cancel)
                {
                    Phase = "Medindo velocidade";
                    Speed = new SpeedResult();
                    SpeedTest.Run(Speed, Options.SpeedUrl, () => cancel);
                }

                // ---- ping contínuo e MTR -----
                if (!cancel)
                {
                    Phase = Options.Mtr ? "Ping e rota (MTR) em andamento" : "Ping em andamento";
                    runner = new ProbeRunner { IntervalMs = Options.IntervalMs, PacketSize = Options.PacketSize };
                    // Set right before starting the runner, so PingSeconds and the duration check
                    // measure only the ping phase.
                    PingStarted = DateTime.Now;
                    runner.Start(Targets);
                    // Polls every 200 ms so a cancel stops the ping within about that time instead
                    // of waiting out the full duration.
                    while (!cancel && (Options.DurationSec == 0 || (DateTime.Now - PingStarted).TotalSeconds < Options.DurationSec))
                        Thread.Sleep(200);
                    Phase = "Finalizando";
                    // Stopped on normal end and on cancel alike; if an exception skips it, the
                    // finally still marks the run Done.
                    runner.Stop();
                }
            }
            catch (Exception ex) { Phase = "Erro: " + ex.Message; }
            finally { Finished = DateTime.Now; Done = true; }
        }

        private static IPAddress Resolve(string host)
        {
            // Literal addresses skip DNS, so a typed IPv6 literal stays IPv6 even though name
            // lookups prefer IPv4.
            IPAddress ip; if (IPAddress.TryParse(host, out ip)) return ip;
            IPAddress[] all = System.Net.Dns.GetHostAddresses(host);
            foreach (IPAddress a in all)
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return a;   // prefere IPv4
            // Hosts with only AAAA records fall back to the first address, which is IPv6.
            if (all.Length > 0) return all[0];
            throw new Exception("sem endereço");
        }

        // ---- alvos de cada medida ------------------------------------
        // Gateway do cliente é assunto separado. Alvo IPv6 também: o IPv6 tem a sua própria
        // análise e misturar nas contas de perda ou de "lado afetado" daria veredito errado.
        public List<Target> External() { var l = new List<Target>(); foreach (Target t in Targets) if (!t.IsGateway && t.Ip != null) l.Add(t); return l; }
        public Target GatewayTarget()   { foreach (Target t in Targets) if (t.IsGateway) return t; return null; }

        public List<Target> ExternalV4()
        {
            var l = new List<Target>();
            foreach (Target t in External()) if (!t.IsV6) l.Add(t);
            // Falling back keeps InternetOutages from intersecting an empty set when every
            // external target is IPv6.
            return l.Count > 0 ? l : External();     // sem destino IPv4 nenhum, usa todos os externos
        }
        public List<Target> ExternalV6()
        {
            var l = new List<Target>();
            foreach (Target t in External()) if (t.IsV6) l.Add(t);
            return l;
        }

        // janela em comum a todos os destinos externos IPv4
        public List<Outage> InternetOutages()
        {
            var lists = new List<List<Outage>>();
            foreach (Target t in ExternalV4())
                lists.Add(Outages.Find(t.SamplesSnapshot(), 3, Options.IntervalMs));
            // Only windows where all IPv4 destinations failed together count as internet outages;
            // one bad destination alone doesn't.
            return Outages.Intersect(lists);
        }

        public List<Outage> GatewayOutages()
        {
            Target g = GatewayTarget();
            // No gateway target gives an empty list, read as no gateway outages.
            return g != null ? Outages.Find(g.SamplesSnapshot(), 3, Options.IntervalMs) : new List<Outage>();
        }
    }
}
