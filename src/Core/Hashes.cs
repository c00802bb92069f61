/*
 * Produces SHA-256 digests of byte arrays or whole files as lowercase hex, and checks whether a
 * string has the shape of such a digest. TrustResult carries the outcome of an update check: a
 * reason on failure, or the exact canonical string that was verified on success.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DllFix.Core
{
    public static class Hashes
    {
        public static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(data));
            }
        }

        public static string Sha256HexOfFile(string path)
        {
            // ComputeHash reads the stream to its end, and both objects are disposed together. A
            // missing or locked file throws from OpenRead straight to the caller.
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" writes two lowercase digits per byte, so 0x0A becomes "0a" and a 32-byte hash
            // becomes 64 characters.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static bool LooksLikeSha256(string s)
        {
            // Either letter case passes. UpdateCanonical lowercases the hash before signing, so
            // both spellings verify the same way.
            if (string.IsNullOrEmpty(s) || s.Length != 64) return false;
            foreach (var ch in s)
            {
                bool isHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!isHex) return false;
            }
            return true;
        }
    }

    public class TrustResult
    {
        public bool Ok;
        public string Reason = "";
        public string Canonical = "";
        /// <summary>
        /// Fail leaves Canonical empty and Pass leaves Reason empty, so neither field is ever null
        /// when built through these helpers.
        /// </summary>
        public static TrustResult Fail(string reason) { return new TrustResult { Ok = false, Reason = reason }; }
        public static TrustResult Pass(string canonical) { return new TrustResult { Ok = true, Canonical = canonical }; }
    }
}
