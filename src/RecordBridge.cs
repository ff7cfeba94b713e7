/*
 * Carries page-driven recordings from WebView2 to disk and serves them back for playback. Web
 * messages from allowed hosts are parsed as JSON and dispatched on their t field. rec-begin opens
 * a RecordWriter keyed by recording id and rec-chunk appends base64 data in sequence order.
 * rec-end closes the writer, marks the file recorded and kicks the uploader, and rec-list reports
 * the files found with their upload state. The writing and paths maps, guarded by Gate, are shared
 * by these handlers, the playback handler and IsRecording and IsWriting. Attach must run first,
 * since it stores the CoreWebView2 that Post and OnResource use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Web.WebView2.Core;

namespace MeldeVex {
    /// <summary>
    /// Recording feature. Pages on allowed hosts send commands and chunks as
    /// web messages; each recording is written to the recordings folder under
    /// &lt;batch&gt;\*.caddrec and handed to the uploader when it is finished.
    /// Local recordings are served back for in-page playback on caddrec.local.
    /// </summary>
    internal static class RecordBridge {
        public const string PlayHost = "caddrec.local"; // playback: custom response builder

        /// <summary>
        /// Open writers by recording id; an entry lives from Begin until End, CloseAll or a
        /// replacing Begin.
        /// </summary>
        static readonly Dictionary<string, RecordWriter> writing = new Dictionary<string, RecordWriter>();
        /// <summary>
        /// Recording id to file path cache, filled by Begin, List and PathOf; nothing here removes
        /// entries.
        /// </summary>
        static readonly Dictionary<string, string> paths = new Dictionary<string, string>();
        static readonly object Gate = new object();
        /// <summary>
        /// Set by Attach; Post does nothing while it is null.
        /// </summary>
        static CoreWebView2 core;

        public static bool IsRecording { get { lock (Gate) return writing.Count > 0; } }
        public static bool IsWriting(string path) {
            lock (Gate) {
                // Matches file paths ignoring case, so List can show a file as recording while its
                // writer is open.
                foreach (RecordWriter w in writing.Values)
                    if (string.Equals(w.FilePath, path, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static void Attach(CoreWebView2 c) {
            core = c;
            c.WebMessageReceived += OnMessage;
            // The filter makes WebView2 raise WebResourceRequested for every playback-host
            // request, which OnResource answers.
            c.AddWebResourceRequestedFilter("https://" + PlayHost + "/*", CoreWebView2WebResourceContext.All);
            c.WebResourceRequested += OnResource;
            Uploader.Start();
        }

        public static void CloseAll() {
            lock (Gate) {
                foreach (KeyValuePair<string, RecordWriter> kv in writing) {
                    // A writer that fails to close is still marked recorded, and the map is
                    // cleared afterwards.
                    try { kv.Value.Dispose(); } catch { }
                    MarkRecorded(kv.Value.FilePath);
                }
                writing.Clear();
            }
        }

        // --- origin-controlled commands ----------------------------------
        static void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs a) {
            Uri src;
            // Messages whose source does not parse or is not an allowed host are dropped silently.
            if (!Uri.TryCreate(a.Source, UriKind.Absolute, out src) || !HostRules.Allowed(src)) return;
            string t;
            try { t = a.TryGetWebMessageAsString(); } catch { return; }
            // Empty messages and those over 30,000,000 characters are ignored before JSON parsing.
            if (string.IsNullOrEmpty(t) || t.Length > 30000000) return;
            Dictionary<string, object> m;
            try { m = RecordStore.Json().Deserialize<Dictionary<string, object>>(t); } catch { return; }
            string cmd = RecordStore.Str(m, "t"), rid = RecordStore.Str(m, "rid");
            try {
                // Unknown commands match no branch and do nothing.
                if (cmd == "rec-begin") Begin(src, m);
                else if (cmd == "rec-chunk") Chunk(rid, (int)RecordStore.Num(m, "seq"), RecordStore.Str(m, "b64"));
                else if (cmd == "rec-end") End(rid);
                else if (cmd == "rec-list") List();
                else if (cmd == "rec-retry") Uploader.Retry(rid);
            } catch (Exception ex) {
                // Any handler exception is posted back as rec-err with the id and message, both
                // JSON-serialised so quotes in them stay escaped.
                Post("{\"t\":\"rec-err\",\"rid\":" + RecordStore.Json().Serialize(rid) + ",\"msg\":" + RecordStore.Json().Serialize(ex.Message) + "}");
            }
        }
        static void Post(string json) {
            try { if (core != null) core.PostWebMessageAsJson(json); } catch { }
        }

        static bool SameSite(Uri page, string url) {
            Uri u;
            // The URL must be absolute, share host and scheme with the sending page, and pass
            // HostRules itself.
            return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Host == page.Host && u.Scheme == page.Scheme
                && HostRules.Allowed(u);
        }

        static void Begin(Uri page, Dictionary<string, object> m) {
            string rid = RecordStore.Str(m, "rid");
            // The id must be r plus 3 to 60 lower-case letters, digits or hyphens: r-abc passes,
            // R123 and r12 fail.
            if (!Regex.IsMatch(rid, "^r[0-9a-z\\-]{3,60}$")) throw new Exception("Bad recording id.");
            foreach (string key in new[] { "ready_url", "done_url", "fail_url" })
                if (!SameSite(page, RecordStore.Str(m, key))) throw new Exception("Bad upload address.");
            string token = RecordStore.Str(m, "token");
            if (token.Length < 20) throw new Exception("Bad token.");
            string batch = RecordStore.SafeName(RecordStore.Str(m, "batch"), 60);
            string folder = Path.Combine(RecordStore.Folder, batch);
            Directory.CreateDirectory(folder);
            long part = RecordStore.Num(m, "part");
            string name = DateTime.Now.ToString("yyyy-MM-dd HHmm") + " " + RecordStore.SafeName(RecordStore.Str(m, "title"), 70)
                          + (part > 1 ? " (part " + part + ")" : "");
            string path = Path.Combine(folder, name + ".caddrec");
            int n = 2;
            while (File.Exists(path)) path = Path.Combine(folder, name + " " + (n++) + ".caddrec");
            Dictionary<string, object> meta = new Dictionary<string, object>();
            foreach (string key in new[] { "rid", "token", "ready_url", "done_url", "fail_url",
                "class_id", "part", "title", "when", "batch", "mime" }) meta[key] = RecordStore.Str(m, key);
            meta["created"] = DateTime.Now.ToString("dd MMM yyyy, hh:mm tt");
            meta["site"] = page.Host;
            RecordWriter w = new RecordWriter(path, meta);
            new RecordState().Save(path);
            lock (Gate) {
                RecordWriter old;
                // A repeated rec-begin for an open id closes and marks the old file and replaces
                // its writer, so new chunks go to the new file.
                if (writing.TryGetValue(rid, out old)) { try { old.Dispose(); } catch { } MarkRecorded(old.FilePath); }
                writing[rid] = w; paths[rid] = path;
            }
        }
        static void Chunk(string rid, int seq, string b64) {
            RecordWriter w;
            // Only the lookup is under Gate; the append runs outside the lock.
            lock (Gate) { if (!writing.TryGetValue(rid, out w)) throw new Exception("Recording is not open."); }
            // Resent chunks are skipped: with LastSeq 4, a second chunk 4 is ignored and chunk 5
            // is written.
            if (seq <= w.LastSeq) return; // already written
            byte[] data = Convert.FromBase64String(b64);
            w.Append(data);
            // Set only after Append returns, so a chunk whose write throws leaves LastSeq
            // unchanged and can be sent again.
            w.LastSeq = seq;
        }
        static void End(string rid) {
            RecordWriter w;
            // An unknown or already ended id returns quietly, so a repeated rec-end raises no
            // error.
            lock (Gate) { if (!writing.TryGetValue(rid, out w)) return; writing.Remove(rid); }
            try { w.Dispose(); } catch { }
            MarkRecorded(w.FilePath);
            Uploader.Kick();
        }
        static void MarkRecorded(string path) {
            RecordState st = RecordState.Load(path);
            // Only a file still in recording moves to recorded, with NextTry reset to its lowest
            // value; other statuses are left alone.
            if (st.Status == "recording") {
                st.Status = "recorded"; st.NextTry = DateTime.MinValue;
                st.Save(path);
            }
        }

        static void List() {
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            foreach (string path in RecordStore.AllFiles()) {
                RecordFile f;
                // Files that throw on open, or that Open returns as null, are left out.
                try { f = RecordFile.Open(path, true); } catch { continue; }
                if (f == null) continue;
                RecordState st = RecordState.Load(path);
                string rid = RecordStore.Str(f.Meta, "rid");
                lock (Gate) { paths[rid] = path; }
                Dictionary<string, object> it = new Dictionary<string, object>(); it["rid"] = rid;
                it["title"] = RecordStore.Str(f.Meta, "title");
                it["batch"] = RecordStore.Str(f.Meta, "batch");
                it["part"] = RecordStore.Num(f.Meta, "part");
                it["created"] = RecordStore.Str(f.Meta, "created");
                it["bytes"] = f.Length;
                // An open writer overrides the stored status.
                it["status"] = IsWriting(path) ? "recording" : st.Status;
                // Integer percentage: 3,000,000 uploaded of 12,000,000 bytes gives 25; empty files
                // report 0.
                it["pct"] = f.Length > 0 ? (int)(st.Uploaded * 100 / f.Length) : 0;
                it["error"] = st.Error;
                it["video_id"] = st.VideoId;
                // Playback address that OnResource resolves through PathOf.
                it["url"] = "https://" + PlayHost + "/v/" + Uri.EscapeDataString(rid);
                items.Add(it);
            }
            items.Sort(delegate (Dictionary<string, object> x, Dictionary<string, object> y) {
                // Sorted by id in descending ordinal order.
                return string.CompareOrdinal(RecordStore.Str(y, "rid"), RecordStore.Str(x, "rid"));
            });
            Dictionary<string, object> rsp = new Dictionary<string, object>(); rsp["t"] = "rec-list"; rsp["items"] = items;
            Post(RecordStore.Json().Serialize(rsp));
        }

        public static string PathOf(string rid) {
            lock (Gate) {
                string p;
                // A cached path counts only while the file exists; otherwise every recording's
                // metadata is scanned.
                if (paths.TryGetValue(rid, out p) && File.Exists(p)) return p;
            }
            // cold lookup: scan metadata headers
            foreach (string path in RecordStore.AllFiles()) {
                try {
                    RecordFile f = RecordFile.Open(path, false);
                    // The first file whose rid matches is cached and returned; unreadable files
                    // are skipped, and null means no match.
                    if (f != null && RecordStore.Str(f.Meta, "rid") == rid) { lock (Gate) paths[rid] = path; return path; }
                } catch { }
            }
            return null;
        }

        // --- serving local recordings for in-page playback ---------------
        // caddrec.local/v/{rid} is answered with a stream over the recording
        // file, honouring Range requests with responses of at most 8 MB.
        static void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs a) {
            Uri u;
            // Requests for other hosts get no response here and are left to WebView2.
            if (!Uri.TryCreate(a.Request.Uri, UriKind.Absolute, out u) || u.Host != PlayHost) return;
            CoreWebView2Environment env = core.Environment;
            try {
                // The id is the unescaped path after /v/; any other path gives an empty id and a
                // 404.
                string rid = u.AbsolutePath.StartsWith("/v/") ? Uri.UnescapeDataString(u.AbsolutePath.Substring(3)) : "";
                string path = rid.Length > 0 ? PathOf(rid) : null;
                RecordFile f = path == null ? null : RecordFile.Open(path, true);
                if (f == null || f.Length == 0) {
                    a.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
                    return;
                }
                long total = f.Length, start = 0, end = total - 1;
                bool partial = false;
                string ra = null;
                // A missing or unreadable Range header gives a full 200 response.
                try { if (a.Request.Headers.Contains("Range")) ra = a.Request.Headers.GetHeader("Range"); } catch { }
                if (!string.IsNullOrEmpty(ra)) {
                    Match m = Regex.Match(ra, @"bytes=(\d*)-(\d*)");
                    if (m.Success) {
                        partial = true;
                        // bytes=100- sets start 100 and keeps end at the last byte, bytes=100-199
                        // sets both, and bytes=- keeps the whole file.
                        if (m.Groups[1].Value.Length > 0) start = long.Parse(m.Groups[1].Value);
                        if (m.Groups[2].Value.Length > 0) end = long.Parse(m.Groups[2].Value);
                        else if (m.Groups[1].Value.Length == 0) { start = 0; end = total - 1; }
                        if (end >= total) end = total - 1;
                        // With a 20 MB file, bytes=0- is cut to 0-8388607, exactly 8 MiB.
                        if (end - start > 8L * 1024 * 1024) end = start + 8L * 1024 * 1024 - 1; // bound each response
                        // A start past the file's end, or past the clamped end, gets 416 with the
                        // total size.
                        if (start > end || start >= total) {
                            a.Response = env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", "Content-Range: bytes */" + total);
                            return;
                        }
                    }
                }
                // Falls back to video/webm when the metadata has no mime.
                string mime = RecordStore.Str(f.Meta, "mime"); if (mime.Length == 0) mime = "video/webm";
                string headers = "Content-Type: " + mime + "\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\nContent-Length: " + (end - start + 1);
                if (partial) headers += "\r\nContent-Range: bytes " + start + "-" + end + "/" + total;
                // RecordStream takes an exclusive end, hence end + 1; the status is 206 only when
                // the Range header matched.
                a.Response = env.CreateWebResourceResponse(new RecordStream(f, start, end + 1), partial ? 206 : 200, partial ? "Partial Content" : "OK", headers);
            } catch (Exception) {
                // Any failure while resolving or opening the file gives a 500 with no body.
                a.Response = env.CreateWebResourceResponse(null, 500, "Error", "Content-Type: text/plain");
            }
        }
    }
}
