/*
 * Decides, per catalogue key, whether that catalogue's items may be repaired. Load first checks a
 * ten-minute in-process cache. On a miss it builds a trust record from manifest fields sent inline
 * with the listing, or else fetches one from the server, and caches the result. ParseAndVerify
 * checks the content hash, the declared count, the RSA signature and each line's format. Validate
 * then compares the record with the delivered items and applies it to them only when every item is
 * covered. Each failure produces a ReadOnly or Offline record with a reason instead of an
 * exception. A manifest that verifies registers the folder of each line's file with PathGuard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DllFix.Core
{
    // 下载前的"清单门禁"：
    //  · 从服务端拉取签名清单；
    //  · 用内置 RSA 公钥 + kid 校验；
    //  · 逐行记录 item-key=sha256，交给 CatalogTrust 应用到条目上；
    //  · 校验失败、清单缺失 或 签名不通过 → 目录标记为只读，本次会话无法修复。
    //
    // 设计取舍（故意的）：
    //  1) 清单是**按目录 key 独立校验**的，不要求同一次响应里所有目录都带清单。
    //     这样某个目录的清单损坏 / 缺失，只影响它自己这一个目录，其余照常修复。
    //  2) 条目没哈希时只记日志，不拦截（兼容没有哈希的旧条目）。
    //  3) key 格式容忍度：清单里的 sha256 大小写、空格都归一化；
    //     行里同时带 `file|path|sha256`（3 段）就一起吃掉。
    //  4) 清单内容做一次 SHA-256 自校验（lines_sha256）防截断，再验签。
    public static class CatalogTrustLoader
    {
        // 进程内缓存：同一批目录打开窗口只拉一次，10 分钟过期防止
        //（撤榜/改 sig）一直命中旧数据
        private static readonly Dictionary<string, CatalogTrust> Cache =
            new Dictionary<string, CatalogTrust>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache and CacheAt are always written together under Sync, and a cache hit needs an entry
        /// in both.
        /// </summary>
        private static readonly Dictionary<string, DateTime> CacheAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Sync = new object();
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

        /// <summary>
        /// After this, the next Load for any key rebuilds its record from inline fields or the
        /// server.
        /// </summary>
        public static void Invalidate()
        {
            lock (Sync) { Cache.Clear(); CacheAt.Clear(); }
        }

        // ======== 批量 ========
        public static CatalogTrust Load(string key, IList<CatalogItem> items)
        {
            // With no inline fields, a cache miss always leads to a server fetch.
            return Load(key, items, null);
        }

        // inlineManifest：来源于列表接口响应体**直接附带的** manifest 字段。
        // 优先级高于单独请求；若 null 或解析不出清单则回退到 /api/v1/manifest。
        // 字段名带 `manifest_` 前缀，避免把条目自己的 `file|path|sha256` 覆盖掉。
        public static CatalogTrust Load(string key, IList<CatalogItem> items,
                                        Dictionary<string, object> inlineManifest)
        {
            // An empty key returns a ReadOnly record straight away, and that record is never
            // cached.
            if (string.IsNullOrEmpty(key)) return CatalogTrust.ReadOnly("", "目录 key 为空，无法校验清单");

            CatalogTrust cached;
            DateTime at;
            lock (Sync)
            {
                // A cached record is validated again against the current item list on every hit,
                // so a different list for the same key is still checked.
                if (Cache.TryGetValue(key, out cached) && CacheAt.TryGetValue(key, out at) &&
                    DateTime.Now - at < Ttl)
                {
                    return Validate(cached, items);
                }
            }

            // Inline parsing and the fetch run outside the lock, so two callers that miss at once
            // may both build a record; the later write wins.
            CatalogTrust t = inlineManifest != null ? FromManifestFields(key, inlineManifest) : null;
            // FromManifestFields returns null when the inline fields have no signature or no
            // lines, or throw while parsing, and only then does the fetch run.
            if (t == null) t = Fetch(key);
            // ReadOnly and Offline results are cached as well, so a failed catalogue stays failed
            // until the TTL passes or Invalidate is called.
            lock (Sync) { Cache[key] = t; CacheAt[key] = DateTime.Now; }
            return Validate(t, items);
        }

        private static CatalogTrust Validate(CatalogTrust t, IList<CatalogItem> items)
        {
            if (t == null) return CatalogTrust.ReadOnly("", "清单为空");

            // 只有"签名通过且行格式合法"才算 Trusted
            if (t.State != CatalogTrustState.Trusted) return t;
            // Each caller judges its own copy, so a failed check never changes the cached record.
            t = t.Copy();

            // A null item list counts as zero items; this skips the item-count check but not the
            // empty-manifest check.
            int cn = items == null ? 0 : items.Count;
            if (t.LineCount <= 0)
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "目录完整性校验失败：签名清单为空，无法确认任何条目";
                return t;
            }
            // 清单宣称的总数必须和实际行数一致（防"清单里少几行 + total 字段照抄"绕过）
            if (t.TotalEntries > 0 && t.LineCount != t.TotalEntries)
            {
                // Example: count 10, total 12 and 10 non-blank lines pass ParseAndVerify because
                // count matches, but they stop here.
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "目录完整性校验失败：清单声明 " + t.TotalEntries +
                           " 条，实际只有 " + t.LineCount + " 行";
                return t;
            }
            // 下发条目数 vs 清单条目数对不上，也直接拦
            if (cn > 0 && t.LineCount != cn)
            {
                // Example: 8 delivered items against a 10-line manifest are rejected here; a null
                // or empty item list skips this check.
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "目录完整性校验失败：目录下发 " + cn + " 条，签名清单 " + t.LineCount + " 条";
                return t;
            }
            // hashed=0 症状：条目都被签进了清单，只是本次没有带哈希（f|path|）。
            // 这里只打日志，不改变目录策略。
            if (t.HashedEntries <= 0 && cn > 0)
            {
                Log.Info("manifest coverage=0 (entries signed, hashes pending): " + t.Key + " " + t.CoverageText);
            }

            // 条目必须 **100% 都在清单里**：漏一个就 = 可能的 MITM / 清单被裁剪
            int orphan = 0; string firstOrphan = null;
            if (items != null)
            {
                foreach (CatalogItem it in items)
                {
                    // Every orphan is counted, but only the first one is kept for the message.
                    if (!t.IsSignedByItemKey(it))
                    {
                        orphan++;
                        if (firstOrphan == null)
                            firstOrphan = CatalogTrust.IdOf(it) + " -> " + CatalogTrust.NormalizePath(it.FilePath);
                    }
                }
            }
            if (orphan > 0)
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "目录完整性校验失败：" + orphan + " 个条目不在签名清单内（例如 " +
                           (firstOrphan ?? "?") + "）";
                return t;
            }

            // Reached only when every check has passed; ApplyTo receives the same list, which may
            // be null.
            t.ApplyTo(items);
            Log.Info("manifest OK key=" + t.Key + " " + t.CoverageText + " lines=" + t.LineCount);
            return t;
        }

        /// <summary>
        /// Copies the source and overwrites the plain field names with their manifest_-prefixed
        /// values, so ParseAndVerify reads an inline manifest exactly like a fetched one; key is
        /// forced to the caller's key.
        /// </summary>
        private static CatalogTrust FromManifestFields(string key, Dictionary<string, object> src)
        {
            try
            {
                string sig = Json.GetString(src, "manifest_sig", "sig");
                // With no signature value the inline manifest is treated as absent, so the caller
                // falls back to the server.
                if (string.IsNullOrEmpty(sig)) return null;
                // 把 manifest_* 重新拼回 sig/lines/... 这一组，现有解析器就能直接复用
                var d = new Dictionary<string, object>(src);
                d["sig"] = sig;
                d["lines_sha256"] = Json.GetString(src, "manifest_lines_sha256");
                d["kid"] = Json.GetString(src, "manifest_kid");
                d["count"] = Json.GetString(src, "manifest_count");
                d["total"] = Json.GetString(src, "manifest_total");
                d["key"] = key;
                // lines 可能是个 JSON 字符串（data[0].manifest_lines）
                d["lines"] = Json.GetString(src, "manifest_lines");
                // Empty lines also count as absent, so an inline manifest never yields a zero-line
                // record; the server copy is used instead.
                if (string.IsNullOrEmpty(Json.GetString(d, "lines"))) return null;
                var t = ParseAndVerify(d, key);
                // ParseAndVerify always returns a record, so a ReadOnly inline result is kept and
                // no fetch follows.
                if (t != null) Log.Info("manifest source=header key=" + key);
                return t;
            }
            catch (Exception ex)
            {
                // Returning null here sends Load on to Fetch.
                Log.Error("inline manifest parse failed", ex);
                return null;
            }
        }

        /// <summary>
        /// A missing server setting or an empty response gives Offline; a non-HTTPS URL, bad JSON
        /// or a parse exception gives ReadOnly.
        /// </summary>
        private static CatalogTrust Fetch(string key)
        {
            string baseUrl = Config.ServerUrl;
            if (string.IsNullOrEmpty(baseUrl))
                return CatalogTrust.Offline("未配置目录服务（config.json），本次不修复");
            string url = baseUrl + "/api/v1/manifest?key=" + Uri.EscapeDataString(key);
            // Plain HTTP is refused unless AllowInsecureServer is set.
            if (!UpdateTrust.IsHttps(url) && !Config.AllowInsecureServer)
                return CatalogTrust.ReadOnly(key, "目录服务不是 HTTPS，清单不可信（已切换为只读）");

            string raw = ApiClient.GetRaw(url, 8000);
            // The reason text uses ApiClient.SafeUrl rather than the raw URL.
            if (string.IsNullOrEmpty(raw)) return CatalogTrust.Offline("无法获取签名清单（" + ApiClient.SafeUrl(url) + "）");

            try
            {
                var d = Json.Parse(raw) as Dictionary<string, object>;
                if (d == null) return CatalogTrust.ReadOnly(key, "清单响应不是合法 JSON");
                var t = ParseAndVerify(d, key);
                return t ?? CatalogTrust.ReadOnly(key, "清单格式不合法");
            }
            catch (Exception ex)
            {
                Log.Error("manifest verify failed: " + key, ex);
                return CatalogTrust.ReadOnly(key, "清单解析失败：" + ex.Message);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: catalogue key, content hash, count, signature presence,
        /// key id, signature, then line format. Every early return leaves SignedKeys empty and
        /// State ReadOnly.
        /// </summary>
        private static CatalogTrust ParseAndVerify(Dictionary<string, object> d, string key)
        {
            // Missing lines become an empty string, which hashes as zero bytes and counts as zero
            // lines.
            string lines = Json.GetString(d, "lines"); if (lines == null) lines = "";
            string linesSha = Json.GetString(d, "lines_sha256");
            string sig = Json.GetString(d, "sig", "signature");
            string kid = Json.GetString(d, "kid");
            // The server's key, not the caller's, is the key that goes into the signed canonical
            // string, and it must name the catalogue that was asked for.
            string respKey = Json.GetString(d, "key"); if (string.IsNullOrEmpty(respKey)) respKey = key;
            // A missing or non-numeric count reads as 0, which passes only when lines is blank.
            int count = ToInt(d, "count");
            int total = ToInt(d, "total");

            var t = new CatalogTrust();
            t.Key = respKey; t.Kid = kid;
            t.PublishedAt = Json.GetString(d, "published_at");
            if (!string.Equals(respKey, key, StringComparison.OrdinalIgnoreCase))
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "清单属于另一个目录（请求 " + key + "，收到 " + respKey + "）";
                return t;
            }

            // 1) 内容自校验（防中途截断 / 镜像误伤）
            string contentSha = Hashes.Sha256Hex(Encoding.UTF8.GetBytes(lines));
            // This check runs only when lines_sha256 is present; the comparison is ordinal against
            // its trimmed, lowercased value.
            if (!string.IsNullOrEmpty(linesSha) &&
                !string.Equals(contentSha, linesSha.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "清单内容与 lines_sha256 不一致（可能被截断或篡改）";
                return t;
            }

            // 2) 先解析 + 计数核对（kid 可以独立失败，但行数必须自洽）
            int actual = CountLines(lines);
            t.LineCount = actual;
            // Example: the text a, blank, b, c has three non-blank rows, so count 3 passes and
            // count 4 fails.
            if (count != actual)
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "清单 count(" + count + ") 与 lines 行数(" + actual + ") 不一致";
                return t;
            }

            // 3) 验签（必须签名；未签名的清单一律拒绝）
            if (string.IsNullOrEmpty(sig))
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "清单未签名（服务端 sig 为空）";
                return t;
            }
            string modulus, exponent;
            // kid picks the built-in public key; an empty or unknown kid fails before any
            // signature work.
            if (!ReleaseKeys.TryGet(kid, out modulus, out exponent))
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "清单签名密钥未知 kid=" + (string.IsNullOrEmpty(kid) ? "(无)" : kid);
                return t;
            }
            // canonical 由 UpdateTrust.ManifestCanonical 组织，用内置 RSA 公钥校验
            string canonical = UpdateTrust.ManifestCanonical(respKey, contentSha, count);
            byte[] sigBytes;
            // Bad base64 is caught separately, so it yields its own reason rather than a verify
            // failure.
            try { sigBytes = Convert.FromBase64String(sig); }
            catch { t.State = CatalogTrustState.ReadOnly; t.Reason = "清单签名不是合法 base64"; return t; }
            if (!RsaVerify.VerifySha256(modulus, exponent, canonical, sigBytes))
            {
                t.State = CatalogTrustState.ReadOnly;
                t.Reason = "清单签名校验失败（目录数据不可信）";
                return t;
            }

            // 4) 逐行解析 canonical keys
            //    行格式：  file|path|sha256   或退化成  file|path|
            //    多出的段忽略（只取前 3 段）
            var signedDirs = new List<string>();
            if (actual > 0)
            {
                foreach (string rawLine in lines.Split('\n'))
                {
                    // Stripping the trailing carriage return lets CRLF text parse the same as LF.
                    string ln = rawLine.TrimEnd('\r');
                    if (ln.Trim().Length == 0) continue;
                    string[] parts = ln.Split(new char[] { '|' });
                    // A line such as f|path| splits into three parts with an empty hash and is
                    // accepted; fewer than three parts rejects the whole manifest.
                    if (parts.Length < 3)
                    {
                        t.State = CatalogTrustState.ReadOnly;
                        t.Reason = "清单行格式不合法（应为 f|path|sha256）：" + Trim(ln);
                        return t;
                    }
                    string id = parts[0].Trim();
                    string path = parts[1].Trim();
                    string sha  = parts[2].Trim().ToLowerInvariant();
                    if (id.Length == 0) continue; // 空行退化
                    // An empty hash is allowed; a non-empty one must pass LooksLikeSha256.
                    if (sha.Length > 0 && !Hashes.LooksLikeSha256(sha))
                    {
                        t.State = CatalogTrustState.ReadOnly;
                        t.Reason = "清单里的 sha256 不合法：" + id;
                        return t;
                    }
                    string canonicalKey = CatalogTrust.ComposeKey(id, path);
                    t.SignedKeys.Add(canonicalKey);
                    // A repeated key overwrites the earlier hash in ShaByKey, while HashedEntries
                    // counts each hashed line.
                    t.ShaByKey[canonicalKey] = sha;
                    if (sha.Length > 0) t.HashedEntries++;
                    string full = Paths.ResolveX(path);
                    if (Path.IsPathRooted(full) && Path.GetFileName(full).Length > 0) signedDirs.Add(Path.GetDirectoryName(full));
                }
            }
            // 签名通过、每行都合法：登记各行文件所在目录，Program Files / AppData 下的目标只认这些目录
            foreach (string dir in signedDirs) PathGuard.Register(dir);
            // A total of 0 falls back to the line count, so Validate's total check then always
            // passes.
            t.TotalEntries = total > 0 ? total : actual;
            t.State = CatalogTrustState.Trusted;
            return t;
        }

        private static string Trim(string s)
        {
            if (s == null) return "";
            s = s.Trim();
            // Keeps reason messages short: anything over 60 characters is cut to 60 and an
            // ellipsis is added.
            return s.Length <= 60 ? s : s.Substring(0, 60) + "…";
        }

        private static int CountLines(string lines)
        {
            if (string.IsNullOrEmpty(lines)) return 0;
            int n = 0;
            // Uses the same newline split as the parser, but counts only non-blank rows.
            foreach (string row in lines.Split('\n'))
                if (row.Trim().Length > 0) n++;
            return n;
        }

        private static int ToInt(Dictionary<string, object> d, string key)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o) || o == null) return 0;
            // Anything that fails conversion, such as non-numeric text or a value outside the int
            // range, reads as 0.
            try { return Convert.ToInt32(o); } catch { return 0; }
        }
    }
}
