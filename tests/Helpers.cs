using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MeldeVex;

static class T {
    public static readonly string Bin = Path.GetDirectoryName(typeof(T).Assembly.Location);

    /// <summary>The window as Program.RunApp makes it, with localhost trusted (domains.txt).</summary>
    public static MainForm Open(string arg, out CoreWebView2 core) {
        string domains = Path.Combine(Program.InstallDir, "domains.txt");
        Directory.CreateDirectory(Program.InstallDir);
        if (!File.Exists(domains)) File.WriteAllText(domains, "localhost\n");
        MainForm f = new MainForm(arg);
        f.Show();
        core = f.Controls.OfType<WebView2>().Single().CoreWebView2;
        return f;
    }

    public static ToolStrip Bar(Form f) { return f.Controls.OfType<ToolStrip>().Single(); }
    public static string Note(Form f) { return Bar(f).Items[4].Text; }

    /// <summary>Pumps the window's events until done() or the time is up.</summary>
    public static bool Until(Func<bool> done, int seconds = 30) {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done()) {
            if (DateTime.Now > end) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    public static int FreePort() {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static Process Mono(string home, string exe, string arg) {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + arg + "\"");
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["HOME"] = home;
        return Process.Start(psi);
    }
}

/// <summary>The website stand-in, stubs/site, on localhost.</summary>
sealed class Site : IDisposable {
    readonly Process p;
    readonly StringBuilder log = new StringBuilder();
    public readonly int Port;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public string Url { get { return "http://localhost:" + Port; } }
    public string Log { get { lock (log) return log.ToString(); } }

    public Site(int port = 0, string update = null, string version = null) {
        Port = port > 0 ? port : T.FreePort();
        Directory.CreateDirectory(Dir);
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(T.Bin, "site.exe") + "\" " + Port
            + (update == null ? "" : " \"" + update + "\" " + version));
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Dir;
        psi.RedirectStandardOutput = true;
        p = Process.Start(psi);
        p.OutputDataReceived += (o, a) => { lock (log) log.AppendLine(a.Data); };
        p.BeginOutputReadLine();
        if (!T.Until(() => Log.Contains("listening"))) throw new Exception("site did not start");
    }

    public void Dispose() {
        try { p.Kill(); p.WaitForExit(); } catch { }
    }
}
