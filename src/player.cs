/*
 * Hosts a WebView2 browser in a desktop window that stays inside the allowed hosts and hides its
 * contents from screen capture, except on staff pages and during exams. Native wraps the user32
 * and kernel32 calls, and Prefs keeps per-user strings in the registry. MainForm builds the
 * toolbar and browser, waits in OnLoad for the WebView2 runtime, and then opens the link argument
 * or the remembered home base. Navigation, new-window, download and permission events are each
 * checked against HostRules and the page path. Every source change re-evaluates staff and exam
 * mode, which sets capture protection, context menus and the status label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MeldeVex
{
    // ---------- Native (user32) -----------------------------------
    internal static class Native
    {
        /// <summary>
        /// Values passed to SetWindowDisplayAffinity by ProtectWindow; WDA_NONE lifts protection
        /// while staff or exam mode is on.
        /// </summary>
        public const uint WDA_NONE = 0x00000000;
        public const uint WDA_MONITOR = 0x00000001;              // black in captures, still visible on screen
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;   // left out of captures, still visible on screen (Win10 2004+)
        public const int ASFW_ANY = -1;
        public const int SW_RESTORE = 9;

        /// <summary>
        /// SetLastError lets a caller read the Win32 error after a false return, but ProtectWindow
        /// only uses the boolean to decide whether to fall back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int dwProcessId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteFile(string path); // removes the :Zone.Identifier (Mark-of-the-Web) alternate stream

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);

        // Clears the Mark-of-the-Web (the "Zone.Identifier" alternate stream) on a file.
        public static void Unblock(string path)
        {
            // Appending ":Zone.Identifier" names the NTFS alternate data stream, not the file, so
            // only the mark is removed; a missing stream makes DeleteFile return false, and that
            // result is ignored.
            try { DeleteFile(path + ":Zone.Identifier"); } catch {}
        }
    }

    // ---------- Preferences ---------------------------------------
    // Per-user settings under HKCU\Software\MeldeVex; no admin rights needed.
    internal static class Prefs
    {
        /// <summary>
        /// Returns null when the key or value is missing, when the value is not a string (the `as
        /// string` cast turns a DWORD into null), or when registry access throws; callers treat
        /// null as unset.
        /// </summary>
        static string Get(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\MeldeVex"))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key, so the first write also creates it; null is
        /// stored as "", which the getters treat like an unset value, and failures are swallowed so
        /// a write may silently not persist.
        /// </summary>
        static void Set(string name, string value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\MeldeVex"))
                    k.SetValue(name, value ?? "");
            }
            catch {}
        }

        // Branding; an empty brand name shows the classic MeldeVex name.
        public static string BrandCode { get { return Get("BrandCode") ?? ""; } set { Set("BrandCode", value); } }
        /// <summary>
        /// These getters turn a missing value into "", so callers test with IsNullOrEmpty rather
        /// than against null.
        /// </summary>
        public static string BrandName { get { return Get("BrandName") ?? ""; } set { Set("BrandName", value); } }
        public static string BrandShort { get { return Get("BrandShort") ?? ""; } set { Set("BrandShort", value); } }
        public static string ShortcutName { get { return Get("ShortcutName") ?? ""; } set { Set("ShortcutName", value); } }
        public static string StartRole { get { return Get("StartRole") ?? ""; } set { Set("StartRole", value); } }
        public static string DisplayName { get { string n = BrandName; return string.IsNullOrEmpty(n) ? "MeldeVex" : n; } }

        // Home base (scheme + host), remembered after the first book link opened from the browser.
        public static string HomeBase
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\MeldeVex"))
                    {
                        if (k == null) return null;
                        string v = k.GetValue("HomeBase") as string;
                        Uri u; // never trust the registry blindly
                        return (!string.IsNullOrEmpty(v) && Uri.TryCreate(v, UriKind.Absolute, out u) && HostRules.Allowed(u))
                            ? v.TrimEnd('/') : null;
                    }
                }
                catch { return null; }
            }
            // Unlike the getter, the setter stores without checks; FromLink only passes an
            // authority already accepted by HostRules, and storing null writes "", which the
            // getter reads back as null.
            set
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\MeldeVex"))
                        k.SetValue("HomeBase", value ?? "");
                }
                catch {}
            }
        }
    }

    // ---------- Main form -----------------------------------------
    public class MainForm : Form
    {
        // Staff areas count as office use (downloads allowed, no capture protection); book previews inside them stay protected.
        static readonly Regex StaffPath = new Regex(@"^/(franchise|company|instructor|admin)(/|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Book preview paths, including staff edit previews, are excluded from office mode:
        /// "/company/books/12/edit/preview" matches both patterns, so IsStaffPage returns false and
        /// the page stays protected.
        /// </summary>
        static readonly Regex BookRead = new Regex(@"^/(book/[0-9]+/preview|(company|franchise|instructor)/books/[0-9]+/edit/preview)/?$", RegexOptions.IgnoreCase);

        readonly WebView2 web;
        readonly ToolStrip bar;
        readonly ToolStripButton bBack, bReload, bHome;
        readonly ToolStripLabel info;
        readonly ToolStripButton bExam;
        /// <summary>
        /// Reverts the status label five seconds after a Note.
        /// </summary>
        readonly Timer noteTimer;
        /// <summary>
        /// Holds the link argument until the browser is ready; OnLoad replays it through OpenArg.
        /// </summary>
        string pendingArg;
        /// <summary>
        /// ready becomes true only after Setup, and every handler touching web.CoreWebView2 checks
        /// it; full is the form's own full-screen state; staff and exam are the page modes
        /// ProtectWindow reads.
        /// </summary>
        bool ready, full, staff, exam;
        /// <summary>
        /// Saved when entering full screen and restored when leaving it.
        /// </summary>
        FormBorderStyle prevBorder;
        FormWindowState prevState;

        const string InfoText = "Protected view - screenshots and screen recording show black";
        const string StaffText = "Office mode - downloads go to your Downloads folder";

        /// <summary>
        /// Builds controls only; the WebView2 core does not exist yet, which is why the button
        /// handlers check ready first.
        /// </summary>
        public MainForm(string arg)
        {
            pendingArg = arg;
            Text = Prefs.DisplayName;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            MinimumSize = new Size(820, 560);
            BackColor = Color.White;
            // Prefers the branded icon file, otherwise the executable's own icon; any failure
            // keeps the default form icon.
            try { Icon = File.Exists(Installer.BrandIconPath) ? new Icon(Installer.BrandIconPath) : Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch {}

            bar = new ToolStrip();
            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.RenderMode = ToolStripRenderMode.System;
            bar.Padding = new Padding(6, 2, 6, 2);
            bBack = new ToolStripButton("< Back");
            bReload = new ToolStripButton("Reload");
            bHome = new ToolStripButton("Home");
            info = new ToolStripLabel(InfoText);
            info.Alignment = ToolStripItemAlignment.Right;
            info.ForeColor = Color.DimGray;
            bBack.Enabled = false;
            bBack.Click += delegate { if (ready && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack(); };
            bReload.Click += delegate { if (ready) web.CoreWebView2.Reload(); };
            bHome.Click += delegate { GoHome(); };

            bExam = new ToolStripButton("Exam Login");
            bExam.Click += delegate { GoExam(); };

            bar.Items.AddRange(new ToolStripItem[] { bBack, bReload, bHome, bExam, info });

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.White;
            // Fill must be added before the toolbar: WinForms docks later-added controls first, so
            // the bar takes the top edge and the browser fills what remains.
            Controls.Add(web);
            Controls.Add(bar);

            noteTimer = new Timer();
            noteTimer.Interval = 5000;
            // One-shot timer: it stops on its first tick and restores the label text for the
            // current mode.
            noteTimer.Tick += delegate { noteTimer.Stop(); info.Text = staff ? StaffText : InfoText; info.ForeColor = Color.DimGray; };
        }

        /// <summary>
        /// Only a user-initiated close prompts during recording; other close reasons skip the
        /// question, and RecordBridge.CloseAll runs on every close that is not cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Ask before closing while a live class is being recorded.
            if (RecordBridge.IsRecording && e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult r = MessageBox.Show(this, "A live class is being recorded on this computer.\n\nClose anyway? The part recorded so far is kept and uploads the next time MeldeVex is open.",
                    "MeldeVex", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
            }
            RecordBridge.CloseAll();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Protection is applied as soon as the window handle exists, before any page has loaded.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ProtectWindow();
        }

        /// <summary>
        /// Staff or exam mode clears the affinity; otherwise exclude-from-capture is tried first,
        /// and if Windows rejects it the black-in-captures mode is used instead; errors are
        /// swallowed so a failed call never stops the viewer.
        /// </summary>
        void ProtectWindow()
        {
            try
            {
                if (staff || exam) { Native.SetWindowDisplayAffinity(Handle, Native.WDA_NONE); return; }
                if (!Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE))
                    Native.SetWindowDisplayAffinity(Handle, Native.WDA_MONITOR);
            }
            catch {}
        }

        /// <summary>
        /// Requires an allowed absolute URI; "/admin" and "/admin/x" match StaffPath, but
        /// "/administrator" does not because the segment must end with "/" or the path end.
        /// </summary>
        static bool IsStaffPage(string uri)
        {
            Uri u;
            if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out u) || !HostRules.Allowed(u)) return false;
            string p = u.AbsolutePath ?? "";
            return StaffPath.IsMatch(p) && !BookRead.IsMatch(p);
        }

        /// <summary>
        /// Repeating the current value does nothing; exam is set before SetFullScreen and
        /// ProtectWindow so both already see the new mode.
        /// </summary>
        public void ExamMode(bool on)
        {
            if (on == exam) return;
            exam = on;
            TopMost = on;                 // stays above the taskbar and other windows
            SetFullScreen(on);            // hides the viewer's own toolbar
            ProtectWindow();              // capture protection is off during exams
        }
        /// <summary>
        /// Runs on every source change: in exam mode any URL outside /student/exams/, including one
        /// that fails to parse, ends exam mode in ExamBridge and the form before the staff check
        /// runs.
        /// </summary>
        void UpdateMode(string uri)
        {
            if (exam)
            {
                Uri eu;
                if (!Uri.TryCreate(uri ?? "", UriKind.Absolute, out eu) || !eu.AbsolutePath.StartsWith("/student/exams/", StringComparison.OrdinalIgnoreCase))
                { ExamBridge.On = false; ExamMode(false); }   // left the exam - back to normal viewer
            }
            bool s = IsStaffPage(uri);
            // Nothing below runs unless staff mode actually flips, so protection and menus are
            // only touched on a change.
            if (s == staff) return;
            staff = s;
            ProtectWindow();
            try { web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = s; } catch {}
            // A visible note is left alone; when its timer fires it writes the text for the new
            // mode.
            if (!noteTimer.Enabled) { info.Text = s ? StaffText : InfoText; info.ForeColor = Color.DimGray; }
        }

        /// <summary>
        /// async void, so every failure must be caught here; a 32-bit process uses the x86 loader
        /// even on ARM64 PCs, and only the x64 build switches to arm64.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                if (Environment.Is64BitProcess &&
                    string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64", StringComparison.OrdinalIgnoreCase))
                    arch = "arm64";                                                        // x64 build on a Windows-on-ARM PC - use the ARM64 loader
                // Set first so the runtime check and environment creation below load the loader
                // DLL shipped in the install folder.
                CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(Program.InstallDir, "runtimes", arch));
                if (!RuntimePresent()) { RuntimeMissing(); return; }

                var opts = new CoreWebView2EnvironmentOptions();
                // Keep rendering and timers running behind other windows; media may autoplay.
                opts.AdditionalBrowserArguments = "--disable-features=CalculateNativeWinOcclusion --disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --autoplay-policy=no-user-gesture-required";
                // A null browser folder uses the installed runtime; the profile data lives in a
                // "data" folder under the install directory.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.InstallDir, "data"), opts);
                await web.EnsureCoreWebView2Async(env);
                Setup(web.CoreWebView2);
                Domains.RefreshInBackground();
                // ready is set before OpenArg so the pending argument is navigated to instead of
                // being queued again.
                ready = true;
                OpenArg(pendingArg);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "MeldeVex could not open its viewer:\n\n" + ex.Message, "MeldeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// An empty version string and the not-found exception both count as missing; any other
        /// exception reaches OnLoad's catch.
        /// </summary>
        static bool RuntimePresent()
        {
            try
            {
                string ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return !string.IsNullOrEmpty(ver);
            }
            catch (WebView2RuntimeNotFoundException) { return false; }
        }

        /// <summary>
        /// Closes the viewer whether or not the user chooses to download the runtime.
        /// </summary>
        void RuntimeMissing()
        {
            DialogResult r = MessageBox.Show(this,
                "MeldeVex needs the free Microsoft Edge WebView2 Runtime (already part of Windows 10 / 11 on most computers).\n\n" +
                "Press OK to download it from Microsoft, install it, then open MeldeVex again.",
                "MeldeVex", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (r == DialogResult.OK)
            {
                try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch {}
            }
            Close();
        }

        /// <summary>
        /// Locks browser features down before any page loads; context menus start off, and
        /// UpdateMode turns them on for staff pages.
        /// </summary>
        void Setup(CoreWebView2 core)
        {
            CoreWebView2Settings s = core.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = true;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.AreDefaultScriptDialogsEnabled = true;
            // Appends the app version to the existing user agent rather than replacing it.
            s.UserAgent = s.UserAgent + " MeldeVex/" + AppInfo.Version;

            core.NavigationStarting += OnNavigationStarting;
            ExamBridge.Attach(core, this);
            RecordBridge.Attach(core);
            core.NewWindowRequested += OnNewWindowRequested;
            core.SourceChanged += (o, a) => UpdateMode(core.Source);

            // Downloads: only on office-use staff pages. Book pages never get a save path.
            core.DownloadStarting += (o, a) =>
            {
                // Checks both the cached staff flag and the current source, so a download started
                // after leaving a staff page is cancelled.
                if (staff && IsStaffPage(core.Source))
                    Note("Saving to your Downloads folder ...");
                else { a.Cancel = true; a.Handled = true; Note("Downloads are not allowed in MeldeVex."); }
            };

            // Permissions: camera on exam pages, microphone and camera on live class pages of the allowed hosts;
            // everything else is denied.
            core.PermissionRequested += (o, a) =>
            {
                // Every request gets an explicit Allow or Deny, so the browser never shows its own
                // permission prompt.
                a.State = LiveClassPermission(a.Uri, a.PermissionKind)
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };

            core.DocumentTitleChanged += (o, a) =>
            {
                string t = core.DocumentTitle;
                // With a page title "Chapter 3" the window reads "Chapter 3 - " followed by the
                // display name; an empty title shows the display name alone.
                Text = string.IsNullOrEmpty(t) ? Prefs.DisplayName : (t + " - " + Prefs.DisplayName);
            };
            core.HistoryChanged += (o, a) => bBack.Enabled = core.CanGoBack;
            // During an exam the form stays full screen even when the page leaves HTML full
            // screen.
            core.ContainsFullScreenElementChanged += (o, a) => SetFullScreen(core.ContainsFullScreenElement || exam);
            // Reloads after any kind of browser process failure; a failing reload is ignored.
            core.ProcessFailed += delegate { try { core.Reload(); } catch {} };
            core.NavigationCompleted += (o, a) =>
            {
                // Cancelled navigations, such as those stopped in OnNavigationStarting, are not
                // reported again here.
                if (!a.IsSuccess && a.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    Note("Could not open the page (" + a.WebErrorStatus + "). Check the internet and press Reload.");
            };
        }

        /// <summary>
        /// On an allowed host, /student/exams/... grants camera and unknown kinds but never the
        /// microphone, /live/class/... grants microphone, camera and unknown kinds, and every other
        /// path is denied.
        /// </summary>
        static bool LiveClassPermission(string uri, CoreWebView2PermissionKind kind)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
            if (!HostRules.Allowed(u)) return false;
            string path = u.AbsolutePath;
            if (path.StartsWith("/student/exams/", StringComparison.OrdinalIgnoreCase))
                return kind == CoreWebView2PermissionKind.Camera || kind == CoreWebView2PermissionKind.UnknownPermission;
            if (!path.StartsWith("/live/class/", StringComparison.OrdinalIgnoreCase)) return false;
            return kind == CoreWebView2PermissionKind.Microphone
                || kind == CoreWebView2PermissionKind.Camera
                || kind == CoreWebView2PermissionKind.UnknownPermission;
        }

        /// <summary>
        /// Unparsable URLs are cancelled outright; about: and data: URLs skip the host check; every
        /// other scheme must pass HostRules.
        /// </summary>
        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs a)
        {
            Uri u;
            if (!Uri.TryCreate(a.Uri, UriKind.Absolute, out u)) { a.Cancel = true; return; }
            if (u.Scheme == "about" || u.Scheme == "data") return;
            if (!HostRules.Allowed(u))
            {
                a.Cancel = true;
                Note("Only the QUAMERA website opens inside MeldeVex.");
            }
        }

        /// <summary>
        /// Marked handled so no separate window opens; an allowed target replaces the current page
        /// instead.
        /// </summary>
        void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs a)
        {
            a.Handled = true; // never a popup window (would slip out of the wall)
            Uri u;
            if (Uri.TryCreate(a.Uri, UriKind.Absolute, out u) && HostRules.Allowed(u))
                web.CoreWebView2.Navigate(a.Uri);
            else Note("Only the QUAMERA website opens inside MeldeVex.");
        }

        /// <summary>
        /// Switching through Normal before Maximized makes Windows recompute the maximized bounds
        /// for the borderless frame, so it also covers the taskbar; ProtectWindow runs after every
        /// call.
        /// </summary>
        void SetFullScreen(bool on)
        {
            if (on && !full)
            {
                prevBorder = FormBorderStyle;
                prevState = WindowState;
                bar.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
                full = true;
            }
            else if (!on && full)
            {
                bar.Visible = true;
                FormBorderStyle = prevBorder;
                WindowState = prevState;
                full = false;
            }
            ProtectWindow();
        }

        /// <summary>
        /// Restarting the timer gives each new note a full five seconds even if an older note is
        /// still showing.
        /// </summary>
        void Note(string text)
        {
            info.Text = text;
            info.ForeColor = Color.Firebrick;
            noteTimer.Stop();
            noteTimer.Start();
        }

        /// <summary>
        /// The window is restored and brought forward even while starting up; any argument without
        /// the custom scheme, or one FromLink rejects, leads to GoHome.
        /// </summary>
        public void OpenArg(string arg)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            try { Native.SetForegroundWindow(Handle); } catch {}
            if (!ready) { pendingArg = arg; return; }   // still starting up - open it once the browser is ready
            string target = null;
            if (!string.IsNullOrEmpty(arg) && arg.StartsWith("caddtcplayer:", StringComparison.OrdinalIgnoreCase))
            {
                target = FromLink(arg);
                if (target == null) Note("This link is not for MeldeVex.");
            }
            if (target == null) GoHome(); else web.CoreWebView2.Navigate(target);
        }

        /// <summary>
        /// Without a remembered home base the button does nothing.
        /// </summary>
        void GoExam()
        {
            if (!ready) return;
            string h = Prefs.HomeBase;
            if (h != null) web.CoreWebView2.Navigate(h + "/exam-login");
        }

        /// <summary>
        /// Brand "ABC" and role "teacher" give "/player/start?b=ABC&amp;r=teacher"; either part is
        /// left out when empty.
        /// </summary>
        void GoHome()
        {
            if (!ready) return;
            string h = Prefs.HomeBase;
            if (h != null)
            {
                Updater.CheckInBackground(h);
                string q = "";
                string b = Prefs.BrandCode;
                string sr = Prefs.StartRole;
                if (!string.IsNullOrEmpty(b)) q = "?b=" + Uri.EscapeDataString(b);
                if (!string.IsNullOrEmpty(sr)) q += (q.Length == 0 ? "?" : "&") + "r=" + Uri.EscapeDataString(sr);
                web.CoreWebView2.Navigate(h + "/player/start" + q);
            }
            else web.CoreWebView2.NavigateToString(WelcomeHtml());
        }

        // caddtcplayer://go?c=CODE&h=HOST&s=https -> https://HOST/player/claim?c=CODE
        static string FromLink(string arg)
        {
            int q = arg.IndexOf('?');
            if (q < 0) return null;
            Dictionary<string, string> p = ParseQuery(arg.Substring(q + 1));
            string code = Get(p, "c");
            string host = Get(p, "h");
            string scheme = Get(p, "s"); if (scheme != "http") scheme = "https";
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(host) || host.IndexOfAny(new[] { '/', '\\', '@', '?', '#' }) >= 0) return null;

            Uri hostUri;
            if (!Uri.TryCreate(scheme + "://" + host + "/", UriKind.Absolute, out hostUri) || !HostRules.Allowed(hostUri)) return null;
            // GetLeftPart keeps only scheme, host and port, dropping the trailing slash the check
            // URI was built with.
            string hostBase = hostUri.GetLeftPart(UriPartial.Authority);

            // Only a fully validated link updates the stored home base and triggers the update
            // check.
            Prefs.HomeBase = hostBase;                  // remember for future opens
            Updater.CheckInBackground(hostBase);        // fetch a fresh update in the background
            return hostBase + "/player/claim?c=" + Uri.EscapeDataString(code);
        }

        /// <summary>
        /// Keys are case-insensitive and a later duplicate overwrites an earlier one; "+" becomes a
        /// space in values only, and a pair whose unescaping throws is skipped.
        /// </summary>
        static Dictionary<string, string> ParseQuery(string q)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in q.Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                string k = i < 0 ? pair : pair.Substring(0, i);
                string v = i < 0 ? "" : pair.Substring(i + 1);
                try { d[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v.Replace('+', ' ')); } catch {}
            }
            return d;
        }

        /// <summary>
        /// A missing key gives ""; present values are trimmed, so " X1 " becomes "X1".
        /// </summary>
        static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? (v ?? "").Trim() : ""; }

        /// <summary>
        /// Each allowed domain gets an https login link to /player/start; the display name is
        /// HTML-encoded before it goes into the heading.
        /// </summary>
        static string WelcomeHtml()
        {
            // One login link per trusted learning host.
            string links = "";
            foreach (string h in AppInfo.AllowedDomains)
                links += "<a href=\"https://" + h + "/player/start\">Student login - " + h + "</a>";
            return "<!doctype html><html><head><meta charset=\"utf-8\"><style>"
                 + "body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#f4f6fa;font:15px/1.5 'Segoe UI',sans-serif;color:#16202c}"
                 + ".c{background:#fff;border:1px solid #dfe5ee;border-radius:14px;padding:28px;max-width:520px;text-align:center}"
                 + "h1{font-size:21px;margin:0 0 8px}p{color:#5c6779}"
                 + "a{display:block;margin:10px auto 0;padding:10px 16px;border-radius:8px;background:#c62828;color:#fff;text-decoration:none;font-weight:600;max-width:320px}"
                 + "</style></head><body><div class=\"c\">"
                 + "<h1>Welcome to " + WebUtility.HtmlEncode(Prefs.DisplayName) + "</h1>"
                 + "<p>Open your student panel in the browser and press <b>Open in ... app</b> on a book - it opens here. Or log in directly:</p>" + links + "</div></body></html>";
        }
    }
}
