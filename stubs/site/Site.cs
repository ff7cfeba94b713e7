// STAND-IN for the QUAMERA website (a server that can't be had here): serves on
// localhost and this machine's name what MeldeVex calls, keeps what it receives
// under ./data and prints a line a request.   site.exe PORT [UPDATE-FILE VERSION]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Site {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly Dictionary<string, long> expected = new Dictionary<string, long>();

    static void Main(string[] args) {
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://localhost:" + args[0] + "/");
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        try { Dns.GetHostAddresses(Dns.GetHostName()); http.Prefixes.Add("http://" + Dns.GetHostName() + ":" + args[0] + "/"); }
        catch (Exception) { } // only where the name resolves; else the listener would take every address
        http.Start();
        Directory.CreateDirectory("data");
        Console.WriteLine("listening on " + args[0]);
        while (true) {
            HttpListenerContext c = http.GetContext();
            try { Answer(c, args); } catch (Exception ex) { c.Response.StatusCode = 500; Console.WriteLine(ex.Message); }
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + c.Response.StatusCode);
            c.Response.Close();
        }
    }

    static void Answer(HttpListenerContext c, string[] args) {
        string path = c.Request.Url.AbsolutePath, site = c.Request.Url.GetLeftPart(UriPartial.Authority);
        if (path == "/player/domains") Send(c, new[] { c.Request.Url.Host });
        else if (path == "/player/version" && args.Length > 2) Send(c, new Dictionary<string, object> { { "version", args[2] }, { "url", site + "/player/download" } });
        else if (path == "/player/download" && args.Length > 2) Send(c, File.ReadAllBytes(args[1]));
        else if (path.StartsWith("/rec/upload/") && expected.ContainsKey(path.Substring(12))) {
            using (Stream f = File.Create(Path.Combine("data", path.Substring(12)))) c.Request.InputStream.CopyTo(f);
        } else if (path.StartsWith("/rec/") && c.Request.HttpMethod == "POST") {
            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
            Dictionary<string, object> m = Json.Deserialize<Dictionary<string, object>>(body);
            File.AppendAllText(Path.Combine("data", path.Substring(5) + ".log"), body + "\n");
            if (path == "/rec/ready") {
                string id = "v" + (expected.Count + 1);
                expected[id] = Convert.ToInt64(m["bytes"]);
                Send(c, new Dictionary<string, object> { { "video_id", id }, { "upload_url", site + "/rec/upload/" + id } });
            } else if (path == "/rec/done") {
                string id = m["video_id"] as string ?? "", file = Path.Combine("data", id);
                long bytes;
                if (!expected.TryGetValue(id, out bytes) || !File.Exists(file) || new FileInfo(file).Length != bytes) c.Response.StatusCode = 404;
            } else if (path != "/rec/fail") c.Response.StatusCode = 404;
        } else c.Response.StatusCode = 404;
    }

    static void Send(HttpListenerContext c, object o) {
        byte[] b = o as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(o));
        c.Response.OutputStream.Write(b, 0, b.Length);
    }
}
