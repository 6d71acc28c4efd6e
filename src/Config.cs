/*
 * Keeps user preferences as key=value lines in a UTF-8 file, by default in a fixed subfolder of
 * the roaming application data folder. Load and Save escape backslashes and newlines so multi-line
 * values fit on one line, and both swallow every I/O error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalteRio
{
    // Preferências do usuário, em texto com chave=valor.
    // Fica em %APPDATA%.
    public static class Config
    {
        /// <summary>
        /// The TALTERIO_CONFIG environment variable, when set and non-empty, overrides the default
        /// path. The path is recomputed on each access.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string o = Environment.GetEnvironmentVariable("TALTERIO_CONFIG");
                if (!string.IsNullOrEmpty(o)) return o;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NT LinkTest", "config.ini");
            }
        }

        /// <summary>
        /// A missing file gives an empty dictionary. Lines are split at the first '=', so values
        /// may contain '=', while lines with no '=' or an empty key are ignored. A repeated key
        /// keeps its last value, and any error returns what was read so far.
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(FilePath)) return d;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i)] = Unescape(line.Substring(i + 1));
                }
            }
            catch { }
            return d;
        }

        // Lê \n e \\ de volta.
        static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash-n pair becomes CRLF, any other escaped character is kept literally,
                // and a lone trailing backslash stays. For example, C:\\dir\nx reads back as
                // C:\dir, a line break, then x.
                if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 'n' ? "\r\n" : "" + s[i]); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary. Backslashes are doubled before newlines
        /// turn into \n, so the inserted backslash is not doubled again. CR is dropped and null
        /// becomes empty, so a round trip turns every line break into CRLF.
        /// </summary>
        public static void Save(Dictionary<string, string> d)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in d)
                    sb.Append(kv.Key).Append('=').Append((kv.Value ?? "").Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n")).Append("\r\n");
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { /* sem permissão de gravar: segue sem preferências */ }
        }

        /// <summary>
        /// Returns def when the key is absent; a stored empty value is returned as it is.
        /// </summary>
        public static string Get(Dictionary<string, string> d, string key, string def)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : def;
        }
    }
}
