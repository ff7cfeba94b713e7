/*
 * These tests drive a MainForm through the CoreWebView2 handed back by T.Open and check how the
 * form reacts. They cover which pages and new-window requests may load, how launch links and the
 * home base build start URLs, and when downloads and camera or microphone requests are allowed.
 * They also check that the title, Back, full screen and process failure follow the page, and that
 * page messages switch exam mode. Prefs and ExamBridge.On are static and outlive a single test, so
 * tests set HomeBase to null first or reset changed Prefs values in finally blocks.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using MeldeVex;
using Xunit;

public class ViewerTests {
    /// <summary>
    /// Navigation to this origin succeeds in the tests below, so paths under it count as allowed
    /// pages.
    /// </summary>
    const string Page = "http://localhost:1";
    const string Wall = "Only the QUAMERA website opens inside MeldeVex.";

    /// <summary>
    /// Single throws when no item, or more than one item, has exactly this text, so renaming or
    /// duplicating a button fails the calling test here.
    /// </summary>
    static void Click(Form f, string text) {
        T.Bar(f).Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
    }

    [Fact]
    public void WithoutLinkOrHomeBaseTheWelcomePageShowsUnderTheToolbar() {
        Prefs.HomeBase = null;
        using (MainForm f = T.Open("", out CoreWebView2 core)) {
            // Assert.Equal compares the sequences in order, and a later test reads Items[0] as the
            // Back item, so the order of the items matters.
            Assert.Equal(new[] { "< Back", "Reload", "Home", "Exam Login", "Protected view - screenshots and screen recording show black" },
                T.Bar(f).Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Equal("about:blank", core.Source);
            Assert.Contains("<a href=\"https://quamera.com/player/start\">Student login - quamera.com</a>", core.Html);
        }
    }

    [Fact]
    public void BookLinkOpensTheClaimAndBecomesTheHomeBase() {
        Prefs.HomeBase = null;
        Prefs.BrandCode = "acme";
        Prefs.StartRole = "staff";
        try {
            using (MainForm f = T.Open("caddtcplayer://go?c=B42&h=localhost:8123&s=http", out CoreWebView2 core)) {
                Assert.Equal("http://localhost:8123/player/claim?c=B42", core.Source);
                // Only scheme, host and port are stored, so Home and Exam Login build their URLs
                // from this base.
                Assert.Equal("http://localhost:8123", Prefs.HomeBase);
                Click(f, "Home");
                // Home adds /player/start with b taken from BrandCode and r taken from StartRole.
                Assert.Equal("http://localhost:8123/player/start?b=acme&r=staff", core.Source);
                Click(f, "Exam Login");
                Assert.Equal("http://localhost:8123/exam-login", core.Source);

                // The host begins with the stored host text but is a different host, so the link
                // is refused with a note and the page stays where it was.
                f.OpenArg("caddtcplayer://go?c=B42&h=localhost.evil.example");
                Assert.Equal("This link is not for MeldeVex.", T.Note(f));
                Assert.Equal("http://localhost:8123/player/start?b=acme&r=staff", core.Source);
            }
        } finally { Prefs.BrandCode = ""; Prefs.StartRole = ""; }
    }

    [Fact]
    public void OnlyTrustedPagesOpenAndNewWindowsStayInside() {
        using (MainForm f = T.Open("", out CoreWebView2 core)) {
            core.Navigate(Page + "/a");
            // The navigation to an outside host is cancelled, so Source keeps the earlier page and
            // the Wall note appears.
            core.Navigate("https://evil.example/");
            Assert.Equal(Page + "/a", core.Source);
            Assert.Equal(Wall, T.Note(f));
            // An allowed new-window request loads in this same view, and a refused one leaves
            // Source unchanged.
            core.RequestNewWindow("https://www.quamera.com/b");
            Assert.Equal("https://www.quamera.com/b", core.Source);
            core.RequestNewWindow("https://evil.example/");
            Assert.Equal("https://www.quamera.com/b", core.Source);
        }
    }

    [Fact]
    public void DownloadsGoAheadOnStaffPagesOnly() {
        using (MainForm f = T.Open("", out CoreWebView2 core)) {
            core.Navigate(Page + "/company/reports");
            Assert.Equal("Office mode - downloads go to your Downloads folder", T.Note(f));
            // StartDownload returns true where the download is refused, as the note after the
            // preview path shows. Most /company/ pages therefore allow downloads, but the preview
            // path under it and student pages do not.
            Assert.False(core.StartDownload());
            core.Navigate(Page + "/company/books/5/edit/preview");
            Assert.True(core.StartDownload());
            Assert.Equal("Downloads are not allowed in MeldeVex.", T.Note(f));
            core.Navigate(Page + "/student/books");
            Assert.True(core.StartDownload());
        }
    }

    [Fact]
    public void CameraForExamsMicrophoneAndCameraForLiveClassesNothingElse() {
        using (MainForm f = T.Open("", out CoreWebView2 core)) {
            // The decision depends on both the path and the kind: exam pages grant the camera but
            // not the microphone, live-class pages grant the microphone, and a foreign host is
            // denied even on a live-class path.
            Assert.Equal(CoreWebView2PermissionState.Allow, core.RequestPermission(Page + "/student/exams/4", CoreWebView2PermissionKind.Camera));
            Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission(Page + "/student/exams/4", CoreWebView2PermissionKind.Microphone));
            Assert.Equal(CoreWebView2PermissionState.Allow, core.RequestPermission(Page + "/live/class/7", CoreWebView2PermissionKind.Microphone));
            Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission("https://evil.example/live/class/7", CoreWebView2PermissionKind.Camera));
            Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission(Page + "/student/books", CoreWebView2PermissionKind.Camera));
        }
    }

    [Fact]
    public void TitleBackFullScreenAndCrashFollowThePage() {
        Prefs.BrandName = "Acme Learning";
        try {
            using (MainForm f = T.Open("", out CoreWebView2 core)) {
                core.SetTitle("Lesson 1");
                Assert.Equal("Lesson 1 - Acme Learning", f.Text);
                core.Navigate(Page + "/a");
                core.Navigate(Page + "/b");
                // Items[0] is "< Back", and it is enabled once two pages are in history.
                Assert.True(T.Bar(f).Items[0].Enabled);
                Click(f, "< Back");
                Assert.Equal(Page + "/a", core.Source);

                core.SetFullScreenElement(true);
                Assert.False(T.Bar(f).Visible);
                Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
                core.SetFullScreenElement(false);
                Assert.True(T.Bar(f).Visible);

                // The handler is attached only after the earlier navigations, so it counts exactly
                // one new load started by the process failure.
                int loads = 0;
                core.NavigationStarting += (o, a) => loads++;
                core.FailProcess();
                Assert.Equal(1, loads);
            }
        } finally { Prefs.BrandName = ""; }
    }

    [Fact]
    public void ExamPagesTurnExamModeOnAndOff() {
        using (MainForm f = T.Open("", out CoreWebView2 core)) {
            core.Navigate(Page + "/student/exams/3");
            // Exam messages act only on exam paths. exam-begin hides the items, removes the border
            // and sets TopMost, and exam-end restores all three.
            core.PostWebMessage("{\"t\":\"exam-begin\"}");
            Assert.True(f.TopMost && ExamBridge.On);
            Assert.False(T.Bar(f).Visible);
            Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
            core.PostWebMessage("{\"t\":\"exam-end\"}");
            Assert.False(f.TopMost || ExamBridge.On);
            Assert.True(T.Bar(f).Visible);
            Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);

            core.PostWebMessage("{\"t\":\"exam-begin\"}");
            // Leaving the exam path ends exam mode even without an exam-end message.
            core.Navigate(Page + "/student/books");
            Assert.False(f.TopMost || ExamBridge.On);
            Assert.True(T.Bar(f).Visible);
        }
    }

    [Fact]
    public void ExamMessagesFromOtherPagesChangeNothing() {
        using (MainForm f = T.Open("", out CoreWebView2 core)) {
            core.Navigate(Page + "/student/books");
            core.PostWebMessage("{\"t\":\"exam-begin\"}");
            Assert.False(f.TopMost);
            // Content loaded from a string is not an exam page either, so its messages are
            // ignored.
            core.NavigateToString("<p>exam</p>");
            core.PostWebMessage("{\"t\":\"exam-begin\"}");
            Assert.False(f.TopMost);
            Assert.True(T.Bar(f).Visible);
        }
    }
}
