/*
 * Exercises the probing engine: a ProbeRunner pings and traces Target objects until Stop, and each
 * Target gathers samples and hops that PingSnapshot, VisibleHops, DestTtl and
 * ReportBuilder.MtrText read back. The first two tests probe the live lab addresses from Lab and
 * sleep while probes run, so their counts have margins. The others feed samples and hops by hand.
 * Outages.Find turns one sample series into outages, and Outages.Intersect keeps only the time
 * every target was down at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Xunit;

namespace TalteRio.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Host must be a literal address, since it is also parsed into Ip.
        /// </summary>
        static Target Make(string host, bool mtr) { return new Target { Host = host, Ip = IPAddress.Parse(host), Mtr = mtr }; }

        [Fact]
        public void PingsAndTracesEveryHopOfTheLabRoute()
        {
            Target gw = new Target { Name = "Seu roteador (gateway)", Host = Lab.Gateway, Ip = IPAddress.Parse(Lab.Gateway), IsGateway = true };
            Target v4 = Make(Lab.Google, true), v6 = Make(Lab.Google6, true);
            ProbeRunner runner = new ProbeRunner { IntervalMs = 250, PacketSize = 32 };
            runner.Start(new List<Target> { gw, v4, v6 });
            // At 250 ms over 3.5 s about 14 rounds fit, so the gateway check below asks for only
            // 10 sends.
            Thread.Sleep(3500);
            Stopwatch sw = Stopwatch.StartNew();
            runner.Stop();
            // Stop must return within 5 s even while probes are running.
            Assert.True(sw.ElapsedMilliseconds < 5000);

            PingStats s = gw.PingSnapshot();
            // Every ping to the gateway must come back, and the message shows Recv/Sent on
            // failure.
            Assert.True(s.Sent >= 10 && s.Recv == s.Sent, s.Recv + "/" + s.Sent);
            Assert.True(v6.PingSnapshot().Recv > 0);

            // The lab route is gateway, operator, destination, so the destination answers at TTL 3
            // in both address families.
            Assert.Equal(3, v4.DestTtl);
            List<Hop> hops = v4.VisibleHops();
            Assert.Equal(new[] { Lab.Gateway, Lab.Operator, Lab.Google }, hops.ConvertAll(h => h.Address.ToString()).ToArray());
            Assert.True(hops[0].Stats.Recv > 0);
            // The first hop's address is resolved back to its lab name, which the MTR text prints
            // as name [address].
            Assert.Equal("gateway.lan", hops[0].HostName);
            Assert.Contains("gateway.lan [192.168.50.1]", ReportBuilder.MtrText(v4));

            Assert.Equal(3, v6.DestTtl);
            Assert.Equal(new[] { Lab.Gateway6, Lab.Operator6, Lab.Google6 }, v6.VisibleHops().ConvertAll(h => h.Address.ToString()).ToArray());
        }

        [Fact]
        public void LinkTakenDownShowsAsInternetOutage()
        {
            DiagnosisOptions o = new DiagnosisOptions { IntervalMs = 200 };
            Diagnosis d = new Diagnosis(o);
            d.Targets = new List<Target> {
                new Target { Host = Lab.Gateway, Ip = IPAddress.Parse(Lab.Gateway), IsGateway = true },
                Make(Lab.Google, false), Make(Lab.Cloudflare, false) };
            ProbeRunner runner = new ProbeRunner { IntervalMs = 200 };
            // The runner writes into the same Target objects the Diagnosis holds, which is how d
            // sees the samples.
            runner.Start(d.Targets);
            Thread.Sleep(1500);
            // WaitForExit lets the link change finish before the timed wait starts, so the outage
            // falls inside the 3 s before Stop.
            Lab.Shell("cut 2").WaitForExit();
            Thread.Sleep(3000);
            runner.Stop();

            List<Outage> outages = d.InternetOutages();
            // The gateway keeps answering, so only the internet targets lose replies together, and
            // the outage still open at Stop is counted with a length between 1 and 4 s.
            Assert.Single(outages);
            Assert.InRange(outages[0].Duration.TotalSeconds, 1.0, 4.0);
            Assert.Empty(d.GatewayOutages());
        }

        static List<Sample> Series(DateTime t0, string pattern)
        {
            // '.' is a reply of 10 ms, 'x' a lost probe, one per second.
            List<Sample> l = new List<Sample>();
            // A lost probe is stored as an Rtt of -1.
            for (int i = 0; i < pattern.Length; i++) l.Add(new Sample { Time = t0.AddSeconds(i), Rtt = pattern[i] == 'x' ? -1 : 10 });
            return l;
        }

        [Fact]
        public void OutagesNeedThreeLostInARowOnEveryTargetAtOnce()
        {
            DateTime t0 = new DateTime(2026, 1, 1, 10, 0, 0);
            // Runs of two and one loss stay under the minimum of three, so nothing is found.
            Assert.Empty(Outages.Find(Series(t0, "..xx..x."), 3, 1000));
            // Losses at seconds 1–4 and 8–10 give two outages; the first ends at second 5, the
            // first reply after it, hence 4 s, and the trailing run ends one second after its last
            // loss at second 10.
            List<Outage> a = Outages.Find(Series(t0, ".xxxx...xxx"), 3, 1000);
            Assert.Equal(2, a.Count);
            Assert.Equal(t0.AddSeconds(1), a[0].Start);
            Assert.Equal(TimeSpan.FromSeconds(4), a[0].Duration);
            Assert.Equal(t0.AddSeconds(11), a[1].End);   // a run at the end still counts

            // b is down from second 3 to 7, and against a's outages 1–5 and 8–11 only 3–5
            // overlaps.
            List<Outage> b = Outages.Find(Series(t0, "...xxxx...."), 3, 1000);
            List<Outage> both = Outages.Intersect(new List<List<Outage>> { a, b });
            Assert.Single(both);
            Assert.Equal(t0.AddSeconds(3), both[0].Start);
            Assert.Equal(t0.AddSeconds(5), both[0].End);
            // An empty list for any target, or no lists at all, leaves no common outage.
            Assert.Empty(Outages.Intersect(new List<List<Outage>> { a, new List<Outage>() }));
            Assert.Empty(Outages.Intersect(new List<List<Outage>>()));
        }

        [Fact]
        public void StatsCountLossAndJitterBetweenConsecutiveReplies()
        {
            Target t = new Target { Host = "x" };
            DateTime t0 = DateTime.Now;
            // Samples go in at t0 to t0+3, leaving t0 at t0+4, so the late timeout lands at t0-6,
            // before all of them.
            foreach (int rtt in new[] { 10, -1, 30, 20 }) { t.AddSample(t0, rtt); t0 = t0.AddSeconds(1); }
            t.AddSample(t0.AddSeconds(-10), -1);   // a late timeout goes back to where it was sent
            PingStats s = t.PingSnapshot();
            // Five sends with two losses give 40%, and the average and jitter use only the replies
            // 10, 30 and 20.
            Assert.Equal(5, s.Sent);
            Assert.Equal(2, s.Lost);
            Assert.Equal(40.0, s.LossPct);
            Assert.Equal(20.0, s.Avg);
            Assert.Equal(10, s.Best);
            Assert.Equal(30, s.Worst);
            Assert.Equal(15.0, s.Jitter);   // |30-10| and |20-30|
            // Last follows the sample added most recently even though it was placed at the front.
            Assert.True(s.Last < 0);
            Assert.True(t.SamplesSnapshot()[0].Rtt < 0);
            // With no replies the average is -1, not zero.
            Assert.Equal(-1, new PingStats().Avg);
        }

        [Fact]
        public void HopsShowUpToTheDestinationOrTheLastThatAnswered()
        {
            Target t = Make(Lab.Google, true);
            EchoResult expired = new EchoResult { Reply = true, From = IPAddress.Parse(Lab.Gateway), Rtt = 1, Status = 11013 };
            t.AddHop(1, expired);
            t.AddHop(2, new EchoResult { Status = 11010 });
            t.AddHop(3, new EchoResult { Reply = true, From = IPAddress.Parse(Lab.Operator), Rtt = 2, Status = 11013 });
            t.AddHop(4, new EchoResult { Status = 11010 });
            // Hops 1–3 are shown because hop 3 is the last that answered; silent hop 4 is dropped,
            // and silent hop 2 keeps a slot with no address.
            Assert.Equal(3, t.VisibleHops().Count);
            Assert.Null(t.VisibleHops()[1].Address);

            EchoResult reached = new EchoResult { Reply = true, Reached = true, From = t.Ip, Rtt = 3 };
            // Adding TTL 6 before 5 shows that DestTtl keeps the lowest TTL that reached the
            // target, and the list now runs to it with silent hop 4 included.
            t.AddHop(6, reached);
            t.AddHop(5, reached);
            Assert.Equal(5, t.DestTtl);
            Assert.Equal(5, t.VisibleHops().Count);
            Assert.Null(t.AddHop(1, expired));   // the address is kept from the first reply
        }
    }
}
