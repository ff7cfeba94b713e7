using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using MeldeVex;
using Xunit;

public class InstallTests {
    [Fact]
    public void FirstStartInstallsThenTheNextStartAppliesTheUpdate() {
        string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string dir = Path.Combine(home, ".local", "share", "MeldeVex"), installed = Path.Combine(dir, "MeldeVex.exe");
        string exe = Path.Combine(T.Bin, "MeldeVex.exe"), fresh = Path.Combine(dir, "MeldeVex.new.exe");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "domains.txt"), "localhost");
        int port = T.FreePort();
        string link = "caddtcplayer://go?c=B1&h=localhost:" + port + "&s=http";
        try {
            using (new Site(port, exe, "9.9.9")) {
                T.Mono(home, exe, link).WaitForExit();
                Assert.True(T.Until(() => File.Exists(fresh)));
            }
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(installed));
            Assert.Equal(File.ReadAllBytes(Path.Combine(T.Bin, "Microsoft.Web.WebView2.Core.dll")),
                File.ReadAllBytes(Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll")));
            Process.Start("pkill", "-f " + installed).WaitForExit();

            using (Site site = new Site(port)) {
                T.Mono(home, installed, link).WaitForExit();
                // the updated copy opened the link (its update check) and removed the old exe
                Assert.True(T.Until(() => site.Log.Contains("GET /player/version")));
                Assert.False(File.Exists(fresh));
                Assert.True(T.Until(() => !File.Exists(Path.Combine(dir, "MeldeVex.old.exe"))));
            }
        } finally { Process.Start("pkill", "-f " + installed).WaitForExit(); }
    }

    [Fact]
    public void RegistersTheLinkHandlerAndUninstallRemovesEverything() {
        Installer.Install(Path.Combine(T.Bin, "MeldeVex.exe"));
        Installer.Register(Program.InstalledExe);
        Prefs.BrandCode = "acme";
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\caddtcplayer\shell\open\command"))
            Assert.Equal("\"" + Program.InstalledExe + "\" \"%1\"", k.GetValue(""));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MeldeVex"))
            Assert.Equal("\"" + Program.InstalledExe + "\" --uninstall", k.GetValue("UninstallString"));

        Installer.Uninstall();
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\caddtcplayer"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MeldeVex"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\MeldeVex"));
        Assert.False(Directory.Exists(Program.InstallDir));
    }

    [Fact]
    public void TrustedHostsAreTheBuiltInOnesAndDomainsTxtWithTheirSubdomains() {
        Directory.CreateDirectory(Program.InstallDir);
        File.WriteAllText(Path.Combine(Program.InstallDir, "domains.txt"), " Localhost \n\nschool.example\n");
        foreach (string ok in new[] { "https://quamera.com/", "http://a.b.quamera.com/x", "http://localhost:9/", "https://SCHOOL.example/" })
            Assert.True(HostRules.Allowed(new Uri(ok)), ok);
        foreach (string no in new[] { "https://evilquamera.com/", "https://quamera.com.evil.example/", "ftp://quamera.com/", "https://example/" })
            Assert.False(HostRules.Allowed(new Uri(no)), no);
    }

    [Fact]
    public void TheHomeBaseRefreshesTheTrustedHostsOnceTheBrowserIsReady() {
        using (Site site = new Site()) {
            Directory.CreateDirectory(Program.InstallDir);
            File.WriteAllText(Path.Combine(Program.InstallDir, "domains.txt"), "localhost\nold.example\n");
            Prefs.HomeBase = site.Url;
            using (MainForm f = T.Open("", out CoreWebView2 core))
                Assert.True(T.Until(() => !HostRules.Allowed(new Uri("https://old.example/"))));
            Assert.True(HostRules.Allowed(new Uri(site.Url)));
        }
    }

    [Fact]
    public void NoUpdateWhenNotNewerOrFromAnUntrustedHost() {
        string exe = Path.Combine(T.Bin, "MeldeVex.exe");
        Directory.CreateDirectory(Program.InstallDir);
        File.WriteAllText(Path.Combine(Program.InstallDir, "domains.txt"), "localhost\n" + Dns.GetHostName());
        using (Site same = new Site(0, exe, "1.6.0"))
        using (Site newer = new Site(0, exe, "9.9.9")) {
            Check(same.Url, same);
            Check(newer.Url.Replace("localhost", "127.0.0.1"), newer); // answers with a download on 127.0.0.1
            Check(newer.Url.Replace("localhost", Dns.GetHostName()), newer); // a trusted host, but plain HTTP to a name that is no loopback address
            Assert.DoesNotContain("/player/download", same.Log + newer.Log);
        }
        Assert.False(File.Exists(Path.Combine(Program.InstallDir, "MeldeVex.new.exe")));
    }

    static void Check(string homeBase, Site site) {
        typeof(Updater).GetField("checkedThisRun", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0); // a new run
        Updater.CheckInBackground(homeBase);
        Assert.True(T.Until(() => site.Log.Contains("GET /player/version")));
        Thread.Sleep(1000);
    }
}
