/*
 * Derives an anonymous install id by SHA-256 hashing the machine GUID joined with a fixed salt,
 * returns the full hex or its first 16 characters, and returns "unknown" if anything throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace DllFix.Core
{
    public static class InstallId
    {
        // 16 hex chars (64 bits) is plenty for "distinct install" without
        // being a fingerprint.
        private const string Salt = "dllsmith-1.4-anon";

        public static string Salted(bool full)
        {
            try
            {
                string raw = SystemProbe.MachineGuid() + "|" + Salt;
                string sha = Hashes.Sha256Hex(Encoding.UTF8.GetBytes(raw));
                return full ? sha : sha.Substring(0, 16);
            }
            catch { return "unknown"; }
        }
    }
}
