using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalteRio.Tests
{
    /// <summary>
    /// The lab of stubs/lab.sh: these tests run inside its PC namespace (stubs/lab.sh test),
    /// with its config, hosts, DNS and servers.
    /// </summary>
    static class Lab
    {
        public const string Gateway = "192.168.50.1", Operator = "100.64.10.1", Google = "203.0.113.8", Cloudflare = "203.0.113.11";
        public const string Gateway6 = "2001:db8:50::1", Operator6 = "2001:db8:64::1", Google6 = "2001:db8:113::8888";

        /// <summary>Runs a lab.sh command, such as "cut 3" to take the internet's link down.</summary>
        public static Process Shell(string args)
        {
            string script = Path.Combine(Root, "stubs", "lab.sh");
            return Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" " + args) { UseShellExecute = false });
        }

        public static string Root
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "stubs", "lab.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        /// <summary>Runs window code on its own STA thread, as the program's Main does, and rethrows its failure.</summary>
        public static void Ui(Action body)
        {
            Exception error = null;
            Thread t = new Thread(delegate () { try { body(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) throw new Exception("UI thread failed", error);
        }

        /// <summary>Pumps the window's messages until done or the time runs out.</summary>
        public static bool Pump(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(50); }
            return done();
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
        }

        public static void Call(object o, string name, params object[] args)
        {
            o.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(o, args);
        }
    }
}
