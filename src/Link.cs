using System;
using System.Collections.Generic;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace TalteRio {
  // ============================================================== model ==
  public struct Sample {
    /// <summary>
    /// One round-trip sample; Time marks when it was taken and Rtt holds the delay.
    /// </summary>
    public DateTime Time;
    public int Rtt;
  }
  /// <summary>
  /// Outcome of a single echo probe; Reply and Reached are separate flags.
  /// </summary>
  public struct EchoResult {
    public bool Reply;
    public bool Reached;
    public IPAddress From;
    public int Rtt;
    public uint Status;
  }

  public enum Level { Ok, Info, Warn, Bad }

  /// <summary>
  /// Figures of a series of probes. A figure that could not be measured is negative; Last is
  /// negative when the last probe was lost.
  /// </summary>
  public sealed class PingStats {
    public int Sent, Recv;
    public int Best = -1, Worst = -1, Last = -1;
    public double Avg = -1, Jitter = -1;
    double sum, jitterSum;
    int previous = -1;

    public int Lost { get { return Sent - Recv; } }
    public double LossPct { get { return Sent > 0 ? Lost * 100.0 / Sent : 0; } }

    /// <summary>rtt below 0 is a lost probe.</summary>
    public void Add(int rtt) {
      Sent++;
      Last = rtt;
      if (rtt < 0) return;
      Recv++;
      sum += rtt;
      Avg = sum / Recv;
      if (Best < 0 || rtt < Best) Best = rtt;
      if (rtt > Worst) Worst = rtt;
      // Jitter: variação média entre respostas consecutivas.
      if (previous >= 0) { jitterSum += Math.Abs(rtt - previous); Jitter = jitterSum / (Recv - 1); }
      previous = rtt;
    }

    public PingStats Copy() { return (PingStats)MemberwiseClone(); }
  }

  /// <summary>One router on the route; Ttl is its distance, Address stays null until it answers.</summary>
  public sealed class Hop {
    public int Ttl;
    public IPAddress Address;
    public string HostName = "";
    public PingStats Stats = new PingStats();
  }

  /// <summary>
  /// A destination of the ping and of the route trace. The probing threads write it while the
  /// screen reads it, so everything they share is read and written under a lock.
  /// </summary>
  public sealed class Target {
    public string Name = "", Host = "", Error = "";
    public IPAddress Ip;
    public bool IsGateway, Mtr;
    /// <summary>First TTL at which the destination itself answered; 0 until then.</summary>
    public volatile int DestTtl;

    readonly object sync = new object();
    readonly List<Sample> samples = new List<Sample>();
    readonly PingStats stats = new PingStats();
    readonly List<Hop> hops = new List<Hop>();

    public string Label { get { return Name.Length > 0 ? Name : Host; } }
    public bool IsV6 { get { return Ip != null && Ip.AddressFamily == AddressFamily.InterNetworkV6; } }

    public PingStats PingSnapshot() { lock (sync) return stats.Copy(); }
    public List<Sample> SamplesSnapshot() { lock (sync) return new List<Sample>(samples); }

    /// <summary>
    /// The hops up to the destination, or, while it has not been reached, up to the last hop
    /// that answered. Copies, so the caller can read them while probing goes on.
    /// </summary>
    public List<Hop> VisibleHops() {
      var list = new List<Hop>();
      lock (sync) {
        int n = DestTtl;
        if (n == 0) for (int i = 0; i < hops.Count; i++) if (hops[i].Address != null) n = i + 1;
        for (int i = 0; i < n && i < hops.Count; i++)
          list.Add(new Hop { Ttl = hops[i].Ttl, Address = hops[i].Address, HostName = hops[i].HostName, Stats = hops[i].Stats.Copy() });
      }
      return list;
    }

    /// <summary>A probe sent at time; rtt below 0 when lost. Samples stay in the order they were sent.</summary>
    public void AddSample(DateTime time, int rtt) {
      lock (sync) {
        int i = samples.Count;
        while (i > 0 && samples[i - 1].Time > time) i--;
        samples.Insert(i, new Sample { Time = time, Rtt = rtt });
        stats.Add(rtt);
      }
    }

    /// <summary>Records a probe with this TTL; returns the hop when it got its address just now.</summary>
    public Hop AddHop(int ttl, EchoResult r) {
      lock (sync) {
        while (hops.Count < ttl) hops.Add(new Hop { Ttl = hops.Count + 1 });
        Hop h = hops[ttl - 1];
        h.Stats.Add(r.Reply ? r.Rtt : -1);
        if (r.Reached && (DestTtl == 0 || ttl < DestTtl)) DestTtl = ttl;
        if (!r.Reply || h.Address != null) return null;
        h.Address = r.From;
        return h;
      }
    }
  }

  public sealed class Outage {
    public DateTime Start, End;
    public TimeSpan Duration { get { return End - Start; } }
  }

  public static class Outages {
    /// <summary>Each run of at least minLost lost probes in a row; it ends one interval after its last lost probe.</summary>
    public static List<Outage> Find(List<Sample> samples, int minLost, int intervalMs) {
      var list = new List<Outage>();
      int run = 0;
      for (int i = 0; i <= samples.Count; i++) {
        if (i < samples.Count && samples[i].Rtt < 0) { run++; continue; }
        if (run >= minLost)
          list.Add(new Outage { Start = samples[i - run].Time, End = samples[i - 1].Time.AddMilliseconds(intervalMs) });
        run = 0;
      }
      return list;
    }

    /// <summary>The windows in which every list has an outage at the same time; no lists give none.</summary>
    public static List<Outage> Intersect(List<List<Outage>> lists) {
      if (lists.Count == 0) return new List<Outage>();
      List<Outage> common = lists[0];
      for (int k = 1; k < lists.Count; k++) {
        var next = new List<Outage>();
        foreach (Outage a in common)
          foreach (Outage b in lists[k]) {
            DateTime s = a.Start > b.Start ? a.Start : b.Start, e = a.End < b.End ? a.End : b.End;
            if (e > s) next.Add(new Outage { Start = s, End = e });
          }
        common = next;
      }
      return common;
    }
  }
}
