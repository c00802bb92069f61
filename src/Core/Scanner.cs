/*
 * Decides for each catalog row whether it is missing from this machine: a file check on the
 * resolved FILEPATH, an uninstall-entry check on DISPLAYNAME (equal, or a * / ? pattern; the
 * 32-bit registry view when WOW6432NODE says so), or both. Rows without either check are never
 * reported missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace DllFix.Core
{
    public static class Scanner
    {
        public static bool IsAbsent(CatalogItem item)
        {
            switch (item.Check)
            {
                case CheckKind.FileExists: return FileMissing(item);
                case CheckKind.RegistryDisplayName:
                case CheckKind.MatchPattern: return EntryMissing(item);
                case CheckKind.Both: return FileMissing(item) || EntryMissing(item);
                default: return false;
            }
        }

        /// <summary>Sets every row's State and Detail, reporting (done, total) after each.</summary>
        public static void Scan(List<CatalogItem> items, Action<int, int> progress)
        {
            int done = 0;
            foreach (CatalogItem it in items)
            {
                bool miss = IsAbsent(it);
                it.State = miss ? ItemState.Absent : ItemState.Present;
                it.Detail = miss ? "缺失" : "已安装";
                done++;
                if (progress != null) progress(done, items.Count);
            }
        }

        static bool FileMissing(CatalogItem item)
        {
            return !File.Exists(Paths.ResolveX(item.FilePath));
        }

        static bool EntryMissing(CatalogItem item)
        {
            string w = (item.Wow6432Node ?? "").Trim();
            bool wow = w == "1" || w.Equals("true", StringComparison.OrdinalIgnoreCase);
            return SystemProbe.FindUninstallEntry(item.DisplayName, wow ? RegistryView.Registry32 : RegistryView.Registry64) == null;
        }
    }
}
