/*
 * Loads catalog rows as CatalogItems. A key's rows come from the server cache when CatalogCache
 * holds them, else from the local file <key>.json found anywhere under the Json folder. Each row is
 * a JSON object whose fields are the CatalogItem property names in capitals; ToItem derives Name,
 * Kind (a row with PKGURL is a package), Check and IsDriver from them, keeps FILEPATH in its X:\
 * form and leaves a blank VERSION null. Runtime and system DLL loads set the category and leave
 * x64 rows out on a 32-bit OS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DllFix.Core
{
    public static class Catalog
    {
        static readonly string[] RuntimeKeys = { "VC_Scan", "VC_DLL_Scan", "NETWORK", "DirectX", "downlevel" };

        /// <summary>Server rows when cached, else the local file; empty when neither exists.</summary>
        public static List<CatalogItem> LoadByKey(string key)
        {
            var rows = CatalogCache.Get(key);
            return rows != null ? ToItems(key, rows) : LoadCatalogFileExact(key);
        }

        /// <summary>The local catalog file only, whatever the server holds.</summary>
        public static List<CatalogItem> LoadCatalogFileExact(string key)
        {
            string file = LocalFile(key);
            if (file == null) return new List<CatalogItem>();
            return ToItems(key, Json.ParseObjectArray(File.ReadAllText(file, Encoding.UTF8)));
        }

        /// <summary>The rows of key for one category; a 32-bit OS scans only its own set.</summary>
        public static List<CatalogItem> LoadRuntime(string category, string key, bool is64)
        {
            var list = new List<CatalogItem>();
            foreach (CatalogItem it in LoadByKey(key))
            {
                if (!is64 && string.Equals(it.Arch, "x64", StringComparison.OrdinalIgnoreCase)) continue;
                it.Category = category;
                list.Add(it);
            }
            return list;
        }

        public static List<CatalogItem> LoadSystemDll(bool is64)
        {
            return LoadRuntime("SystemDll", SystemDllKey(), is64);
        }

        /// <summary>The keys the pages load on this OS, for the prefetch at start.</summary>
        public static IEnumerable<string> KeysForCurrentOs()
        {
            var keys = new List<string> { SystemDllKey() };
            keys.AddRange(RuntimeKeys);
            return keys;
        }

        static string SystemDllKey() { return "SystemDll_" + SystemProbe.OsTag(); }

        static string LocalFile(string key)
        {
            if (string.IsNullOrEmpty(key) || !Directory.Exists(Paths.JsonDir)) return null;
            string[] hits = Directory.GetFiles(Paths.JsonDir, key + ".json", SearchOption.AllDirectories);
            return hits.Length > 0 ? hits[0] : null;
        }

        static List<CatalogItem> ToItems(string key, List<Dictionary<string, object>> rows)
        {
            var list = new List<CatalogItem>();
            foreach (var d in rows) list.Add(ToItem(key, d));
            return list;
        }

        /// <summary>One catalog row as a CatalogItem of the catalog named key.</summary>
        public static CatalogItem ToItem(string key, Dictionary<string, object> d)
        {
            var it = new CatalogItem
            {
                SourceKey = key,
                FileName = Json.GetString(d, "FILENAME"),
                FilePath = Json.GetString(d, "FILEPATH"),
                Download = Json.GetString(d, "DOWNLOAD"),
                DisplayName = Json.GetString(d, "DISPLAYNAME"),
                DisplayVersion = Json.GetString(d, "DISPLAYVERSION"),
                CommandLine = Json.GetString(d, "COMMANDLINE"),
                Wow6432Node = Json.GetString(d, "WOW6432NODE"),
                Match = Json.GetString(d, "MATCH"),
                PkgUrl = Json.GetString(d, "PKGURL"),
                DownloadDll = Json.GetString(d, "DOWNLOADDLL"),
                DownloadStatus = Json.GetString(d, "DOWNLOADSTATUS"),
                OssKey = Json.GetString(d, "OSSKEY"),
                Sha256 = Json.GetString(d, "SHA256"),
                Arch = Json.GetString(d, "ARCH"),
            };
            string version = Json.GetString(d, "VERSION");
            it.Version = CatalogTrust.IsPlaceholder(version) ? null : version;
            bool hasPath = !CatalogTrust.IsPlaceholder(it.FilePath);
            bool hasName = !CatalogTrust.IsPlaceholder(it.DisplayName);
            it.Name = !CatalogTrust.IsPlaceholder(it.FileName) ? it.FileName : it.DisplayName;
            if (!CatalogTrust.IsPlaceholder(it.PkgUrl)) it.Kind = ItemKind.Archive;
            else if (CatalogTrust.IsSysdllKind(key)) it.Kind = ItemKind.SystemDll;
            else if (hasPath) it.Kind = ItemKind.Redist;
            else it.Kind = ItemKind.Installer;
            if (hasPath && hasName) it.Check = CheckKind.Both;
            else if (hasPath) it.Check = CheckKind.FileExists;
            else if (hasName) it.Check = it.DisplayName.IndexOfAny(new[] { '*', '?' }) >= 0 ? CheckKind.MatchPattern : CheckKind.RegistryDisplayName;
            else it.Check = CheckKind.Unknown;
            it.IsDriver = hasPath && it.FilePath.Trim().EndsWith(".sys", StringComparison.OrdinalIgnoreCase);
            return it;
        }
    }
}
