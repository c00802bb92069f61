/*
 * Checks an RSA-SHA256 signature over the UTF-8 bytes of a canonical string, with the key given as
 * base64 modulus and exponent. Every failure, including bad base64 or a malformed key, ends in
 * false rather than an exception, so callers only branch on the result.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DllFix.Core
{
    public static class RsaVerify
    {
        /// <summary>RSA-SHA256 verification of canonical bytes (UTF-8) with PKCS#1 v1.5 padding.</summary>
        public static bool VerifySha256(string modulusB64, string exponentB64, string message, byte[] signature)
        {
            // Empty signatures fail before any decoding or key import is attempted.
            if (signature == null || signature.Length == 0) return false;
            if (string.IsNullOrEmpty(modulusB64) || string.IsNullOrEmpty(exponentB64)) return false;
            try
            {
                var p = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(modulusB64),
                    Exponent = Convert.FromBase64String(exponentB64),
                };
                // A null message makes GetBytes throw, and the catch below turns that into false.
                var data = Encoding.UTF8.GetBytes(message);
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(p);
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                Log.Error("signature verify threw", ex);
                return false;
            }
        }
    }
}
