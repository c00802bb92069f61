/*
 * Holds the outcome of checking a signed catalog and the per-entry hashes it trusts, keyed by a
 * normalized identity built from each CatalogItem. KeyOf joins IdOf and PathOf through ComposeKey.
 * The item-key lookups, signed checks and ApplyTo all use that same key, so any change to the
 * normalization rules changes which items match their hashes. Offline and ReadOnly build states
 * that cannot repair, and the coverage members report how many entries carried a hash.
 */
using System;
using System.Collections.Generic;

namespace DllFix.Core
{
    /// <summary>
    /// Signed-catalog identity:  key = IdOf + "|" + PathOf (lower-cased).
    ///
    /// SystemDll_ sources: IdOf prefers the file name, then the URL file.
    /// Other sources: IdOf prefers the URL file name (numeric-only names skipped).
    /// </summary>
    public class CatalogTrust
    {
        public CatalogTrustState State;
        public string Reason = "";
        public string Key = "";
        public string Kid = "";
        public int HashedEntries;
        public int TotalEntries;
        public int LineCount;
        public string PublishedAt = "";
        /// <summary>
        /// Filled from outside this class. Both collections compare keys ignoring case, and the
        /// lookups here pass ComposeKey results, which are already lower-cased.
        /// </summary>
        public readonly Dictionary<string, string> ShaByKey =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> SignedKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True only for a Trusted catalog; only such a catalog may drive repairs.
        /// </summary>
        public bool CanRepair { get { return State == CatalogTrustState.Trusted; } }

        /// <summary>"哈希覆盖 N / M"</summary>
        public string CoverageText
        {
            get
            {
                // Falls back to LineCount when TotalEntries is zero. For example, 30 hashed
                // entries over 40 lines gives "30 / 40" here and 0.75 from Coverage.
                int denom = TotalEntries > 0 ? TotalEntries : LineCount;
                return "哈希覆盖 " + HashedEntries + " / " + denom;
            }
        }

        /// <summary>0..1 for a progress bar.</summary>
        public double Coverage
        {
            get
            {
                int denom = TotalEntries > 0 ? TotalEntries : LineCount;
                // A zero or negative denominator gives 0 instead of dividing.
                return denom <= 0 ? 0 : (double)HashedEntries / denom;
            }
        }

        public string GetHash(string fileName, string path)
        {
            string sha;
            // Returns null, not an empty string, when the key is absent.
            return ShaByKey.TryGetValue(ComposeKey(fileName, path), out sha) ? sha : null;
        }

        public string GetHash(CatalogItem item)
        {
            if (item == null) return null;
            // This keys by the raw FileName and FilePath, not by the derived IdOf and PathOf. It
            // can therefore miss an item that GetHashByItemKey finds, and the reverse.
            return GetHash(item.FileName, item.FilePath);
        }

        /// <summary>Hash looked up by the item's composed key (KeyOf).</summary>
        public string GetHashByItemKey(CatalogItem item)
        {
            string sha;
            return ShaByKey.TryGetValue(KeyOf(item), out sha) ? sha : null;
        }

        public bool IsSignedByItemKey(CatalogItem item)
        {
            return SignedKeys.Contains(KeyOf(item));
        }

        public bool IsSigned(string fileName, string path)
        {
            return SignedKeys.Contains(ComposeKey(fileName, path));
        }

        /// <summary>Stamp Sha256 onto catalog items by composed key.</summary>
        public int ApplyTo(IEnumerable<CatalogItem> items)
        {
            // Only items with a non-empty hash are stamped, overwriting their Sha256. Others keep
            // their current value, and the return counts only stamped items.
            int n = 0;
            if (items == null) return 0;
            foreach (CatalogItem it in items)
            {
                string sha = GetHashByItemKey(it);
                if (!String.IsNullOrEmpty(sha))
                {
                    it.Sha256 = sha;
                    n++;
                }
            }
            return n;
        }

        /// <summary>A copy whose State and Reason may change on their own; the key sets are shared.</summary>
        public CatalogTrust Copy() { return (CatalogTrust)MemberwiseClone(); }

        public static CatalogTrust Offline(string reason)
        {
            return new CatalogTrust { State = CatalogTrustState.Offline, Reason = reason };
        }

        public static CatalogTrust ReadOnly(string key, string reason)
        {
            return new CatalogTrust { State = CatalogTrustState.ReadOnly, Key = key, Reason = reason };
        }

        public static string ComposeKey(string fileName, string path)
        {
            // Lower-cases after joining. For example, "Foo.DLL" with " C:\Win " gives
            // foo.dll|c:\win, while a placeholder path gives foo.dll| with an empty right side.
            return (NormalizeId(fileName) + "|" + NormalizePath(path)).ToLowerInvariant();
        }

