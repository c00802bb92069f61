/*
 * Checks for, downloads and launches program updates in a fixed order. CheckEx asks the configured
 * server, parses the JSON into an UpdateInfo and passes it through UpdateTrust.VerifyUpdateRecord,
 * recording any rejection on the record. Download accepts only a trusted record with an https URL
 * and a well-formed SHA-256. It streams the file to a version-derived name in the temp folder and
 * deletes it if the hash does not match. RunInstaller recomputes that path from the same record,
 * re-hashes the file and only then launches it, so Download must have succeeded for the same
 * UpdateInfo first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DllFix.Core
{
    /// <summary>
    /// Plain record filled by CheckEx from the server's JSON. The field defaults (empty strings,
    /// Channel "stable") are overwritten there with whatever Json.GetString returns.
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate;
        public bool Mandatory;
        /// <summary>True when no reject reason was recorded for this record.</summary>
        public bool Trusted { get { return String.IsNullOrEmpty(RejectReason); } }
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
        public string Channel = "stable";
        public string Sig = "";
        public string Kid = "";
        public string PublishedAt = "";
        /// <summary>
        /// Set by CheckEx after a failed trust check. Download and RunInstaller refuse any record
        /// where it is non-empty, through Trusted.
        /// </summary>
        public string RejectReason = "";
    }

    public static class UpdateService
    {
        /// <summary>
        /// Ask the update server. Returns null when there is no update or the
        /// server can't be used; a record that fails the trust check comes back
        /// with RejectReason set and must not be offered for download.
        /// </summary>
        public static UpdateInfo Check(string currentVersion)
        {
            string reason;
            // The reason is discarded, but a rejected record is still returned non-null. Callers
            // must test Trusted before offering it.
            return CheckEx(currentVersion, out reason);
        }

        /// <summary>Like Check, but surfaces the rejection reason so callers can
        /// report it.</summary>
        public static UpdateInfo CheckEx(string currentVersion, out string rejectReason)
        {
            rejectReason = "";
            string baseUrl = Config.ServerUrl;
            // Without a configured server, returns null with a reason and makes no network call.
            if (String.IsNullOrEmpty(baseUrl)) { rejectReason = "未配置目录服务"; return null; }

            // An http server is used only when the config explicitly allows it. Otherwise the
            // check stops with a reason before any request.
            if (!UpdateTrust.IsHttps(baseUrl) && !Config.AllowInsecureServer)
            {
                rejectReason = "目录服务地址不是 HTTPS（config.json），已进入离线模式";
                Log.Info("update skipped: insecure server " + ApiClient.SafeUrl(baseUrl));
                return null;
            }

            // Version and channel are escaped into the query. GetRaw also applies the private-host
            // policy and turns any failure into an empty string, which is handled next.
            string response = ApiClient.GetRaw(baseUrl + "/api/v1/update?version="
                + Uri.EscapeDataString(currentVersion) + "&channel="
                + Uri.EscapeDataString(Config.Channel));
            if (String.IsNullOrEmpty(response)) { rejectReason = "无法联系更新服务器"; return null; }

            try
            {
                Dictionary<string, object> root = Json.Parse(response) as Dictionary<string, object>;
                if (root == null) { rejectReason = "更新响应不是合法 JSON"; return null; }
                UpdateInfo info = new UpdateInfo();
                object up;
                // update and mandatory count as true only for a real JSON boolean. For example,
                // the string "true" or the number 1 reads as false.
                info.HasUpdate = root.TryGetValue("update", out up) && up is bool && (bool)up;
                info.Version = Json.GetString(root, "version");
                info.Url = Json.GetString(root, "url");
                info.Sha256 = Json.GetString(root, "sha256");
                info.Notes = Json.GetString(root, "notes");
                info.Channel = Json.GetString(root, "channel");
                // An empty channel in the reply falls back to the configured channel.
                if (String.IsNullOrEmpty(info.Channel)) info.Channel = Config.Channel;
                info.Sig = Json.GetString(root, "sig", "signature");
                info.Kid = Json.GetString(root, "kid");
                info.PublishedAt = Json.GetString(root, "published_at");
                object m;
                info.Mandatory = root.TryGetValue("mandatory", out m) && m is bool && (bool)m;
                // No update means null even when other fields were present. The trust check runs
                // only for records that offer an update.
                if (!info.HasUpdate) return null;

                // Trust gate.
                TrustResult tr = UpdateTrust.VerifyUpdateRecord(info);
                if (!tr.Ok)
                {
                    // Both the record and the out parameter carry the same reason text.
                    info.RejectReason = tr.Reason;
                    rejectReason = tr.Reason;
                    Log.Error("update record rejected: " + tr.Reason, null);
                    return info;  // return the record so the UI can explain clearly
                }

                Log.Info("update available v" + info.Version + " mandatory=" + info.Mandatory
                    + " kid=" + info.Kid);
                return info;
            }
            catch (Exception e)
            {
                // Any parse or field-reading exception yields null with a reason, never a partial
                // record.
                Log.Error("update check failed", e);
                rejectReason = "更新响应解析失败";
                return null;
            }
        }

        /// <summary>Download the update installer to %TEMP%; reports progress 0..100. Returns true when downloaded and verified.</summary>
        public static bool Download(UpdateInfo info, Action<int, long, long> progress)
        {
            return Download(info, progress, CancellationToken.None);
        }

        /// <summary>
        /// Three gates run before any network use: a trusted record, an https URL, and a hash
        /// accepted by LooksLikeSha256. Any failure returns false with a log line.
        /// </summary>
        public static bool Download(UpdateInfo info, Action<int, long, long> progress, CancellationToken token)
        {
            if (info == null || !info.Trusted)
            {
                Log.Error("download refused: " + (info == null ? "null record" : info.RejectReason), null);
                return false;
            }
            if (!UpdateTrust.IsHttps(info.Url))
            {
                Log.Error("download refused: non-https url " + ApiClient.SafeUrl(info.Url), null);
                return false;
            }
            if (!Hashes.LooksLikeSha256(info.Sha256))
            {
                Log.Error("download refused: invalid sha256", null);
                return false;
            }

            try
            {
                // The file name depends only on the version, and File.Create truncates an existing
                // file. Repeated downloads of the same version therefore overwrite one another.
                string tmp = TempPackagePath(info);
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(info.Url);
                r.UserAgent = "DllSmith/" + AppInfo.Version;
                r.Timeout = 15000;
                r.ReadWriteTimeout = 60000;
                r.AllowAutoRedirect = false;   // a redirect must not downgrade to http
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = File.Create(tmp))
                {
                    // ContentLength is -1 when the server sends none. In that case pct stays 0
                    // throughout, and only the final call reports 100.
                    long total = resp.ContentLength;
                    byte[] buffer = new byte[64 * 1024];
                    long done = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked only after a read returns, so a stalled read can
                        // hold for up to the 60-second ReadWriteTimeout. The output is closed
                        // first because its open handle would make File.Delete fail.
                        if (token.IsCancellationRequested)
                        {
                            output.Close();
                            TryDelete(tmp);
                            return false;
                        }
                        output.Write(buffer, 0, read);
                        done += read;
                        if (progress != null)
                        {
                            // The multiplication is done in long before dividing. For example,
                            // 32768 of 65536 bytes gives 50.
                            int pct = total > 0 ? (int)(done * 100L / total) : 0;
                            progress(pct, done, total);
                        }
                    }
                }
                // A final 100 with zero byte counts is always reported once the stream ends,
                // before hashing.
                if (progress != null) progress(100, 0, 0);

                // Integrity gate — refuse a file that doesn't match the record's hash.
                string actual = Hashes.Sha256HexOfFile(tmp);
                // The record's hash is lower-cased and compared ordinally with the computed hash.
                // On mismatch the file is deleted, so RunInstaller finds nothing to launch.
                if (!String.Equals(actual, info.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
                {
                    Log.Error("update sha256 mismatch: got " + actual + " want " + info.Sha256, null);
                    TryDelete(tmp);
                    return false;
                }

                Log.Info("update downloaded & verified: " + Path.GetFileName(tmp));
                return true;
            }
            catch (Exception e) { Log.Error("update download failed", e); return false; }
        }

        private static string TempPackagePath(UpdateInfo info)
        {
            string safe = SafeVersion(info.Version);
            string name = "DllSmith-" + safe + ".exe";
            return Path.Combine(Path.GetTempPath(), name);
        }

        /// <summary>
        /// Keeps letters, digits and dots and turns every other character into '_', so a
        /// server-supplied version cannot add path separators. For example, 1.5/../x becomes
        /// 1.5_.._x.
        /// </summary>
        private static string SafeVersion(string v)
        {
            if (String.IsNullOrEmpty(v)) return "unknown";
            StringBuilder sb = new StringBuilder();
            foreach (char c in v)
                sb.Append(char.IsLetterOrDigit(c) || c == '.' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Re-verifies the downloaded file's SHA256 against the record
        /// immediately before launching it.
        /// </summary>
        public static bool RunInstaller(UpdateInfo info)
        {
            if (info == null || !info.Trusted)
            {
                Log.Error("installer refused: " + (info == null ? "null record" : info.RejectReason), null);
                return false;
            }
            try
            {
                // Rebuilds the path from the record's version, so this must be the same record
                // that Download used.
                string tmp = TempPackagePath(info);
                if (!File.Exists(tmp)) { Log.Error("run installer: file missing", null); return false; }
                string actual = Hashes.Sha256HexOfFile(tmp);
                if (!String.Equals(actual, info.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
                {
                    Log.Error("run installer refused: file changed after verify", null);
                    return false;
                }
                Log.Info("launch installer: " + Path.GetFileName(tmp) + " verified sha256=" + actual);
                // UseShellExecute lets the shell start the .exe. The method returns once the
                // process is started and does not wait for it.
                Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
                return true;
            }
            catch (Exception e) { Log.Error("update run failed", e); return false; }
        }

        public static void TryDelete(string file)
        {
            // Both a missing file and a failed delete are ignored.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }
}
