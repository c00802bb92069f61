/*
 * Replaces the process-wide certificate callback. A server is accepted when the OS reports no
 * errors, or when its certificate is inside its validity dates, names the request host in its SAN,
 * and either carries a pinned RSA modulus itself or sits under a chain whose top certificate has
 * the pinned root modulus. Install must run before requests are made, and later calls do nothing.
 * Moduli are compared after stripping leading zero bytes. Every rejection is logged and returns
 * false instead of throwing.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DllFix.Core
{
    /// <summary>
    /// Certificate pinning by RSA modulus with a chain-building fallback.
    ///
    /// A certificate is accepted either when its own modulus matches a pin,
    /// or when its chain ends at a root whose modulus matches the pinned root.
    ///
    /// Both paths always check that the SAN contains the literal host the
    /// request was issued for, so a certificate for another host cannot
    /// impersonate the configured host even if its modulus matched.
    /// </summary>
    public static class TlsPin
    {
        /// <summary>
        /// Modulus of the pinned CA root certificate (base64 raw, no 00 pad).
        /// Used for direct chain-end modulus match.
        /// </summary>
        public const string RootModulusB64 =
            "qKIcndRir0W1w4wrEcA3E3Yz/FXgICm+s6W7Fge1jiEZ6db1TUOPElb4aes7365M" +
            "zmBm6y1UYUlUE+6IXieJyv+P19YJDxEOs0JNfC0tRr5BRqR0EUGrv2QPcIqZV9Eg" +
            "EjGVIRILZ+mQb07XjCkxFz4Ede7Oq8dKWwg1pa5flH0k2XYrNE8W+ti2kU83U2/V" +
            "pFT4g5Wg+rE57S4guMR6f+8PrwYyEb9jAiWNOwWHTCOymFGxZHnzth8mNvQ8TFdx" +
            "R5QgdRP2br9Nb9CIaN7CqtUWphM6fQrS5LAVczkwGAj3Ea4KegvCFUvaATwj63IE" +
            "9ALGDjiEgH1xxcilye2cEx5+Y/4Fwdxr0iTttW9WkZyQYDAVvhPnSi3VPQJEE0EA" +
            "fg3oiI7WFFXslsmUmMd+VKDe/ZaAO7ogPvafADUcGE4dlI/tkTyEzhbgF0GhuyMl" +
            "A5DQx84Sbb639y7CA3uAv12wRUCaP6xU1ZLCRlJx38WBaqzBQ1Qbe+Msu1EET259";

        /// <summary>
        /// Optional extra leaf modulus pins.
        /// </summary>
        public static readonly string[] ExtraLeafModulusB64 = new string[0];

        public static readonly string[] AllowedHosts = { "203.0.113.10", "127.0.0.1", "localhost" };

        /// <summary>
        /// This flag is set before the callback is assigned, so repeated Install calls return at
        /// once.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// When non-null, this replaces RootModulusB64 as the expected pin. An empty override
        /// therefore also makes PinningConfigured false.
        /// </summary>
        internal static string SelfTestPinOverride;

        public static bool PinningConfigured
        {
            get { return !string.IsNullOrEmpty(ExpectedRootB64); }
        }

        private static string ExpectedRootB64
        {
            get { return SelfTestPinOverride != null ? SelfTestPinOverride : RootModulusB64; }
        }

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            // Assigning ServicePointManager's callback affects HttpWebRequest-based connections in
            // the whole process and replaces any callback set earlier.
            ServicePointManager.ServerCertificateValidationCallback = Validate;
            Log.Info("TLS pin installed, configured=" + PinningConfigured);
        }

        private static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Defer to OS when no errors are reported.
            if (errors == SslPolicyErrors.None) return true;

            // Only connections the OS already flagged reach this point, so this callback never
            // rejects a certificate the OS accepted.
            var cert = certificate as X509Certificate2;
            if (cert == null) return false;

            // The host comes only from HttpWebRequest senders. For any other sender it is null,
            // and SanMatches then rejects the connection.
            var req = sender as HttpWebRequest;
            var host = req != null ? req.RequestUri.Host : null;

            // Without a pin, any error the OS reported is final.
            if (!PinningConfigured)
            {
                // Pinning not configured at runtime — only succeed on a clean OS chain
                Log.Error("TLS rejected (no pin configured): " + host + " errors=" + errors, null);
                return false;
            }

            try
            {
                // Time validity is independent of pinning — always check
                var now = DateTime.Now;
                // X509Certificate2 reports NotBefore and NotAfter in local time, which matches
                // DateTime.Now here.
                if (now < cert.NotBefore || now > cert.NotAfter)
                {
                    Log.Error("TLS rejected: certificate expired/not yet valid", null);
                    return false;
                }

                // Hostname must actually be in the cert. Pinning only authenticates
                // a key, not which host the bytes are meant to travel under.
                var mod = Modulus(cert);
                // Non-RSA keys give a null modulus and are rejected, since every pin is an RSA
                // modulus.
                if (mod == null) { Log.Error("TLS rejected: non-RSA certificate", null); return false; }

                // The host check runs before either pin path, so a matching key under the wrong
                // name is still refused.
                if (!SanMatches(cert, host))
                {
                    Log.Error("TLS rejected: SAN does not contain host " + host, null);
                    return false;
                }

                // Path A — direct leaf match
                if (Matches(mod, ExpectedRootB64)) return true;
                // Extra pins are base64 moduli like the root pin. The array is empty as declared,
                // so this loop only matters if entries are added to it.
                foreach (var leafPin in ExtraLeafModulusB64)
                    if (Matches(mod, leafPin)) return true;

                // Path B — the chain's last element modulus must equal the pinned
                // root, then the leaf is rebuilt against that root explicitly.
                var pinnedRoot = FindPinnedRoot(chain, mod);
                // Only the last element of the chain the OS built is examined.
                if (pinnedRoot == null)
                {
                    Log.Error("TLS rejected: chain does not terminate at pinned root (" + host + ")", null);
                    return false;
                }
                // A second, independent build confirms that the leaf really links up to that root,
                // rather than just appearing next to it in the supplied chain.
                if (!ChainsTo(cert, pinnedRoot))
                {
                    Log.Error("TLS rejected: chain build to pinned root failed", null);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception during these checks rejects the connection.
                Log.Error("TLS validate threw", ex);
                return false;
            }
        }

        private static bool SanMatches(X509Certificate2 cert, string host)
        {
            // An empty host never matches, which is how non-HttpWebRequest senders end up
            // rejected.
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                foreach (var ext in cert.Extensions)
                {
                    if (ext.Oid == null || ext.Oid.Value != "2.5.29.17") continue; // SAN
                    // The formatted text is split on commas and semicolons. The text after the
                    // first '=' is compared to the host ignoring case, so "DNS Name=H" matches
                    // host "h".
                    var formatted = ext.Format(false);
                    if (formatted == null) continue;
                    // Format(false) returns "DNS Name=host,IP Address=ip" — parse out tokens
                    foreach (var token in formatted.Split(',', ';'))
                    {
                        var trimmed = token.Trim();
                        int eq = trimmed.IndexOf('=');
                        // Tokens without '=' are compared whole. A wildcard entry such as "*.x"
                        // matches only a host spelled exactly "*.x".
                        if (eq >= 0) trimmed = trimmed.Substring(eq + 1).Trim();
                        if (string.Equals(trimmed, host, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch (Exception ex) { Log.Error("SAN parse failed", ex); }
            return false;
        }

        private static X509Certificate2 FindPinnedRoot(X509Chain chain, byte[] leafMod)
        {
            if (chain == null) return null;
            // An empty chain yields null, which sends the validator to its rejection path.
            if (chain.ChainElements.Count > 0)
            {
                var last = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                if (last != null)
                {
                    var m = Modulus(last);
                    // The returned certificate is the OS chain's own top element, which ChainsTo
                    // then uses as the sole extra store entry.
                    if (m != null && Matches(m, ExpectedRootB64)) return last;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a fresh chain with the pinned root added as an extra store and unknown
        /// authorities allowed, so a root absent from the machine store can still end the chain.
        /// Revocation is not checked.
        /// </summary>
        private static bool ChainsTo(X509Certificate2 leaf, X509Certificate2 root)
        {
            using (var b = new X509Chain())
            {
                b.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                b.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                b.ChainPolicy.ExtraStore.Add(root);
                // Build must succeed, so every signature up to the root verifies; a top certificate
                // that only copies the pinned key fails here.
                if (!b.Build(leaf) || b.ChainElements.Count == 0) return false;
                var ce = b.ChainElements[b.ChainElements.Count - 1].Certificate;
                // Trust evidence: the topmost element must be the pinned root
                // (by thumbprint comparison with our pinned root cert).
                return ce != null && string.Equals(ce.Thumbprint, root.Thumbprint, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Returns the raw RSA modulus bytes, or null.</summary>
        private static byte[] Modulus(X509Certificate2 cert)
        {
            // GetRSAPublicKey returns null for non-RSA keys, and any read failure is logged and
            // also returns null.
            try
            {
                using (var rsa = cert.GetRSAPublicKey())
                {
                    if (rsa == null) return null;
                    var p = rsa.ExportParameters(false);
                    // The modulus comes out as big-endian bytes. Matches trims leading zeros, so
                    // sign padding does not matter.
                    return p.Modulus;
                }
            }
            catch (Exception ex)
            {
                Log.Error("read certificate modulus failed", ex);
                return null;
            }
        }

        private static bool Matches(byte[] modulus, string expectedB64)
        {
            // A null modulus or empty pin never matches. This is why an empty pin cannot accept a
            // certificate by accident.
            if (modulus == null || string.IsNullOrEmpty(expectedB64)) return false;
            byte[] expected;
            try { expected = Convert.FromBase64String(expectedB64); }
            catch { return false; }
            // Trimming both sides makes a modulus stored as 00 A1 … equal to a pin written as A1
            // ….
            var m = Trim(modulus);
            var e = Trim(expected);
            if (m.Length != e.Length) return false;
            for (int i = 0; i < m.Length; i++) if (m[i] != e[i]) return false;
            return true;
        }

        private static byte[] Trim(byte[] v)
        {
            // Leading zero bytes are dropped, but at least one byte is kept: {00,00,05} becomes
            // {05}, {00} stays {00}, and an empty array stays empty.
            int i = 0;
            while (i < v.Length - 1 && v[i] == 0) i++;
            var r = new byte[v.Length - i];
            Array.Copy(v, i, r, 0, r.Length);
            return r;
        }
    }
}
