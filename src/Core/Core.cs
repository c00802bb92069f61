/*
 * Gives the repair tool its shared plumbing: folder paths, switchable diagnostics, a daily log,
 * the server setting, JSON helpers, the list-row model and a per-category cache of server
 * catalogs. Config reads config.json once on first use and decides whether a server may be used.
 * CatalogCache fetches only when that server is usable, parsing replies with Json and logging
 * through Log. All cache state sits behind one lock and is filled by background threads, while
 * readers only see what those threads have stored. CatalogItem is the bindable row the UI shows
 * and raises change events only for its UI-state properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace DllFix.Core
{
    /// <summary>Runtime paths. Runs from X:\ in WinRE, exe and json are embedded there.</summary>
    public static class Paths
    {
        public static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
        public static string JsonDir
        {
            get { return Path.Combine(BaseDir, "Json"); }
        }
        public static string SevenZipExe
        {
            get { return Path.Combine(Path.Combine(BaseDir, "7z"), "7z.exe"); }
        }
        public static string UserDataDir
        {
            get
            {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Per-user data lives under Documents, unlike logs and config, which sit beside
                // the executable.
                return Path.Combine(docs, "DllRepair");
            }
        }
        public static string DownloadDir
        {
            get { return Path.Combine(UserDataDir, "Download"); }
        }
        public static string LogDir
        {
            // Logs go under the executable's folder, so in WinRE they land on X:\ with the
            // program.
            get { return Path.Combine(BaseDir, "Logs"); }
        }
        public static string LicenseFile
        {
            get { return Path.Combine(BaseDir, "license.json"); }
        }
        public static string ProductFile
        {
            get { return Path.Combine(BaseDir, "register.json"); }
        }
        /// <summary>System drive in full OS (never hardcode C:\, system can be on D:\).</summary>
        public static string SystemDrive
        {
            get
            {
                // Takes the root of the system directory, so a Windows install on D: gives "D:\";
                // the fallback applies only when no root comes back, as for an empty system
                // directory (which GetPathRoot would refuse).
                string sys = Environment.SystemDirectory;
                string root = string.IsNullOrEmpty(sys) ? null : Path.GetPathRoot(sys);
                return (!string.IsNullOrEmpty(root)) ? root : @"C:\";
            }
        }
        /// <summary>Map WinRE offline target X:\ to the real system drive. Leaves other paths alone.</summary>
        public static string ResolveX(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Keeps the system drive and drops the first three characters, so "X:\Windows\a.dll"
            // with system drive "D:\" becomes "D:\Windows\a.dll". The input is expected to start
            // with "X:\".
            if (path.Length > 1 && (path[0] == 'X' || path[0] == 'x') && path[1] == ':')
                return SystemDrive + path.Substring(3);
            return path;
        }
        public static void EnsureDir(string dir)
        {
            // Errors are swallowed, so callers must cope with the folder still being absent; Log
            // writes then fail silently.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
            catch { }
        }
    }

    /// <summary>Switch-controlled diagnostics (log only, never the UI). Enable via env var DLLSMITH_DIAG (comma-separated).
    /// No-ops unless the env var is set (one cheap environment read at startup).</summary>
    public static class Diag
    {
        /// <summary>
        /// Filled once by the static initializer, so changing the variable after the first use of
        /// Diag has no effect.
        /// </summary>
        static readonly HashSet<string> On = Load();
        static HashSet<string> Load()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string v = Environment.GetEnvironmentVariable("DLLSMITH_DIAG");
                if (!string.IsNullOrEmpty(v))
                    foreach (string x in v.Split(','))
                        if (x.Trim().Length > 0) set.Add(x.Trim());
            }
            catch { }
            return set;
        }
        public static bool Has(string name) { return On.Contains(name); }
        public static bool Any { get { return On.Count > 0; } }
    }

    /// <summary>Logs to Logs\rebuild-yyyyMMdd.log.</summary>
    public static class Log
    {
        /// <summary>
        /// Serializes file appends from all threads so lines from different threads don't
        /// interleave.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// Stays null until Init runs, so messages written earlier reach LineWritten subscribers
        /// but never the file.
        /// </summary>
        static string _file;

        // 广播每行日志到订阅方
        // 非 UI 线程触发 → 订阅方负责 Dispatcher 跳转
        public static event Action<string> LineWritten;

        public static void Init()
        {
            Paths.EnsureDir(Paths.LogDir);
            // The date is fixed when Init runs, so a session running past midnight keeps writing
            // to the file of its start day.
            _file = Path.Combine(Paths.LogDir, "rebuild-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Info("==================================================");
            Info("telriRel DLL Fixer Rebuild start, version " + AppInfo.Version);
            Info("base=" + Paths.BaseDir);
            Info("os=" + Environment.OSVersion + " 64bit=" + Environment.Is64BitOperatingSystem + " elevated=" + SystemProbe.IsElevated);
        }
        public static void Info(string message) { Write("INFO ", message); }
        public static void Error(string message, Exception ex)
        {
            // The exception adds only its type name and message, for example "download failed |
            // IOException: disk full"; the stack trace is not logged.
            Write("ERROR", message + (ex == null ? "" : " | " + ex.GetType().Name + ": " + ex.Message));
        }
        static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " | " + level + " | " + message;
            lock (Sync)
            {
                // Write failures are swallowed so that logging can never break the caller.
                try
                {
                    if (_file != null)
                        File.AppendAllText(_file, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
            // 广播在锁外，与文件写隔离
            Action<string> cb = LineWritten;
            // Copying the delegate first keeps an unsubscribe on another thread from nulling it
            // between the check and the call; handlers run on the writing thread, and their
            // exceptions are dropped.
            if (cb != null)
                try { cb(line); } catch { }
        }
    }

    /// <summary>config.json beside the exe, sets where to fetch the catalog.
    /// Empty server means local json plus the built-in list.</summary>
    public static class Config
    {
        /// <summary>
        /// Set before the file is read, so a missing or broken config.json is never retried and the
        /// defaults stay for the rest of the run.
        /// </summary>
        static bool _loaded;
        static string _server;
        static string _channel = "stable";
        static bool _telemetry = true;          // 未配置此键时为 true；"telemetry":false 关
        static bool _allowInsecure;             // 关闭后，config 的 http:// 自动升级 https://

        /// <summary>服务端目录基址。为空则不联网（纯本地词库 + 内置清单）。</summary>
        public static string ServerUrl { get { EnsureLoaded(); return _server; } }

        /// <summary>取数通道：stable / dev。</summary>
        public static string Channel { get { EnsureLoaded(); return _channel; } }

        /// <summary>数据上报开关。默认 true，配置置 false 时关闭。</summary>
        public static bool Telemetry { get { EnsureLoaded(); return _telemetry; } }

        /// <summary>true 表示配置里明确关闭了 http:// 自动升级（允许 http 后端）。</summary>
        public static bool AllowInsecureServer { get { EnsureLoaded(); return _allowInsecure; } }

        /// <summary>配置里的服务端可用与否：https（含 http→https 升级）或显式允许 http。http:// 且未升级时返回 false，避免无意降明文。</summary>
        public static bool ServerUsable
        {
            get
            {
                // Usable only when a URL is set and either passes the https check or the config
                // explicitly allowed plain http; an http URL that could not be upgraded therefore
                // disables all server traffic.
                string s = ServerUrl;
                if (string.IsNullOrEmpty(s))
                    return false;
                return UpdateTrust.IsHttps(s) || AllowInsecureServer;
            }
        }

        static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                string f = Path.Combine(Paths.BaseDir, "config.json");
                if (File.Exists(f))
                {
                    // A root that is not a JSON object is ignored, leaving the defaults in place.
                    var d = Json.Parse(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                    if (d != null)
                    {
                        _server = Json.GetString(d, "server").TrimEnd('/');
                        string ch = Json.GetString(d, "channel");
                        if (!string.IsNullOrEmpty(ch)) _channel = ch.Trim();
                        // Only real JSON booleans override these flags; a quoted "false" is
                        // ignored and the default stays.
                        object tel; if (d.TryGetValue("telemetry", out tel) && tel is bool) _telemetry = (bool)tel;
                        object ai; if (d.TryGetValue("allow_insecure_server", out ai) && ai is bool) _allowInsecure = (bool)ai;
                    }
                }
            }
            catch (Exception ex) { Log.Error("config.json parse failed", ex); }

            // The upgrade runs after parsing, so a parse failure that left _server set still goes
            // through it, and allow_insecure_server=true keeps http as written.
            if (!string.IsNullOrEmpty(_server) && _server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !_allowInsecure)
            {
                string up = UpgradeToHttps(_server);
                if (up != null) { Log.Info("config server upgraded to https: " + ApiClient.SafeUrl(up)); _server = up; }
                else Log.Info("config server kept as http (no https mapping): " + ApiClient.SafeUrl(_server));
            }
            if (!string.IsNullOrEmpty(_server))
                Log.Info("server catalog: " + ApiClient.SafeUrl(_server) + " channel=" + _channel + " telemetry=" + _telemetry);
        }

        /// <summary>相对 http:// 基址推断 https:// 基址：http:8787→https:9443，http:80→https:443；其他端口保持。失败返回 null。</summary>
        public static string UpgradeToHttps(string httpUrl)
        {
            try
            {
                Uri u = new Uri(httpUrl);
                int port = u.Port;
                int hp = port == 8787 ? 9443 : (port == 80 ? 443 : port);
                UriBuilder b = new UriBuilder("https", u.Host, hp);
                b.Path = u.AbsolutePath;
                // The trailing slash is trimmed to match how EnsureLoaded stores the server base;
                // any malformed URL falls to the catch and returns null.
                return b.Uri.ToString().TrimEnd('/');
            }
            catch { return null; }
        }
    }

    /// <summary>Tiny JSON through System.Web.Extensions (ships with .NET 4.5).
    /// Parse() results, Dictionary[string,object] / object[] / string / double / bool.</summary>
    public static class Json
    {
        /// <summary>
        /// One shared instance serves every parse and serialize call in the program.
        /// </summary>
        static readonly JavaScriptSerializer Ser = CreateSerializer();

        static JavaScriptSerializer CreateSerializer()
        {
            var s = new JavaScriptSerializer();
            s.MaxJsonLength = int.MaxValue;   // the full catalog is about 2MB, 2097152 is not enough
            // Bounds nesting depth, so deeper input fails to parse instead of recursing without
            // limit.
            s.RecursionLimit = 200;
            return s;
        }

        public static object Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Malformed text throws from the serializer instead of returning null, so callers must
            // catch; CatalogCache.Fetch and Config do.
            return Ser.DeserializeObject(text);
        }
        public static string Stringify(object value) { return Ser.Serialize(value); }

        public static List<Dictionary<string, object>> ParseObjectArray(string text)
        {
            var list = new List<Dictionary<string, object>>();
            var arr = Parse(text) as object[];
            // A root that is not an array gives an empty list, and elements that are not objects
            // are dropped, so [1,{"a":2}] yields one dictionary.
            if (arr == null) return list;
            foreach (object o in arr)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) list.Add(d);
            }
            return list;
        }
        public static string GetString(Dictionary<string, object> d, params string[] keys)
        {
            if (d == null) return string.Empty;
            foreach (string k in keys)
            {
                object v;
                // Each key is tried exactly first and then case-insensitively before moving on to
                // the next key, so GetString(d, "file", "name") prefers any form of "file" over
                // "name".
                if (d.TryGetValue(k, out v) && v != null)
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                foreach (var kv in d)
                    if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                        return Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }
    }

    /// <summary>One row in the list.</summary>
    public class CatalogItem : INotifyPropertyChanged
    {
        // 数据字段

        public string Category { get; set; }
        /// <summary>
        /// These plain properties raise no change events, so they should be set before the row is
        /// bound.
        /// </summary>
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Arch { get; set; }
        public string Version { get; set; }
        public string FilePath { get; set; }
        public string Download { get; set; }
        public string CommandLine { get; set; }
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string Wow6432Node { get; set; }
        public string Match { get; set; }
        public string PkgUrl { get; set; }
        public string DownloadDll { get; set; }
        public string DownloadStatus { get; set; }
        public bool SourceDead
        {
            // Any status starting with "dead", in any case, marks the source gone, and StateText
            // and StateKey then report that regardless of State.
            get { return !string.IsNullOrEmpty(DownloadStatus) && DownloadStatus.StartsWith("dead", StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsDriver { get; set; }
        public string SourceKey { get; set; }
        public string OssKey { get; set; }
        // SHA-256 小写 hex，未覆盖为空
        string _sha256 = string.Empty;
        public string Sha256
        {
            get { return _sha256; }
            // Stores the hash trimmed and lowercased, so " AB12 " becomes "ab12" and null becomes
            // empty, then notifies the two properties derived from it.
            set { _sha256 = (value == null) ? string.Empty : value.Trim().ToLowerInvariant(); Raise("Sha256"); Raise("HashCovered"); Raise("HashText"); }
        }
        /// <summary>
        /// An empty hash means the item has no checksum to verify against.
        /// </summary>
        public bool HashCovered { get { return _sha256.Length > 0; } }   // 声明哈希校验覆盖
        public string HashText { get { return _sha256.Length > 0 ? "已校验" : "哈希未覆盖"; } }
        public CheckKind Check { get; set; }
        public ItemKind Kind { get; set; }

        // UI 状态

        bool _selected = true;
        public bool Selected { get { return _selected; } set { _selected = value; Raise("Selected"); } }

        ItemState _state;
        /// <summary>
        /// Notifies every property derived from State so bound text, colour and the missing filter
        /// refresh together.
        /// </summary>
        public ItemState State { get { return _state; } set { _state = value; Raise("State"); Raise("StateText"); Raise("IsMissing"); Raise("StateKey"); } }
        /// <summary>
        /// Failed counts as missing, so a failed repair stays among the items still to fix.
        /// </summary>
        public bool IsMissing { get { return State == ItemState.Absent || State == ItemState.Failed; } }

        string _detail = string.Empty;
        public string Detail { get { return _detail; } set { _detail = value; Raise("Detail"); } }

        int _percent;
        /// <summary>
        /// Also notifies PercentText and HasPercent, which are computed from this value.
        /// </summary>
        public int Percent { get { return _percent; } set { _percent = value; Raise("Percent"); Raise("PercentText"); Raise("HasPercent"); } }
        /// <summary>
        /// 0 shows nothing, 1 to 99 shows for example "42%", and 100 or more shows the finished
        /// label.
        /// </summary>
        public string PercentText { get { return (_percent > 0 && _percent < 100) ? (_percent + "%") : (_percent >= 100 ? "完成" : ""); } }
        /// <summary>
        /// The progress element is hidden at 0 and stays visible from the first percent, including
        /// once finished.
        /// </summary>
        public Visibility HasPercent { get { return _percent > 0 ? Visibility.Visible : Visibility.Collapsed; } }

        public string StateText
        {
            get
            {
                // Checked before State, so a dead source hides whatever state the item is in.
                if (SourceDead) return "源缺失";
                switch (State)
                {
                    case ItemState.Absent: return "缺失";
                    case ItemState.Present: return "正常";
                    case ItemState.Downloading: return "下载中";
                    case ItemState.Installing: return "安装中";
                    case ItemState.Done: return "已修复";
                    case ItemState.Failed: return "失败";
                    default: return "待检测";     // Unknown
                }
            }
        }

        /// <summary>ASCII 状态键，UI 据此着色显示 StateText。</summary>
        public string StateKey
        {
            get
            {
                // Follows the same order as StateText, so colour and text always agree.
                if (SourceDead) return "dead";
                switch (State)
                {
                    case ItemState.Absent: return "absent";
                    case ItemState.Present: return "present";
                    case ItemState.Downloading: return "downloading";
                    case ItemState.Installing: return "installing";
                    case ItemState.Done: return "done";
                    case ItemState.Failed: return "failed";
                    default: return "unknown";
                }
            }
        }

        /// <summary>修复优先级：缺失/失败为 0，正常为 2，其余为 1。</summary>
        public int SortRank
        {
            get
            {
                // Lower ranks come first when the list is sorted: missing or failed rows, then
                // in-progress or unchecked ones, then healthy ones.
                if (State == ItemState.Absent || State == ItemState.Failed) return 0;
                return State == ItemState.Present ? 2 : 1;
            }
        }

        /// <summary>列表信息栏：运行库显示文件路径（Windows 目录下省略前缀），否则显示版本，都没有时显示 "—"。</summary>
        public string InfoText
        {
            get
            {
                if (Kind == ItemKind.Redist && !string.IsNullOrEmpty(FilePath))
                {
                    string p = Paths.ResolveX(FilePath);
                    string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    // Drops the Windows folder prefix, so "X:\Windows\System32\a.dll" resolved to
                    // "C:\Windows\System32\a.dll" shows as "…\System32\a.dll"; other paths show in
                    // full.
                    return (!string.IsNullOrEmpty(win) && p.StartsWith(win, StringComparison.OrdinalIgnoreCase)) ? "…" + p.Substring(win.Length) : p;
                }
                if (!string.IsNullOrEmpty(Version)) return Version;
                return "—";
            }
        }

        /// <summary>
        /// Falls back from DisplayVersion to DisplayName to FileName, taking the first that is not
        /// empty.
        /// </summary>
        public string Title { get { return !string.IsNullOrEmpty(DisplayVersion) ? DisplayVersion : (!string.IsNullOrEmpty(DisplayName) ? DisplayName : FileName); } }
        public string Url { get { return Download; } }
        /// <summary>
        /// Prefers the resolved local path and falls back to the download address when there is
        /// none.
        /// </summary>
        public string Where { get { return !string.IsNullOrEmpty(FilePath) ? Paths.ResolveX(FilePath) : Download; } }

        void Raise(string name)
        {
            // Copies the handler first so an unsubscribe on another thread cannot null it between
            // the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Catalog and manifest off the server, cached per key.
    ///
    /// Misses are fetched on a background thread, bounded in time; on failure the key goes into a 5 minute failure window
    /// so it cannot hit the server every time. Failures never throw.</summary>
    public static class CatalogCache
    {
        /// <summary>
        /// Applied to each of the up to two requests a fetch makes.
        /// </summary>
        const int RequestMs = 4000;

        /// <summary>Raised after a good catalog response: (keys cached, keys cached + keys in the failure window).</summary>
        public static event Action<int, int> Refreshed;

        /// <summary>Cached catalog for key, null means this category is not on the server.</summary>
        public static List<Dictionary<string, object>> Get(string key)
        {
            lock (Sync)
            {
                List<Dictionary<string, object>> hit;
                // Null both for a key never fetched and for one whose fetch failed or is still
                // running; lookups ignore case.
                return Ok.TryGetValue(key, out hit) ? hit : null;
            }
        }

        /// <summary>Response headers of the last good catalog fetch for key (null if none).</summary>
        public static Dictionary<string, string> GetHeaders(string key)
        {
            lock (Sync)
            {
                Dictionary<string, string> hit;
                return (key != null && Headers.TryGetValue(key, out hit)) ? hit : null;
            }
        }

        /// <summary>Manifest the last catalog fetch for key came with, null if that response carried none.</summary>
        public static Dictionary<string, object> GetManifest(string key)
        {
            lock (Sync)
            {
                Dictionary<string, object> hit;
                return (key != null && Manifests.TryGetValue(key, out hit)) ? hit : null;
            }
        }

        /// <summary>When we last got a good response for key, null if we never did.</summary>
        public static DateTime? LastSuccess(string key)
        {
            lock (Sync)
            {
                DateTime at;
                // Stamped with local time when a non-empty catalog is stored.
                if (OkAt.TryGetValue(key, out at)) return at;
            }
            return null;
        }

        /// <summary>Queue keys that have no ok response, not in the failure cache, and not in flight, one
        /// background thread each, never blocks.</summary>
        public static void PrefetchAsync(IEnumerable<string> keys)
        {
            // Without a usable server nothing is queued and Get keeps returning null.
            if (!Config.ServerUsable) return;
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                bool go;
                lock (Sync)
                {
                    // The check and the InFlight insert share one lock, so two concurrent callers
                    // cannot both start a thread for the same key.
                    go = !InFlight.Contains(key);
                    if (go)
                    {
                        DateTime until;
                        // A failed key is retried only after its five-minute window ends or
                        // ClearFailureCache runs.
                        if (FailUntil.TryGetValue(key, out until) && until > DateTime.Now) go = false;   // inside the failure window, skip the server
                        if (go && Ok.ContainsKey(key)) go = false;    // already warm, no thread
                        if (go) InFlight.Add(key);
                    }
                }
                if (!go) continue;
                string k = key;
                // Background threads never keep the process alive on exit; each thread ends by
                // removing its key from InFlight.
                new Thread(delegate() { Fetch(k); }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Forget failure windows, so the next prefetch hits the server again.</summary>
        public static void ClearFailureCache()
        {
            lock (Sync) { FailUntil.Clear(); }
        }

        // ---------- 背景线程 ----------

        static void Fetch(string key)
        {
            // Once a key is in InFlight, Fetch must reach one of the two InFlight removals, or
            // that key would never be fetched again.
            string body = string.Empty;
            try
            {
                // 先带 with_manifest 取 {items, manifest}；取不到再退回不带参数的 catalog。
                string url = Config.ServerUrl + "/api/v1/catalog?key=" + Uri.EscapeDataString(key);
                Dictionary<string, string> hdrs;
                // Headers come from whichever request supplied the final body; when the fallback
                // runs they are replaced by its headers.
                body = ApiClient.GetRawWithHeaders(url + "&with_manifest=1", RequestMs, out hdrs);
                Dictionary<string, object> envManifest = null;
                // Malformed JSON here throws straight to the catch, so the fallback request is not
                // tried and the key enters the failure window.
                var list = ParseEnvelope(body, out envManifest);
                // A manifest found in the first reply is kept even when its items were empty and
                // the fallback supplied them.
                if (list == null || list.Count == 0)
                {
                    body = ApiClient.GetRawWithHeaders(url, RequestMs, out hdrs);
                    list = ParseItems(body);
                }

                lock (Sync)
                {
                    InFlight.Remove(key);
                    // An empty list counts as failure, so a category with no items gets a failure
                    // window instead of a cache entry.
                    if (list != null && list.Count > 0)
                    {
                        Ok[key] = list;
                        OkAt[key] = DateTime.Now;
                        if (hdrs != null) Headers[key] = hdrs;
                        if (envManifest != null) Manifests[key] = envManifest;
                        FailUntil.Remove(key);      // a good response lifts any failure window
                    }
                    else FailUntil[key] = DateTime.Now.Add(FailCooldown);
                }
                // Raised outside the lock and on this background thread, so subscribers must
                // marshal to the UI themselves.
                if (list != null && list.Count > 0) RaiseRefreshed();
                else Log.Info("catalog remote unavailable (cached 5min): " + key);
            }
            catch (Exception ex)
            {
                // Network or parse errors land here, and the failure window is set just as for an
                // empty reply.
                lock (Sync) { InFlight.Remove(key); FailUntil[key] = DateTime.Now.Add(FailCooldown); }
                Log.Error("catalog remote failed: " + key, ex);
            }
        }

        // ---------- 契约解析（纯函数） ----------

        /// <summary>解析 with_manifest=1 的信封 {items, manifest}：返回 items，manifest 通过 out 返回（无则 null）；不是信封返回 null。</summary>
        static List<Dictionary<string, object>> ParseEnvelope(string body, out Dictionary<string, object> manifest)
        {
            manifest = null;
            if (string.IsNullOrEmpty(body)) return null;
            string t = body.Trim();
            // Only an object root can be the envelope, so a bare array here returns null and sends
            // Fetch to the fallback request.
            if (!t.StartsWith("{", StringComparison.Ordinal)) return null;
            var root = Json.Parse(t) as Dictionary<string, object>;
            if (root == null) return null;
            object items;
            if (!root.TryGetValue("items", out items) || !(items is object[])) return null;
            object m;
            // A manifest that is not a JSON object is kept as null.
            if (root.TryGetValue("manifest", out m)) manifest = m as Dictionary<string, object>;
            // Serializing the items and parsing them back reuses ParseObjectArray, which drops
            // elements that are not objects.
            return Json.ParseObjectArray(Json.Stringify(items));
        }

        /// <summary>Parses the catalog body: a raw item array, or an object carrying an items array.
        /// On parse failure we return null.</summary>
        static List<Dictionary<string, object>> ParseItems(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            string t = body.Trim();
            // Accepts either a bare array or an object with an items array; anything else,
            // including an empty body, returns null.
            if (t.StartsWith("[", StringComparison.Ordinal))
                return Json.ParseObjectArray(t);
            if (t.StartsWith("{", StringComparison.Ordinal))
            {
                var root = Json.Parse(t) as Dictionary<string, object>;
                if (root == null) return null;
                object items;
                if (root.TryGetValue("items", out items) && items is object[])
                    return Json.ParseObjectArray(Json.Stringify(items));
            }
            return null;
        }

        /// <summary>Builds manifest data from response headers; returns null when the server
        /// doesn't sign (no X-Manifest-Sig).</summary>
        public static Dictionary<string, object> InlineManifestFromHeaders(Dictionary<string, string> headers)
        {
            if (headers == null) return null;
            string sig = GetHeader(headers, "X-Manifest-Sig");
            // The signature header decides whether anything is built; the other headers may be
            // missing and then become empty strings.
            if (string.IsNullOrEmpty(sig)) return null;
            var m = new Dictionary<string, object>();
            m["manifest_sig"] = sig;
            m["manifest_lines_sha256"] = GetHeader(headers, "X-Manifest-Lines-Sha256");
            m["manifest_entries_sha256"] = GetHeader(headers, "X-Manifest-Entries-Sha256");
            // All values stay strings, the count included, exactly as the headers carried them.
            m["manifest_count"] = GetHeader(headers, "X-Manifest-Count");
            m["manifest_kid"] = GetHeader(headers, "X-Manifest-Kid");
            m["manifest_alg"] = GetHeader(headers, "X-Manifest-Alg");
            return m;
        }
        static string GetHeader(Dictionary<string, string> headers, string name)
        {
            string v;
            // Lookup follows the comparer of the dictionary passed in, so header names match
            // case-insensitively only if that dictionary does.
            return headers.TryGetValue(name, out v) ? (v == null ? "" : v.Trim()) : "";
        }

        // 后台线程一拿到成功的 catalog 响应就广播
        static void RaiseRefreshed()
        {
            var h = Refreshed;
            if (h == null) return;
            int c, t;
            // Expired windows stay in FailUntil until the key succeeds or the cache is cleared, so
            // with 3 cached and 2 failed keys the event gets (3, 5).
            lock (Sync) { c = Ok.Count; t = Ok.Count + FailUntil.Count; }
            try { h(c, t); } catch { }
        }

        /// <summary>
        /// A key sits in Ok or in FailUntil but not both, because a success removes its window and
        /// a cached key is never fetched again.
        /// </summary>
        static readonly Dictionary<string, List<Dictionary<string, object>>> Ok = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> FailUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> OkAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Dictionary<string, string>> Headers = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Dictionary<string, object>> Manifests = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards every dictionary and set in this class; callers never see these collections
        /// directly.
        /// </summary>
        static readonly object Sync = new object();
        static readonly HashSet<string> InFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Public so other code can read how long a failed key stays blocked from refetching.
        /// </summary>
        public static readonly TimeSpan FailCooldown = TimeSpan.FromMinutes(5);
    }
}
