/*
 * Decides whether a path may be overwritten as a repair target or cleaned as a cleanup root, and
 * gives a reason text when it may not. Every check first turns the path into a full path and
 * strips trailing separators. It then compares paths without regard to case, matching either the
 * whole path or a prefix that ends at a separator, and walks parent folders looking for reparse
 * points. CheckDllTarget also uses the registered-directory set that Register fills, so targets
 * under Program Files or AppData pass only after their folder has been registered. That set is
 * shared between threads and is only read or changed under its lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DllFix.Core
{
    /// <summary>
    /// Path guard. Repair targets must lie under System32/SysWOW64/WinSxS, Program Files or AppData,
    /// carry an allowed extension and avoid reserved, temporary and redirected locations;
    /// clean roots must lie inside the cleanup whitelist.
    /// </summary>
    public static class PathGuard
    {
        // DLL targets plus the non-DLL artifact types repairs legitimately touch.
        public static readonly string[] AllowedExtensions = { ".dll", ".msc", ".dls", ".mui", ".cpl", ".com", ".rll" };
        /// <summary>
        /// The set is built once, when the type is first used, from the array above. Lookups ignore
        /// case, so ".DLL" matches ".dll".
        /// </summary>
        private static readonly HashSet<string> AllowedExtSet =
            new HashSet<string>(AllowedExtensions, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The extension must include its leading dot, as Path.GetExtension returns it. "dll"
        /// without the dot is rejected, and so are null and empty values.
        /// </summary>
        public static bool IsAllowedTargetExtension(string ext)
        {
            return !string.IsNullOrEmpty(ext) && AllowedExtSet.Contains(ext);
        }

        public static string AllowedExtensionText()
        {
            return string.Join(" / ", AllowedExtensions);
        }

        // Registered repair directories; under Program Files / AppData only targets inside these are accepted.
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Registered may be accessed from several threads; all access and enumeration go through this lock.
        private static readonly object RegSync = new object();

        /// <summary>
        /// Normalizing and trimming make "C:\App\" and "C:\App" one entry. A path that GetFullPath
        /// rejects becomes empty and is ignored without notice, and adding a duplicate changes
        /// nothing.
        /// </summary>
        public static void Register(string dir)
        {
            string n = TrimEnd(Normalize(dir));
            if (n.Length == 0) return;
            lock (RegSync) { Registered.Add(n); }
        }

        /// <summary>
        /// An exact match is checked first. Otherwise every registered folder that is an ancestor
        /// matches, and the appended separator keeps C:\App from matching C:\Apple. The linear scan
        /// stays under the lock because the set may change while it is being enumerated.
        /// </summary>
        public static bool IsRegisteredDir(string dir)
        {
            string n = TrimEnd(Normalize(dir));
            if (n.Length == 0) return false;
            lock (RegSync)
            {
                if (Registered.Contains(n)) return true;
                foreach (string r in Registered)
                    if (n.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(n, r, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Number of registered-directory entries.
        public static int RegisteredCount { get { lock (RegSync) { return Registered.Count; } } }

        /// <summary>
        /// Returns empty for null, empty, or any path GetFullPath rejects, and every caller treats
        /// empty as invalid. Relative paths resolve against the current directory.
        /// </summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            try { return Path.GetFullPath(path); } catch { return string.Empty; }
        }

        /// <summary>path == root or path is under root (both sides path-normalized).</summary>
        public static bool IsUnder(string path, string root, bool allowRootItself)
        {
            // Example: for path C:\A\b.dll and root C:\A\, the root trims to C:\A and the path
            // starts with C:\A\, so the result is true. For path C:\A and the same root, the equal
            // branch returns allowRootItself.
            string p = TrimEnd(Normalize(path));
            string r = TrimEnd(Normalize(root));
            if (p.Length == 0 || r.Length == 0) return false;
            if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase)) return allowRootItself;
            return p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Once trailing separators are removed, a caller may write the root with or without a
        /// final slash and get the same answer. A drive root such as C:\ trims to C:.
        /// </summary>
        private static string TrimEnd(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>True if any directory in the chain (optionally including the path itself) is a reparse point (junction/symlink).
        /// If the path is under a junction, any read/write/delete may be redirected out of the allowed tree — deny.</summary>
        public static bool HasReparseInChain(string path, bool includeSelf)
        {
            // A path that cannot be normalized counts as a reparse hit, so callers deny it.
            string full = Normalize(path);
            if (full.Length == 0) return true;
            try
            {
                // Reading the path's own attributes throws when the file does not exist yet, and
                // the catch lets the parent walk go on in that case.
                if (includeSelf)
                {
                    var a = File.GetAttributes(full);
                    if ((a & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) return true;
                }
            }
            catch { /* nonexistent terminal component is allowed (e.g. the target file does not exist yet) */ }

            // Each step moves one folder up. GetDirectoryName gives null at the drive root, which
            // ends the walk with false, and the 64-step cap bounds the loop. An ancestor whose
            // attributes cannot be read, such as a folder not made yet, is passed over.
            string d = full;
            for (int guard = 0; guard < 64; guard++)
            {
                d = Path.GetDirectoryName(d);
                if (string.IsNullOrEmpty(d)) return false;
                try
                {
                    var a = File.GetAttributes(d);
                    if ((a & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>System directories (System32, SysWOW64, WinSxS, driver store, config, servicing, assembly) must not be operated on.</summary>
        public static bool IsForbiddenZone(string path)
        {
            // The list is rebuilt on every call from the current Windows folder.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string[] forbidden = new[]
            {
                Path.Combine(win, "System32"),
                Path.Combine(win, "SysWOW64"),
                Path.Combine(win, "WinSxS"),
                Path.Combine(win, "System32", "DriverStore"),
                Path.Combine(win, "System32", "config"),
                Path.Combine(win, "servicing"),
                Path.Combine(win, "assembly"),
            };
            // Matching the folder itself counts as well, so the whole System32 folder is refused
            // here.
            foreach (string f in forbidden) if (IsUnder(path, f, true)) return true;
            return false;
        }

        /// <summary>Repair overwrite target check. Returns null on pass, otherwise a rejection reason.</summary>
        public static string CheckDllTarget(string target)
        {
            string p = Normalize(target);
            if (p.Length == 0) return "目标路径非法";

            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // First gate: the target must lie strictly below one of these roots, because the root
            // itself is refused. A special folder that resolves to empty is skipped so it never
            // acts as a root.
            bool allow = false;
            var allowedRoots = new List<string>();
            if (!string.IsNullOrEmpty(win)) { allowedRoots.Add(Path.Combine(win, "System32")); allowedRoots.Add(Path.Combine(win, "SysWOW64")); allowedRoots.Add(Path.Combine(win, "WinSxS")); }
            if (!string.IsNullOrEmpty(pf)) allowedRoots.Add(pf);
            if (!string.IsNullOrEmpty(pf86)) allowedRoots.Add(pf86);
            if (!string.IsNullOrEmpty(localApp)) allowedRoots.Add(localApp);
            if (!string.IsNullOrEmpty(roamApp)) allowedRoots.Add(roamApp);
            foreach (string root in allowedRoots)
            {
                if (!string.IsNullOrEmpty(root) && IsUnder(p, root, false)) { allow = true; break; }
            }
            if (!allow) return "目标路径不在允许的目录内（System32/SysWOW64/WinSxS/Program Files/AppData）";

            {
                // A file with no extension yields empty, which fails the check, and the message
                // then shows a no-extension label.
                string ext = Path.GetExtension(p).ToLowerInvariant();
                if (!IsAllowedTargetExtension(ext)) return "只允许覆盖 " + AllowedExtensionText() + " 文件（当前：" + (ext.Length == 0 ? "(无扩展名)" : ext) + "）";
                // These folders sit inside the allowed System32 root, so they need their own
                // explicit refusal.
                if (IsUnder(p, Path.Combine(win, "System32", "config"), true) ||
                    IsUnder(p, Path.Combine(win, "System32", "CatRoot"), true) ||
                    IsUnder(p, Path.Combine(win, "System32", "DriverStore"), true))
                    return "目标位于系统保留目录（config / CatRoot / DriverStore），拒绝写入";
                // %TEMP% exclusion.
                {
                    // The temp path carries a trailing separator, and trimming it lets the root
                    // itself match as well.
                    string tmp = TrimEnd(Normalize(Path.GetTempPath()));
                    if (tmp.Length > 0 && IsUnder(p, tmp, true)) return "目标位于临时目录（%TEMP%），拒绝写入";
                }
                // AppData\Local\Temp and AppData\Local\Packages\*\TempState are excluded as well.
                if (!string.IsNullOrEmpty(localApp))
                {
                    string lt = Path.Combine(localApp, "Temp");
                    if (IsUnder(p, lt, true)) return "目标位于 AppData\\Local\\Temp，拒绝写入";
                    string pkgs = Path.Combine(localApp, "Packages");
                    // TempState is found as a substring anywhere in the path, so
                    // Packages\X\TempState\a.dll is refused.
                    if (IsUnder(p, pkgs, true) && p.IndexOf("\\TempState", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "目标位于 AppData\\Local\\Packages\\*\\TempState，拒绝写入";
                }
                // Because includeSelf is true, an existing target that is itself a link is refused
                // too. This runs after the cheaper string checks.
                if (HasReparseInChain(p, true)) return "目标路径上存在目录联接/符号链接，拒绝写入（可能被重定向到系统外）";
                // Under Program Files / AppData the target directory must be registered.
                bool needsRegistration = (!string.IsNullOrEmpty(pf) && IsUnder(p, pf, false)) ||
                    (!string.IsNullOrEmpty(pf86) && IsUnder(p, pf86, false)) ||
                    (!string.IsNullOrEmpty(localApp) && IsUnder(p, localApp, false)) ||
                    (!string.IsNullOrEmpty(roamApp) && IsUnder(p, roamApp, false));
                // System folders need no registration. Targets under Program Files or AppData need
                // their containing folder, or one of its ancestors, to be registered. For example,
                // registering C:\Program Files\App allows C:\Program Files\App\bin\x.dll.
                if (needsRegistration)
                {
                    string dir = TrimEnd(Path.GetDirectoryName(p));
                    if (!IsRegisteredDir(dir)) return "目标目录未登记（Program Files / AppData 下只允许签名清单登记过的目录）：" + dir;
                }
            }
            // Null means the target passed every check.
            return null;
        }

        /// <summary>Clean-item root check: allowed only for whitelisted cleanup directories themselves or their subdirectories.</summary>
        public static string CheckCleanRoot(string path)
        {
            string p = Normalize(path);
            if (p.Length == 0) return "路径非法";
            // Order matters: the system zone and reparse checks run before the whitelist, so they
            // refuse a path even when it lies under a whitelisted root.
            if (IsForbiddenZone(p)) return "系统关键目录，拒绝操作：" + p;
            if (HasReparseInChain(p, true)) return "路径含目录联接/符号链接，拒绝操作：" + p;
            // After normalization a drive root looks like C:\, which is three characters long and
            // ends with :\, so it is refused.
            if (p.Length <= 3 && p.EndsWith(":\\", StringComparison.Ordinal)) return "不允许对磁盘根目录操作";

            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string temp = Path.GetTempPath();

            var roots = new List<string>
            {
                temp,
                Path.Combine(win, "Temp"),
                Path.Combine(win, "Logs"),
                Path.Combine(win, "Panther"),
                Path.Combine(win, "Prefetch"),
                Path.Combine(win, "SoftwareDistribution"),
                Path.Combine(localApp, "CrashDumps"),
                Path.Combine(localApp, "Microsoft", "Windows", "Explorer"),
                Path.Combine(localApp, "Microsoft", "Edge", "User Data"),
                Path.Combine(localApp, "Google", "Chrome", "User Data"),
                Path.Combine(roamApp, "Tencent"),
                Path.Combine(localApp, "Tencent"),
            };
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                // IsUnder is called with false, so the equality test on trimmed paths is what lets
                // a whitelisted folder itself pass.
                if (IsUnder(p, r, false) || string.Equals(TrimEnd(p), TrimEnd(Normalize(r)), StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            // A path reaches this line only if no whitelist entry matched it.
            return "不在清理白名单内：" + p;
        }
    }
}
