/*
 * Groups items by SourceKey and loads each group's trust record on its own background thread
 * through CatalogTrustLoader.Load, collecting the results in ByKey. The set can repair only when
 * every catalogue in it can.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DllFix.Core
{
    // 打开目录时一次性给多个目录拉签名清单。
    public class CatalogTrustSet
    {
        public readonly Dictionary<string, CatalogTrust> ByKey =
            new Dictionary<string, CatalogTrust>(StringComparer.OrdinalIgnoreCase);

        public bool CanRepair
        {
            get
            {
                // An empty set, including one built from no items, can never repair.
                if (ByKey.Count == 0) return false;
                foreach (var t in ByKey.Values) { if (!t.CanRepair) return false; }
                return true;
            }
        }

        public string Reason
        {
            get
            {
                // Returns the reason of the first failing record in dictionary order, or an empty
                // string when all can repair.
                foreach (var t in ByKey.Values) { if (!t.CanRepair) return t.Reason; }
                return "";
            }
        }

        public int HashedEntries
        {
            get { int n = 0; foreach (var t in ByKey.Values) n += t.HashedEntries; return n; }
        }

        public int TotalEntries
        {
            get { int n = 0; foreach (var t in ByKey.Values) n += t.TotalEntries; return n; }
        }

        public string CoverageText { get { return "哈希覆盖 " + HashedEntries + " / " + TotalEntries; } }

        public static CatalogTrustSet LoadAll(IList<CatalogItem> items)
        {
            var result = new CatalogTrustSet();
            if (items == null || items.Count == 0) return result;

            // 按 SourceKey 分组
            var groups = new Dictionary<string, List<CatalogItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (CatalogItem it in items)
            {
                // Items with no source key are grouped together and loaded under the literal key
                // "(unknown)".
                string k = string.IsNullOrEmpty(it.SourceKey) ? "(unknown)" : it.SourceKey;
                List<CatalogItem> g;
                if (!groups.TryGetValue(k, out g)) { g = new List<CatalogItem>(); groups[k] = g; }
                g.Add(it);
            }

            var sync = new object();
            List<Thread> ths = new List<Thread>();
            foreach (var kv in groups)
            {
                // Each lambda captures its own key and item list from these per-iteration locals.
                string key = kv.Key;
                var groupItems = kv.Value;
                var th = new Thread(() =>
                {
                    // 优先用共享缓存里的 manifest 快照，避免再发一次 /manifest。
                    var inline = CatalogCache.GetManifest(key) ?? CatalogCache.InlineManifestFromHeaders(CatalogCache.GetHeaders(key));
                    var t = CatalogTrustLoader.Load(key, groupItems, inline);
                    // Threads finish concurrently, so every write to ByKey takes the shared lock; a
                    // group that already timed out keeps its record.
                    lock (sync) if (!result.ByKey.ContainsKey(key)) result.ByKey[key] = t;
                });
                th.IsBackground = true;
                th.Start();
                ths.Add(th);
            }
            // 15 秒上限（所有目录合计），避免挂死的清单阻塞 UI
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            foreach (var th in ths) th.Join(Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds));
            // 还没回来的目录按只读处理
            lock (sync)
            {
                // Every group without a result gets a ReadOnly record, so ByKey always has one
                // entry per group.
                foreach (var kv in groups)
                    if (!result.ByKey.ContainsKey(kv.Key))
                        result.ByKey[kv.Key] = CatalogTrust.ReadOnly(kv.Key, "清单校验超时");
            }
            return result;
        }
    }
}
