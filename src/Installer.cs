/*
 * Installs, registers, removes and updates the player for the current user, under HKCU and the
 * install folder. Install copies the running exe into the install folder, Register writes the
 * caddtcplayer URL protocol and an uninstall entry, and EnsureFiles writes the embedded WebView2
 * libraries beside the exe. Updater downloads a newer exe in the background as MeldeVex.new.exe.
 * ApplyPending swaps it in by renaming the installed exe to MeldeVex.old.exe and starts the new
 * one, and CleanupOld tries to delete the old copy, failing quietly while it is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace MeldeVex {
    /// <summary>Per-user install: files in the install folder, keys under HKCU.</summary>
    static class Installer {
        const string ProtocolKey = @"Software\Classes\caddtcplayer";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MeldeVex";

        public static string BrandIconPath { get { return Path.Combine(Program.InstallDir, "brand.ico"); } }

        public static void Install(string self) {
            Directory.CreateDirectory(Program.InstallDir);
            // Overwrites any earlier installed exe; the IOException reaches the caller only when
            // no installed file exists at all.
            try { File.Copy(self, Program.InstalledExe, true); }
            catch (IOException) { if (!File.Exists(Program.InstalledExe)) throw; } // an installed copy in use stays
            Native.Unblock(Program.InstalledExe);
        }

        public static void Register(string exe) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ProtocolKey)) {
                k.SetValue("", "URL:caddtcplayer Protocol");
                k.SetValue("URL Protocol", "");
                // The shell puts the full caddtcplayer: address in place of %1; both it and the
                // exe path are quoted so spaces survive.
                using (RegistryKey c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", Prefs.DisplayName);
                k.SetValue("DisplayVersion", AppInfo.Version);
                // Windows runs this command to remove the app, passing --uninstall to the
                // installed exe.
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            }
        }

        public static void Uninstall() {
            // Each key is removed on its own, so a locked key does not stop the rest, and false
            // keeps a missing key from throwing.
            foreach (string key in new[] { ProtocolKey, UninstallKey, @"Software\MeldeVex" })
                try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch { }
            if (!Directory.Exists(Program.InstallDir)) return;
            // Deleting file by file removes as much as possible even when some files are locked;
            // the folder itself goes only if nothing is left in use.
            foreach (string f in Directory.GetFiles(Program.InstallDir, "*", SearchOption.AllDirectories))
                try { File.Delete(f); } catch { } // what is in use stays
            try { Directory.Delete(Program.InstallDir, true); } catch { }
        }

        public static void EnsureFiles() {
            foreach (KeyValuePair<string, string> kv in new Dictionary<string, string> {
                { "wv2core.dll", "Microsoft.Web.WebView2.Core.dll" }, { "wv2winforms.dll", "Microsoft.Web.WebView2.WinForms.dll" } }) {
                byte[] bytes = ReadResource(kv.Key);
                string path = Path.Combine(Program.InstallDir, kv.Value);
                // A library is written only when its resource exists and the file on disk is
                // missing or differs byte for byte, so a matching copy, even a loaded one, is left
                // alone.
                if (bytes != null && (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(bytes))) File.WriteAllBytes(path, bytes);
            }
        }

        /// <summary>
        /// Gives the whole embedded resource with exactly this manifest name, or null when there is
        /// none.
        /// </summary>
        public static byte[] ReadResource(string name) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (s == null) return null;
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }

    /// <summary>Self-update from the home base's /player/version.</summary>
    static class Updater {
        /// <summary>
        /// Holds 0 or 1; Interlocked.Exchange lets only the first call in a run start a check, even
        /// from several threads.
        /// </summary>
        static int checkedThisRun;
        static string NewExe { get { return Path.Combine(Program.InstallDir, "MeldeVex.new.exe"); } }
        static string OldExe { get { return Path.Combine(Program.InstallDir, "MeldeVex.old.exe"); } }

        public static void CheckInBackground(string homeBase) {
            if (Interlocked.Exchange(ref checkedThisRun, 1) == 1) return;
            Thread t = new Thread(delegate () {
                try {
                    using (WebClient c = new WebClient()) {
                        Dictionary<string, object> m = RecordStore.Json().Deserialize<Dictionary<string, object>>(c.DownloadString(homeBase + "/player/version"));
                        Version v;
                        Uri url;
                        // With AppInfo.Version 1.6.0, a reply of 1.6.0 or 1.5.9 stops here and
                        // 1.6.1 goes on; a missing or unparsable version also stops.
                        if (!Version.TryParse(RecordStore.Str(m, "version"), out v) || v <= new Version(AppInfo.Version)) return;
                        // The download address must also be on a host that HostRules allows.
                        if (!Uri.TryCreate(RecordStore.Str(m, "url"), UriKind.Absolute, out url) || !HostRules.Allowed(url)) return;
                        if (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback) return; // plain HTTP only from this machine
                        string part = NewExe + ".part"; // a broken download is never applied
                        c.DownloadFile(url, part);
                        // File.Move throws when its target exists, so any earlier NewExe is
                        // removed first; File.Delete does nothing when the file is missing.
                        File.Delete(NewExe);
                        File.Move(part, NewExe);
                        Native.Unblock(NewExe);
                    }
                } catch { /* try again next run */ }
            });
            t.IsBackground = true;
            t.Start();
        }

        public static bool ApplyPending(string arg) {
            if (!File.Exists(NewExe)) return false;
            try {
                // The rename below needs OldExe gone; if the old copy is still running, this
                // throws and the update waits for a later start.
                File.Delete(OldExe);
                File.Move(Program.InstalledExe, OldExe); // a running exe may be renamed
                File.Move(NewExe, Program.InstalledExe);
            } catch { return false; }
            // On true the new exe has been started with arg.
            Program.StartInstalled(arg);
            return true;
        }

        public static void CleanupOld() {
            try { File.Delete(OldExe); } catch { }
        }
    }
}
