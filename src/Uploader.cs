/*
 * Uploads finished recordings from a single background thread and records progress in each
 * recording's state file. Start resets recordings left as recording or uploading to recorded,
 * creates the worker the first time only, and wakes it. The worker wakes on Kick or every minute
 * and uploads each file not being written whose status is recorded, or failed with its retry time
 * passed. Any error marks the recording failed, sets the next try five minutes ahead and reports
 * to fail_url when the file could be opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace MeldeVex {
    /// <summary>
    /// One background worker that uploads finished recordings: POST ready_url,
    /// PUT the media bytes to the upload_url it answers, POST done_url. A failed
    /// upload is tried again later, or at once on rec-retry.
    /// </summary>
    internal static class Uploader {
        /// <summary>
        /// As an AutoResetEvent, several Kicks before the worker waits merge into one wake; each
        /// pass rescans every file, so no recording is missed.
        /// </summary>
        static readonly AutoResetEvent wake = new AutoResetEvent(false);
        static Thread worker;

        public static void Start() {
            // A recording still "recording" or "uploading" now was left by a program that was closed.
            foreach (string path in RecordStore.AllFiles()) {
                RecordState st = RecordState.Load(path);
                if (st.Status == "recording" || st.Status == "uploading") { st.Status = "recorded"; st.Save(path); }
            }
            if (worker == null) {
                worker = new Thread(Run);
                worker.IsBackground = true;
                worker.Start();
            }
            Kick();
        }

        public static void Kick() { wake.Set(); }

        public static void Retry(string rid) {
            string path = RecordBridge.PathOf(rid);
            if (path == null) return;
            RecordState st = RecordState.Load(path);
            // MinValue makes NextTry <= now at once, so a failed recording goes on the next pass;
            // the status is left as it is.
            st.NextTry = DateTime.MinValue;
            st.Save(path);
            Kick();
        }

        static void Run() {
            while (true) {
                // Wakes on Kick or after 60 seconds, whichever comes first.
                wake.WaitOne(60000);
                foreach (string path in RecordStore.AllFiles()) {
                    if (RecordBridge.IsWriting(path)) continue;
                    RecordState st = RecordState.Load(path);
                    if (st.Status == "recorded" || (st.Status == "failed" && st.NextTry <= DateTime.UtcNow)) Upload(path, st);
                }
            }
        }

        static void Upload(string path, RecordState st) {
            RecordFile f = null;
            try {
                f = RecordFile.Open(path, true);
                // A null open skips the file without changing its status, so a recorded file comes
                // up again on the next pass.
                if (f == null) return;
                st.Status = "uploading"; st.Uploaded = 0; st.Error = "";
                st.Save(path);
                // A copy, so adding bytes, rid and token leaves f.Meta unchanged.
                Dictionary<string, object> ready = new Dictionary<string, object>(f.Meta);
                ready["bytes"] = f.Length;
                Dictionary<string, object> r = RecordStore.Json().Deserialize<Dictionary<string, object>>(Post(f, "ready_url", ready));
                string videoId = RecordStore.Str(r, "video_id");

                HttpWebRequest put = (HttpWebRequest)WebRequest.Create(RecordStore.Str(r, "upload_url"));
                put.Method = "PUT";
                put.ContentType = RecordStore.Str(f.Meta, "mime");
                put.ContentLength = f.Length;
                // With buffering off and ContentLength set, the bytes go to the server as they are
                // written instead of being held in memory.
                put.AllowWriteStreamBuffering = false;
                using (Stream body = put.GetRequestStream())
                using (RecordStream media = new RecordStream(f, 0, f.Length)) {
                    byte[] buf = new byte[1 << 20];
                    int n;
                    while ((n = media.Read(buf, 0, buf.Length)) > 0) {
                        body.Write(buf, 0, n);
                        // Counts bytes sent so far, saved after each read of up to 1 MiB; a 2.5
                        // MiB file saves 1 MiB, 2 MiB, then 2.5 MiB.
                        st.Uploaded += n;
                        st.Save(path);
                    }
                }
                put.GetResponse().Dispose();

                Dictionary<string, object> done = new Dictionary<string, object>();
                done["video_id"] = videoId;
                Post(f, "done_url", done);
                st.Status = "uploaded"; st.VideoId = videoId;
                st.Save(path);
            } catch (Exception ex) {
                st.Status = "failed"; st.Error = ex.Message; st.NextTry = DateTime.UtcNow.AddMinutes(5);
                // Guarded on its own so a save error cannot escape the catch; with no opened file
                // there is no fail_url to report to.
                try { st.Save(path); } catch { }
                if (f == null) return;
                Dictionary<string, object> fail = new Dictionary<string, object>();
                fail["error"] = ex.Message;
                try { Post(f, "fail_url", fail); } catch { /* best effort */ }
            }
        }

        // Posts body, with the recording's rid and token, as JSON to the URL kept under key.
        static string Post(RecordFile f, string key, Dictionary<string, object> body) {
            // Changes body in place, so the caller's dictionary also carries rid and token
            // afterwards.
            body["rid"] = RecordStore.Str(f.Meta, "rid");
            body["token"] = RecordStore.Str(f.Meta, "token");
            using (WebClient c = new WebClient()) {
                c.Headers[HttpRequestHeader.ContentType] = "application/json";
                return c.UploadString(RecordStore.Str(f.Meta, key), RecordStore.Json().Serialize(body));
            }
        }
    }
}
