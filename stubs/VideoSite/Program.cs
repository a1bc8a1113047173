/*
 * Stand-in for the video site's public API and file download, which cannot be had here.
 *
 *   dotnet run --project stubs/VideoSite -- --port P --media DIR
 *
 * Serves plain HTTP/1.1 on 127.0.0.1:P (P = 0 picks a free port) and prints
 * "listening on http://127.0.0.1:PORT" as its first line. DIR/videos.json lists the videos
 * ([{"bvid","file","width","height","duration"}], read again on every request) and the files sit
 * beside it. Answers, in the real API's JSON shape:
 *   GET /x/web-interface/view?bvid=BV
 *       {"code":0,"message":"0","ttl":1,"data":{"bvid","cid","title","duration","dimension":{"width","height","rotate"}}}
 *       unknown BV: {"code":-404,"message":"啥都木有","ttl":1}
 *   GET /x/player/playurl?bvid=&cid=&qn=&platform=html5
 *       {"code":0,"message":"0","ttl":1,"data":{"quality":qn,"format":"mp4","timelength":ms,
 *        "durl":[{"order":1,"url":"http://127.0.0.1:P/media/<file>","size":N,"length":ms}]}}
 *       unknown BV or wrong cid: code -404; a listed file missing on disk: an empty durl.
 *   GET /media/<file>   streams the file with Content-Length (404 when missing); like the real
 *       file hosts it refuses (403) a request without the site's Referer.
 * API calls without a User-Agent get code -412 (request blocked), as the real site does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace VideoSite
{
    /// <summary>
    /// A loopback HTTP server that stands in for the video site's metadata, play-URL and file
    /// endpoints. Main binds the listener, records the port actually bound, and hands each accepted
    /// connection to a thread-pool task. Each task reads one request line and its headers, sends
    /// one response with Connection: close, and then drops the socket. Every API answer reloads
    /// videos.json from disk. The play URLs it returns point back at this listener's own port, so
    /// the media route serves them.
    /// </summary>
    public static class Program
    {
        static string _media = ".";
        static int _port;

        public static int Main(string[] args)
        {
            int port = 0;
            string media = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--media" && i + 1 < args.Length) media = args[++i];
            }
            if (string.IsNullOrEmpty(media))
            {
                Console.Error.WriteLine("usage: VideoSite --port P --media DIR");
                return 2;
            }
            _media = Path.GetFullPath(media);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("listening on http://127.0.0.1:" + _port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { break; }
                Task.Run(() => Serve(client));
            }
            return 0;
        }

        // ------------------------------------------------------------------ HTTP

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream ns = client.GetStream();
                    string requestLine = ReadLine(ns);
                    if (string.IsNullOrEmpty(requestLine)) return;
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(ns)))
                    {
                        int c = line.IndexOf(':');
                        if (c > 0) headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
                    }
                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 2) { Send(ns, 400, "text/plain", Encoding.UTF8.GetBytes("bad request")); return; }
                    string method = parts[0], target = parts[1];
                    Console.WriteLine(method + " " + target);
                    if (method != "GET" && method != "HEAD") { Send(ns, 405, "text/plain", Encoding.UTF8.GetBytes("method not allowed")); return; }
                    bool head = method == "HEAD";

                    string path = target, query = "";
                    int q = target.IndexOf('?');
                    if (q >= 0) { path = target.Substring(0, q); query = target.Substring(q + 1); }
                    Dictionary<string, string> args = ParseQuery(query);

                    if (path == "/x/web-interface/view") SendJson(ns, View(args, headers), head);
                    else if (path == "/x/player/playurl") SendJson(ns, PlayUrl(args, headers), head);
                    else if (path.StartsWith("/media/", StringComparison.Ordinal)) SendMedia(ns, Uri.UnescapeDataString(path.Substring(7)), headers, head);
                    else Send(ns, 404, "text/plain", Encoding.UTF8.GetBytes("not found"), head);
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (Exception e) { Console.Error.WriteLine("error: " + e.Message); }
            }
        }

        static string ReadLine(Stream s)
        {
            List<byte> buf = new List<byte>();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return buf.Count == 0 ? null : Encoding.ASCII.GetString(buf.ToArray());
                if (b == '\n') break;
                if (b != '\r') buf.Add((byte)b);
                if (buf.Count > 16384) throw new IOException("header line too long");
            }
            return Encoding.ASCII.GetString(buf.ToArray());
        }

        static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int e = pair.IndexOf('=');
                string k = Uri.UnescapeDataString((e < 0 ? pair : pair.Substring(0, e)).Replace('+', ' '));
                string v = e < 0 ? "" : Uri.UnescapeDataString(pair.Substring(e + 1).Replace('+', ' '));
                d[k] = v;
            }
            return d;
        }

        static void Send(Stream s, int status, string contentType, byte[] body, bool head = false)
        {
            string reason = status == 200 ? "OK" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : status == 405 ? "Method Not Allowed" : "Bad Request";
            string h = "HTTP/1.1 " + status + " " + reason + "\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + body.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(h);
            s.Write(hb, 0, hb.Length);
            if (!head) s.Write(body, 0, body.Length);
            s.Flush();
        }

        static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static void SendJson(Stream s, JsonObject o, bool head)
        {
            Send(s, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(o.ToJsonString(JsonOpts)), head);
        }

        // ------------------------------------------------------------------ the site's API

        sealed class Video
        {
            public string bvid, file;
            public int width, height, duration, index;
        }

        /// <summary>DIR/videos.json, read on every request so a run can edit it.</summary>
        static List<Video> LoadVideos()
        {
            List<Video> list = new List<Video>();
            string path = Path.Combine(_media, "videos.json");
            if (!File.Exists(path)) return list;
            JsonArray arr = JsonNode.Parse(File.ReadAllText(path)) as JsonArray;
            if (arr == null) return list;
            int i = 0;
            foreach (JsonNode n in arr)
            {
                JsonObject o = n as JsonObject;
                if (o == null) { i++; continue; }
                list.Add(new Video
                {
                    bvid = (string)o["bvid"] ?? "",
                    file = (string)o["file"] ?? "",
                    width = o["width"] != null ? (int)o["width"] : 0,
                    height = o["height"] != null ? (int)o["height"] : 0,
                    duration = o["duration"] != null ? (int)o["duration"] : 0,
                    index = i,
                });
                i++;
            }
            return list;
        }

        static Video Find(string bvid)
        {
            if (string.IsNullOrEmpty(bvid)) return null;
            foreach (Video v in LoadVideos())
                if (string.Equals(v.bvid, bvid, StringComparison.Ordinal)) return v;
            return null;
        }

        /// <summary>The video's cid: fixed per position in videos.json.</summary>
        static long Cid(Video v) { return 100001 + v.index; }

        static JsonObject Error(int code, string message)
        {
            return new JsonObject { ["code"] = code, ["message"] = message, ["ttl"] = 1 };
        }

        static bool Blocked(Dictionary<string, string> headers)
        {
            string ua;
            return !headers.TryGetValue("User-Agent", out ua) || string.IsNullOrWhiteSpace(ua);
        }

        static JsonObject View(Dictionary<string, string> args, Dictionary<string, string> headers)
        {
            if (Blocked(headers)) return Error(-412, "请求被拦截");
            string bvid;
            args.TryGetValue("bvid", out bvid);
            Video v = Find(bvid);
            if (v == null) return Error(-404, "啥都木有");
            JsonObject data = new JsonObject
            {
                ["bvid"] = v.bvid,
                ["cid"] = Cid(v),
                ["title"] = Path.GetFileNameWithoutExtension(v.file),
                ["duration"] = v.duration,
                ["dimension"] = new JsonObject { ["width"] = v.width, ["height"] = v.height, ["rotate"] = 0 },
            };
            return new JsonObject { ["code"] = 0, ["message"] = "0", ["ttl"] = 1, ["data"] = data };
        }

        static JsonObject PlayUrl(Dictionary<string, string> args, Dictionary<string, string> headers)
        {
            if (Blocked(headers)) return Error(-412, "请求被拦截");
            string bvid, cidText, qnText;
            args.TryGetValue("bvid", out bvid);
            args.TryGetValue("cid", out cidText);
            args.TryGetValue("qn", out qnText);
            Video v = Find(bvid);
            long cid;
            // The cid must equal 100001 plus the video's position in videos.json, so the third
            // entry (index 2) needs cid=100003. The real site assigns its own cids, so any other
            // value is refused here.
            if (v == null || !long.TryParse(cidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out cid) || cid != Cid(v))
                return Error(-404, "啥都木有");
            int qn;
            // The stub echoes the requested qn as the quality, or 16 when qn is missing or not
            // positive, whatever the file holds. The real API reports the quality it actually
            // serves, which can be lower than the one requested.
            if (!int.TryParse(qnText, NumberStyles.Integer, CultureInfo.InvariantCulture, out qn) || qn <= 0) qn = 16;
            long ms = (long)v.duration * 1000L;
            JsonArray durl = new JsonArray();
            string file = MediaPath(v.file);
            if (file != null && File.Exists(file))
            {
                durl.Add(new JsonObject
                {
                    ["order"] = 1,
                    ["url"] = "http://127.0.0.1:" + _port + "/media/" + Uri.EscapeDataString(v.file),
                    ["size"] = new FileInfo(file).Length,
                    ["length"] = ms,
                });
            }
            JsonObject data = new JsonObject
            {
                ["quality"] = qn,
                ["format"] = "mp4",
                ["timelength"] = ms,
                ["durl"] = durl,
            };
            return new JsonObject { ["code"] = 0, ["message"] = "0", ["ttl"] = 1, ["data"] = data };
        }

        /// <summary>A file name inside the media folder, or null when it points elsewhere.</summary>
        static string MediaPath(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string baseDir = _media.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(_media, name));
            return full.StartsWith(baseDir, StringComparison.Ordinal) ? full : null;
        }

        static void SendMedia(Stream s, string name, Dictionary<string, string> headers, bool head)
        {
            string referer;
            if (!headers.TryGetValue("Referer", out referer) || !referer.StartsWith("https://www.bilibili.com", StringComparison.OrdinalIgnoreCase))
            {
                Send(s, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden"), head);
                return;
            }
            string file = MediaPath(name);
            if (file == null || !File.Exists(file) || Path.GetFileName(file) == "videos.json")
            {
                Send(s, 404, "text/plain", Encoding.UTF8.GetBytes("not found"), head);
                return;
            }
            // The whole file always goes out with status 200 and a Range header is ignored,
            // whereas real file hosts answer ranged requests with 206 and only the asked-for
            // bytes.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                string h = "HTTP/1.1 200 OK\r\n"
                    + "Content-Type: video/mp4\r\n"
                    + "Content-Length: " + fs.Length + "\r\n"
                    + "Connection: close\r\n\r\n";
                byte[] hb = Encoding.ASCII.GetBytes(h);
                s.Write(hb, 0, hb.Length);
                if (!head) fs.CopyTo(s);
                s.Flush();
            }
        }
    }
}
