// RepairEngine.Run's branches and BackupStore, with downloads from the test's own listener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    public class RepairEngineTests : IDisposable
    {
        /// <summary>
        /// An MMC console XML body, served for .msc rows and also at DLL/x86/t1.dll, so the two
        /// arch downloads of t1.dll differ.
        /// </summary>
        static readonly byte[] Xml = Encoding.ASCII.GetBytes("<?xml version=\"1.0\"?><MMC_ConsoleFile/>");
        /// <summary>
        /// MZ header bytes, served as the body of DLL/t1.dll.
        /// </summary>
        static readonly byte[] Mz = { 0x4D, 0x5A, 0x90, 0x00, 0x03, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Each test instance gets its own listener serving these three paths; any other path gets
        /// 404.
        /// </summary>
        readonly FileServer _server = new FileServer(new Dictionary<string, byte[]> { { "DLL/t1.msc", Xml }, { "DLL/t1.dll", Mz }, { "DLL/x86/t1.dll", Xml } });

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with no server setting and no
        /// insecure allowance in Config.
        /// </summary>
        public RepairEngineTests() { TestConfig.Set("", false); }

        /// <summary>
        /// Stops this instance's listener once the test ends.
        /// </summary>
        public void Dispose() { _server.Dispose(); }

        CatalogItem Row(string file, string filePath)
        {
            // Builds a catalog row whose download points at this test's listener; Kind and
            // SourceKey mark it as a system DLL row.
            return new CatalogItem { FileName = file, Download = _server.Root + "DLL/" + file, FilePath = filePath, Kind = ItemKind.SystemDll, SourceKey = "SystemDll_Win10" };
        }

        static RepairEngine Run(CatalogItem item, Action<RepairEngine> setup = null)
        {
            // setup runs before Run, so options such as DownloadOnly or Trust apply to this single
            // run.
            var e = new RepairEngine();
            if (setup != null) setup(e);
            e.Run(new List<CatalogItem> { item }, CancellationToken.None);
            return e;
        }

        [Fact]
        public void UntrustedCatalog_FailsWithItsReason_AndDownloadsNothing()
        {
            CatalogItem it = Row("t1.dll", @"X:\Windows\System32\t1.dll");
            // A read-only trust that carries a reason makes the row fail with that reason as its
            // Detail.
            RepairEngine e = Run(it, x => x.Trust = CatalogTrust.ReadOnly("SystemDll_Win10", "清单未签名（服务端 sig 为空）"));
            Assert.Equal(1, e.Failed);
            Assert.Equal(ItemState.Failed, it.State);
            Assert.Equal("清单未签名（服务端 sig 为空）", it.Detail);
            // Zero requests shows the refusal comes before any download.
            Assert.Equal(0, _server.Requests);
        }

        [Fact]
        public void NoCandidate_Fails()
        {
            // No Download URL is set, so the row has no candidate and fails with the
            // no-download-address detail.
            var it = new CatalogItem { FileName = "none.dll", Kind = ItemKind.SystemDll };
            Run(it);
            Assert.Equal(ItemState.Failed, it.State);
            Assert.Equal("没有可用的下载地址", it.Detail);
        }

        [Fact]
        public void HashMismatch_FailsAndDeletesTheDownload()
        {
            CatalogItem it = Row("t1.dll", @"X:\Windows\System32\t1.dll");
            // Sixty-four 'a' characters form a well-formed hex hash that does not match the served
            // MZ bytes.
            it.Sha256 = new string('a', 64);
            // DownloadOnly keeps the run away from the target path, so the failure comes from the
            // hash check.
            Run(it, x => x.DownloadOnly = true);
            Assert.Equal(ItemState.Failed, it.State);
            Assert.StartsWith("哈希校验失败", it.Detail);
            // A failed hash check leaves no file in the download folder.
            Assert.False(File.Exists(Path.Combine(Paths.DownloadDir, "t1.dll")));
        }

        [Fact]
        public void DownloadOnly_EachArchLandsApart_AndAFailedTryKeepsTheOtherRowsFile()
        {
            // All three rows share the file name t1.dll, and x86 and gone share a target path as
            // well.
            CatalogItem x64 = Row("t1.dll", @"X:\Windows\System32\t1.dll"), x86 = Row("t1.dll", @"X:\Windows\SysWOW64\t1.dll");
            CatalogItem gone = Row("t1.dll", @"X:\Windows\SysWOW64\t1.dll");
            x64.Arch = "x64"; x86.Arch = gone.Arch = "x86";
            x86.Download = _server.Root + "DLL/x86/t1.dll";
            // gone points at a path the listener answers with 404.
            gone.Download = _server.Root + "DLL/gone/t1.dll";
            // Only x64 carries a hash, the SHA-256 of the bytes it will receive, so its check
            // passes.
            x64.Sha256 = Hashes.Sha256Hex(Mz);
            var percents = new List<int>();
            var e = new RepairEngine { DownloadOnly = true };
            // ItemProgress reports a percent per row; the test only needs 100 to appear.
            e.ItemProgress += (i, p, m) => percents.Add(p);
            e.Run(new List<CatalogItem> { x64, x86, gone }, CancellationToken.None);
            // Each arch gets its own subfolder under DownloadDir, so the x64 and x86 copies of
            // t1.dll do not overwrite each other.
            string file64 = Path.Combine(Paths.DownloadDir, "x64", "t1.dll"), file86 = Path.Combine(Paths.DownloadDir, "x86", "t1.dll");
            Assert.Equal(2, e.Success);
            Assert.Equal("已下载：" + file64, x64.Detail);
            Assert.Equal("已下载：" + file86, x86.Detail);
            Assert.Equal(ItemState.Failed, gone.State);
            Assert.Equal(Mz, File.ReadAllBytes(file64));
            // gone fails after x86 with the same arch and name, and x86's file is still intact.
            Assert.Equal(Xml, File.ReadAllBytes(file86));
            Assert.Contains(100, percents);
        }

        [Fact]
        public void Rehearsal_LandsUnderTheTargetsName()
        {
            string dir = Exe.TempDir("DllSmithRehearseTest");
            CatalogItem it = Row("t1.msc", @"X:\Windows\System32\t1.msc");
            // RehearseDir sends the output into dir instead of the real target.
            Run(it, x => x.RehearseDir = dir);
            Assert.Equal(ItemState.Done, it.State);
            // The rehearsal file is named after the file name of the resolved target path.
            Assert.Equal(Xml, File.ReadAllBytes(Path.Combine(dir, Path.GetFileName(Paths.ResolveX(it.FilePath)))));
        }

        [Fact]
        public void TargetRefusedByPathGuard_Fails()
        {
            // A target outside the allowed folders makes the row fail, with PathGuard's refusal as
            // its Detail.
            CatalogItem it = Row("t1.dll", "/opt/dllsmith-test/t1.dll");
            Run(it);
            Assert.Equal(ItemState.Failed, it.State);
            Assert.StartsWith("目标路径不在允许的目录内", it.Detail);
        }

        [Fact]
        public void Cancellation_StopsBeforeTheNextRow()
        {
            var cts = new CancellationTokenSource();
            var e = new RepairEngine { DownloadOnly = true };
            // Overall fires after a row finishes; cancelling there lets the first row complete and
            // the second never start.
            e.Overall += (d, t) => cts.Cancel();
            var rows = new List<CatalogItem> { Row("t1.dll", null), Row("t1.msc", null) };
            var posted = 0;
            // Post runs each callback inline while counting it; this run is expected to post
            // twice.
            e.Post = a => { posted++; a(); };
            e.Run(rows, cts.Token);
            Assert.Equal(1, e.Success);
            Assert.Equal(ItemState.Done, rows[0].State);
            // The second row keeps the Unknown state, so cancellation does not mark it failed.
            Assert.Equal(ItemState.Unknown, rows[1].State);
            Assert.Equal(2, posted);
        }

        [Fact]
        public void Backup_IsListedAndRestored()
        {
            string target = Path.Combine(Exe.TempDir("DllSmithBackupTest"), "b.dll");
            File.WriteAllText(target, "original");
            // Backup keeps the original content as target + ".rebuild.bak" before the file is
            // overwritten.
            BackupStore.Backup(target);
            File.WriteAllText(target, "replaced");
            BackupEntry entry = BackupStore.Scan().Find(x => x.Target == target);
            Assert.Equal(target + ".rebuild.bak", entry.Backup);
            // Restore returns null on success, puts the original text back and removes the backup,
            // so Scan no longer lists it.
            Assert.Null(BackupStore.Restore(entry));
            Assert.Equal("original", File.ReadAllText(target));
            Assert.False(File.Exists(entry.Backup));
            Assert.DoesNotContain(BackupStore.Scan(), x => x.Target == target);
            // A second Restore of the same entry returns a non-null result once its backup file is
            // gone.
            Assert.NotNull(BackupStore.Restore(entry));
        }
    }
}
