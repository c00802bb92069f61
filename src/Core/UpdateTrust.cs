/*
 * Decides whether an update record may be trusted. Verify runs cheap field checks first, then
 * resolves the signing key through ReleaseKeys. It rebuilds the canonical string and passes it,
 * with the decoded signature, to RsaVerify. The two public entry points differ only in whether the
 * URL must be HTTPS, and failure reasons are user-facing text returned in a TrustResult.
 */
using System;

namespace DllFix.Core
{
    public static class UpdateTrust
    {
        /// <summary>
        /// Canonical string for a version+channel+sha256+url update record.
        /// All four fields are part of the signed payload so the signature
        /// also covers the channel; otherwise a captured "beta" record would
        /// be replayable as "stable" or mixed between releases.
        /// </summary>
        public static string UpdateCanonical(string version, string channel, string sha256, string url)
        {
            // Nulls become empty and each field is trimmed. For example, version " 1.4.2 ",
            // channel "stable", an uppercase hash H and url U give "v1|1.4.2|stable|h|U", where h
            // is H lowercased. The signer must produce exactly this form, so any change here
            // invalidates every existing signature.
            return "v1|"
                 + (version ?? "").Trim()
                 + "|" + (channel ?? "").Trim()
                 + "|" + (sha256 ?? "").Trim().ToLowerInvariant()
                 + "|" + (url ?? "").Trim();
        }

        public static string ManifestCanonical(string key, string linesSha256, int count)
        {
            // Unlike UpdateCanonical, key and hash are not trimmed, so surrounding spaces change
            // the signed string.
            return "v1|manifest|" + (key ?? "") + "|" + (linesSha256 ?? "").ToLowerInvariant() + "|" + count.ToString();
        }

        public static bool IsHttps(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                // The Uri constructor throws on relative or malformed strings, and the catch turns
                // that into false.
                return string.Equals(new Uri(url).Scheme, "https", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Verifies the update record. Requires an HTTPS URL and a valid signature.</summary>
        public static TrustResult VerifyUpdateRecord(UpdateInfo info)
        {
            return Verify(info, requireHttps: true);
        }

        /// <summary>Signature-only check (does not require HTTPS).</summary>
        public static TrustResult VerifySignatureOnly(UpdateInfo info)
        {
            return Verify(info, requireHttps: false);
        }

        private static TrustResult Verify(UpdateInfo info, bool requireHttps)
        {
            if (info == null) return TrustResult.Fail("没有更新记录");
            if (!info.HasUpdate) return TrustResult.Fail("没有可用更新");
            if (string.IsNullOrEmpty(info.Version)) return TrustResult.Fail("更新记录缺少 version");
            if (string.IsNullOrEmpty(info.Url)) return TrustResult.Fail("更新记录缺少 url");
            // This checks only the shape of the hash. The value itself is bound to the record by
            // the signature checked below.
            if (!Hashes.LooksLikeSha256(info.Sha256)) return TrustResult.Fail("更新记录的 sha256 非法（必须是 64 位十六进制）");
            if (requireHttps && !IsHttps(info.Url)) return TrustResult.Fail("更新地址不是 HTTPS：" + Short(info.Url));
            if (string.IsNullOrEmpty(info.Sig)) return TrustResult.Fail("更新记录未签名（服务端 sig 为空），已拒绝更新");

            // An empty kid is resolved to the production id here, so the checks below never see an
            // empty id.
            string kid = string.IsNullOrEmpty(info.Kid) ? ReleaseKeys.ProductionKid : info.Kid;
            if (!ReleaseKeys.IsProductionKid(kid))
                return TrustResult.Fail("未知的更新签名密钥 kid=" + kid);
            // Once the id is known, this fails only when the built-in modulus is empty.
            if (!ReleaseKeys.TryGet(kid, out var mod, out var exp))
                return TrustResult.Fail("本机未内置正式发布公钥（kid=" + kid + "），更新通道已禁用");

            // Channel is not required to be present. An empty channel is simply signed as an empty
            // field.
            var canonical = UpdateCanonical(info.Version, info.Channel, info.Sha256, info.Url);
            byte[] sigBytes;
            try { sigBytes = Convert.FromBase64String(info.Sig); }
            catch { return TrustResult.Fail("签名不是合法 base64"); }

            if (!RsaVerify.VerifySha256(mod, exp, canonical, sigBytes))
                return TrustResult.Fail("更新记录签名校验失败（记录可能被篡改）");

            // This logs the kid as received, which is empty when the record relied on the default.
            Log.Info("update record signature OK kid=" + info.Kid + " v=" + info.Version);
            return TrustResult.Pass(canonical);
        }

        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= 90 ? s : s.Substring(0, 90) + "…";
        }
    }
}
