using System;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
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
}
