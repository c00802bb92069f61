/*
 * STAND-IN for the DllSmith catalog and update server (config.json "server"), which can't be had
 * here. A small HttpListener program that serves, from its own folders:
 *   GET  /api/v1/catalog?key=K[&with_manifest=1]  rows of K.json (with an unsigned manifest)
 *   GET  /api/v1/manifest?key=K                   the unsigned manifest of K
 *   GET  /api/v1/oss-url?key=K                    {"url"} of the served file that the oss key names
 *   GET  /files/PATH                              that file
 *   GET  /api/v1/update?version=V&channel=C       the newest release above V from releases.json
 *   POST /api/v1/ping                             prints what the client sent
 * Manifest lines are computed from the rows with the program's own CatalogTrust (IdOf|PathOf|SHA256).
 * Nothing is signed: only the holder of the ds1 private key can sign, so sig stays empty and the
 * client correctly treats catalogs as read-only and refuses update records.
 * Start: mono CatalogServer.exe [--port 8787] [--json DIR] [--files DIR] [--releases FILE]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using DllFix.Core;

namespace DllFix.Stubs
{
    public static class CatalogServer
    {
        static string _json, _files, _releases;

        public static int Main(string[] args)
        {
            int port = 8787;
            _json = Paths.JsonDir;
            _files = Path.Combine(Paths.BaseDir, "files");
            _releases = Path.Combine(Paths.BaseDir, "releases.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--json") _json = args[i + 1];
                else if (args[i] == "--files") _files = args[i + 1];
                else if (args[i] == "--releases") _releases = args[i + 1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Console.WriteLine("catalog server stand-in on port " + port + "  json=" + _json + "  files=" + _files);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); Reply(ctx, 500, "text/plain", ex.Message); }
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath, key = req.QueryString["key"];
            Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery);
            if (path == "/api/v1/catalog" || path == "/api/v1/manifest")
            {
                string file = CatalogFile(key);
                if (file == null) { Reply(ctx, 404, "text/plain", "unknown key"); return; }
                string text = File.ReadAllText(file, Encoding.UTF8);
                List<Dictionary<string, object>> rows = Json.ParseObjectArray(text);
                string lines = ManifestLines(key, rows);
                string sha = Hashes.Sha256Hex(Encoding.UTF8.GetBytes(lines));
                int count = rows.Count;
                if (path == "/api/v1/manifest")
                    ReplyJson(ctx, new Dictionary<string, object> { { "key", key }, { "lines", lines }, { "lines_sha256", sha }, { "count", count }, { "kid", "ds1" }, { "sig", "" } });
                else if (req.QueryString["with_manifest"] == "1")
                    ReplyJson(ctx, new Dictionary<string, object> { { "items", rows }, { "manifest", new Dictionary<string, object> {
                        { "manifest_lines", lines }, { "manifest_lines_sha256", sha }, { "manifest_count", count }, { "manifest_kid", "ds1" }, { "manifest_sig", "" } } } });
                else Reply(ctx, 200, "application/json", text);
            }
            else if (path == "/api/v1/oss-url")
            {
                string rel = ServedFile(key);
                if (rel == null) { Reply(ctx, 404, "text/plain", "no such file"); return; }
                ReplyJson(ctx, new Dictionary<string, object> { { "url", FileUrl(req, rel) } });
            }
            else if (path.StartsWith("/files/", StringComparison.Ordinal))
            {
                string file = Path.Combine(_files, Uri.UnescapeDataString(path.Substring(7)));
                if (!File.Exists(file)) { Reply(ctx, 404, "text/plain", "no such file"); return; }
                ctx.Response.ContentType = "application/octet-stream";
                byte[] data = File.ReadAllBytes(file);
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            else if (path == "/api/v1/update") ReplyJson(ctx, Update(req));
            else if (path == "/api/v1/ping" && req.HttpMethod == "POST")
            {
                // The form carries machine=<install id>&version=<version>&anon=1.
                Console.WriteLine("ping " + Uri.UnescapeDataString(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd()));
                Reply(ctx, 200, "application/json", "{\"ok\":true}");
            }
            else Reply(ctx, 404, "text/plain", "not found");
        }

        /// <summary>One line a row, in the form CatalogTrustLoader reads: IdOf|PathOf|SHA256.</summary>
        static string ManifestLines(string key, List<Dictionary<string, object>> rows)
        {
            var sb = new StringBuilder();
            foreach (var row in rows)
            {
                CatalogItem it = Catalog.ToItem(key, row);
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(CatalogTrust.IdOf(it)).Append('|').Append(CatalogTrust.PathOf(it)).Append('|').Append(it.Sha256);
            }
            return sb.ToString();
        }

        static string CatalogFile(string key)
        {
            if (string.IsNullOrEmpty(key) || !Directory.Exists(_json)) return null;
            string[] hits = Directory.GetFiles(_json, key + ".json", SearchOption.AllDirectories);
            return hits.Length > 0 ? hits[0] : null;
        }

        /// <summary>The served file an oss key names, with or without "_encrypt" and the "DLL/" folder.</summary>
        static string ServedFile(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string k = key.EndsWith("_encrypt", StringComparison.OrdinalIgnoreCase) ? key.Substring(0, key.Length - 8) : key;
            string bare = k.StartsWith("DLL/", StringComparison.OrdinalIgnoreCase) ? k.Substring(4) : k;
            foreach (string rel in new[] { k, bare, "DLL/" + bare })
                if (File.Exists(Path.Combine(_files, rel))) return rel;
            return null;
        }

        static string FileUrl(HttpListenerRequest req, string rel)
        {
            return "http://" + req.Headers["Host"] + "/files/" + rel;
        }

        static Dictionary<string, object> Update(HttpListenerRequest req)
        {
            Version current = new Version(req.QueryString["version"] ?? "0.0");
            string channel = req.QueryString["channel"] ?? "stable";
            Dictionary<string, object> best = null;
            if (File.Exists(_releases))
                foreach (var r in Json.ParseObjectArray(File.ReadAllText(_releases, Encoding.UTF8)))
                {
                    var v = new Version(Json.GetString(r, "version"));
                    if (Json.GetString(r, "channel") != channel || v <= current) continue;
                    if (best == null || v > new Version(Json.GetString(best, "version"))) best = r;
                }
            if (best == null) return new Dictionary<string, object> { { "update", false } };
            string rel = Json.GetString(best, "file");
            object mandatory;
            return new Dictionary<string, object>
            {
                { "update", true }, { "version", Json.GetString(best, "version") }, { "url", FileUrl(req, rel) },
                { "sha256", Hashes.Sha256HexOfFile(Path.Combine(_files, rel)) }, { "notes", Json.GetString(best, "notes") },
                { "channel", channel }, { "mandatory", best.TryGetValue("mandatory", out mandatory) && mandatory is bool && (bool)mandatory },
                { "kid", "ds1" }, { "sig", "" },
            };
        }

        static void ReplyJson(HttpListenerContext ctx, object value) { Reply(ctx, 200, "application/json", Json.Stringify(value)); }

        static void Reply(HttpListenerContext ctx, int status, string type, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
    }
}
