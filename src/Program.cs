/*
 * Starts the app. A copy run outside the per-user install folder installs itself there and
 * relaunches from there. The installed copy applies any pending update, then claims a named mutex.
 * A later instance opens no window: it forwards its one argument over a named pipe to the mutex
 * holder, whose background thread passes it to the form on the UI thread. WebView2 assemblies are
 * loaded from the install folder or from embedded resources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MeldeVex {
    /// <summary>
    /// Entry point: install/uninstall handling, single-instance and
    /// embedded-WebView2 resolution.
    /// </summary>
    static class Program {
        const string MutexName = @"Local\MeldeVex.SingleInstance.v1";
        const string PipeName = "MeldeVex.Open.v1";
        static Mutex mutex;

        public static string InstallDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeVex"); }
        }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "MeldeVex.exe"); } }

        [STAThread]
        static int Main(string[] args) {
            string arg = args.Length > 0 ? args[0] : "";
            // Hooked first, so the handler is in place before RunApp causes the WebView2
            // assemblies to load.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            try {
                if (arg == "--uninstall") {
                    Installer.Uninstall();
                    return 0;
                }
                string self = Assembly.GetExecutingAssembly().Location;
                // If either path cannot be normalised, SamePath returns false and the
                // install-and-relaunch branch runs.
                if (!SamePath(Path.GetDirectoryName(self), InstallDir)) {
                    // Running from outside the install folder: install locally,
                    // then relaunch from there.
                    Installer.Install(self);
                    StartInstalled(arg);
                    return 0;
                }
                // A true result ends this process; otherwise leftover update files are cleaned
                // before the single-instance check.
                if (Updater.ApplyPending(arg)) return 0;
                Updater.CleanupOld();

                bool created;
                // Only the first instance gets created set to true and keeps ownership; a later
                // one forwards its argument and exits with 0.
                mutex = new Mutex(true, MutexName, out created);
                if (!created) {
                    SendToRunning(arg);
                    return 0;
                }
                Installer.EnsureFiles();
                Installer.Register(InstalledExe);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                RunApp(arg);
                // Keeps the mutex reachable until the message loop returns, so it is not collected
                // and released while the form is open.
                GC.KeepAlive(mutex);
                return 0;
            } catch (Exception ex) {
                MessageBox.Show("MeldeVex could not start:\n\n" + ex.Message,
                   "MeldeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Not inlined, so compiling Main does not pull in MainForm and the WebView2 types behind
        /// it; they load only when RunApp runs, after ResolveEmbedded is hooked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunApp(string arg) {
            MainForm form = new MainForm(arg);
            StartPipeServer(form);
            Application.Run(form);
        }

        /// <summary>
        /// Embedded double quotes are removed rather than escaped, then the value is wrapped: a"b
        /// becomes ab inside quotes, and null or empty gives no argument.
        /// </summary>
        public static string Quote(string arg) {
            if (string.IsNullOrEmpty(arg)) return "";
            return "\"" + arg.Replace("\"", "") + "\"";
        }

        static bool SamePath(string a, string b) {
            try {
                // Trailing backslashes are trimmed so C:\X\ and C:\X match, and case is ignored.
                string x = Path.GetFullPath(a).TrimEnd('\\');
                string y = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        public static void StartInstalled(string arg) {
            ProcessStartInfo psi = new ProcessStartInfo(InstalledExe, Quote(arg));
            psi.UseShellExecute = false;
            psi.WorkingDirectory = InstallDir;
            Process.Start(psi);
        }

        static void SendToRunning(string arg) {
            try {
                // Permits another process, such as the running instance, to take the foreground
                // when it handles the argument.
                Native.AllowSetForegroundWindow(Native.ASFW_ANY);
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out)) {
                    // Waits up to 4000 ms; a timeout or any other failure is swallowed, so the
                    // argument is dropped and this instance still exits.
                    pipe.Connect(4000);
                    byte[] data = Encoding.UTF8.GetBytes(arg ?? "");
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                }
            } catch { /* nothing to do */ }
        }

        static void StartPipeServer(MainForm form) {
            Thread t = new Thread(delegate () {
                while (true) {
                    try {
                        string payload;
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1)) {
                            pipe.WaitForConnection();
                            // ReadToEnd returns only when the client disposes its end, so each
                            // payload arrives as one string on a fresh single-instance pipe.
                            using (StreamReader r = new StreamReader(pipe, Encoding.UTF8)) payload = r.ReadToEnd();
                            // The pipe thread is not the UI thread, so the form is reached through
                            // BeginInvoke.
                            form.BeginInvoke((MethodInvoker)delegate () { form.OpenArg(payload); });
                        }
                    } catch {
                        // Any failure pauses 500 ms before listening again, so the loop does not
                        // spin.
                        Thread.Sleep(500);
                    }
                }
            });
            // Background, so this endless loop does not keep the process alive after the form
            // closes.
            t.IsBackground = true;
            t.Start();
        }

        static Assembly ResolveEmbedded(object sender, ResolveEventArgs e) {
            string name = new AssemblyName(e.Name).Name;
            string resource = null;
            // Only these two names are handled; null for any other leaves the load to fail as it
            // normally would.
            if (name == "Microsoft.Web.WebView2.Core") resource = "wv2core.dll";
            else if (name == "Microsoft.Web.WebView2.WinForms") resource = "wv2winforms.dll";
            if (resource == null) return null;
            string path = Path.Combine(InstallDir, name + ".dll");
            // A DLL in the install folder, named after the assembly, wins over the embedded copy.
            if (File.Exists(path)) return Assembly.LoadFrom(path);
            byte[] bytes = Installer.ReadResource(resource);
            return bytes != null ? Assembly.Load(bytes) : null;
        }
    }
}
