// The trust rules: update records (UpdateTrust), catalog manifests (CatalogTrustLoader) and the
// signed-catalog identity of a row (CatalogTrust).
using System;
using System.Collections.Generic;
using System.Text;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    public class TrustTests
    {
        /// <summary>
        /// Mixed-case 64-character hash, so the canonical tests can show that it is lowercased.
        /// </summary>
        const string Sha = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

        /// <summary>
        /// Builds a record that gets past every field check. Each refusal case below changes one
        /// field, so that change alone decides the reason.
        /// </summary>
        static UpdateInfo Good()
        {
            return new UpdateInfo { HasUpdate = true, Version = "1.4.2", Channel = "stable", Sha256 = Sha,
                Url = "https://dl.dllsmith.example/DllSmith-Setup-1.4.2.exe", Kid = "ds1", Sig = Convert.ToBase64String(new byte[384]) };
        }

        [Theory]
        [InlineData("null", "没有更新记录")]
        [InlineData("no-update", "没有可用更新")]
        [InlineData("no-version", "更新记录缺少 version")]
        [InlineData("no-url", "更新记录缺少 url")]
        [InlineData("bad-sha", "sha256 非法")]
        [InlineData("no-sig", "更新记录未签名")]
        [InlineData("unknown-kid", "未知的更新签名密钥 kid=ds9")]
        [InlineData("bad-base64", "签名不是合法 base64")]
        [InlineData("not-verified", "更新记录签名校验失败")]
        public void UpdateRecord_EveryRefusal(string change, string reason)
        {
            // The "null" case passes no record at all. The "not-verified" case hits no switch
            // branch, so the record from Good goes in unchanged and must still be refused at the
            // signature step.
            UpdateInfo i = change == "null" ? null : Good();
            switch (change)
            {
                case "no-update": i.HasUpdate = false; break;
                case "no-version": i.Version = ""; break;
                case "no-url": i.Url = ""; break;
                case "bad-sha": i.Sha256 = "abc"; break;
                case "no-sig": i.Sig = ""; break;
                case "unknown-kid": i.Kid = "ds9"; break;
                case "bad-base64": i.Sig = "not base64!"; break;
            }
            // Contains rather than Equal, because a reason can carry text after the part being
            // checked.
            TrustResult r = UpdateTrust.VerifyUpdateRecord(i);
            Assert.False(r.Ok);
            Assert.Contains(reason, r.Reason);
        }

        [Fact]
        public void UpdateRecord_HttpUrlFailsOnlyThePolicy()
        {
            UpdateInfo i = Good();
            i.Url = "http://dl.dllsmith.example/DllSmith-Setup-1.4.2.exe";
            Assert.StartsWith("更新地址不是 HTTPS", UpdateTrust.VerifyUpdateRecord(i).Reason);
            // Without the https rule the record goes on to the signature, which ds1 never made.
            Assert.Equal("更新记录签名校验失败（记录可能被篡改）", UpdateTrust.VerifySignatureOnly(i).Reason);
        }

        [Fact]
        public void Canonicals_TrimAndLowerTheHash()
        {
            // The inputs are trimmed, the hash is lowercased, and everything is joined with "|"
            // after the "v1" tag. For example, " 1.4.2 " becomes "1.4.2" and "stable " becomes
            // "stable".
            Assert.Equal("v1|1.4.2|stable|" + Sha.ToLowerInvariant() + "|https://x/y.exe",
                UpdateTrust.UpdateCanonical(" 1.4.2 ", "stable ", " " + Sha, " https://x/y.exe "));
            // The manifest form lowercases the hash ("ABC" becomes "abc") and appends the count as
            // a decimal number.
            Assert.Equal("v1|manifest|VC_Scan|abc|3", UpdateTrust.ManifestCanonical("VC_Scan", "ABC", 3));
        }

        /// <summary>
        /// Inline manifest fields, passed to Load so that no catalog server is contacted.
        /// </summary>
        static Dictionary<string, object> Inline(string lines, string sha, int count, string sig, string kid)
        {
            return new Dictionary<string, object> { { "manifest_lines", lines }, { "manifest_lines_sha256", sha },
                { "manifest_count", count }, { "manifest_sig", sig }, { "manifest_kid", kid } };
        }

        /// <summary>
        /// Hex SHA-256 of the UTF-8 bytes, so a test can make lines_sha256 agree or disagree with
        /// the lines on purpose.
        /// </summary>
        static string ShaOf(string s) { return Hashes.Sha256Hex(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Shared single-row catalog. Its SourceKey matches the system-DLL case checked at the end.
        /// </summary>
        static readonly List<CatalogItem> Items = new List<CatalogItem> { new CatalogItem { FileName = "a.dll", FilePath = @"X:\a.dll", SourceKey = "SystemDll_Win10" } };

        [Fact]
        public void ManifestLoad_EmptyKeyAndServerRules()
        {
            // Load caches per key, so each test clears that shared state first and uses its own
            // keys.
            CatalogTrustLoader.Invalidate();
            Assert.Equal("目录 key 为空，无法校验清单", CatalogTrustLoader.Load("", Items).Reason);
            // An empty service address gives Offline, not a refusal.
            TestConfig.Set("", false);
            Assert.Equal(CatalogTrustState.Offline, CatalogTrustLoader.Load("k-offline", Items).State);
            TestConfig.Set("http://dllsmith.test:1", false);
            CatalogTrust t = CatalogTrustLoader.Load("k-http", Items);
            Assert.Equal(CatalogTrustState.ReadOnly, t.State);
            Assert.Equal("目录服务不是 HTTPS，清单不可信（已切换为只读）", t.Reason);
            // Resets the global test config so other tests see no server.
            TestConfig.Set("", false);
        }

        [Fact]
        public void ManifestLoad_InlineFieldsMustAgreeWithTheLines()
        {
            CatalogTrustLoader.Invalidate();
            // One row in the form "name|path|", with the last field empty.
            const string lines = "a.dll|X:\\a.dll|";
            // The checks run in order: sha, then count, then kid, then signature. Each later call
            // repairs the field that failed before it, so the next check is reached.
            Assert.Contains("lines_sha256 不一致", CatalogTrustLoader.Load("k-sha", Items, Inline(lines, ShaOf("other"), 1, "AAAA", "ds1")).Reason);
            Assert.Equal("清单 count(2) 与 lines 行数(1) 不一致", CatalogTrustLoader.Load("k-count", Items, Inline(lines, ShaOf(lines), 2, "AAAA", "ds1")).Reason);
            Assert.Equal("清单签名密钥未知 kid=ds9", CatalogTrustLoader.Load("k-kid", Items, Inline(lines, ShaOf(lines), 1, "AAAA", "ds9")).Reason);
            Assert.Equal("清单签名校验失败（目录数据不可信）", CatalogTrustLoader.Load("k-sig", Items, Inline(lines, ShaOf(lines), 1, "AAAA", "ds1")).Reason);
        }

        [Fact]
        public void ManifestLoad_UnsignedServerManifestIsReadOnly()
        {
            CatalogTrustLoader.Invalidate();
            const string lines = "a.dll|X:\\a.dll|";
            // In the C# source "\\\\" becomes JSON "\\", which parses to one backslash. The served
            // lines therefore equal the lines string, and only the empty sig is wrong.
            string body = "{\"key\":\"k-unsigned\",\"lines\":\"a.dll|X:\\\\a.dll|\",\"lines_sha256\":\"" + ShaOf(lines) + "\",\"count\":1,\"kid\":\"ds1\",\"sig\":\"\"}";
            // The server answers the manifest path with this body whatever key is asked for. That
            // is how the k-other request below receives k-unsigned.
            using (var server = new FileServer(new Dictionary<string, byte[]> { { "api/v1/manifest", Encoding.UTF8.GetBytes(body) } }))
            {
                // The trailing slash is trimmed so the manifest path joins onto the root without
                // doubling it.
                TestConfig.Set(server.Root.TrimEnd('/'), true);
                try
                {
                    Assert.Equal("清单未签名（服务端 sig 为空）", CatalogTrustLoader.Load("k-unsigned", Items).Reason);
                    Assert.Equal("清单属于另一个目录（请求 k-other，收到 k-unsigned）", CatalogTrustLoader.Load("k-other", Items).Reason);
                }
                finally { TestConfig.Set("", false); }
            }
        }

        [Fact]
        public void ManifestLoad_CachesPerKeyUntilInvalidated()
        {
            CatalogTrustLoader.Invalidate();
            const string lines = "a.dll|X:\\a.dll|";
            var badSha = Inline(lines, ShaOf("other"), 1, "AAAA", "ds1");
            var badCount = Inline(lines, ShaOf(lines), 5, "AAAA", "ds1");
            // The second call has a bad count but still reports the sha reason. The first result
            // was cached under "k-cache", and the second set of inline fields is never examined.
            Assert.Contains("lines_sha256", CatalogTrustLoader.Load("k-cache", Items, badSha).Reason);
            Assert.Contains("lines_sha256", CatalogTrustLoader.Load("k-cache", Items, badCount).Reason);
            CatalogTrustLoader.Invalidate();
            // After Invalidate, the same fields are checked afresh and the count mismatch shows
            // up.
            Assert.Contains("count(5)", CatalogTrustLoader.Load("k-cache", Items, badCount).Reason);
        }

        [Fact]
        public void CatalogIdentity_ForSystemDllAndOtherSources()
        {
            // The name and path are trimmed and lowercased, then joined with "|".
            Assert.Equal("foo.dll|c:\\win", CatalogTrust.ComposeKey("Foo.DLL", " C:\\Win "));
            // Placeholder values turn into empty parts, which leaves only the separator.
            Assert.Equal("|", CatalogTrust.ComposeKey("-", "?"));
            foreach (string p in new[] { null, "", " ", "0", "?", "???", "—", "-" }) Assert.True(CatalogTrust.IsPlaceholder(p));
            Assert.False(CatalogTrust.IsPlaceholder("a"));

            // For the system-DLL source the id is the file name and the path is empty. The
            // Download URL plays no part.
            var sys = new CatalogItem { SourceKey = "SystemDll_Win10", FileName = "a.dll", Download = "https://h/DLL/b.dll?t=1" };
            Assert.Equal("a.dll", CatalogTrust.IdOf(sys));
            Assert.Equal("", CatalogTrust.PathOf(sys));
            // With a PkgUrl, the id is the package's file name with the query and fragment
            // dropped. The path is Match, then "#", then the stripped package URL.
            var run = new CatalogItem { SourceKey = "VC_Scan", FileName = "a.dll", Download = "https://h/DLL/b.dll?t=1", Match = "m.dll", PkgUrl = "https://h/p.zip?x#y" };
            Assert.Equal("p.zip", CatalogTrust.IdOf(run));
            Assert.Equal("m.dll#https://h/p.zip", CatalogTrust.PathOf(run));
            // The FileName is a placeholder and the Download URL ends in a bare number. The id
            // therefore comes from the last segment of FilePath, and the path is FilePath itself.
            var numeric = new CatalogItem { SourceKey = "VC_Scan", FileName = "-", Download = "https://h/1234", FilePath = "X:\\W\\c.dll", DisplayName = "C" };
            Assert.Equal("c.dll", CatalogTrust.IdOf(numeric));
            Assert.Equal("X:\\W\\c.dll", CatalogTrust.PathOf(numeric));
            // With only a DisplayName, its trimmed, lowercased form fills both halves of the key.
            var named = new CatalogItem { SourceKey = "VC_Scan", DisplayName = " VC 2015 " };
            Assert.Equal("vc 2015|vc 2015", CatalogTrust.KeyOf(named));
        }
    }
}
