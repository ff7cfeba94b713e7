/*
 * Turns exam mode on and off from messages that pages post and, while it is on, pulls the form
 * back in front. Attach hooks the browser's message event, which acts only on absolute sources
 * whose path starts with /student/exams/ and whose host HostRules allows. It reads the "t" field
 * and sets the shared On flag before calling form.ExamMode. A one-second timer made by each Attach
 * call checks that flag on every tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MeldeVex {
    /// <summary>
    /// Exam mode. Exam pages (trusted hosts, /student/exams/) send
    /// {"t":"exam-begin"} and {"t":"exam-end"}; while it is on, the window is
    /// kept in front.
    /// </summary>
    internal static class ExamBridge {
        public static bool On;

        public static void Attach(CoreWebView2 core, MainForm form) {
            core.WebMessageReceived += (o, a) => {
                Uri src;
                if (!Uri.TryCreate(a.Source, UriKind.Absolute, out src)
                    || !src.AbsolutePath.StartsWith("/student/exams/", StringComparison.OrdinalIgnoreCase) || !HostRules.Allowed(src)) return;
                string cmd;
                try { cmd = RecordStore.Str(RecordStore.Json().Deserialize<Dictionary<string, object>>(a.TryGetWebMessageAsString()), "t"); }
                catch { return; }
                if (cmd == "exam-begin") { On = true; form.ExamMode(true); }
                else if (cmd == "exam-end") { On = false; form.ExamMode(false); }
            };
            Timer keep = new Timer();
            keep.Interval = 1000;
            keep.Tick += delegate { if (On) KeepInFront(form); };
            keep.Start();
        }

        static void KeepInFront(Form form) {
            try {
                IntPtr hwnd = form.Handle;
                uint pid;
                Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
                // Any window of this process in front counts, not just the form; a minimized form
                // is restored before it is brought forward.
                if (pid == (uint)Process.GetCurrentProcess().Id) return;
                if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
                Native.SetForegroundWindow(hwnd);
            } catch { }
        }
    }
}
