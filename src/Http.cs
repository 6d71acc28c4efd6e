/*
 * Holds HTTP setup shared by the network tests. The static constructor runs once before first use:
 * it enables TLS 1.2 and 1.3 (or 1.2 alone where 1.3 is unsupported), allows 32 connections per
 * host so parallel streams are not queued, and disables Expect: 100-continue. Create returns
 * requests with the app's user agent, the system proxy and one timeout for both connecting and
 * reading or writing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalteRio
{
    // Compartilhado pelas rotinas que falam com a internet (IPv6 e velocidade).
    public static class Http
    {
        static Http()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
        }
        public static string UserAgent { get { return "NT-LinkTest/" + typeof(Http).Assembly.GetName().Version.ToString(3); } }

        public static HttpWebRequest Create(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = WebRequest.GetSystemWebProxy();
            return req;
        }

        /// <summary>
        /// Every exception is swallowed, so callers cannot tell a failure from an empty body.
        /// </summary>
        public static string Get(string url, int timeoutMs)
        {
            try
            {
                var req = Create(url, timeoutMs);
                req.Accept = "application/json";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return ""; }
        }
    }
}
