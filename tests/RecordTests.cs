using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using MeldeVex;
using Xunit;

public class RecordTests {
    const string Page = "http://localhost:1";
    static int count;

    static string NewRid() { return "r" + DateTime.Now.Ticks.ToString("x") + "-" + count++; }

    static string Begin(string rid, string site, string ready = "/rec/ready", string token = "tok-0123456789abcdefghij") {
        return "{\"t\":\"rec-begin\",\"rid\":\"" + rid + "\",\"token\":\"" + token + "\",\"ready_url\":\"" + site + ready
            + "\",\"done_url\":\"" + site + "/rec/done\",\"fail_url\":\"" + site + "/rec/fail\","
            + "\"batch\":\"Batch 7/A\",\"title\":\"CAD: basics?\",\"part\":2,\"class_id\":7,\"mime\":\"video/webm\"}";
    }
    static string Chunk(string rid, int seq, byte[] data) {
        return "{\"t\":\"rec-chunk\",\"rid\":\"" + rid + "\",\"seq\":" + seq + ",\"b64\":\"" + Convert.ToBase64String(data) + "\"}";
    }
    static string Say(string t, string rid) { return "{\"t\":\"" + t + "\",\"rid\":\"" + rid + "\"}"; }

    static Dictionary<string, object> Last(CoreWebView2 core) {
        lock (core.Posted) return RecordStore.Json().Deserialize<Dictionary<string, object>>(core.Posted[core.Posted.Count - 1]);
    }
    static Dictionary<string, object> Item(CoreWebView2 core, string rid) {
        core.PostWebMessage(Say("rec-list", ""));
        return ((ArrayList)Last(core)["items"]).Cast<Dictionary<string, object>>().Single(i => (string)i["rid"] == rid);
    }
    static bool Shows(CoreWebView2 core, string rid, string status) {
        return T.Until(() => (string)Item(core, rid)["status"] == status);
    }
    static byte[] Bytes(int n) { byte[] b = new byte[n]; new Random(n).NextBytes(b); return b; }
    static byte[] Read(Stream s) { using (s) { MemoryStream m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); } }
    static byte[] Media(string path) { RecordFile f = RecordFile.Open(path, true); return Read(new RecordStream(f, 0, f.Length)); }

    static MainForm OpenClass(string site, out CoreWebView2 core) {
        MainForm f = T.Open("", out core);
        core.Navigate(site + "/live/class/1");
        return f;
    }

    [Fact]
    public void ChunksAreWrittenInOrderIntoTheBatchFolder() {
        string rid = NewRid();
        using (MainForm f = OpenClass(Page, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, Page));
            core.PostWebMessage(Chunk(rid, 0, Encoding.ASCII.GetBytes("ab")));
            core.PostWebMessage(Chunk(rid, 1, Encoding.ASCII.GetBytes("cd")));
            core.PostWebMessage(Chunk(rid, 1, Encoding.ASCII.GetBytes("XX")));
            core.PostWebMessage(Say("rec-end", rid));
            string path = RecordBridge.PathOf(rid);
            Assert.Equal(Path.Combine(RecordStore.Folder, "Batch 7 A"), Path.GetDirectoryName(path));
            Assert.Contains(" CAD basics (part 2)", path);
            Assert.Equal("abcd", Encoding.ASCII.GetString(Media(path)));
            Assert.Equal("7", RecordStore.Str(RecordFile.Open(path, false).Meta, "class_id"));
            Assert.NotEqual("recording", RecordState.Load(path).Status);
        }
    }

    [Fact]
    public void BadCommandsComeBackAsErrors() {
        string rid = NewRid();
        using (MainForm f = OpenClass(Page, out CoreWebView2 core)) {
            foreach (string[] c in new[] {
                new[] { Begin("x", Page), "Bad recording id." },
                new[] { Begin(rid, Page).Replace(Page + "/rec/done", "https://www.quamera.com/rec/done"), "Bad upload address." },
                new[] { Begin(rid, Page, token: "short"), "Bad token." },
                new[] { Chunk(rid, 0, new byte[1]), "Recording is not open." } }) {
                core.PostWebMessage(c[0]);
                Assert.Equal("rec-err", Last(core)["t"]);
                Assert.Equal(c[1], Last(core)["msg"]);
            }
        }
    }

    [Fact]
    public void LargeChunksAreWrittenAndServedEightMegabytesAtATime() {
        string rid = NewRid();
        byte[] big = Bytes(9 << 20);
        using (MainForm f = OpenClass(Page, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, Page));
            core.PostWebMessage(Chunk(rid, 0, big));
            core.PostWebMessage(Say("rec-end", rid));
            Assert.Equal(big, Media(RecordBridge.PathOf(rid)));
            CoreWebView2WebResourceResponse r = core.RequestResource("https://caddrec.local/v/" + rid, "bytes=0-");
            Assert.Contains("Content-Range: bytes 0-8388607/9437184", r.Headers);
            Assert.Equal(8 << 20, Read(r.Content).Length);
        }
    }

    [Fact]
    public void ListShowsEveryRecordingWithItsState() {
        string rid = NewRid();
        using (MainForm f = OpenClass(Page, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, Page));
            core.PostWebMessage(Chunk(rid, 0, new byte[4]));
            Dictionary<string, object> it = Item(core, rid);
            Assert.Equal("recording", it["status"]);
            Assert.Equal(new object[] { "CAD: basics?", "Batch 7/A", 2, 4, 0, "", "", "https://caddrec.local/v/" + rid },
                new[] { "title", "batch", "part", "bytes", "pct", "error", "video_id", "url" }.Select(k => it[k]));
            Assert.NotEqual("", it["created"]);
            core.PostWebMessage(Say("rec-end", rid));
            Assert.NotEqual("recording", Item(core, rid)["status"]);
        }
    }

    [Fact]
    public void PlaybackServesTheMediaWholeOrByRange() {
        string rid = NewRid(), url = "https://caddrec.local/v/" + rid;
        byte[] data = Bytes(100);
        using (MainForm f = OpenClass(Page, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, Page));
            core.PostWebMessage(Chunk(rid, 0, data)); // still being written
            CoreWebView2WebResourceResponse r = core.RequestResource(url);
            Assert.Equal(200, r.StatusCode);
            Assert.Contains("Content-Type: video/webm", r.Headers);
            Assert.Equal(data, Read(r.Content));
            r = core.RequestResource(url, "bytes=10-19");
            Assert.Equal(206, r.StatusCode);
            Assert.Contains("Content-Range: bytes 10-19/100", r.Headers);
            Assert.Equal(data.Skip(10).Take(10), Read(r.Content));
            Assert.Equal(416, core.RequestResource(url, "bytes=100-").StatusCode);
            Assert.Equal(404, core.RequestResource("https://caddrec.local/v/rnothing").StatusCode);
            core.PostWebMessage(Say("rec-end", rid));

            // one recorded in an earlier run, never listed in this one
            string earlier = NewRid();
            Directory.CreateDirectory(RecordStore.Folder);
            using (RecordWriter w = new RecordWriter(Path.Combine(RecordStore.Folder, earlier + ".caddrec"),
                new Dictionary<string, object> { { "rid", earlier }, { "mime", "audio/ogg" } })) w.Append(data);
            r = core.RequestResource("https://caddrec.local/v/" + earlier);
            Assert.Contains("Content-Type: audio/ogg", r.Headers);
            Assert.Equal(data, Read(r.Content));
        }
    }

    [Fact]
    public void ClosingWhileRecordingAsksFirstAndKeepsThePart() {
        string rid = NewRid(), asked = null;
        DialogResult answer = DialogResult.No;
        using (MainForm f = OpenClass(Page, out CoreWebView2 core))
        using (Timer box = new Timer()) {
            core.PostWebMessage(Begin(rid, Page));
            core.PostWebMessage(Chunk(rid, 0, new byte[] { 1, 2, 3 }));
            box.Interval = 100;
            box.Tick += delegate {
                Form b = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !(x is MainForm));
                if (b != null) { asked = b.Text; b.DialogResult = answer; }
            };
            box.Start();
            f.Close();
            Assert.Equal("MeldeVex", asked);
            Assert.True(RecordBridge.IsRecording);
            answer = DialogResult.Yes;
            f.Close();
            Assert.False(RecordBridge.IsRecording);
            string path = RecordBridge.PathOf(rid);
            Assert.Equal(new byte[] { 1, 2, 3 }, Media(path));
            Assert.NotEqual("recording", RecordState.Load(path).Status);
        }
    }

    [Fact]
    public void EndedRecordingsUploadInTheBackground() {
        string rid = NewRid();
        byte[] data = Bytes(3 << 20);
        using (Site site = new Site())
        using (MainForm f = OpenClass(site.Url, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, site.Url));
            core.PostWebMessage(Chunk(rid, 0, data));
            core.PostWebMessage(Say("rec-end", rid));
            Assert.True(Shows(core, rid, "uploaded"));
            Dictionary<string, object> it = Item(core, rid);
            Assert.Equal(100, it["pct"]);
            Assert.Contains("POST /rec/done 200", site.Log);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(site.Dir, "data", (string)it["video_id"])));
        }
    }

    [Fact]
    public void AFailedUploadWaitsUntilRetried() {
        string rid = NewRid();
        int port = T.FreePort();
        string url = "http://localhost:" + port;
        using (MainForm f = OpenClass(url, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, url));
            core.PostWebMessage(Chunk(rid, 0, new byte[1000]));
            core.PostWebMessage(Say("rec-end", rid));
            Assert.True(Shows(core, rid, "failed"));
            Assert.NotEqual("", Item(core, rid)["error"]);
            Assert.True(RecordState.Load(RecordBridge.PathOf(rid)).NextTry > DateTime.UtcNow);
            using (new Site(port)) {
                core.PostWebMessage(Say("rec-retry", rid));
                Assert.True(Shows(core, rid, "uploaded"));
            }
        }
    }

    [Fact]
    public void AFailedUploadTellsTheSite() {
        string rid = NewRid();
        using (Site site = new Site())
        using (MainForm f = OpenClass(site.Url, out CoreWebView2 core)) {
            core.PostWebMessage(Begin(rid, site.Url, "/rec/missing"));
            core.PostWebMessage(Say("rec-end", rid));
            Assert.True(Shows(core, rid, "failed"));
            Assert.True(T.Until(() => site.Log.Contains("POST /rec/fail 200")));
            string told = File.ReadAllText(Path.Combine(site.Dir, "data", "fail.log"));
            Assert.Contains("\"rid\":\"" + rid + "\"", told);
            Assert.Contains("404", told);
        }
    }

    [Fact]
    public void ARecordingLeftByAClosedProgramUploadsAtTheNextStart() {
        string rid = NewRid();
        byte[] data = Bytes(1000);
        using (Site site = new Site()) {
            string path = Path.Combine(RecordStore.Folder, rid + ".caddrec");
            Directory.CreateDirectory(RecordStore.Folder);
            Dictionary<string, object> meta = new Dictionary<string, object> { { "rid", rid }, { "token", "tok-0123456789abcdefghij" } };
            foreach (string key in new[] { "ready", "done", "fail" }) meta[key + "_url"] = site.Url + "/rec/" + key;
            using (RecordWriter w = new RecordWriter(path, meta)) w.Append(data);
            new RecordState().Save(path);
            using (MainForm f = T.Open("", out CoreWebView2 core))
                Assert.True(T.Until(() => RecordState.Load(path).Status == "uploaded"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(site.Dir, "data", RecordState.Load(path).VideoId)));
        }
    }
}
