/*
 * Wraps all outbound HTTP for the client. Platform calls go through Post, which encrypts the JSON
 * body with AES-CBC under the static key, puts a fresh IV in front, and decrypts the Base64 reply
 * the same way. Read-only GETs go through GetRaw and GetRawWithHeaders, which first pass every URL
 * through IsFetchableUrl and return an empty string instead of throwing. Candidates combines
 * these: it builds a list of oss keys, asks the configured server's resolver, then the platform
 * endpoint, then falls back to the catalog URL, dropping duplicates and unfetchable addresses. The
 * static constructor runs before any member, so the key and the TLS setting are fixed for the
 * whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DllFix.Core
{
    /// <summary>
    /// Thin client for the AES-encrypted platform endpoints (oss-download-url) and small read-only GETs.
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// Post builds the request URL by plain concatenation with the endpoint name, so the
        /// trailing slash here is what separates the path from a name such as oss-download-url.
        /// </summary>
        private const string Host = "https://service.example/api/v1/dllfix/";
        /// <summary>
        /// Shared by the small metadata calls (Ping, the default GetRaw and the resolver lookups in
        /// Candidates), and applied to both the response timeout and the read/write timeout.
        /// </summary>
        public const int MetaTimeoutMs = 4000;
        public const int ProbeTimeoutMs = 5000;
        /// <summary>
        /// Shared by Encrypt and Decrypt. Aes.Key accepts only 16, 24 or 32 bytes, so the encoded
        /// key string must produce one of those lengths or every encrypted call throws.
        /// </summary>
        private static readonly byte[] Key;

        static ApiClient()
        {
            Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
            // Forces TLS 1.2 for every HttpWebRequest in the process, because .NET Framework 4.5
            // does not enable it by default. The empty catch keeps type initialization from
            // failing where the setting can't be applied. Without it, every ApiClient member would
            // throw TypeInitializationException.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
        }

        // ---------------- crypto ----------------

        private static string Encrypt(string json)
        {
            using (Aes a = Aes.Create())
            {
                a.Key = Key;
                // A new random IV for each call means identical JSON bodies encrypt to different
                // output.
                a.GenerateIV();
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV goes first in clear, so the wire format is Base64(IV[16] followed by
                    // ciphertext), which matches the split in Decrypt.
                    ms.Write(a.IV, 0, a.IV.Length);
                    // Disposing the writer and the CryptoStream at the end of this using flushes
                    // the final PKCS7 block. ToArray must come after that, or the last block would
                    // be missing.
                    using (CryptoStream cs = new CryptoStream(ms, a.CreateEncryptor(), CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs)) sw.Write(json);
                    // MemoryStream.ToArray still works after the CryptoStream has closed ms.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt. For example, a payload that decodes to 48 bytes gives a 16-byte IV and
        /// a 32-byte body of two AES blocks. Bad Base64 or a padding error from the wrong key
        /// throws, and Post catches that.
        /// </summary>
        private static string Decrypt(string b64)
        {
            byte[] all = Convert.FromBase64String(b64);
            byte[] iv = new byte[16];
            byte[] body = new byte[all.Length - 16];
            Array.Copy(all, 0, iv, 0, 16);
            Array.Copy(all, 16, body, 0, body.Length);
            using (Aes a = Aes.Create())
            {
                a.Key = Key; a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7; a.IV = iv;
                using (MemoryStream ms = new MemoryStream(body))
                using (CryptoStream cs = new CryptoStream(ms, a.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs)) return sr.ReadToEnd();
            }
        }

        // ---------------- telemetry (opt-in) ----------------

        /// <summary>
        /// Anonymous ping (salted install id + version), only when Config.Telemetry is on.
        /// </summary>
        public static void Ping()
        {
            // Does nothing unless the user opted in and a server URL is configured. Exceptions
            // from the request itself are not caught here, so they reach the caller.
            if (!Config.Telemetry) return;
            string server = Config.ServerUrl;
            if (String.IsNullOrEmpty(server)) return;
            // The form carries only the 16-character salted id (Salted(false)), the version string
            // and anon=1. Each value is escaped so it can't break the form encoding.
            string form = "machine=" + Uri.EscapeDataString(InstallId.Salted(false))
                + "&version=" + Uri.EscapeDataString(AppInfo.Version) + "&anon=1";
            byte[] data = Encoding.UTF8.GetBytes(form);
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(server + "/api/v1/ping");
            r.Method = "POST";
            r.ContentType = "application/x-www-form-urlencoded";
            r.Timeout = MetaTimeoutMs;
            r.ReadWriteTimeout = MetaTimeoutMs;
            r.UserAgent = "DllSmith/" + AppInfo.Version;
            r.ContentLength = data.Length;
            // Bypasses the system proxy, as GetRaw does.
            r.Proxy = null;
            using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            // The response body is read and thrown away. Only a completed round trip matters.
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                sr.ReadToEnd();
        }

        // ---------------- direct read-only GET (timeout-bounded) ----------------

        public static string GetRaw(string url) { return GetRaw(url, MetaTimeoutMs); }
        /// <summary>
        /// Every failure collapses to an empty string: policy rejection, a redirect, timeout, or an
        /// HTTP error status (GetResponse throws WebException for these). Callers therefore test
        /// with IsNullOrEmpty instead of catching. Logged URLs pass through SafeUrl so query tokens
        /// stay out of the log.
        /// </summary>
        public static string GetRaw(string url, int timeoutMs)
        {
            if (!IsFetchableUrl(url)) { Log.Info("GET rejected (scheme/host policy): " + SafeUrl(url)); return String.Empty; }
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "GET";
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                r.UserAgent = "DllSmith/" + AppInfo.Version;
                r.Proxy = null;  // system proxy can hang on some networks
                using (HttpWebResponse resp = GetResponseNoRedirect(r))
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (Exception e)
            {
                Log.Info("GET failed: " + SafeUrl(url) + " | " + e.Message);
                return String.Empty;
            }
        }

        /// <summary>GET returning the response headers too (used for ETag caching).</summary>
        public static string GetRawWithHeaders(string url, int timeoutMs, out Dictionary<string, string> headers)
        {
            // Created before any check, so the out parameter is never null, even on rejection or
            // failure. Header names are looked up ignoring case.
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!IsFetchableUrl(url)) return String.Empty;
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "GET";
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                r.UserAgent = "DllSmith/" + AppInfo.Version;
                r.Proxy = null;
                using (HttpWebResponse resp = GetResponseNoRedirect(r))
                {
                    // Copies each header. Null keys are skipped, and an exception on one header is
                    // swallowed so it cannot lose the body.
                    foreach (string k in resp.Headers.AllKeys)
                        if (k != null) try { headers[k] = resp.Headers[k]; } catch { }
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Log.Info("GET(header) failed: " + SafeUrl(url) + " | " + e.Message);
                return String.Empty;
            }
        }

        /// <summary>
        /// Sends the request without following redirects, which could lead past IsFetchableUrl; a
        /// redirect answer throws WebException, as an HTTP error status does.
        /// </summary>
        public static HttpWebResponse GetResponseNoRedirect(HttpWebRequest r)
        {
            r.AllowAutoRedirect = false;
            HttpWebResponse resp = (HttpWebResponse)r.GetResponse();
            if ((int)resp.StatusCode < 300) return resp;
            resp.Close();
            throw new WebException("redirect refused: HTTP " + (int)resp.StatusCode);
        }

        /// <summary>
        /// URL-fetch policy: must be an absolute http/https URL that does not
        /// point at a private / link-local / loopback host. UNC paths are rejected.
        /// </summary>
        public static bool IsFetchableUrl(string url)
        {
            if (String.IsNullOrEmpty(url)) return false;
            if (url.StartsWith("\\\\", StringComparison.Ordinal)) return false;  // UNC
            // Relative strings fail here. A Windows path such as C:\x does parse, but as a file
            // URI, and the scheme check below refuses it.
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;          // relative / unparseable
            if (!String.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
            return !IsPrivateHost(u.Host);
        }

        /// <summary>True for an empty host, localhost, RFC1918 (10/8, 172.16/12, 192.168/16),
        /// link-local (169.254/16), loopback (127/8, ::1), 0/8 and IPv6 link-local.
        /// Hostnames are matched as-is; DNS is not consulted here.</summary>
        public static bool IsPrivateHost(string host)
        {
            if (String.IsNullOrEmpty(host)) return true;
            if (String.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                // GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6, which picks the branch
                // below.
                byte[] b = ip.GetAddressBytes();
                if (b.Length == 4)
                {
                    if (b[0] == 10) return true;                         // 10.0.0.0/8
                    if (b[0] == 127) return true;                        // 127.0.0.0/8
                    if (b[0] == 169 && b[1] == 254) return true;         // 169.254.0.0/16 (IMDS etc.)
                    // The second-octet range 16–31 is exactly the /12. For example, 172 with
                    // second octet 20 is private, while second octet 32 is not.
                    if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
                    if (b[0] == 192 && b[1] == 168) return true;         // 192.168.0.0/16
                    if (b[0] == 0) return true;                          // 0.0.0.0/8
                }
                else if (b.Length == 16)
                {
                    if (ip.Equals(IPAddress.IPv6Loopback)) return true;
                    if (ip.IsIPv6LinkLocal) return true;
                }
            }
            // Any other hostname or address counts as public.
            return false;
        }

        /// <summary>Safe-to-log form of a URL: drops the query string (token / sig
        /// may be embedded there) and caps length.</summary>
        public static string SafeUrl(string url)
        {
            if (String.IsNullOrEmpty(url)) return "";
            // Everything from the first '?' is replaced by a marker. For example, a URL ending in
            // f.dll?sig=abc is logged ending in f.dll?<redacted>.
            int q = url.IndexOf('?');
            string head = q > 0 ? url.Substring(0, q) + "?<redacted>" : url;
            // The 200-character cap applies after redaction, and a trailing ellipsis marks
            // truncation.
            return head.Length > 200 ? head.Substring(0, 200) + "…" : head;
        }

        /// <summary>
        /// POST an encrypted JSON body (no GET params). Used for oss-download-url.
        /// </summary>
        private static string Post(string api, string plainJson)
        {
            try
            {
                // The URL is Host plus the endpoint name. The body is the Base64 text of the
                // encrypted JSON, sent as text/plain, so nothing travels in the query string.
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Host+api);
                r.Method = "POST";
                r.ContentType = "text/plain";
                // 20 seconds, longer than the metadata timeout used by GetRaw.
                r.Timeout = 20000;
                r.UserAgent = "DllSmith/" + AppInfo.Version;
                byte[] data = Encoding.UTF8.GetBytes(Encrypt(plainJson));
                r.ContentLength = data.Length;
                using (Stream s = r.GetRequestStream()) s.Write(data,0,data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Decrypt(sr.ReadToEnd());
            }
            catch (Exception e)
            {
                Log.Info("api "+api+" failed: "+e.Message);
                return string.Empty;
            }
        }

        /// <summary>oss_key -> signed http URL</summary>
        public static string OssDownloadUrl(string ossKey)
        {
            if (string.IsNullOrEmpty(ossKey)) return string.Empty;
            // Quote escapes the key so the body stays valid JSON. For example, a key containing
            // a"b is sent as "a\"b".
            string body = "{\"oss_key\":" + Quote(ossKey) + "}";
            string raw = Post("oss-download-url", body);
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            Dictionary<string,object> d = Json.Parse(raw) as Dictionary<string,object>;
            if (d == null) return string.Empty;
            // Reads download_url, with DownloadUrl accepted as an alternative field name.
            return Json.GetString(d,"download_url","DownloadUrl");
        }

        /// <summary>
        /// Candidate package URLs for one catalog row, in order:
        ///   1. Server /api/v1/oss-url resolver (at most two results) for each oss key.
        ///   2. Platform oss-download-url for each oss key.
        ///   3. The catalog's own Download URL.
        /// Oss keys are the explicit item.OssKey followed by keys derived from the
        /// Download URL. Every URL must pass IsFetchableUrl.
        /// </summary>
        public static List<string> Candidates(CatalogItem item)
        {
            List<string> o = new List<string>();
            if (item == null) return o;

            List<string> ossKeys = new List<string>();
            // The explicit key is trimmed and always comes first. Derived keys are appended only
            // if not already present, so order is explicit key first, then derivation order.
            if (!String.IsNullOrEmpty(item.OssKey)) ossKeys.Add(item.OssKey.Trim());
            foreach (string k in DeriveOssKeys(item.Download))
                if (!ossKeys.Contains(k)) ossKeys.Add(k);

            string server = Config.ServerUrl;
            if (!String.IsNullOrEmpty(server))
            {
                foreach (string ok in ossKeys)
                {
                    // The cap counts the whole list, which is empty before this loop. So at most
                    // two resolver URLs are gathered in total, and the remaining keys are skipped
                    // for this stage.
                    if (o.Count >= 2) break;
                    try
                    {
                        // GetRaw applies the fetch policy to the server URL itself, so a server
                        // configured on a private host yields nothing here. The key is escaped
                        // into the query.
                        string raw = GetRaw(server + "/api/v1/oss-url?key=" + Uri.EscapeDataString(ok), MetaTimeoutMs);
                        if (String.IsNullOrEmpty(raw)) continue;
                        Dictionary<string, object> d = Json.Parse(raw) as Dictionary<string, object>;
                        string u = d == null ? null : Json.GetString(d, "url", "download_url");
                        // Each returned URL must pass the same policy and is de-duplicated by
                        // exact string match against earlier candidates.
                        if (!String.IsNullOrEmpty(u) && IsFetchableUrl(u) && !o.Contains(u)) o.Add(u);
                    }
                    catch { }
                }
            }

            // This stage has no cap and runs even when the resolver already supplied URLs. One
            // item can therefore cause one encrypted POST per key.
            foreach (string ok in ossKeys)
            {
                try
                {
                    string u = OssDownloadUrl(ok);  // platform API
                    if (!String.IsNullOrEmpty(u) && IsFetchableUrl(u) && !o.Contains(u)) o.Add(u);
                }
                catch (Exception exc)
                {
                    Log.Info("oss key failed: " + ok + " | " + exc.Message);
                }
            }

            // The catalog's own URL is appended last, only if it passes the policy and is not
            // already in the list.
            if (!String.IsNullOrEmpty(item.Download) && IsFetchableUrl(item.Download) && !o.Contains(item.Download))
                o.Add(item.Download);

            return o;
        }

        /// <summary>Legacy single-URL overload (CatalogUrl only).</summary>
        public static List<string> Candidates(string catalogUrl)
        {
            // Wraps the bare URL in an item, so the only oss keys are those DeriveOssKeys builds
            // from it, and the URL itself is the final candidate.
            return Candidates(new CatalogItem { Download = catalogUrl });
        }

        /// <summary>
        /// Derive oss_key guesses from the DLL download URL path
        /// (/DLL/name.dll → name.dll_encrypt, DLL/name.dll_encrypt, name.dll).
        /// </summary>
        private static List<string> DeriveOssKeys(string download)
        {
            List<string> o = new List<string>();
            if (String.IsNullOrEmpty(download)) return o;
            string path;
            // new Uri throws on relative or malformed input, and that case yields no keys.
            // AbsolutePath keeps percent-escapes.
            try { path = new Uri(download).AbsolutePath; }
            catch { return o; }
            // Worked example for a path of /DLL/foo.dll: file becomes foo.dll, withEnc becomes
            // foo.dll_encrypt and underDll becomes DLL/foo.dll_encrypt. The result is those two
            // plus foo.dll. The Replace is case-sensitive, so a /dll/ folder is left in place.
            string file = path.Replace("/DLL/", "/").TrimStart('/');
            string withEnc = file.EndsWith("_encrypt", StringComparison.OrdinalIgnoreCase)
                ? file : file + "_encrypt";
            // full path (keeps the DLL/ folder) with the _encrypt suffix
            string underDll = path.TrimStart('/').EndsWith("_encrypt", StringComparison.OrdinalIgnoreCase)
                ? path.TrimStart('/') : path.TrimStart('/') + "_encrypt";
            string unencrypted = file;  // no _encrypt suffix
            o.Add(withEnc);
            // These checks drop duplicates. For a path of /x/foo.dll, underDll equals withEnc
            // (x/foo.dll_encrypt), so only that key and x/foo.dll are returned.
            if (underDll != withEnc) o.Add(underDll);
            if (unencrypted != withEnc && unencrypted != underDll) o.Add(unencrypted);
            return o;
        }

        /// <summary>
        /// Wraps the string in double quotes and puts a backslash before each '"' and '\\'. Every
        /// other character is copied unchanged.
        /// </summary>
        private static string Quote(string s)
        {
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\');
                b.Append(c);
            }
            b.Append('"');
            return b.ToString();
        }
    }
}
