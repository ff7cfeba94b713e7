using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace MeldeVex {
    /// <summary>Built-in facts about the player.</summary>
    static class AppInfo {
        public const string Version = "1.6.0"; // also sent in the user agent
        // The QUAMERA learning website's own hosts; their subdomains count too.
        public static readonly string[] AllowedDomains = { "quamera.com" };
    }

    /// <summary>Which addresses may open inside the player.</summary>
    static class HostRules {
        public static bool Allowed(Uri u) {
            if (u == null || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)) return false;
            string host = u.Host.ToLowerInvariant();
            return AppInfo.AllowedDomains.Concat(Domains.Hosts()).Any(d => host == d || host.EndsWith("." + d));
        }
    }

    /// <summary>
    /// Trusted hosts kept in domains.txt in the install folder, one a line,
    /// refreshed from the home base's /player/domains.
    /// </summary>
    static class Domains {
        static string FilePath { get { return Path.Combine(Program.InstallDir, "domains.txt"); } }

        public static IEnumerable<string> Hosts() {
            try { return File.ReadAllLines(FilePath).Select(l => l.Trim().ToLowerInvariant()).Where(l => l.Length > 0).ToArray(); }
            catch { return new string[0]; }
        }

        public static void RefreshInBackground() {
            string home = Prefs.HomeBase;
            if (home == null) return;
            Thread t = new Thread(delegate () {
                try {
                    using (WebClient c = new WebClient()) {
                        string[] hosts = RecordStore.Json().Deserialize<string[]>(c.DownloadString(home + "/player/domains"));
                        File.WriteAllLines(FilePath, hosts);
                    }
                } catch { /* keep the list we have */ }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
