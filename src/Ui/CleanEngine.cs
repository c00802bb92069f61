/*
 * Measures and clears cache, log and dump locations and the recycle bins of fixed drives, and
 * moves large per-user application data folders to another drive behind a directory junction.
 * ScanCaches and ScanBigFolders build CleanItem lists sorted largest first, and the UI passes the
 * chosen items to CleanCaches or Migrate. A cache item can hold several roots joined by " ; " in
 * Path. CleanCaches splits them again and gives each to PurgePath, which picks browser, Tencent or
 * plain-tree deletion; every tree deletion goes through DeleteTreeContent's path check. Long loops
 * poll the shared volatile CancelRequested flag, so a stop request ends scanning, deleting and
 * copying early and keeps the partial results. Migrate moves files with robocopy, links the
 * emptied source to the copy, and appends a JSON rollback record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using DllFix.Core;

namespace DllFix.Ui
{
    /// <summary>System cleanup and one-click big-file migration.</summary>
    public static class CleanEngine
    {
        /// <summary>User asked to stop; engines must honour it.</summary>
        public static volatile bool CancelRequested;
        // ---- formatting ----
        public static string FormatSize(long bytes)
        {
            // Thresholds pick the largest unit the value reaches: 1,572,864 bytes is under 1 GB
            // but at least 1 MB, so it prints as "1.5 MB", while KB values are rounded to whole
            // numbers.
            if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:0.00} GB", bytes / 1073741824.0);
            if (bytes >= 1024L * 1024) return string.Format("{0:0.0} MB", bytes / 1048576.0);
            if (bytes >= 1024L) return string.Format("{0:0} KB", bytes / 1024.0);
            // Below 1024 the raw count is printed, which includes zero and negative values.
            return bytes + " B";
        }

        /// <summary>
        /// Measures every known cache location, then the recycle bin of each ready fixed drive, and
        /// returns only non-empty items sorted by size, largest first.
        /// </summary>
        public static List<CleanItem> ScanCaches(Action<string> log, Action<int, string> progress)
        {
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Each definition row holds a name, a detail text, a "1" or "0" flag for whether the
            // item starts selected, and then one or more roots from index 3 on; a root may be a
            // folder or a single file such as MEMORY.DMP.
            List<string[]> defs = new List<string[]>();
            defs.Add(new[] { "用户临时文件",           "%TEMP%",                                   "1", Path.GetTempPath() });
            defs.Add(new[] { "系统临时文件",           "%WINDIR%\\Temp",                           "1", Path.Combine(win, "Temp") });
            defs.Add(new[] { "Windows 更新缓存",       "SoftwareDistribution\\Download",           "1", Path.Combine(win, "SoftwareDistribution", "Download") });
            defs.Add(new[] { "传递优化缓存",           "DeliveryOptimization",                     "1", Path.Combine(win, "SoftwareDistribution", "DeliveryOptimization") });
            defs.Add(new[] { "预读取文件",             "Prefetch",                                 "1", Path.Combine(win, "Prefetch") });
            defs.Add(new[] { "Windows 日志",           "Logs / Panther",                           "0", Path.Combine(win, "Logs"), Path.Combine(win, "Panther") });
            defs.Add(new[] { "崩溃转储",               "CrashDumps",                               "0", Path.Combine(lad, "CrashDumps") });
            defs.Add(new[] { "系统内存转储",           "MEMORY.DMP",                               "0", Path.Combine(win, "MEMORY.DMP") });
            defs.Add(new[] { "缩略图 / 图标缓存",      "Explorer\\thumbcache",                     "1", Path.Combine(lad, "Microsoft", "Windows", "Explorer") });
            defs.Add(new[] { "Edge 缓存",              "Edge\\User Data\\*\\Cache",                "0", Path.Combine(lad, "Microsoft", "Edge", "User Data") });
            defs.Add(new[] { "Chrome 缓存",            "Chrome\\User Data\\*\\Cache",              "0", Path.Combine(lad, "Google", "Chrome", "User Data") });
            // The roaming and the local Tencent roots form one item; PurgePath keys on the
            // \tencent suffix and deletes only temp, crash and log subfolders.
            defs.Add(new[] { "微信 / QQ 缓存",         "Tencent 缓存",                             "0", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent"), Path.Combine(lad, "Tencent") });

            List<CleanItem> list = new List<CleanItem>();
            // The extra step stands for the recycle bin pass: with 12 definitions total is 13, so
            // the last cache row reports 92 percent (1200 / 13) and the bin pass then ends at 100.
            int total = defs.Count + 1;
            int done = 0;
            foreach (string[] d in defs)
            {
                // Cancelling stops before the next definition; items already measured are kept and
                // returned.
                if (CancelRequested) break;
                // Copies everything after the first three fields into the roots array, so a row
                // with two paths yields a two-element array.
                string[] roots = new string[d.Length - 3];
                for (int i = 3; i < d.Length; i++) roots[i - 3] = d[i];
                Add(list, log, d[0], d[1], roots, d[2] == "1");
                done++;
                if (progress != null) progress((int)(done * 100.0 / total), "正在统计：" + d[0]);
            }
            // recycle bin per drive
            if (progress != null) progress((int)(done * 100.0 / total), "正在统计回收站…");
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                // Only mounted fixed drives are queried; removable and network drives are skipped.
                if (!di.IsReady || di.DriveType != DriveType.Fixed) continue;
                // A failing query skips that drive instead of ending the scan; RecycleBinSize also
                // returns 0 on failure, and the next check drops that case.
                long size; try { size = RecycleBinSize(di.Name); } catch { continue; }
                if (size <= 0) continue;
                CleanItem it = new CleanItem();
                it.Name = "回收站 (" + di.Name.TrimEnd('\\') + ")";
                it.Detail = "清空后不可恢复";
                // Path gets a recycle: prefix and Drive keeps the root, so CleanCaches empties the
                // bin through Drive instead of splitting Path; bins start unselected because
                // emptying cannot be undone.
                it.Path = "recycle:" + di.Name; it.Drive = di.Name; it.Selected = false;
                it.Bytes = size; it.Kind = CleanKind.Cache;
                list.Add(it);
                if (log != null) log(it.Name + " " + FormatSize(size));
            }
            // Comparing b against a gives descending order by size.
            list.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            if (progress != null) progress(100, "统计完成");
            return list;
        }

        /// <summary>
        /// Sums sizes over every root that exists, treating a root as one file when File.Exists
        /// holds and walking it as a tree otherwise; missing roots are ignored, and an item that
        /// found nothing is not added.
        /// </summary>
        static void Add(List<CleanItem> list, Action<string> log, string name, string detail, string[] roots, bool recommended)
        {
            long bytes = 0; int files = 0;
            foreach (string root in roots)
            {
                if (!Directory.Exists(root) && !File.Exists(root)) continue;
                if (File.Exists(root)) { try { bytes += new FileInfo(root).Length; files++; } catch { } }
                else MeasureDir(root, ref bytes, ref files, 0);
            }
            // The item is dropped only when both counts are zero, so a root holding only empty
            // files still appears with 0 B.
            if (bytes <= 0 && files == 0) return;
            CleanItem it = new CleanItem();
            // Roots are joined with " ; ", the separator that CleanCaches and NeedsElevation split
            // on to get them back.
            it.Name = name; it.Detail = detail; it.Path = string.Join(" ; ", roots);
            it.Bytes = bytes; it.Files = files; it.Kind = CleanKind.Cache; it.Selected = recommended;
            list.Add(it);
            if (log != null) log(string.Format("{0}  {1}  ({2} 个文件)", name, FormatSize(bytes), files));
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack;
        /// it stops on cancel or after a fixed number of folders and leaves the partial totals in
        /// bytes and files.
        /// </summary>
        static void MeasureDir(string dir, ref long bytes, ref int files, int depth)
        {
            Stack<string> stack = new Stack<string>();
            stack.Push(dir);
            int visited = 0;
            // visited counts popped folders, and the post-increment allows at most exactly 200,000
            // of them.
            while (stack.Count > 0 && visited++ < 200000)
            {
                if (CancelRequested) return;
                string cur = stack.Pop();
                try
                {
                    // An unreadable folder throws during enumeration and the outer catch skips it
                    // whole; an unreadable file only loses its own size.
                    foreach (string f in Directory.EnumerateFiles(cur))
                        { try { bytes += new FileInfo(f).Length; files++; } catch { } }
                    foreach (string d in Directory.EnumerateDirectories(cur))
                    {
                        // Reparse points are not followed, so a junction, such as one left by
                        // Migrate, is not walked into another drive or counted twice.
                        if (IsJunction(d)) continue;
                        stack.Push(d);
                    }
                }
                catch { }
            }
        }

        // ---- cleanup engine ----
        public static long CleanCaches(IEnumerable<CleanItem> items, Action<int, string> progress, Action<string> log)
        {
            // Deletes each selected item and returns the total bytes freed, updating each item's
            // Percent and Status as it goes; the input is copied first so it is read once and
            // list.Count stays fixed for the progress sums.
            List<CleanItem> list = new List<CleanItem>(items);
            long freed = 0;
            int done = 0;
            foreach (CleanItem it in list)
            {
                if (!it.Selected) continue;
                // Cancelling ends the loop at the next selected item, and freed still holds what
                // earlier items released.
                if (CancelRequested) { if (log != null) log("已停止清理（剩余项未处理）"); break; }
                done++;
                if (progress != null) progress(0, "正在清理：" + it.Name);
                // Recycle bin items are recognised by the name prefix that ScanCaches gives them.
                if (it.Name != null && it.Name.StartsWith("回收站"))
                {
                    // An empty Drive becomes null, and DriveFree returns 0 for it.
                    string drive = string.IsNullOrEmpty(it.Drive) ? null : it.Drive;
                    long freeBefore = DriveFree(drive);
                    long binBefore = RecycleBinSize(drive);
                    EmptyRecycleBin(drive);
                    long binAfter = RecycleBinSize(drive);
                    long freeAfter = DriveFree(drive);
                    // Two measures are kept because freed space may not show at once: if a 500 MB
                    // bin is emptied and free space does not change, visible is 0 and 500 MB is
                    // reported, and if free space rose by 480 MB, 480 MB is reported instead.
                    long binCleared = Math.Max(0, binBefore - binAfter);        // what the bin actually held
                    long visible = Math.Max(0, freeAfter - freeBefore);         // may be 0
                    long reported = visible > 0 ? visible : binCleared;
                    freed += reported;
                    it.Percent = 100; it.Status = string.Format("已清空 {0}（可用 +{1}）", FormatSize(binCleared), FormatSize(visible));
                    if (log != null) log(string.Format("{0}：回收站 {1} → 可用空间 {2} → {3}（实际 +{4}）",
                        it.Name, FormatSize(binBefore), FormatSize(freeBefore), FormatSize(freeAfter), FormatSize(visible)));
                }
                else
                {
                    // The item's percent runs from 5 to 95 while files are deleted and is set to
                    // 100 at the end.
                    it.Percent = 5;
                    long got = 0;
                    // Files comes from the scan and is floored at 1 so the division below never
                    // divides by zero.
                    int totalFiles = Math.Max(1, it.Files);
                    int doneFiles = 0;
                    foreach (string root in (it.Path ?? "").Split(new[] { " ; " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            got += PurgePath(root, log, n =>
                            {
                                doneFiles += n;
                                // Example: with 400 scanned files and 200 deleted, p = 5 + 90 *
                                // 200 / 400 = 50; if more files are deleted than were counted, the
                                // cap holds it at 95.
                                int p = 5 + (int)(90L * doneFiles / totalFiles);
                                if (p > 95) p = 95;
                                it.Percent = p;
                            });
                        }
                        catch (Exception ex)
                        {
                            // An exception from one root is logged and the remaining roots are
                            // still processed.
                            if (log != null) log("清理异常（已跳过）：" + it.Name + " - " + ex.Message);
                        }
                    }
                    freed += got;
                    it.Percent = 100; it.Status = "已释放 " + FormatSize(got);
                    if (log != null) log(string.Format("{0}：释放 {1}", it.Name, FormatSize(got)));
                    // Overall progress is reported only after non-bin items, using the number of
                    // selected items done over all items in the list.
                    if (progress != null) progress((int)(done * 100L / Math.Max(1, list.Count)), "已清理 " + it.Name);
                }
            }
            return freed;
        }

        /// <summary>Remove cleanable contents under a path; files in use are skipped.</summary>
        static long PurgePath(string path, Action<string> log, Action<int> onFiles)
        {
            // Picks a deletion strategy from the shape of the path: a single file is deleted, a
            // User Data or Tencent folder has only fixed subfolders removed, and any other folder
            // has its files deleted while the folder stays; returns the bytes actually deleted.
            long freed = 0;
            try
            {
                if (File.Exists(path))
                {
                    // Length is read before the delete because it cannot be read afterwards; a
                    // failed read leaves len at 0 and the delete still goes ahead.
                    long len = 0; try { len = new FileInfo(path).Length; } catch { }
                    // Clearing attributes first lets read-only files be deleted; freed grows only
                    // when the delete succeeds.
                    try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); freed += len; }
                    catch (Exception) { if (log != null) log("跳过（占用）：" + Path.GetFileName(path)); }
                    return freed;
                }
                if (!Directory.Exists(path)) return 0;
                // The suffix tests run on the lower-cased path, so they ignore case.
                string low = path.ToLowerInvariant();
                // browser caches: only the Cache folders, never profiles
                if (low.EndsWith("\\user data"))
                {
                    // Each child of User Data is treated as a profile; SafeDirs yields nothing
                    // when the folder cannot be listed.
                    foreach (string profile in SafeDirs(path))
                    {
                        // Only these cache folder names are removed in each profile, and all other
                        // profile data stays in place.
                        foreach (string sub in new[] { "Cache", "Code Cache", "GPUCache", "Service Worker", "CacheStorage" })
                        {
                            string p = Path.Combine(profile, sub);
                            if (Directory.Exists(p)) freed += DeleteTree(p, log, onFiles);
                        }
                    }
                    return freed;
                }
                // qq/wechat: only temp folders
                if (low.EndsWith("\\tencent"))
                {
                    // Both spellings are tried; on a case-insensitive file system they name the
                    // same folder, so the second finds it already deleted.
                    foreach (string sub in new[] { "temp", "Temp", "Crash", "crash", "log", "Log" })
                    {
                        string p = Path.Combine(path, sub);
                        if (Directory.Exists(p)) freed += DeleteTree(p, log, onFiles);
                    }
                    return freed;
                }
                // plain temp-dir style: delete files, keep structure
                freed += DeleteTreeContent(path, log, onFiles);
            }
            catch (Exception ex) { if (log != null) log("清理失败：" + ex.Message); }
            return freed;
        }

        /// <summary>
        /// Returns an empty array instead of throwing when the folder is missing or unreadable.
        /// </summary>
        static IEnumerable<string> SafeDirs(string dir) { try { return Directory.GetDirectories(dir); } catch { return new string[0]; } }

        /// <summary>
        /// Empties the tree through the guarded DeleteTreeContent, then deletes the folder itself
        /// only if that left it empty, so a stop request or a refused subfolder keeps what
        /// remains; a failed delete is ignored, and only the bytes counted by DeleteTreeContent
        /// are returned.
        /// </summary>
        static long DeleteTree(string dir, Action<string> log, Action<int> onFiles)
        {
            long freed = DeleteTreeContent(dir, log, onFiles);
            try { Directory.Delete(dir, false); } catch { }
            return freed;
        }

        static readonly string[] AllowedRoots = new[] { "\\temp\\", "\\windows\\temp", "\\windows\\logs", "\\windows\\panther", "\\windows\\prefetch", "\\softwaredistribution", "\\crashdumps", "\\microsoft\\windows\\explorer", "\\microsoft\\edge\\user data", "\\google\\chrome\\user data", "\\tencent", "\\appdata\\local\\temp" };

        /// <summary>
        /// A path counts as allowed only when PathGuard.CheckCleanRoot returns null; any other
        /// result is a refusal.
        /// </summary>
        static bool IsAllowed(string path)
        {
            return PathGuard.CheckCleanRoot(path) == null;
        }

        static long DeleteTreeContent(string dir, Action<string> log, Action<int> onFiles)
        {
            // The root must pass the check, and each subfolder is checked again before it is
            // walked, so a refused subfolder is skipped along with everything below it.
            if (!IsAllowed(dir))
            {
                if (log != null) log("拒绝清理（不在白名单）：" + dir);
                return 0;
            }

            long freed = 0;
            Stack<string> stack = new Stack<string>();
            List<string> dirs = new List<string>();
            stack.Push(dir);
            int steps = 0;
            // The walk stops after 200,000 folders, and folders beyond that keep their files.
            while (stack.Count > 0 && steps++ < 200000)
            {
                string cur = stack.Pop();
                // Every visited folder is recorded in pop order, so parents come before their
                // children and the reverse pass below reaches children first.
                dirs.Add(cur);
                List<string> files = new List<string>();
                // Files are listed before any deletion, so no folder is enumerated while it
                // changes; an unreadable folder gives an empty list.
                try { files.AddRange(Directory.GetFiles(cur)); } catch { }
                if (CancelRequested) return freed; // partial work kept; never press on after a stop request
                foreach (string f in files)
                {
                    // Returning on cancel also skips the empty-folder pass below.
                    if (CancelRequested) return freed;
                    try
                    {
                        long len = new FileInfo(f).Length;
                        File.SetAttributes(f, FileAttributes.Normal);
                        File.Delete(f);
                        freed += len;
                        // onFiles is called once per deleted file and drives the item percent in
                        // CleanCaches.
                        if (onFiles != null) onFiles(1);
                    }
                    catch { }
                }
                List<string> subs = new List<string>();
                try { subs.AddRange(Directory.GetDirectories(cur)); } catch { }
                foreach (string d in subs)
                {
                    // Junctions are not followed, so deletion cannot reach through a link into
                    // another tree such as a migrated folder.
                    if (IsJunction(d)) continue;
                    if (!IsAllowed(d)) continue;
                    stack.Push(d);
                }
            }
            // remove empty dirs (deepest first), never the root itself
            for (int i = dirs.Count - 1; i >= 0; i--)
            {
                if (string.Equals(dirs[i], dir, StringComparison.OrdinalIgnoreCase)) continue;
                // The non-recursive delete fails on any folder that still holds an entry, such as
                // a file in use, and that failure is ignored.
                try { Directory.Delete(dirs[i], false); } catch { }
            }
            return freed;
        }

        // ---- big folder scan ----
        public static List<CleanItem> ScanBigFolders(Action<string> log, long minBytes, Action<int, string> progress)
        {
            // Measures each top-level folder under the local and roaming application data folders
            // and keeps those of at least minBytes as unselected BigFolder items for Migrate,
            // sorted largest first.
            List<CleanItem> list = new List<CleanItem>();
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            List<string> roots = new List<string>();
            foreach (string p in new[] { lad, roam })
            {
                foreach (string d in SafeDirs(p))
                {
                    string leaf = Path.GetFileName(d);
                    // Temp and Packages are skipped by name, and junctions are skipped so a folder
                    // that has already been migrated is not listed again.
                    if (leaf.Equals("Temp", StringComparison.OrdinalIgnoreCase)) continue;
                    if (leaf.Equals("Packages", StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsJunction(d)) continue;
                    roots.Add(d);
                }
            }
            int done = 0;
            foreach (string d in roots)
            {
                if (CancelRequested) break;
                done++;
                // The percent is reported as each folder starts, so it reaches 100 when the last
                // folder begins; Math.Max guards against an empty root list.
                if (progress != null) progress((int)(done * 100.0 / Math.Max(1, roots.Count)), "正在统计：" + Path.GetFileName(d));
                long bytes = 0; int files = 0;
                MeasureDir(d, ref bytes, ref files, 0);
                // A folder of exactly minBytes is kept, and with minBytes 0 every folder is kept.
                if (bytes < minBytes) continue;
                CleanItem it = new CleanItem();
                it.Name = Path.GetFileName(d);
                // Detail joins the parent folder's name and the folder's own name.
                it.Detail = Path.GetFileName(Path.GetDirectoryName(d)) + "\\" + Path.GetFileName(d);
                it.Path = d; it.Bytes = bytes; it.Files = files; it.Kind = CleanKind.BigFolder; it.Selected = false;
                list.Add(it);
                if (log != null) log("大文件夹 " + it.Name + "  " + FormatSize(bytes));
            }
            list.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            if (progress != null) progress(100, "统计完成");
            return list;
        }

        /// <summary>
        /// Any directory with the ReparsePoint attribute counts, which also covers symbolic links;
        /// an error such as a missing path gives false.
        /// </summary>
        public static bool IsJunction(string dir)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                return (di.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch { return false; }
        }

        /// <summary>Move a folder to a target drive and leave a directory junction behind.</summary>
        public static string Migrate(CleanItem item, string targetRoot, Action<int, string> progress, Action<string> log)
        {
            // Returns null on success and a user-facing message otherwise. The steps run in order:
            // validate, check the target drive and its space, move with robocopy, confirm the
            // source is empty, create the junction, verify it, and move back if verification
            // fails.
            string src = item.Path;
            if (!Directory.Exists(src)) return "源目录不存在";
            if (IsJunction(src)) return "该目录已经是目录联接，无需迁移";
            if (string.IsNullOrEmpty(targetRoot)) return "请先选择目标目录";
            try
            {
                // same-volume targets would not free any space
                string targetDrive = Path.GetPathRoot(Path.GetFullPath(targetRoot));
                string srcDrive = Path.GetPathRoot(Path.GetFullPath(src));
                if (string.Equals(targetDrive, srcDrive, StringComparison.OrdinalIgnoreCase)) return "目标目录不能在同一磁盘";
                DriveInfo di = new DriveInfo(targetDrive);
                if (!di.IsReady) return "目标磁盘不可用";
                // Needs the folder size plus 200 MB of headroom, so a 3 GB folder needs about 3.2
                // GB free on the target.
                if (di.AvailableFreeSpace < item.Bytes + 200L * 1024 * 1024) return "目标磁盘空间不足（需要 " + FormatSize(item.Bytes + 200L * 1024 * 1024) + "）";
                string dest = Path.Combine(targetRoot, Path.GetFileName(src));
                // On a name clash the folder name gets a month-day-hour-minute suffix.
                if (Directory.Exists(dest) || File.Exists(dest)) dest = Path.Combine(targetRoot, Path.GetFileName(src) + "_" + DateTime.Now.ToString("MMddHHmm"));
                Directory.CreateDirectory(targetRoot);
                if (progress != null) progress(5, "正在复制：" + Path.GetFileName(src));
                // /MOVE deletes source files once they are copied, so the source empties as the
                // copy runs; progress from 5 to 85 is estimated from the growing size of dest.
                string robo = RunRobocopy(src, dest, "/E /MOVE /R:1 /W:1 /NFL /NDL /NJH /NJS /NP", item.Bytes, 5, 85, progress);
                // On cancel robocopy is killed; files already moved stay in dest and no junction
                // is made.
                if (CancelRequested) return "已取消（目标目录可能残留部分文件，请手动确认）";
                if (!Directory.Exists(dest)) return "复制失败：" + Short(robo);
                if (progress != null) progress(90, "正在创建目录联接…");
                // The junction needs src to be empty or absent, so any leftover entry ends the
                // migration here with the moved files left in dest.
                if (Directory.Exists(src) && Directory.GetFileSystemEntries(src).Length > 0) return "源目录仍有残留文件，未创建联接";
                // The returned text is used only as error detail; success is judged by the check
                // below, which needs src to exist as a reparse point.
                string junction = Junction.Create(src, dest);
                bool ok = Directory.Exists(src) && IsJunction(src);
                if (!ok)
                {
                    // roll back: move it back
                    RunRobocopy(dest, src, "/E /MOVE /R:1 /W:1 /NFL /NDL /NJH /NJS /NP", 0, 0, 0, null);
                    return "创建联接失败，已尝试回滚：" + Short(junction);
                }
                if (progress != null) progress(100, "完成");
                if (log != null) log("迁移完成：" + src + "  ->  " + dest);
                // The rollback record is written only after the junction has been verified.
                WriteRollback(src, dest);
                // item.Path keeps the source path, which is now the junction, so a later
                // ScanBigFolders skips it.
                item.Path = src;
                item.Detail = "已迁移 -> " + dest;
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Prefers System32 and falls back to Sysnative, the alias through which a 32-bit process
        /// reaches the 64-bit System32; the fallback path is returned without a check.
        /// </summary>
        public static string RobocopyExe()
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string path = Path.Combine(win, "System32", "Robocopy.exe");
            if (!File.Exists(path)) path = Path.Combine(win, "Sysnative", "Robocopy.exe");
            return path;
        }

        /// <summary>
        /// Runs robocopy with no window, polls the destination size every 600 ms to map progress
        /// linearly from from to to, and returns the captured standard output for error messages.
        /// </summary>
        static string RunRobocopy(string src, string dst, string args, long totalBytes, int from, int to, Action<int, string> progress)
        {
            ProcessStartInfo psi = new ProcessStartInfo(RobocopyExe());
            psi.Arguments = ProcArgs.Quote(src) + " " + ProcArgs.Quote(dst) + " " + args;
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (Process p = Process.Start(psi))
            {
                // never block here; a stalled pipe would freeze the UI calling this
                var reader = new System.Threading.Thread(() =>
                {
                    // Standard output is read on a background thread, so this loop can keep
                    // polling while robocopy writes.
                    try { string line; while ((line = p.StandardOutput.ReadLine()) != null) lock (sb) sb.AppendLine(line); }
                    catch { }
                }) { IsBackground = true };
                reader.Start();
                // total is floored at 1 so a zero size, as in the rollback call, cannot divide by
                // zero; with from and to both 0 the reported value stays 0.
                long total = totalBytes > 0 ? totalBytes : 1;
                while (!p.HasExited)
                {
                    // Cancel kills robocopy and leaves the loop, and the output read so far is
                    // still returned.
                    if (CancelRequested) { try { p.Kill(); } catch { } break; }
                    long done = DirSize(dst);
                    // Example: from 5, to 85, a 1 GB total and 512 MB copied give 5 + 80 * 0.5 =
                    // 45.
                    int pct = from + (int)((to - from) * (double)done / total);
                    if (pct > to) pct = to;
                    if (progress != null) progress(pct, "复制中 " + FormatSize(done) + " / " + FormatSize(totalBytes));
                    System.Threading.Thread.Sleep(600);
                }
                // The waits after exit or kill, for robocopy and then for the rest of its output,
                // are bounded at 8 seconds each, and errors are ignored.
                try { p.WaitForExit(8000); } catch { }
                reader.Join(8000);
            }
            // The final value is reported even after a cancel.
            if (progress != null) progress(to, "复制完成");
            lock (sb) return sb.ToString();
        }

        /// <summary>
        /// Same walk as MeasureDir but counts only bytes and stops after 20,000 folders;
        /// RunRobocopy calls it on every poll, and any failure returns the partial sum.
        /// </summary>
        static long DirSize(string dir)
        {
            long bytes = 0;
            try
            {
                Stack<string> stack = new Stack<string>(); stack.Push(dir); int n = 0;
                while (stack.Count > 0 && n++ < 20000)
                {
                    string cur = stack.Pop();
                    try
                    {
                        foreach (string f in Directory.EnumerateFiles(cur)) { try { bytes += new FileInfo(f).Length; } catch { } }
                        foreach (string d in Directory.EnumerateDirectories(cur)) { if (!IsJunction(d)) stack.Push(d); }
                    }
                    catch { }
                }
            }
            catch { }
            return bytes;
        }

        /// <summary>True when the clean target is an admin write (recycle bin counts; sys temp paths too).</summary>
        public static bool NeedsElevation(CleanItem it)
        {
            // Bin items always count; otherwise a root counts when its PathGuard.Normalize form
            // starts with the Windows folder, ignoring case, so Windows Temp and Prefetch qualify
            // and a per-user temp folder outside it does not.
            if (it == null) return false;
            if (it.Name != null && it.Name.StartsWith("回收站", StringComparison.Ordinal)) return true;
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(win) || string.IsNullOrEmpty(it.Path)) return false;
            foreach (string p in it.Path.Split(new[] { " ; " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string np = PathGuard.Normalize(p);
                if (np.Length > 0 && np.StartsWith(win, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the entry assembly again with the runas verb, which asks Windows for elevation,
        /// then shuts this instance down; if the prompt is declined or the start fails, the error
        /// is logged and shown and this instance keeps running.
        /// </summary>
        public static void RelaunchElevated()
        {
            try
            {
                string self = Assembly.GetEntryAssembly().Location;
                Process.Start(new ProcessStartInfo(self) { UseShellExecute = true, Verb = "runas" });
                Application.Current.Shutdown();
            }
            catch (Exception ex) { Log.Error("clean elevate failed", ex); Dlg.Error("提权失败", ex.Message); }
        }

        /// <summary>
        /// Gives a fallback message for empty text and trims longer text to 200 characters for
        /// display.
        /// </summary>
        static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "未知错误";
            s = s.Trim();
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        /// <summary>
        /// Appends one JSON line with the junction link and its target to a file in the log folder
        /// named by the current second; failures are ignored because the migration has already
        /// finished.
        /// </summary>
        static void WriteRollback(string src, string dst)
        {
            try
            {
                string dir = Paths.LogDir;
                string file = Path.Combine(dir, "clean-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                string line = "{\"type\":\"junction\",\"link\":\"" + Escape(src) + "\",\"target\":\"" + Escape(dst) + "\",\"time\":\"" + DateTime.Now.ToString("s") + "\"}";
                File.AppendAllText(file, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again.
        /// </summary>
        static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // ---- recycle bin (WinNT) ----
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
        // shellapi.h packs the structure to 1 byte in 32-bit builds: 20 bytes there, 24 in 64-bit
        // ones.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct SHQUERYRBINFO32 { public int cbSize; public long i64Size; public long i64NumItems; }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBin")]
        static extern int SHQueryRecycleBin32(string pszRootPath, ref SHQUERYRBINFO32 pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        /// <summary>Recycle bin size in bytes for a drive root like "C:\".</summary>
        public static long RecycleBinSize(string root)
        {
            try
            {
                if (IntPtr.Size == 4)
                {
                    SHQUERYRBINFO32 info32 = new SHQUERYRBINFO32();
                    info32.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO32));
                    return SHQueryRecycleBin32(root, ref info32) == 0 ? info32.i64Size : 0;
                }
                SHQUERYRBINFO info = new SHQUERYRBINFO();
                // cbSize must hold the marshalled size of the structure before the call.
                info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
                // A zero result means success; any other result, or a call that throws, reports 0,
                // so a bin that cannot be queried looks empty.
                int hr = SHQueryRecycleBin(root, ref info);
                if (hr == 0) return info.i64Size;
            }
            catch { }
            return 0;
        }

        /// <summary>Empty a drive's recycle bin without any UI: NOCONFIRMATION | NOPROGRESSUI | NOSOUND.</summary>
        public static void EmptyRecycleBin(string root)
        {
            // Errors are swallowed; CleanCaches learns the outcome only by querying bin size and
            // free space again.
            try { SHEmptyRecycleBin(IntPtr.Zero, root, 0x0001 | 0x0002 | 0x0004); }
            catch { }
        }

        /// <summary>Available bytes on the drive that holds root (C:\, D:\, ...).</summary>
        public static long DriveFree(string root)
        {
            // A null or empty root gives 0, and so does any DriveInfo failure.
            try { return string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace; }
            catch { return 0; }
        }

        /// <summary>
        /// Describes the drive that holds the system directory as free space over total size, or
        /// returns an empty string on failure.
        /// </summary>
        public static string DiskText()
        {
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                DriveInfo di = new DriveInfo(root);
                return string.Format("{0} 可用 {1} / 共 {2}", di.Name.TrimEnd('\\'), FormatSize(di.AvailableFreeSpace), FormatSize(di.TotalSize));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns 0 on any failure.
        /// </summary>
        public static long DiskFree()
        {
            try { DriveInfo di = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); return di.AvailableFreeSpace; } catch { return 0; }
        }

        /// <summary>
        /// Returns 0 on any failure.
        /// </summary>
        public static long DiskTotal()
        {
            try { DriveInfo di = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); return di.TotalSize; } catch { return 0; }
        }

        /// <summary>
        /// Picks the first ready fixed drive other than the system drive with at least 5 GB free
        /// and proposes a fixed folder name on it; returns an empty string when no drive qualifies,
        /// and Migrate rejects an empty target.
        /// </summary>
        public static string SuggestTarget()
        {
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                    if (string.Equals(d.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.AvailableFreeSpace < 5L * 1024 * 1024 * 1024) continue;
                    return Path.Combine(d.Name, "DllSmithMove");
                }
            }
            catch { }
            return "";
        }
    }
}