        public static bool IsPlaceholder(string v)
        {
            if (String.IsNullOrEmpty(v)) return true;
            string t = v.Trim();
            // Whitespace-only text and the listed filler tokens count as no value. For example, "
            // ? " and "-" both normalize to empty.
            return t.Length == 0 || t == "0" || t == "?" || t == "???" || t == "—" || t == "-";
        }

        public static string NormalizePath(string path)
        {
            return IsPlaceholder(path) ? "" : path.Trim();
        }

        public static string NormalizeId(string id)
        {
            return IsPlaceholder(id) ? "" : id.Trim();
        }

        public static string IdOf(CatalogItem item)
        {
            if (item == null) return "";
            // PkgUrl is preferred over Download as the source of the URL-based name.
            string pkg = String.IsNullOrEmpty(item.PkgUrl) ? item.Download : item.PkgUrl;
            string fromUrl = UrlBase(pkg);
            string fromWin = WinBase(item.FilePath);
            string fileName = NormalizeId(item.FileName);

            // For example, with a URL base of 1234 (no dot), LooksLikeFilename fails. A
            // non-SystemDll_ item then falls through to its file name, and then to the last
            // FilePath segment.
            if (IsSysdllKind(item.SourceKey))
            {
                if (fileName.Length > 0) return fileName;
                if (LooksLikeFilename(fromUrl)) return fromUrl;
                if (fromWin.Length > 0) return fromWin;
            }
            else
            {
                if (LooksLikeFilename(fromUrl)) return fromUrl;
                if (fileName.Length > 0) return fileName;
                if (fromWin.Length > 0) return fromWin;
            }

            // Display name, then Name, are the last resorts when no file-like id was found.
            string disp = NormalizeId(item.DisplayName);
            if (disp.Length > 0) return disp;
            return NormalizeId(item.Name);
        }

        public static bool IsSysdllKind(string sourceKey)
        {
            return !String.IsNullOrEmpty(sourceKey)
                && sourceKey.StartsWith("SystemDll_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Has a dot, is not "." / "..", and is not all digits.</summary>
        public static bool LooksLikeFilename(string name)
        {
            // Names longer than 260 characters are rejected outright.
            if (String.IsNullOrEmpty(name) || name.Length > 260) return false;
            if (name == "." || name == "..") return false;
            if (name.IndexOf('.') < 0) return false;
            bool allDigits = true;
            foreach (char c in name)
            {
                if (!Char.IsDigit(c)) { allDigits = false; break; }
            }
            if (allDigits) return false;
            return true;
        }

        public static string UrlBase(string url)
        {
            string u = (url ?? "").Trim();
            if (u.Length == 0) return "";
            int q = u.IndexOf('?');
            // Query and fragment are cut before taking the last segment. For example, a URL ending
            // in /a/b.dll?x=1#y gives b.dll.
            if (q >= 0) u = u.Substring(0, q);
            int h = u.IndexOf('#');
            if (h >= 0) u = u.Substring(0, h);
            return WinBase(u);
        }

        public static string WinBase(string path)
        {
            // Backslashes become '/' so Windows paths split the same way. For example,
            // C:\Windows\System32\x.dll gives x.dll.
            string p = (path ?? "").Replace('\\', '/').Trim();
            if (p.Length == 0) return "";
            int slash = p.LastIndexOf('/');
            return slash < 0 ? p : p.Substring(slash + 1);
        }

        public static string PathOf(CatalogItem item)
        {
            if (item == null) return "";
            string fp = NormalizePath(item.FilePath);
            if (fp.Length > 0) return fp;

            // A SystemDll_ item without a FilePath gets an empty path rather than the match/URL
            // fallback, so its key is the id followed by a bare '|'.
            if (IsSysdllKind(item.SourceKey)) return "";

            string match = NormalizeId(item.Match);
            string url = String.IsNullOrEmpty(item.PkgUrl) ? item.Download : item.PkgUrl;
            url = UrlNoQuery(url);
            // Both parts are required. For example, Match x.dll with a package URL ending
            // p.zip?t=1 gives x.dll# followed by the URL up to p.zip.
            if (match.Length > 0 && url.Length > 0)
                return match + "#" + url;

            string disp = NormalizeId(item.DisplayName);
            if (disp.Length > 0) return disp;
            return NormalizeId(item.Name);
        }

        public static string UrlNoQuery(string url)
        {
            string u = (url ?? "").Trim();
            if (u.Length == 0) return "";
            int q = u.IndexOf('?');
            if (q >= 0) u = u.Substring(0, q);
            int h = u.IndexOf('#');
            if (h >= 0) u = u.Substring(0, h);
            return u;
        }

        public static string KeyOf(CatalogItem item)
        {
            if (item == null) return "";
            // This composed key is the one ShaByKey and SignedKeys are checked against by the
            // item-key methods and ApplyTo.
            return ComposeKey(IdOf(item), PathOf(item));
        }
    }
}
