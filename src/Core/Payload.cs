/*
 * Turns a packaged replacement file into plaintext in place, but only when its content is not
 * already plain. Normalize first asks LooksPlain, which reads up to eight leading bytes and
 * matches known signatures; XML and RIFF count only when the target extension is .msc or .dls.
 * Other files must fit the size rule before they are decrypted into a .dec sibling. That output is
 * checked again, and only then is the original renamed to .enc and the decrypted file given the
 * original name. SealForSelfTest writes the same layout, so the round trip can be exercised.
 */
using System;
using System.IO;

namespace DllFix.Core
{
    /// <summary>
    /// Outcome of payload normalization. Encrypted layout: AES-CBC with the UTF-8 key bytes,
    /// file = 16-byte IV || ciphertext (no padding); the content, not the file name, decides whether to decrypt.
    /// </summary>
    public enum PayloadResult { AlreadyPlain, Decrypted, Failed, NotEncryptable, UnknownFormat }

    /// <summary>
    /// Decides whether a payload needs decryption by its content rather than its file name.
    /// Plain MZ/7z/PK/OLE2 (and XML for .msc, RIFF for .dls) pass through untouched;
    /// anything else must be 16*N bytes (IV plus at least one block) and decrypt to a recognized format.
    /// </summary>
    public static class Payload
    {
        /// <summary>
        /// Normalize and SealForSelfTest share this key. Its UTF-8 byte length sets the AES key
        /// size, and the Key setter accepts only 16, 24 or 32 bytes.
        /// </summary>
        private static readonly byte[] Key = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER_KEY0");

        /// <summary>True when the file already holds a plaintext payload we recognize — signature or structured format.</summary>
        public static bool LooksPlain(string path)
        {
            // The target is the file itself, so XML or RIFF content counts as plain only when the
            // file's own name ends in .msc or .dls.
            return LooksPlain(path, path);
        }

        // XML and RIFF documents count as plain only for target types that use them (.msc / .dls).
        public static bool LooksPlain(string path, string targetPath)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    byte[] m = new byte[8];
                    int r = fs.Read(m, 0, m.Length);
                    // An empty or one-byte file is never plain. Bytes that were not read stay
                    // zero, so the four-byte RIFF test cannot match a shorter file.
                    if (r < 2) return false;
                    if (m[0] == 0x4D && m[1] == 0x5A) return true;        // PE: MZ
                    if (m[0] == 0x37 && m[1] == 0x7A) return true;        // 7z
                    if (m[0] == 0x50 && m[1] == 0x4B) return true;        // ZIP: PK
                    if (m[0] == 0xD0 && m[1] == 0xCF) return true;        // OLE2 compound
                    // The extension of the target, not of the payload, decides whether XML or RIFF
                    // content is accepted.
                    string ext = TargetExtension(targetPath);
                    if (m[0] == 0x3C && m[1] == 0x3F && r >= 5 && m[2] == 0x78 && m[3] == 0x6D && m[4] == 0x6C) return ext == ".msc";
                    if (m[0] == 0x52 && m[1] == 0x49 && m[2] == 0x46 && m[3] == 0x46) return ext == ".dls"; // RIFF
                    return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// If GetExtension throws on invalid characters, the result is empty, and XML or RIFF
        /// content is then not treated as plain.
        /// </summary>
        private static string TargetExtension(string targetPath)
        {
            try
            {
                if (string.IsNullOrEmpty(targetPath)) return "";
                return Path.GetExtension(targetPath).ToLowerInvariant();
            }
            catch { return ""; }
        }

        // Compat shell for callers that expect a true/false result.
        public static bool Normalize(string path)
        {
            // Only Decrypted and AlreadyPlain map to true. NotEncryptable, UnknownFormat and
            // Failed all map to false.
            var r = Normalize(path, path);
            return r == PayloadResult.Decrypted || r == PayloadResult.AlreadyPlain;
        }

        public static PayloadResult Normalize(string path, string targetPath)
        {
            if (!File.Exists(path)) return PayloadResult.Failed;
            if (LooksPlain(path, targetPath)) return PayloadResult.AlreadyPlain;
            var fi = new FileInfo(path);
            // The file must be longer than 32 bytes and its length minus the 16-byte IV must be a
            // multiple of 16. For example, 48 bytes passes, while 32 and 50 bytes are refused.
            if (fi.Length <= 32 || (fi.Length - 16) % 16 != 0)
            {
                Log.Info("payload not decryptable (size " + fi.Length + "): " + Path.GetFileName(path));
                return PayloadResult.NotEncryptable;
            }
            // Writing to a side file leaves the original untouched until the decrypted output has
            // been checked.
            string tmp = path + ".dec";
            try
            {
                using (var src = File.OpenRead(path))
                {
                    byte[] iv = new byte[16];
                    // Read may return fewer bytes than requested, hence the loop. A file that ends
                    // early throws, and the catch below turns that into Failed.
                    int rr = 0; while (rr < 16) { int n = src.Read(iv, rr, 16 - rr); if (n <= 0) throw new EndOfStreamException(); rr += n; }
                    using (var aes = System.Security.Cryptography.Aes.Create())
                    {
                        aes.Key = Key; aes.IV = iv;
                        aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                        // With no padding removed, the output is exactly as long as the
                        // ciphertext, so zero bytes added when sealing stay at the end.
                        aes.Padding = System.Security.Cryptography.PaddingMode.None;
                        using (var cs = new System.Security.Cryptography.CryptoStream(src, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read))
                        using (var dst = File.Create(tmp))
                        {
                            byte[] buf = new byte[1024 * 1024]; int n;
                            while ((n = cs.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                        }
                    }
                }
                // Never replace the file with plaintext of an unrecognized format.
                if (!LooksPlain(tmp, targetPath))
                {
                    try { File.Delete(tmp); } catch { }
                    Log.Error("decrypt produced unknown format（已中止，未落盘）: " + Path.GetFileName(path) + " target=" + Path.GetFileName(targetPath ?? ""), null);
                    return PayloadResult.UnknownFormat;
                }
                // An older .enc file is deleted first because File.Move fails when the destination
                // exists. The original moves aside before the decrypted file takes its name.
                string backup = path + ".enc";
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(path, backup);
                File.Move(tmp, path);
                Log.Info("decrypted payload: " + Path.GetFileName(path));
                return PayloadResult.Decrypted;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the moves, ends as Failed after the .dec file
                // is removed.
                Log.Error("payload decrypt failed: " + Path.GetFileName(path), ex);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return PayloadResult.Failed;
            }
        }

        // Self-test: produce a ciphertext in the encrypted payload format from plaintext.
        public static void SealForSelfTest(string plainPath, string outPath)
        {
            byte[] data = File.ReadAllBytes(plainPath);
            // Zero bytes fill the data up to a whole block, which matches PaddingMode.None. For
            // example, 100 bytes gets 12 bytes of padding and becomes 112, while 96 bytes gets
            // none.
            int pad = (16 - data.Length % 16) % 16;
            if (pad > 0) { byte[] padded = new byte[data.Length + pad]; Array.Copy(data, padded, data.Length); data = padded; }
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                // Each seal uses a fresh random IV.
                aes.Key = Key; aes.GenerateIV();
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.None;
                using (var dst = File.Create(outPath))
                {
                    // The IV is written ahead of the ciphertext, which is where Normalize reads it
                    // back from.
                    dst.Write(aes.IV, 0, 16);
                    using (var cs = new System.Security.Cryptography.CryptoStream(dst, aes.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                        cs.Write(data, 0, data.Length);
                }
            }
        }
    }
}
