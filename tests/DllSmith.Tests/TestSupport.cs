// Helpers shared by the tests: running the built exe as a user would, the catalog server
// stand-in, a small file server of the test's own, and setting Config for in-process tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

// The switches share fixed temp folders, Logs/ and config.json, so nothing runs in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DllFix.Tests
{
    static class Exe
    {
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>mono DllSmith.exe ARGS from the build folder; returns the exit code.</summary>
        public static int Run(out string output, params string[] args)
        {
            return Mono("DllSmith.exe", out output, args);
        }

        public static int Mono(string exe, out string output, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Quote(Path.Combine(Dir, exe)) + " " + string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Dir
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string Quote(string a) { return "\"" + a + "\""; }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Replaces config.json beside the exe until disposed.</summary>
        public static IDisposable Config(string json)
        {
            string file = Path.Combine(Dir, "config.json");
            string before = File.ReadAllText(file);
            File.WriteAllText(file, json);
            return new Undo(() => File.WriteAllText(file, before));
        }

        /// <summary>An empty folder of that name, under the temp folder unless another parent is given.</summary>
        public static string TempDir(string name, string parent = null)
        {
            string d = Path.Combine(parent ?? Path.GetTempPath(), name);
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);
            return d;
        }
    }

    sealed class Undo : IDisposable
    {
        readonly Action _a;
        public Undo(Action a) { _a = a; }
        public void Dispose() { _a(); }
    }

    /// <summary>The stubs/ catalog server, started on a free port, with config.json pointing at it.</summary>
    sealed class StubServer : IDisposable
    {
        readonly Process _p;
        readonly IDisposable _config;

        public StubServer()
        {
            int port = Exe.FreePort();
            _p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Exe.Dir, "CatalogServer.exe") + "\" --port " + port)
                { UseShellExecute = false, RedirectStandardOutput = true });
            _p.OutputDataReceived += (s, e) => { };
            _p.BeginOutputReadLine();
            string url = "http://dllsmith.test:" + port;
            for (int i = 0; i < 50; i++)
            {
                try { using (var wc = new WebClient()) { wc.DownloadString(url + "/api/v1/update?version=9.9&channel=stable"); break; } }
                catch (WebException) { Thread.Sleep(200); }
            }
            _config = Exe.Config("{\"server\": \"" + url + "\", \"allow_insecure_server\": true, \"channel\": \"stable\", \"telemetry\": false}");
        }

        public void Dispose()
        {
            _config.Dispose();
            try { _p.Kill(); } catch { }
            _p.Dispose();
        }
    }

    /// <summary>The test's own HTTP listener serving fixed bodies by path, at http://dllsmith.test:PORT/, and redirects from Moved.</summary>
    sealed class FileServer : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        readonly Dictionary<string, byte[]> _files;
        public readonly string Root;
        public readonly Dictionary<string, string> Moved = new Dictionary<string, string>();
        public int Requests;

        public FileServer(Dictionary<string, byte[]> files)
        {
            _files = files;
            int port = Exe.FreePort();
            Root = "http://dllsmith.test:" + port + "/";
            _l.Prefixes.Add("http://*:" + port + "/");
            _l.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _l.GetContext(); } catch { return; }
                Interlocked.Increment(ref Requests);
                byte[] body;
                string to;
                if (Moved.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out to)) { ctx.Response.Redirect(to); ctx.Response.Close(); continue; }
                ctx.Response.StatusCode = _files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out body) ? 200 : 404;
                body = body ?? new byte[0];
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { _l.Stop(); }
    }

    /// <summary>Sets the server setting that Config would read from config.json, for in-process tests.</summary>
    static class TestConfig
    {
        public static void Set(string server, bool allowInsecure)
        {
            Type c = typeof(DllFix.Core.Config);
            c.GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            c.GetField("_server", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, server);
            c.GetField("_allowInsecure", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, allowInsecure);
        }
    }
}
