/*
 * Repairs catalog rows one after another. A row first passes the catalog trust gate, then is
 * downloaded from the first candidate address that completes (into a folder of its ARCH under the
 * download folder), checked against its signed hash, and installed by kind: a file is made usable
 * (Payload), checked by PathGuard, backed up and copied over its target; a package has its MATCH
 * member taken out first; an installer is run and waited for. A rehearsal writes into a scratch
 * folder and touches nothing real, and a dry run does every step but the write and the installer
 * run. Every change of a row goes through Post, so a window can apply it on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace DllFix.Core
{
    public class RepairEngine
    {
        public bool DryRun { get; set; }
        public bool DownloadOnly { get; set; }
        /// <summary>Null means no catalog gate (the self-checks).</summary>
        public CatalogTrust Trust { get; set; }
        /// <summary>When set, files land here under their target's name instead of on the target.</summary>
        public string RehearseDir { get; set; }
        /// <summary>Runs each change of a row; null runs it inline.</summary>
        public Action<Action> Post { get; set; }
        public event Action<int, int> Overall;
        public event Action<CatalogItem, int, string> ItemProgress;
        public int Success { get; private set; }
        public int Failed { get; private set; }

        public void Run(List<CatalogItem> items, CancellationToken token)
        {
            Success = 0; Failed = 0;
            int done = 0;
            foreach (CatalogItem it in items)
            {
                if (token.IsCancellationRequested) break;
                try
                {
                    string detail = RunOne(it);
                    Set(it, ItemState.Done, detail, 100);
                    Success++;
                }
                catch (Exception ex)
                {
                    Log.Error("repair failed: " + it.Name, ex);
                    Set(it, ItemState.Failed, ex.Message, 0);
                    Failed++;
                }
                done++;
                var h = Overall;
                if (h != null) h(done, items.Count);
            }
        }

        /// <summary>Returns the row's Detail on success and throws with the reason otherwise.</summary>
        string RunOne(CatalogItem it)
        {
            if (Trust != null && !Trust.CanRepair) throw new InvalidOperationException(Trust.Reason);
            Set(it, ItemState.Downloading, "下载中", 0);
            string file = Download(it);
            if (it.HashCovered && !string.Equals(Hashes.Sha256HexOfFile(file), it.Sha256, StringComparison.Ordinal))
            {
                UpdateService.TryDelete(file);
                throw new InvalidOperationException("哈希校验失败，已删除下载文件：" + Path.GetFileName(file));
            }
            if (DownloadOnly) return "已下载：" + file;
            Set(it, ItemState.Installing, "安装中", 100);
            switch (it.Kind)
            {
                case ItemKind.Installer:
                    EnsurePayloadUsable(file, file);
                    return RunInstaller(file, it.CommandLine);
                case ItemKind.Archive:
                    EnsurePayloadUsable(file, file);
                    return Place(Extract(file, it.Match), Paths.ResolveX(it.FilePath));
                default: return Place(file, Paths.ResolveX(it.FilePath));
            }
        }

        string Download(CatalogItem it)
        {
            List<string> candidates = it.Kind == ItemKind.Archive ? ApiClient.Candidates(it.PkgUrl) : ApiClient.Candidates(it);
            if (candidates.Count == 0) throw new InvalidOperationException("没有可用的下载地址");
            // Rows of one file name for another ARCH land in their own folder.
            string dir = CatalogTrust.IsPlaceholder(it.Arch) ? Paths.DownloadDir : Path.Combine(Paths.DownloadDir, it.Arch.Trim());
            Paths.EnsureDir(dir);
            Exception last = null;
            foreach (string url in candidates)
            {
                string name = CatalogTrust.UrlBase(url);
                string dest = Path.Combine(dir, name.Length > 0 ? name : "download.bin");
                // A try writes a side file, so a failed one leaves an earlier download in place.
                string part = dest + ".part";
                try
                {
                    Fetch(it, url, part);
                    UpdateService.TryDelete(dest);
                    File.Move(part, dest);
                    return dest;
                }
                catch (Exception ex)
                {
                    last = ex;
                    UpdateService.TryDelete(part);
                    Log.Info("download failed: " + ApiClient.SafeUrl(url) + " | " + ex.Message);
                }
            }
            throw new InvalidOperationException("下载失败：" + last.Message);
        }

        void Fetch(CatalogItem it, string url, string dest)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "DllSmith/" + AppInfo.Version;
            r.Timeout = 15000;
            r.ReadWriteTimeout = 60000;
            r.Proxy = null;
            using (var resp = ApiClient.GetResponseNoRedirect(r))
            using (Stream input = resp.GetResponseStream())
            using (FileStream output = File.Create(dest))
            {
                long total = resp.ContentLength, got = 0;
                int read, shown = -1;
                byte[] buf = new byte[64 * 1024];
                while ((read = input.Read(buf, 0, buf.Length)) > 0)
                {
                    output.Write(buf, 0, read);
                    got += read;
                    int pct = total > 0 ? (int)(got * 100L / total) : 0;
                    if (pct == shown) continue;
                    shown = pct;
                    var h = ItemProgress;
                    if (h != null) h(it, pct, "下载中 " + pct + "%");
                }
            }
        }

        /// <summary>Makes the file usable for target and writes it there (or into the rehearsal folder).</summary>
        string Place(string file, string target)
        {
            EnsurePayloadUsable(file, target);
            if (!string.IsNullOrEmpty(RehearseDir))
            {
                string landed = Path.Combine(RehearseDir, Path.GetFileName(target));
                if (!DryRun) File.Copy(file, landed, true);
                return "演练写入：" + landed;
            }
            string why = PathGuard.CheckDllTarget(target);
            if (why != null) throw new InvalidOperationException(why);
            if (DryRun) return "演练：将覆盖 " + target;
            if (File.Exists(target)) BackupStore.Backup(target);
            File.Copy(file, target, true);
            return "已修复：" + target;
        }

        /// <summary>Takes the member named match out of a zip (System.IO.Compression) or any other package (7-Zip).</summary>
        static string Extract(string package, string match)
        {
            if (CatalogTrust.IsPlaceholder(match)) throw new InvalidOperationException("目录条目缺少 MATCH，无法从安装包取出文件");
            string dir = package + ".x";
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            string member = Path.GetFileName(match.Trim());
            string outFile = Path.Combine(dir, member);
            byte[] head = new byte[2];
            using (var fs = File.OpenRead(package)) fs.Read(head, 0, 2);
            if (head[0] == 0x50 && head[1] == 0x4B)
            {
                using (ZipArchive zip = ZipFile.OpenRead(package))
                    foreach (ZipArchiveEntry e in zip.Entries)
                        if (string.Equals(e.Name, member, StringComparison.OrdinalIgnoreCase)) { e.ExtractToFile(outFile, true); break; }
            }
            else
            {
                var psi = new ProcessStartInfo(Paths.SevenZipExe, "e -y -r -o" + ProcArgs.Quote(dir) + " " + ProcArgs.Quote(package) + " " + ProcArgs.Quote(member))
                    { UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(psi)) p.WaitForExit();
            }
            if (!File.Exists(outFile)) throw new InvalidOperationException("安装包里没有 " + member);
            return outFile;
        }

        string RunInstaller(string file, string args)
        {
            if (DryRun) return "演练：将运行 " + Path.GetFileName(file);
            using (var p = Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0 && p.ExitCode != 3010) throw new InvalidOperationException("安装程序退出码 " + p.ExitCode);
                return p.ExitCode == 3010 ? "已安装（需重启）" : "已安装";
            }
        }

        void Set(CatalogItem it, ItemState state, string detail, int percent)
        {
            Action a = () => { it.State = state; it.Detail = detail; it.Percent = percent; };
            if (Post != null) Post(a); else a();
        }

        /// <summary>Returns when the payload is plain or was decrypted; throws for every refusal.</summary>
        public static void EnsurePayloadUsable(string payload, string target)
        {
            PayloadResult r = Payload.Normalize(payload, target);
            if (r == PayloadResult.AlreadyPlain || r == PayloadResult.Decrypted) return;
            if (r == PayloadResult.UnknownFormat) throw new InvalidOperationException("解密结果为未知格式，拒绝写入：" + Path.GetFileName(target));
            throw new InvalidOperationException("文件内容不可用（" + r + "）：" + Path.GetFileName(payload));
        }
    }
}
