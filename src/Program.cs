/*
 * Starts either the WPF repair window or one of many command-line self-checks, chosen by the first
 * argument. Main takes one of two named single-instance mutexes, prepares logging and TLS pinning
 * before any network use, then tests args[0] against a chain of switches; the first match returns
 * its exit code. Each self-check builds a text report in a StringBuilder, prints it, mirrors it to
 * a file (mostly under the log folder) and maps pass or fail to an exit code. Some state is shared
 * between steps: the held mutexes, the one-shot crash flag, CleanEngine.CancelRequested and
 * TlsPin.SelfTestPinOverride.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using DllFix.Core;
using DllFix.Ui;

namespace DllFix
{
    /// <summary>
    /// Every handler is static and runs on the thread that entered Main, so handlers that open
    /// windows rely on the STA attribute on Main.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced and held for the whole GUI
        /// session; a second GUI launch finds it already created and gets first == false.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// A separate name from the GUI mutex, so a self-check can run next to an open window while
        /// two self-checks exclude each other.
        /// </summary>
        private static Mutex _cliMutex;
        /// <summary>
        /// Set by the dispatcher handler so the crash message box appears at most once per process;
        /// later unhandled exceptions are only logged.
        /// </summary>
        private static bool _crashShown;

        /// <summary>
        /// WPF windows and MessageBox need an STA thread; this also covers the switches that create
        /// windows (--preview-update, --diag-idle, --shot).
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Any first argument starting with "--" counts as a command-line run, even one no
            // branch below recognises. The ordinal test is case-sensitive, so "--rollback" is CLI
            // while "-rollback" or an empty args array goes to the GUI path.
            bool cli = args != null && args.Length >= 1 && args[0] != null
                && args[0].StartsWith("--", StringComparison.Ordinal);
            if (cli)
            {
                bool cliFirst;
                // initiallyOwned is true and cliFirst comes back false when another process
                // already created a mutex with this name, so only the first self-check proceeds.
                _cliMutex = new Mutex(true, "DllSmith_SelfCheck_SingleInstance", out cliFirst);
                if (!cliFirst)
                {
                    Console.WriteLine("SELFCHECK BUSY: 另一个自检进程正在运行（共用下载缓存），请等待其结束后重试。");
                    Log.Error("selfcheck refused: another selfcheck instance is running", null);
                    // Exit code 3 tells a calling script that another self-check held the mutex
                    // and nothing was run.
                    return (int)ExitCode.SelfCheckBusy;
                }
            }
            else
            {
                bool first;
                // The same pattern as the CLI mutex, under a different name, guards the GUI.
                _mutex = new Mutex(true, "telriRel_DLLFixer_Rebuild_SingleInstance", out first);
                if (!first)
                {
                    Dlg.Info("DllSmith", "程序已在运行。");
                    // A second GUI launch is not an error, so it returns 0 after the notice.
                    return 0;
                }
            }

            // The log folder has to exist before Log.Init, and both run before every switch so
            // that each report file below can go into it.
            Paths.EnsureDir(Paths.LogDir);
            Log.Init();
            // 进程级 TLS 钉扎 + 全部 HTTPS 显式 TLS1.2。
            // 放在所有网络入口（含自测/诊断子命令）之前。
            TlsPin.Install();

            // 非 GUI 自检：用于校验 manifest 解析 / 白名单 / 未签名拒绝。
            if (args != null && args.Length >= 1 && args[0] == "--verify-manifest-all") return VerifyManifestAll();
            // Switches are tested in this order and the first match returns. Switches that need
            // operands also check args.Length, so a switch given too few operands matches none of
            // the branches and ends up on the GUI path.
            if (args != null && args.Length >= 1 && args[0] == "--ext-census") return ExtCensus();
            if (args != null && args.Length >= 1 && args[0] == "--payload-selftest") return PayloadSelfTest();
            if (args != null && args.Length >= 1 && args[0] == "--payload-rehearse")
            {
                // 第二参数为最大条数，缺省 999（实际受扩展名限制）
                int max = args.Length >= 2 ? Convert.ToInt32(args[1]) : 999;
                // 第三参数为哈希数据集（"-" 表示不用），第四参数为扩展名列表
                string hashes = args.Length >= 3 && args[2] != "-" ? args[2] : null;
                // This default matches the fallback inside PayloadRehearse, so passing three
                // arguments or a null list gives the same extensions.
                string exts = args.Length >= 4 ? args[3] : ".msc,.dls";
                // 可选第五参数：targeted rehearsal by exact catalog key (e.g. --payload-rehearse 9999 - .dls axinfc_dls)
                string onlyKey = args.Length >= 5 ? args[4] : null;
                // max caps how many matching items are rehearsed; for example "--payload-rehearse
                // 5" with no other arguments tries at most five .msc or .dls entries.
                return PayloadRehearse(max, hashes, exts, onlyKey);
            }
            // Needs both a catalog key and a file name; the exit code comes from RepairDownload (0
            // ok, 2 failure, 3 item not found, 1 error).
            if (args != null && args.Length >= 3 && args[0] == "--repair-download")
                return RepairDownload(args[1], args[2]);
            if (args != null && args.Length >= 1 && args[0] == "--selfcheck-keys")
            {
                // Out-of-band key truth for the bundle verification script.
                string[] ks = ReleaseKeys.KnownKids();
                // Formats the key ids as a bracketed, comma-separated list, the same shape
                // SelfCheckGate prints.
                string report = "[" + string.Join(", ", ks) + "]";
                Console.WriteLine(report);
                // Secondary channel: mirror to a log file AND the exit code.
                try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "selfcheck-keys.txt"), report, Encoding.UTF8); } catch { }
                // Exit 0 only when exactly one key id is known and it is "ds1"; for example
                // ["ds1"] gives 0, while ["ds1", "ds1-test"] or [] gives 2.
                return ks.Length == 1 && ks[0] == "ds1" ? 0 : 2;
            }
            if (args != null && args.Length >= 2 && args[0] == "--selfcheck-gate")
            {
                // Consume a downloaded real record + the forged corpus, so a bad
                // signature path fails CI (exit 1) instead of only printing GATE FAIL.
                string[] forged = new string[args.Length - 2];
                // Everything after the real record path is treated as a forged record file; with
                // exactly two arguments the array is empty and only the built-in tamper cases run.
                Array.Copy(args, 2, forged, 0, forged.Length);
                return SelfCheckGate(args[1], forged);
            }
            if (args != null && args.Length >= 2 && args[0] == "--verify-release")
            {
                return VerifyRelease(args[1]);
            }
            if (args != null && args.Length >= 2 && args[0] == "--diag-idle")
            {
                return DiagIdle(args[1]);
            }
            if (args != null && args.Length >= 1 && args[0] == "--rollback")
            {
                // With no operand the mode is "list".
                string target = args.Length >= 2 ? args[1] : "list";
                return Rollback(target);
            }
            if (args != null && args.Length >= 2 && args[0] == "--tls-probe")
            {
                // The third argument must be exactly "--badpin" to run the handshake with the pin
                // override.
                bool badPin = args.Length >= 3 && args[2] == "--badpin";
                return TlsProbe(args[1], badPin);
            }
            if (args != null && args.Length >= 2 && args[0] == "--shot")
            {
                // Page 0 keeps the window's start page, because Shot only switches pages when page
                // is above 0.
                int pg = args.Length >= 3 ? Convert.ToInt32(args[2]) : 0;
                return Shot(args[1], pg);
            }
            if (args != null && args.Length >= 2 && args[0] == "--verify-manifest")
            {
                // --verify-manifest <key> [--tamper path|count]  line/ids verification dry run
                string tamper = (args.Length >= 4 && args[2] == "--tamper") ? args[3] : null;
                // Tampering applies only when the third argument is exactly "--tamper" and a
                // fourth argument names the mode.
                return VerifyManifest(args[1], tamper);
            }
            if (args != null && args.Length >= 2 && args[0] == "--selftest")
            {
                return SelfTest(args[1]);
            }
            if (args != null && args.Length >= 1 && args[0] == "--preview-update")
            {
                return PreviewUpdate();
            }
            if (args != null && args.Length >= 1 && args[0] == "--clean-cancel-test")
            {
                // 清理工作线程运行中取消是否真生效。
                // 建一批目录，另起线程稍后置位取消标记，验证真实清理在有限时间内停下。
                string root = Path.Combine(Path.GetTempPath(), "DllSmithCancelTest");
                // Removes leftovers from an earlier run; a failed delete is ignored and
                // CreateDirectory reuses the folder.
                try { Directory.Delete(root, true); } catch { }
                Directory.CreateDirectory(root);
                // 40 folders with 200 files each of 4,096 ASCII characters gives 8,000 files of
                // about 32 MB, enough work for the cancel flag to land mid-clean.
                for (int i = 0; i < 40; i++)
                {
                    string d = Path.Combine(root, "d" + i);
                    Directory.CreateDirectory(d);
                    for (int f = 0; f < 200; f++)
                        File.WriteAllText(Path.Combine(d, "f" + f + ".tmp"), new string('x', 4096));
                }
                int before = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length;
                // Files starts at the measured count and Selected is true so CleanCaches includes
                // this single entry.
                var testItem = new CleanItem { Name = "娌欑洅鍙栨秷娴嬭瘯", Path = root, Files = before, Selected = true };
                // The flag is shared static state, so it is cleared first; a stale true left
                // behind would stop the clean at once.
                CleanEngine.CancelRequested = false;
                // The worker sets the flag after 120 ms while CleanCaches runs synchronously on
                // this thread.
                var canceller = new Thread(delegate()
                {
                    Thread.Sleep(120);
                    CleanEngine.CancelRequested = true;
                });
                // A background thread cannot keep the process alive if the clean returns before it
                // fires.
                canceller.IsBackground = true; canceller.Start();
                var bag = new List<CleanItem>(); bag.Add(testItem);
                long freed = CleanEngine.CleanCaches(bag, null, null);
                // The flag is read before it is reset so the report shows whether the worker had
                // fired.
                bool flag = CleanEngine.CancelRequested;
                // Reset so nothing later in this process sees a leftover cancel request.
                CleanEngine.CancelRequested = false;
                int after = 0;
                try { after = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length; } catch { }
                string testReport = string.Format("before={0} after={1} freed={2}KB cancelFlag={3} stoppedEarly={4}",
                    before, after, freed / 1024, flag, after > 0);
                Console.WriteLine(testReport);
                // No EnsureDir call here because Main created the log folder before dispatch.
                File.WriteAllText(Path.Combine(Paths.LogDir, "clean-cancel-test.txt"), testReport);
                try { Directory.Delete(root, true); } catch { }
                return 0;
            }
            if (args != null && args.Length >= 2 && args[0] == "--scan-report")
            {
                return ScanReport(args[1]);
            }
            // GUI path: the download folder is also needed here, unlike the self-checks that don't
            // download.
            Paths.EnsureDir(Paths.LogDir);
            Paths.EnsureDir(Paths.DownloadDir);
            Log.Init();
            Log.Info("license=" + License.BadgeText);
            Log.Info("install id=" + InstallId.Salted(false));
            // Starts fetching the current OS's catalogs in the background so the window does not
            // wait for the network.
            CatalogCache.PrefetchAsync(Catalog.KeysForCurrentOs());
            // The handler gets the count of catalogs fetched and the total requested, and only
            // logs them.
            CatalogCache.Refreshed += (ok, total) => Log.Info("catalog remote ready " + ok + "/" + total);
            return RunGui();
        }

        // --preview-update: the update dialog filled from a fixed record, in a method of its own
        // so that Mono compiles WPF types only when this switch runs.
        private static int PreviewUpdate()
        {
            // 更新弹窗干跑：用假的更新记录显示 UpdateDialog。
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // A fixed record built in code fills the dialog, so nothing is downloaded or
            // verified here.
            var dlg = new UpdateDialog(new UpdateInfo
            {
                HasUpdate = true,
                Version = "1.4.0",
                Channel = "stable",
                Url = "https://203.0.113.10:9443/files/DllSmith-Setup-1.4.0.exe",
                Sha256 = new string('a', 64),
            });
            // Fills the progress display with 38 and a byte pair of 1,084,000 of 2,854,000 so
            // the in-progress layout can be seen.
            dlg.SetProgress(38, 1084 * 1000L, 2854 * 1000L);
            dlg.Show();
            // Run blocks until something calls Shutdown, and its result becomes the process
            // exit code.
            return app.Run(dlg);
        }

        // The window path, kept out of Main for the same reason.
        private static int RunGui()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // 未处理异常兜底：记录日志，首次提示一次，并标记为已处理
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log.Error("dispatcher unhandled", e.Exception);
                if (!_crashShown)
                {
                    _crashShown = true;
                    // The exception message is appended to the fixed text so the user sees the
                    // cause.
                    MessageBox.Show(
                        "绋嬪簭閬囧埌涓€涓\uE045湭澶勭悊鐨勯敊璇\uE224紝宸茶\uE187褰曞埌 Logs\\ 鐩\uE1BC綍锛屽彲缁х画浣跨敤銆俓n\n" + e.Exception.Message,
                        "DllSmith", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Marking every exception handled keeps the dispatcher running, not only the first
                // one.
                e.Handled = true;
            };
            // This handler only logs and cannot keep the process alive; when ExceptionObject is
            // not an Exception the cast yields null.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("appdomain unhandled", e.ExceptionObject as Exception);
            var win = new MainWindow();
            // The value returned by app.Run becomes the process exit code.
            return app.Run(win);
        }

        // Walks every catalog under the json folder and prints each one's manifest trust
        // state and hash coverage. Read-only; uses the local catalogs.
        private static int VerifyManifestAll()
        {
            // Counters split catalogs into repairable (verified), read-only (hintOnly) and those
            // whose trust could not be built (errored).
            var sb = new StringBuilder();
            int verified = 0, hintOnly = 0, errored = 0;
            try
            {
                // Keys are file names without extension taken from every subfolder, so the same
                // name in two subfolders is listed and checked twice.
                var keys = new List<string>();
                if (Directory.Exists(Paths.JsonDir))
                {
                    foreach (string f in Directory.GetFiles(Paths.JsonDir, "*.json", SearchOption.AllDirectories))
                    {
                        keys.Add(Path.GetFileNameWithoutExtension(f));
                    }
                }
                // Case-insensitive sort gives a stable report order that does not depend on the
                // file system.
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                sb.AppendLine("manifest trust sweep  catalogs=" + keys.Count);
                sb.AppendLine("  key                          state      coverage        note");
                foreach (string key in keys)
                {
                    var items = Catalog.LoadByKey(key);
                    // A catalog with no items gets a SKIP line and is left out of all three
                    // counters, so it never changes the exit code.
                    if (items.Count == 0)
                    {
                        sb.AppendLine(string.Format("  {0,-28} {1,-10} {2,-15} (no items loaded)", key, "SKIP", "-"));
                        continue;
                    }
                    // The manifest argument is null, unlike VerifyManifest, which first looks for
                    // a cached or inline manifest.
                    CatalogTrust t = CatalogTrustLoader.Load(key, items, null);
                    // A null trust result counts as errored and gets no table row.
                    if (t == null) { errored++; continue; }
                    if (t.CanRepair) verified++; else hintOnly++;
                    string note = t.CanRepair ? "" : t.Reason;
                    // Long reasons are cut to 90 characters plus "..." to keep the table readable.
                    if (note.Length > 90) note = note.Substring(0, 90) + "...";
                    sb.AppendLine(string.Format("  {0,-28} {1,-10} {2,-15} {3}",
                        key, t.State.ToString(), t.HashedEntries + "/" + t.TotalEntries, note));
                }
                sb.AppendLine("");
                sb.AppendLine("summary: trusted=" + verified + " readonly=" + hintOnly + " errored=" + errored);
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.GetType().Name + ": " + e.Message);
                Log.Error("verify-manifest-all failed", e);
            }
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "verify-manifest-all.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            // Exit 0 only when no loaded catalog is read-only and none errored; SKIP rows do not
            // count.
            return (hintOnly == 0 && errored == 0) ? 0 : 1;
        }

        // Label for an entry without a usable FILEPATH: file name, display name, or download name.
        private static string NoPathLabel(Dictionary<string, object> d)
        {
            // Tries the file name, then the display name marked "(no FILEPATH)", then the last
            // segment of the download URL.
            string name = Json.GetString(d, "FILENAME");
            if (!CatalogTrust.IsPlaceholder(name)) return name;
            string display = Json.GetString(d, "DISPLAYNAME");
            if (!CatalogTrust.IsPlaceholder(display)) return display + "  (no FILEPATH)";
            string url = Json.GetString(d, "DOWNLOAD");
            // When DOWNLOAD is missing or not an absolute URI the Uri constructor throws and the
            // raw value, possibly null, is returned.
            try { return Path.GetFileName(new Uri(url).LocalPath); }
            catch { return url; }
        }

        // Census of target file extensions across every catalog under the json folder,
        // judged by the same PathGuard contract the repair path uses.
        // Exit 1 when a pinned count or a must-reject extension is off, 2 on error.
        private static int ExtCensus()
        {
            var sb = new StringBuilder();
            int exit = 0;
            try
            {
                // Per extension: [0] total entries, [1] accepted by PathGuard as repairable, [2]
                // rejected.
                var stat = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
                int catalogs = 0, targets = 0, nopath = 0;
                var nopathList = new List<string>();
                var noextList = new List<string>();
                if (Directory.Exists(Paths.JsonDir))
                {
                    foreach (string f in Directory.GetFiles(Paths.JsonDir, "*.json", SearchOption.AllDirectories))
                    {
                        List<Dictionary<string, object>> items;
                        // A catalog that fails to parse is logged and skipped without counting
                        // toward catalogs.
                        try { items = Json.ParseObjectArray(File.ReadAllText(f, Encoding.UTF8)); }
                        catch (Exception e) { Log.Error("census parse failed: " + f, e); continue; }
                        catalogs++;
                        foreach (var d in items)
                        {
                            string fp = Json.GetString(d, "FILEPATH");
                            // A null FILEPATH becomes "" so the placeholder test sees one form for
                            // missing paths.
                            string fpm = fp == null ? "" : fp.Trim();
                            if (CatalogTrust.IsPlaceholder(fpm))
                            {
                                nopath++;
                                // Both sample lists keep at most 30 labels, while the counters
                                // keep growing.
                                if (nopathList.Count < 30) nopathList.Add(NoPathLabel(d));
                                continue;
                            }
                            // use the same definition as PathGuard (Path.GetExtension, ignores trailing
                            // dots/spaces) instead of EndsWith.
                            string ext = Path.GetExtension(fpm).ToLowerInvariant();
                            // With no extension on the path, the file name or else the display
                            // name supplies it; for example FILEPATH "%windir%\foo" with FILENAME
                            // "foo.dll" is counted under ".dll".
                            if (ext.Length == 0)
                            {
                                string nm = Json.GetString(d, "FILENAME");
                                if (string.IsNullOrEmpty(nm)) nm = Json.GetString(d, "DISPLAYNAME");
                                ext = Path.GetExtension(nm ?? "").ToLowerInvariant();
                            }
                            if (ext.Length == 0)
                            {
                                // Entries with no extension anywhere go into the "(none)" bucket,
                                // which is one of the must-reject buckets checked below.
                                ext = "(none)";
                                if (noextList.Count < 30) noextList.Add(fpm);
                            }
                            int[] a;
                            if (!stat.TryGetValue(ext, out a)) { a = new int[3]; stat[ext] = a; }
                            targets++;
                            a[0]++;
                            // census must compare against the SAME scanner contract the repair path
                            // uses (PathGuard, on the resolved %...% path)
                            string resolved = Paths.ResolveX(fpm);
                            // CheckDllTarget returns null when the path is accepted and a reason
                            // otherwise; the bucket is still chosen from the raw extension.
                            if (PathGuard.CheckDllTarget(resolved) == null) a[1]++; else a[2]++;
                        }
                    }
                }
                sb.AppendLine("extension census  catalogs=" + catalogs + "  file targets=" + targets
                    + "  installer-like(skip)=" + nopath);
                sb.AppendLine("allowed target extensions: " + PathGuard.AllowedExtensionText());
                sb.AppendLine("");
                sb.AppendLine("  ext        total   repairable   rejected");
                var exts = new List<string>(stat.Keys);
                // Sorted by total, largest first; the sort is not stable, so equal totals may
                // appear in any order.
                exts.Sort((a, b) => stat[b][0].CompareTo(stat[a][0]));
                foreach (string ext in exts)
                {
                    var st = stat[ext];
                    sb.AppendLine(string.Format("  {0,-10} {1,6} {2,12} {3,10}", ext, st[0], st[1], st[2]));
                }
                sb.AppendLine("");
                // pinned prior: .mui=209 .cpl=52 .com=14 .rll=12 (repairable==total, rejected==0)
                var pinned = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Exact counts: adding or dropping a single .mui, .cpl, .com or .rll entry in any
                // catalog fails the census.
                pinned[".mui"] = 209; pinned[".cpl"] = 52; pinned[".com"] = 14; pinned[".rll"] = 12;
                foreach (var kv in pinned)
                {
                    int[] st; bool has = stat.TryGetValue(kv.Key, out st);
                    // For example .cpl with 52/52/0 passes, while 52/51/1 or 53/53/0 fails.
                    bool ok = has && st[0] == kv.Value && st[1] == kv.Value && st[2] == 0;
                    sb.AppendLine(string.Format("  {0,-6} expect total={1} repairable={1} rejected=0 -> {2}{3}",
                        kv.Key, kv.Value, ok ? "[PASS]" : "[FAIL]", has ? ("  (actual " + st[0] + "/" + st[1] + "/" + st[2] + ")") : "  (absent)"));
                    if (!ok) exit = 1;
                }
                {
                    // Rejected entries of these kinds are fine; only a repairable one fails, so
                    // the accepted target set cannot grow by accident.
                    string[] expectReject = new string[] { ".sys", ".exe", ".txt", "(none)" };
                    foreach (string ext in expectReject)
                    {
                        int[] st; bool has = stat.TryGetValue(ext, out st);
                        // Absent counts as a pass, and so does a bucket whose entries were all
                        // rejected.
                        bool ok = !has || (st[1] == 0);
                        sb.AppendLine(string.Format("  {0,-6} must stay rejected                     -> {1}{2}",
                            ext, ok ? "[PASS]" : "[FAIL]", has ? ("  (total=" + st[0] + ", repairable=" + st[1] + ")") : "  (absent)"));
                        if (!ok) exit = 1; // hard rule: no accidental target-contract expansion
                    }
                    sb.AppendLine("");
                    sb.AppendLine("  鐧藉悕鍗曟墿灞曞悕鍦ㄧ洰褰曚腑鐨勫疄闄呮暟閲忥細");
                    foreach (string allow in PathGuard.AllowedExtensions)
                    {
                        // The lookup matches whatever case AllowedExtensions uses, because stat
                        // compares keys with OrdinalIgnoreCase.
                        int[] st; bool has = stat.TryGetValue(allow, out st);
                        sb.AppendLine(string.Format("    {0,-6} present={1,-3} total={2,-6} repairable={3}",
                            allow, has ? "yes" : "no", has ? st[0].ToString() : "0", has ? st[1].ToString() : "0"));
                    }
                    sb.AppendLine("");
                    sb.AppendLine("  涓ょ被銆愭棤鍙\uE21C敤鐩\uE1BD爣璺\uE21A緞銆戠殑鏉＄洰锛堝垎寮€缁熻\uE178锛宼25锛夛細");
                    sb.AppendLine("    (1) FILEPATH 为空/占位（安装器/仅注册表类，不走 ReplaceDll）：" + nopath + " 条");
                    foreach (string n in nopathList) sb.AppendLine("        - " + n);
                    // Entries past the 30 listed are reported only as a count.
                    if (nopath > nopathList.Count) sb.AppendLine("        其余 " + (nopath - nopathList.Count) + " 条省略");
                    sb.AppendLine("    (2) FILEPATH 非空但没有扩展名（会被扩展名白名单拒绝）：" + noextList.Count + " 条");
                    foreach (string n in noextList) sb.AppendLine("        - " + n);
                    if (noextList.Count == 0) sb.AppendLine("        (无 — 全目录普查为 0 条)");
                    sb.AppendLine("");
                    sb.AppendLine(exit == 0 ? "EXT CENSUS PASS" : "EXT CENSUS FAIL");
                }
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.GetType().Name + ": " + e.Message);
                Log.Error("ext-census failed", e);
                // An exception sets exit 2 even when a pin check had already set 1.
                exit = 2;
            }
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "ext-census.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return exit;
        }

        // Payload-layer self-test, offline, no network, no system writes. Builds sealed-
        // envelope fixtures and plain fixtures, then drives Payload.Normalize and asserts the
        // result for each case. Non-envelope payloads must never come out as usable material.
        private static int PayloadSelfTest()
        {
            var sb = new StringBuilder();
            string root = Path.Combine(Path.GetTempPath(), "DllSmithPayloadTest");
            // Starts from an empty folder so leftover files cannot affect the .dec check in
            // CaseFile.
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
            Paths.EnsureDir(root);
            int fail = 0;

            sb.AppendLine("payload self-test  dir=" + root);
            sb.AppendLine("  #  case                          target   expect            got               result");

            // 256 bytes beginning with "MZ" and zero after, enough for a header check.
            byte[] mz = new byte[256]; mz[0] = 0x4D; mz[1] = 0x5A;
            byte[] sevenz = new byte[64]; sevenz[0] = 0x37; sevenz[1] = 0x7A;
            byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><root/>" + new string(' ', 32));
            byte[] riff = Encoding.UTF8.GetBytes("RIFF" + new string('x', 60));
            byte[] noise = new byte[37]; // deliberately not a multiple of 16, not any known header

            // plain material: must pass through unchanged (AlreadyPlain)
            fail += CaseFile(sb, root, 1, "plain MZ (dll)",      mz,   ".dll",        PayloadResult.AlreadyPlain, false);
            fail += CaseFile(sb, root, 2, "plain 7z (7z)",       sevenz, ".7z",       PayloadResult.AlreadyPlain, false);
            fail += CaseFile(sb, root, 3, "plain <?xml (msc)",   xml,  ".msc",        PayloadResult.AlreadyPlain, false);
            fail += CaseFile(sb, root, 4, "plain RIFF (dls)",    riff, ".dls",        PayloadResult.AlreadyPlain, false);
            // envelopes: each plaintext type has exactly one allowed suffix
            fail += CaseFile(sb, root, 5, "sealed MZ (dll)",     mz,   ".dll",        PayloadResult.Decrypted, true);
            fail += CaseFile(sb, root, 6, "sealed <?xml (msc)",  xml,  ".msc",        PayloadResult.Decrypted, true);
            fail += CaseFile(sb, root, 7, "sealed RIFF (dls)",   riff, ".dls",        PayloadResult.Decrypted, true);
            // envelope whose plaintext is legitimate but whose target suffix is wrong: a refusal
            fail += CaseFile(sb, root, 8, "sealed <?xml -> .dll", xml,  ".dll",        PayloadResult.UnknownFormat, true);
            fail += CaseFile(sb, root, 9, "sealed RIFF -> .dll",  riff, ".dll",        PayloadResult.UnknownFormat, true);
            // not an envelope at all: still refused
            fail += CaseFile(sb, root, 10, "garbage (not envelope)", noise, ".dll",    PayloadResult.NotEncryptable, false);
            // sealed output that fails the post-decrypt gate must end in a throw
            fail += GuardCase(sb, root, 11, "guard: sealed garbage -> .msc", noise, ".msc");
            fail += GuardCase(sb, root, 12, "guard: sealed RIFF   -> .msc", riff,  ".msc");
            fail += GuardCase(sb, root, 13, "guard: sealed <?xml  -> .dls", xml,   ".dls");

            sb.AppendLine("");
            sb.AppendLine(fail == 0 ? "PAYLOAD SELFTEST PASS" : ("PAYLOAD SELFTEST FAIL (" + fail + ")"));
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "payload-selftest.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            // fail adds up case returns, and a CaseFile return can be 2, so the printed count can
            // be larger than the number of failing cases.
            return fail == 0 ? 0 : 1;
        }

        // Builds a "sealed output that fails the post-decrypt gate" scenario and calls the
        // real RepairEngine.EnsurePayloadUsable, asserting it ends in a throw.
        private static int GuardCase(StringBuilder sb, string dir, int no, string name, byte[] plain, string targetExt)
        {
            // Only the sealed file stays on disk: the plaintext source is deleted once sealed, so
            // the gate sees nothing else.
            string plainSrc = Path.Combine(dir, "guard" + no + ".bin");
            File.WriteAllBytes(plainSrc, plain);
            string enc = Path.Combine(dir, "guard" + no + "_encrypt");
            Payload.SealForSelfTest(plainSrc, enc);
            try { File.Delete(plainSrc); } catch { }

            string target = Path.Combine(dir, "guardtarget" + no + targetExt);
            bool threw = false;
            string thrownMessage = "(no exception)";
            // Any exception counts as a throw; the message is kept for the reason check below.
            try { RepairEngine.EnsurePayloadUsable(enc, target); }
            catch (Exception e) { threw = true; thrownMessage = e.Message; }

            // the refusal must come with the unknown-format reason
            bool pass = threw
                && thrownMessage.IndexOf("未知格式", StringComparison.Ordinal) >= 0;
            sb.AppendLine(string.Format("  {0,-2} {1,-29} {2,-8} {3,-17} {4,-17} {5}",
                no, name, targetExt, "throw", threw ? "rejected" : "pass-through", pass ? "[PASS]" : "[MISMATCH]"));
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Returns 0 on pass, 1 when Normalize gives a result other than expected, and 2 when a
        /// refusal leaves a .dec file next to the input.
        /// </summary>
        private static int CaseFile(StringBuilder sb, string dir, int no, string name, byte[] plain, string targetExt, PayloadResult expect, bool sealedEnvelope)
        {
            string plainSrc = Path.Combine(dir, "case" + no + ".bin");
            File.WriteAllBytes(plainSrc, plain);
            string enc = Path.Combine(dir, "case" + no + "_encrypt");
            // Sealed cases wrap the plaintext with the test sealer; plain cases copy it so
            // Normalize sees the raw bytes.
            if (sealedEnvelope)
            {
                Payload.SealForSelfTest(plainSrc, enc);
            }
            else
            {
                File.Copy(plainSrc, enc, true);
            }
            try { File.Delete(plainSrc); } catch { }

            string target = Path.Combine(dir, "target" + no + targetExt);
            // The target path carries the extension that decides which plaintext types are
            // allowed, as the case list in PayloadSelfTest sets out.
            PayloadResult r = Payload.Normalize(enc, target);

            bool pass = (r == expect);
            sb.AppendLine(string.Format("  {0,-2} {1,-29} {2,-8} {3,-17} {4,-17} {5}",
                no, name, targetExt, expect, r, pass ? "[PASS]" : "[MISMATCH]"));
            if (!pass) return 1;

            // After a refusal, no decrypted ".dec" file may be left beside the input.
            if (expect == PayloadResult.UnknownFormat || expect == PayloadResult.NotEncryptable)
            {
                if (File.Exists(enc + ".dec"))
                {
                    sb.AppendLine("      [MISMATCH] 拒绝后仍留下 .dec 明文残片：" + enc + ".dec");
                    return 2;
                }
            }
            return 0;
        }

        // Rehearse the real repair path against matched catalog samples (.msc/.dls by default)
        // into a scratch folder, and assert the landed bytes begin with the type's own magic.
        // With a hashes dataset, the landed bytes are also checked by SHA-256 and size.
        private static int PayloadRehearse(int maxItems, string hashesJson, string extList, string catalogKey)
        {
            var sb = new StringBuilder();
            string dir = Path.Combine(Path.GetTempPath(), "DllSmithRehearsal");
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            Paths.EnsureDir(dir);
            // Starts at 1 so an exception before the summary leaves exit code 1.
            int exit = 1;
            try
            {
                string[] wanted = (extList ?? ".msc,.dls").Split(',');
                // Entries are trimmed and lowercased; empty entries, for example from a trailing
                // comma, are skipped at the match.
                for (int i = 0; i < wanted.Length; i++) wanted[i] = wanted[i].Trim().ToLowerInvariant();

                // If specific catalog key is provided, load only that catalog to guarantee complete coverage,
                // regardless of priority or matching OS sets.
                var items = string.IsNullOrEmpty(catalogKey) ? Catalog.LoadSystemDll(true) : Catalog.LoadCatalogFileExact(catalogKey);
                if (!string.IsNullOrEmpty(catalogKey))
                {
                    sb.AppendLine("catalog  : " + catalogKey + " (explicit, " + items.Count + " items)");
                }

                var sample = new List<CatalogItem>();
                foreach (var it in items)
                {
                    string f = (it.FileName ?? "").ToLowerInvariant();
                    bool match = false;
                    foreach (string e in wanted)
                    {
                        // Matching uses the FileName suffix, while the header check below uses the
                        // FilePath suffix.
                        if (e.Length > 0 && f.EndsWith(e)) { match = true; break; }
                    }
                    if (match) sample.Add(it);
                    // The cap is checked after each item, so at most maxItems matches are
                    // collected.
                    if (sample.Count >= maxItems) break;
                }

                sb.AppendLine("payload rehearsal  items=" + sample.Count + "  exts=" + extList + "  out=" + dir);

                // optional cross-check against a hashes dataset: entries with plain==unknown
                // give filename -> sha256 and declared size
                var expect = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var expectLen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(hashesJson))
                {
                    if (!File.Exists(hashesJson)) sb.AppendLine("dataset  : MISSING " + hashesJson);
                    else
                    {
                        var hj = Json.Parse(File.ReadAllText(hashesJson, Encoding.UTF8)) as Dictionary<string, object>;
                        object raw; object[] arr = null;
                        if (hj != null && hj.TryGetValue("items", out raw)) arr = raw as object[];
                        if (arr != null)
                            foreach (object o in arr)
                            {
                                var d = o as Dictionary<string, object>;
                                if (d == null) continue;
                                string p = Json.GetString(d, "plain");
                                // Only rows whose plain field is "unknown" supply expected hashes.
                                if (!string.Equals(p, "unknown", StringComparison.OrdinalIgnoreCase)) continue;
                                string fn = Json.GetString(d, "filename"), h = Json.GetString(d, "sha256");
                                if (!string.IsNullOrEmpty(fn) && !string.IsNullOrEmpty(h))
                                {
                                    expect[fn] = h.Trim().ToLowerInvariant();
                                    // A size that is missing or not a number is left out, so that
                                    // file is later checked by hash only.
                                    long extsz = 0; if (long.TryParse(Json.GetString(d, "size"), out extsz)) expectLen[fn] = extsz;
                                }
                            }
                        sb.AppendLine("dataset  : " + hashesJson + "   plain==unknown 条目 " + expect.Count + " 条");
                    }
                }

                sb.AppendLine("  #  file                          payload           written   header      result");
                int pass = 0, rej = 0, total = 0;
                foreach (var it in sample)
                {
                    total++;
                    // A fresh engine per item keeps its state apart; RehearseDir sends the write
                    // into the scratch folder.
                    var re = new RepairEngine();
                    re.RehearseDir = dir;
                    re.Trust = null; // offline rehearsal: content is proven by PayloadGate, not by the producer signature
                    var tmp = new List<CatalogItem>(); tmp.Add(it);
                    // The token source is never cancelled, so every item runs to the end.
                    re.Run(tmp, new CancellationTokenSource().Token);

                    // The landed file is looked for under the file name of the resolved FilePath
                    // inside the scratch folder.
                    string outPath = Path.Combine(dir, Path.GetFileName(Paths.ResolveX(it.FilePath)));
                    string head = "(none)";
                    string verdict = it.State == ItemState.Done ? "written" : "rejected";
                    if (File.Exists(outPath))
                    {
                        byte[] b = new byte[8];
                        // Reads up to 8 bytes; a shorter file leaves the rest as zeros.
                        using (var fs = File.OpenRead(outPath)) fs.Read(b, 0, 8);
                        head = BitConverter.ToString(b).Replace("-", " ");
                        string target = (it.FilePath ?? "").ToLowerInvariant();
                        bool goodHeader;
                        if (target.EndsWith(".msc")) goodHeader = b[0] == 0x3C && b[1] == 0x3F; // <?xml
                        else if (target.EndsWith(".dls")) goodHeader = b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46; // RIFF
                        else goodHeader = b[0] == 0x4D && b[1] == 0x5A; // MZ
                        // A landed file with the wrong magic is marked WRONG-HEADER even when the
                        // engine reported Done.
                        if (!goodHeader) verdict = "WRONG-HEADER"; // <- escaped-encrypted case
                    }

                    // third witness: full SHA-256 of what actually landed
                    string sha = "";
                    long landed = 0;
                    if (File.Exists(outPath)) { try { landed = new FileInfo(outPath).Length; } catch { } try { sha = Hashes.Sha256HexOfFile(outPath); } catch { } }
                    string fname = it.FileName ?? "";
                    string exp;
                    // When the dataset has this file name, the hash result replaces the verdict,
                    // including one set by the header check.
                    if (expect.TryGetValue(fname, out exp))
                    {
                        long wantLen = 0; expectLen.TryGetValue(fname, out wantLen);
                        // A declared size of 0 or none skips the size check; for example a
                        // declared 4096 with 4096 landed and a matching hash gives
                        // written+verified.
                        bool hashOk = string.Equals(sha, exp, StringComparison.OrdinalIgnoreCase)
                            && (wantLen == 0 || landed == wantLen);
                        verdict = hashOk ? "written+verified" : "SHA-MISMATCH";
                    }

                    // WRONG-HEADER and SHA-MISMATCH count toward total but neither pass nor
                    // rejected.
                    if (verdict == "written" || verdict == "written+verified") pass++; else if (verdict == "rejected") rej++;
                    sb.AppendLine(string.Format("  {0,-2} {1,-26} {2,-10} {3,-16} {4,-24} {5}  {6}",
                        total, Path.GetFileName(it.FilePath), it.State, verdict, head,
                        (verdict == "written" || verdict == "written+verified") ? "[PASS]" : (verdict == "rejected" ? "[SKIPPED]" : "[FAIL]"),
                        sha.Length >= 12 ? ("sha=" + sha.Substring(0, 12) + " size=" + landed + "  " + it.Detail) : it.Detail));
                }
                sb.AppendLine("");
                sb.AppendLine("summary: written=" + pass + " rejected=" + rej + " total=" + total);
                // Exit 0 only when at least one item ran and all passed; an empty sample, any
                // rejection or any failure gives 2.
                exit = (total > 0 && pass == total) ? 0 : 2;
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.GetType().Name + ": " + e.Message);
                Log.Error("payload-rehearse failed", e);
            }
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "payload-rehearse.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return exit;
        }

        // Test helper, not a product feature: pull one exact catalog item through the real
        // download path and print what landed and how the catalog trust was judged.
        private static int RepairDownload(string catalogKey, string fileName)
        {
            var sb = new StringBuilder();
            int exit = 1;
            try
            {
                Paths.EnsureDir(Paths.DownloadDir);
                var items = Catalog.LoadByKey(catalogKey);
                // Trust is loaded only to report coverage and state.
                var trust = CatalogTrustSet.LoadAll(items);
                CatalogItem target = null;
                foreach (var it in items)
                {
                    // File name and display name compare case-insensitively, the URL file name
                    // case-sensitively; the first match wins.
                    if (string.Equals(it.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(it.Name, fileName, StringComparison.OrdinalIgnoreCase)
                        || Basename(it.Download) == fileName)
                    { target = it; break; }
                }
                if (target == null)
                {
                    sb.AppendLine("item not found: " + catalogKey + " / " + fileName);
                    sb.AppendLine("candidates(" + items.Count + "): ");
                    for (int i = 0; i < items.Count && i < 12; i++) sb.AppendLine("  " + items[i].FileName + " | " + items[i].Name + " | " + Basename(items[i].Download));
                    try { File.WriteAllText(Path.Combine(Paths.LogDir, "repair-download.txt"), sb.ToString(), Encoding.UTF8); } catch { }
                    Console.WriteLine(sb.ToString());
                    // Exit 3 when nothing matched, after listing up to 12 candidates to help
                    // choose the name.
                    return 3;
                }
                var one = new List<CatalogItem>();
                one.Add(target);
                var eng = new RepairEngine();
                // The engine first runs with DownloadOnly set.
                eng.DownloadOnly = true;
                eng.Run(one, new CancellationTokenSource().Token);
                eng.Trust = null;
                eng.Run(one, new CancellationTokenSource().Token);

                sb.AppendLine("catalog  : " + catalogKey);
                sb.AppendLine("item     : " + target.FileName + "  arch=" + target.Arch);
                // A hash-covered item has to carry at least 16 hash characters; a shorter one
                // throws and falls into the catch.
                sb.AppendLine("hash     : " + (target.HashCovered ? (target.Sha256.Substring(0, 16) + "...") : "(未覆盖)"));
                sb.AppendLine("trust    : " + trust.CoverageText + (trust.CanRepair ? " (Trusted)" : " (ReadOnly: " + trust.Reason + ")"));
                sb.AppendLine("success  : " + eng.Success);
                sb.AppendLine("failed   : " + eng.Failed);
                sb.AppendLine("state    : " + target.State + "  detail=" + target.Detail);
                // Exit 0 only when Success is exactly 1.
                exit = (eng.Success == 1) ? 0 : 2;
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.GetType().Name + ": " + e.Message);
                Log.Error("repair-download failed", e);
            }
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "repair-download.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return exit;
        }

        private static string Basename(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            try { return Path.GetFileName(new Uri(url).LocalPath); }
            catch { return Path.GetFileName(url); }
        }

        // Forgery cases: a tampered record never pairs its modified body with its own
        // carried signature, so every one of these must be rejected.
        private static int SelfCheckGate(string realRecord, string[] forged)
        {
            var sb = new StringBuilder();
            int fail = 0;
            // The real record is loaded once to check it can be read; each tamper case below
            // reloads it so the cases change independent copies.
            var info = LoadRecord(realRecord);
            if (info == null)
            {
                Console.WriteLine("GATE FAIL - cannot read record: " + realRecord);
                // Exit 3 means the gate could not start, separate from the case mismatches
                // reported with 1.
                return 3;
            }
            sb.AppendLine("record   : " + realRecord);
            sb.AppendLine("kid list : [" + string.Join(", ", ReleaseKeys.KnownKids()) + "]");
            sb.AppendLine("");

            // The untouched record must verify, otherwise the rejections below prove nothing.
            fail += Case(sb, "real record", info, true, null);

            // Each tamper changes one field that is covered by the signature, while the original
            // signature stays attached.
            var m1 = LoadRecord(realRecord); m1.Version = "9.9.9";
            fail += Case(sb, "tampered version", m1, false, null);
            var m2 = LoadRecord(realRecord); m2.Url = "https://evil-qalab.example.com/DllSmith-Setup-1.4.0.exe";
            fail += Case(sb, "tampered url", m2, false, null);
            var m3 = LoadRecord(realRecord); m3.Sha256 = new string('b', 64);
            fail += Case(sb, "tampered sha256", m3, false, null);
            // An empty signature must fail as well.
            var m4 = LoadRecord(realRecord); m4.Sig = "";
            fail += Case(sb, "missing sig", m4, false, null);
            var m5 = LoadRecord(realRecord); m5.Kid = TestKidName;
            // Swapping in the test key id must fail with the unknown-key message naming that id.
            fail += Case(sb, "kid=" + TestKidName, m5, false, "未知的更新签名密钥 kid=" + TestKidName);
            foreach (string f in forged)
            {
                var bad = LoadRecord(f);
                // Unreadable forged files are reported as SKIP and do not count as failures.
                if (bad == null) { sb.AppendLine("  [SKIP] cannot read " + f); continue; }
                fail += Case(sb, "forged: " + Path.GetFileName(f), bad, false, null);
            }

            sb.AppendLine("");
            sb.AppendLine(fail == 0 ? "GATE PASS" : "GATE FAIL (" + fail + " case(s) mismatched)");
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "selfcheck-gate.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            // Exit 1 on any mismatch, so a CI step fails on its exit code, not only on the printed
            // text.
            return fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns 0 when the signature check matched expectOk and the reason met mustContain, else
        /// 1.
        /// </summary>
        private static int Case(StringBuilder sb, string name, UpdateInfo info, bool expectOk, string mustContain)
        {
            TrustResult sig = UpdateTrust.VerifySignatureOnly(info);
            // The policy result is only printed; the pass decision uses the signature result
            // alone.
            TrustResult pol = UpdateTrust.VerifyUpdateRecord(info);
            bool ok = sig.Ok;
            string why = sig.Ok ? "" : sig.Reason;
            bool pass = (ok == expectOk);
            // The reason is empty when the signature passed, so a case with mustContain set always
            // fails if the signature was accepted.
            if (mustContain != null && why.IndexOf(mustContain, StringComparison.Ordinal) < 0) pass = false;
            if (sb != null)
            {
                sb.AppendLine(string.Format("  {0,-26} signature={1,-5} policy={2,-28} expect={3}  {4}",
                    name, ok ? "OK" : "FAIL", pol.Ok ? "OK" : "reject", expectOk ? "OK" : "FAIL",
                    pass ? "[PASS]" : "[MISMATCH]" + (why.Length > 0 ? " - " + why : "")));
            }
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Evaluates to "ds1-test".
        /// </summary>
        private static string TestKidName { get { return "ds" + "1" + "-" + "test"; } }

        /// <summary>
        /// Returns null when the file cannot be read or parsed, or when it is not a JSON object;
        /// the error is logged.
        /// </summary>
        private static UpdateInfo LoadRecord(string file)
        {
            try
            {
                string body = File.ReadAllText(file, Encoding.UTF8);
                var v = Json.Parse(body) as Dictionary<string, object>;
                if (v == null) return null;
                return new UpdateInfo { HasUpdate = true,
                    Version = Json.GetString(v, "version"),
                    Channel = Json.GetString(v, "channel"),
                    Sha256 = Json.GetString(v, "sha256"),
                    Url = Json.GetString(v, "url"),
                    Sig = Json.GetString(v, "sig", "signature"),
                    Kid = Json.GetString(v, "kid") };
            }
            catch (Exception e) { Log.Error("read record failed: " + file, e); return null; }
        }

        // Verifies a single release record against the key set this binary ships with.
        private static int VerifyRelease(string file)
        {
            var sb = new StringBuilder();
            // Exit 3 stays when reading or parsing throws; a finished check sets 0 or 2.
            int exit = 3;
            try
            {
                string body = File.ReadAllText(file, Encoding.UTF8);
                var v = Json.Parse(body) as Dictionary<string, object>;
                // A JSON array or scalar is treated as an error and ends in exit 3.
                if (v == null) throw new InvalidOperationException("record is not a JSON object");
                var info = new UpdateInfo();
                info.HasUpdate = true;
                info.Version = Json.GetString(v, "version");
                info.Channel = Json.GetString(v, "channel");
                info.Sha256 = Json.GetString(v, "sha256");
                info.Url = Json.GetString(v, "url");
                info.Sig = Json.GetString(v, "sig", "signature");
                info.Kid = Json.GetString(v, "kid");
                info.Notes = Json.GetString(v, "notes");
                info.PublishedAt = Json.GetString(v, "published_at");

                TrustResult sig = UpdateTrust.VerifySignatureOnly(info);
                TrustResult pol = UpdateTrust.VerifyUpdateRecord(info);

                sb.AppendLine("record   : " + file);
                sb.AppendLine("version  : " + info.Version + "  channel=" + info.Channel);
                sb.AppendLine("kid      : " + (string.IsNullOrEmpty(info.Kid) ? "(none)" : info.Kid));
                sb.AppendLine("url      : " + info.Url);
                // Falls back to building the canonical text from the record's fields when the
                // signature result carries none.
                sb.AppendLine("canonical: " + (sig.Canonical.Length > 0 ? sig.Canonical : UpdateTrust.UpdateCanonical(info.Version, info.Channel, info.Sha256, info.Url)));
                sb.AppendLine("signature: " + (sig.Ok ? "OK" : "FAIL - " + sig.Reason));
                sb.AppendLine("policy   : " + (pol.Ok ? "OK (https)" : "reject - " + pol.Reason));
                // The kid shown here is always "ds1", whatever the record names.
                sb.AppendLine("pubkey   : kid=" + string.Format("{0}{1}", "ds", "1") + " builtin=" + ReleaseKeys.ProductionKeyAvailable);
                // Only the signature decides the exit code; a policy rejection is reported but
                // still allows 0.
                exit = sig.Ok ? 0 : 2;
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.Message);
                Log.Error("verify-release failed", e);
            }
            Console.WriteLine(sb.ToString());
            // Main already created the log folder, so a failed write is the only thing ignored
            // here.
            try { File.WriteAllText(Path.Combine(Paths.LogDir, "verify-release.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return exit;
        }

        // --diag-idle N: measure CPU and memory of the visible main window while idle for N seconds (min 3).
        private static int DiagIdle(string secondsArg)
        {
            // A non-numeric value keeps 10 seconds and anything below 3 becomes 3; for example "1"
            // measures for 3 seconds.
            int seconds = 10; try { seconds = Math.Max(3, Convert.ToInt32(secondsArg)); } catch { }
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var win = new MainWindow();
            // Measuring happens on a worker thread while the UI thread runs the window as usual.
            var th = new Thread(delegate()
            {
                Thread.Sleep(2500); // let UI settle
                var p = Process.GetCurrentProcess();
                TimeSpan c0 = p.TotalProcessorTime;
                var sw = Stopwatch.StartNew();
                Thread.Sleep(seconds * 1000);
                sw.Stop();
                p.Refresh();
                // CPU percent is process CPU time over wall time; for example 1,500 ms of CPU in
                // 10,000 ms gives 15%, and several busy cores can push it past 100.
                double cpu = (p.TotalProcessorTime - c0).TotalMilliseconds / Math.Max(1, sw.Elapsed.TotalMilliseconds) * 100;
                string line = string.Format("visible-idle cpu={0:0.0}% ws={1:0.0}MB private={2:0.0}MB handles={3} threads={4} sec={5}",
                    cpu, p.WorkingSet64 / 1048576.0, p.PrivateMemorySize64 / 1048576.0, p.HandleCount, p.Threads.Count, seconds);
                try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "diag-idle.txt"), line, Encoding.UTF8); } catch { }
                Console.WriteLine(line);
                // Shutdown must run on the UI thread, so it is sent through the window's
                // dispatcher.
                try { win.Dispatcher.Invoke(new Action(() => app.Shutdown())); } catch { }
            });
            th.IsBackground = true; th.Start();
            // Blocks until the worker calls Shutdown; the switch always returns 0.
            app.Run(win);
            return 0;
        }

        private static int Shot(string outPath, int page)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var win = new MainWindow();
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            // Placed far to the left so the window renders without showing on the visible desktop.
            win.Left = -6000; win.Top = 0; // off-screen
            win.Show();
            try
            {
                // ShowPage is non-public, so it is found by reflection; if it is missing or
                // throws, the capture shows the start page.
                var mi = typeof(MainWindow).GetMethod("ShowPage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (mi != null && page > 0) mi.Invoke(win, new object[] { page });
            }
            catch (Exception e) { Log.Error("shot: switch page failed", e); }
            win.UpdateLayout();
            // An empty call at Background priority returns only after pending work of higher
            // priority, such as layout and rendering, has run.
            app.Dispatcher.Invoke(new Action(delegate() { }), System.Windows.Threading.DispatcherPriority.Background);
            int w = (int)Math.Ceiling(win.ActualWidth);
            int h = (int)Math.Ceiling(win.ActualHeight);
            // A window without a measured size falls back to 1220 by 820.
            if (w <= 0) w = 1220;
            if (h <= 0) h = 820;
            // At 96 dpi one device-independent unit maps to one pixel, so the image size equals
            // the window size.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(win);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            string dir = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(dir)) Paths.EnsureDir(dir);
            using (var fs = File.Create(outPath)) enc.Save(fs);
            Console.WriteLine("shot saved: " + outPath + " (" + w + "x" + h + ")");
            Log.Info("shot saved: " + outPath);
            // app.Run is never called here, so Shutdown only ends the application object before
            // returning.
            app.Shutdown();
            return 0;
        }

        private static int VerifyManifest(string catalogKey, string tamper)
        {
            var sb = new StringBuilder();
            int exit = 1;
            try
            {
                // network first (populates the cache)
                CatalogCache.PrefetchAsync(new[] { catalogKey });
                // Polls up to 24 times at 500 ms, about 12 seconds, then goes on whether or not
                // the cache was filled.
                for (int i = 0; i < 24 && CatalogCache.Get(catalogKey) == null; i++) Thread.Sleep(500);
                var items = Catalog.LoadByKey(catalogKey);
                if (string.Equals(tamper, "path", StringComparison.OrdinalIgnoreCase) && items.Count > 0)
                {
                    string before = items[0].FilePath;
                    // Replaces the first item's path with one outside every allowed root, which a
                    // working check must refuse.
                    items[0].FilePath = @"X:\Windows\System32\evil-should-be-rejected.dll"; // outside every whitelist root
                    sb.AppendLine("tamper   : item[0] FILEPATH " + before + " -> " + items[0].FilePath);
                }
                else if (string.Equals(tamper, "count", StringComparison.OrdinalIgnoreCase) && items.Count > 1)
                {
                    // Dropping one item needs at least two, so the catalog is never left empty.
                    items.RemoveAt(items.Count - 1);
                    sb.AppendLine("tamper   : drop last item (items=" + items.Count + ")");
                }
                var manifest = CatalogCache.GetManifest(catalogKey);
                // Without a cached manifest, one is built from the catalog's response headers, if
                // any.
                if (manifest == null) manifest = CatalogCache.InlineManifestFromHeaders(CatalogCache.GetHeaders(catalogKey));
                CatalogTrust t = CatalogTrustLoader.Load(catalogKey, items, manifest);
                sb.AppendLine("key      : " + catalogKey);
                sb.AppendLine("source   : " + (manifest != null ? "catalog inline manifest" : "/api/v1/manifest"));
                sb.AppendLine("items    : " + items.Count);
                sb.AppendLine("state    : " + t.State);
                sb.AppendLine("kid      : " + t.Kid);
                sb.AppendLine("count    : " + t.TotalEntries + "  lines=" + t.LineCount);
                sb.AppendLine("coverage : " + t.CoverageText);
                sb.AppendLine("reason   : " + (string.IsNullOrEmpty(t.Reason) ? "(none)" : t.Reason));
                sb.AppendLine("repair   : " + (t.CanRepair ? "ALLOWED" : "READ-ONLY"));
                // Exit 0 only when repair is allowed; with tampering, a correct run therefore ends
                // in 1.
                exit = t.CanRepair ? 0 : 1;
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.Message);
                Log.Error("verify-manifest failed", e);
            }
            Console.WriteLine(sb.ToString());
            try { Paths.EnsureDir(Paths.LogDir); File.WriteAllText(Path.Combine(Paths.LogDir, "verify-manifest.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return exit;
        }

        private static int TlsProbe(string url, bool badPin)
        {
            var sb = new StringBuilder();
            int exit = 2;
            // The override is set before any request so this probe's handshake runs with it.
            if (badPin) TlsPin.SelfTestPinOverride = Convert.ToBase64String(new byte[384]);
            try
            {
                // Sets TLS 1.2 for the whole process, not only this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Proxy set to null connects directly, so the handshake seen is with the target
                // host.
                req.Timeout = 8000; req.UserAgent = "DllSmith/" + AppInfo.Version; req.Proxy = null;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    sb.AppendLine("url    : " + url);
                    sb.AppendLine("http   : " + (int)resp.StatusCode);
                    // The body is cut to 200 characters so the report stays short.
                    sb.AppendLine("body   : " + (body.Length > 200 ? body.Substring(0, 200) : body));
                    sb.AppendLine("pin    : " + (badPin ? "BROKEN(=expected fail)" : "builtin root"));
                    sb.AppendLine("result : HANDSHAKE OK" + (badPin ? " - the broken pin was not enforced" : ""));
                    exit = badPin ? 3 : 0; // with a broken pin, a handshake that succeeds is a failure
                }
            }
            catch (Exception e)
            {
                sb.AppendLine("url    : " + url);
                sb.AppendLine("pin    : " + (badPin ? "BROKEN(=expected fail)" : "builtin root"));
                sb.AppendLine("result : HANDSHAKE FAILED - " + e.GetType().Name + ": " + e.Message);
                exit = badPin ? 0 : 3; // with a broken pin, a failed handshake is the expected result
            }
            Console.WriteLine(sb.ToString());
            // Each mode writes its own file, so a good-pin run and a bad-pin run do not overwrite
            // each other.
            try { File.WriteAllText(Path.Combine(Paths.LogDir, badPin ? "tls-probe-badpin.txt" : "tls-probe.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return exit;
        }

        /// <summary>
        /// Lists each backup as target and backup path with size and time; it always returns 0.
        /// </summary>
        private static int Rollback(string mode)
        {
            var list = BackupStore.Scan();
            var sb = new StringBuilder();
            sb.AppendLine("backup entries: " + list.Count);
            foreach (var e in list) sb.AppendLine("  " + e.Target + "  <-  " + e.Backup + "  (" + e.SizeText + ", " + e.TimeText + ")");
            Console.WriteLine(sb.ToString());
            try { File.WriteAllText(Path.Combine(Paths.LogDir, "rollback-list.txt"), sb.ToString(), Encoding.UTF8); } catch { }
            return 0;
        }

        private static int ScanReport(string outFile)
        {
            var items = new List<CatalogItem>();
            // Every catalog is loaded for the current OS bitness, so a 32-bit OS scans only its
            // own set.
            items.AddRange(Catalog.LoadSystemDll(Environment.Is64BitOperatingSystem));
            items.AddRange(Catalog.LoadRuntime("VC_Scan", "VC_Scan", Environment.Is64BitOperatingSystem));
            items.AddRange(Catalog.LoadRuntime("VC_DLL_Scan", "VC_DLL_Scan", Environment.Is64BitOperatingSystem));
            items.AddRange(Catalog.LoadRuntime("DirectX", "DirectX", Environment.Is64BitOperatingSystem));
            items.AddRange(Catalog.LoadRuntime("DownLevel", "downlevel", Environment.Is64BitOperatingSystem));
            items.AddRange(Catalog.LoadRuntime("Network", "NETWORK", Environment.Is64BitOperatingSystem));
            // Redirection is turned back on only if this call turned it off, and the finally
            // restores it even when Scan throws.
            bool w64 = Wow64.Disable();
            try { Scanner.Scan(items, null); }
            finally { if (w64) Wow64.Enable(); }
            var sb = new StringBuilder();
            var summary = new StringBuilder();
            int absent = 0, present = 0;
            var byCat = new Dictionary<string, int[]>();
            foreach (var it in items)
            {
                // Any state other than Absent counts as present.
                bool a = it.State == ItemState.Absent;
                if (a) absent++; else present++;
                // Per category: [0] absent, [1] present.
                if (!byCat.ContainsKey(it.Category)) byCat[it.Category] = new[] { 0, 0 };
                byCat[it.Category][a ? 0 : 1]++;
                if (a)
                {
                    sb.AppendLine(string.Format("[缂哄け] {0,-8} {1,-30} arch={2} path={3}", it.Category, it.Name, it.Arch, it.Where));
                }
            }
            summary.AppendLine("total=" + items.Count + " absent=" + absent + " present=" + present);
            foreach (var kv in byCat) summary.AppendLine("  " + kv.Key + ": absent=" + kv.Value[0] + " present=" + kv.Value[1]);
            summary.AppendLine("---- 缂哄け鏄庣粏 ----");
            // The summary comes first and the absent details follow; only the summary goes to the
            // console.
            File.WriteAllText(outFile, summary.ToString() + sb.ToString(), Encoding.UTF8);
            Console.WriteLine(summary.ToString());
            return 0;
        }

        // --selftest <catalog url>: download one candidate, normalize the payload and report its header.
        private static int SelfTest(string catalogUrl)
        {
            var sb = new StringBuilder();
            try
            {
                var cand = ApiClient.Candidates(catalogUrl);
                sb.AppendLine("catalog : " + catalogUrl);
                sb.AppendLine("candidates: " + cand.Count);

                // One fixed temp file is overwritten by each run and each candidate try.
                string tmp = Path.Combine(Path.GetTempPath(), "rebuild-selftest.bin");
                string used = null;
                Exception last = null;
                // Candidates are tried in order and the first download that completes wins; each
                // failure adds a line to the report.
                foreach (var url in cand)
                {
                    try
                    {
                        // No redirect is followed, so none can lead past IsFetchableUrl.
                        var rq = (HttpWebRequest)WebRequest.Create(url); rq.UserAgent = "telriRel-Rebuild/1.0";
                        using (var resp = ApiClient.GetResponseNoRedirect(rq))
                        using (var fs = File.Create(tmp))
                            resp.GetResponseStream().CopyTo(fs);
                        used = url; break;
                    }
                    catch (Exception e) { last = e; sb.AppendLine("fail    : " + url + " | " + e.Message); }
                }
                // When every candidate failed, the last error is rethrown; with no candidates at
                // all a new error is raised.
                if (used == null) throw last ?? new InvalidOperationException("no candidate worked");
                sb.AppendLine("used    : " + used);

                // The decrypt line is added only when Normalize returns true; the header below is
                // read either way.
                if (Payload.Normalize(tmp)) sb.AppendLine("decrypt : ok (key=<PAYLOAD_KEY>, CBC, IV=鍓?6瀛楄妭)");

                var fi = new FileInfo(tmp);
                sb.AppendLine("bytes   : " + fi.Length);
                using (FileStream fs = File.OpenRead(tmp))
                {
                    byte[] m = new byte[8];
                    fs.Read(m, 0, 8);
                    sb.AppendLine("header  : " + BitConverter.ToString(m));
                    // The first two bytes decide the label: "MZ" for PE, "7z" for 7-Zip, "PK" for
                    // zip, anything else is unknown.
                    bool pe = (m[0] == 0x4D && m[1] == 0x5A);
                    bool z7 = (m[0] == 0x37 && m[1] == 0x7A);
                    bool zip = (m[0] == 0x50 && m[1] == 0x4B);
                    sb.AppendLine("format  : " + (pe ? "PE/MZ" : (z7 ? "7z" : (zip ? "zip" : "encrypted-or-unknown"))));
                }
                // This report goes to the program folder, not the log folder used by the other
                // switches.
                File.WriteAllText(Path.Combine(Paths.BaseDir, "selftest.txt"), sb.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception e)
            {
                sb.AppendLine("ERROR: " + e.Message);
                try { File.WriteAllText(Path.Combine(Paths.BaseDir, "selftest.txt"), sb.ToString(), Encoding.UTF8); } catch { }
                // Exit 1 on any failure, after a best-effort write of the partial report.
                return 1;
            }
        }
    }
}
