// One short test a command-line switch, each running the built exe under Mono as a user would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    /// <summary>
    /// Each test runs the built program through Exe.Run with one switch. It then checks the exit
    /// code and the captured output, or a file the run writes.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// 64 hex characters, the length of a SHA-256 digest. The value itself only has to be
        /// well-formed.
        /// </summary>
        const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Writes an update record for version 1.4.2 on the stable channel under key ds1, each name
        /// in its own temp folder. The sig field is empty unless one is passed.
        /// </summary>
        static string Record(string name, string url, string sig = "")
        {
            string f = Path.Combine(Exe.TempDir("DllSmithRecord-" + name), name + ".json");
            File.WriteAllText(f, "{\"version\":\"1.4.2\",\"channel\":\"stable\",\"sha256\":\"" + Sha + "\",\"url\":\"" + url + "\",\"kid\":\"ds1\",\"sig\":\"" + sig + "\"}");
            return f;
        }

        [Fact]
        public void SelfcheckKeys_PrintsDs1()
        {
            string o;
            // Expects exit code 0 and exactly one known key, ds1.
            Assert.Equal(0, Exe.Run(out o, "--selfcheck-keys"));
            Assert.Equal("[ds1]", o.Trim());
        }

        [Fact]
        public void VerifyRelease_RefusesUnsignedAndHttpRecords()
        {
            string o;
            // Exit code 2 means the record was refused. The canonical line lists the fields in the
            // order they are checked: v1, version, channel, sha256, url.
            Assert.Equal(2, Exe.Run(out o, "--verify-release", Record("unsigned", "https://dl.dllsmith.example/DllSmith-Setup-1.4.2.exe")));
            Assert.Contains("canonical: v1|1.4.2|stable|" + Sha + "|https://dl.dllsmith.example/DllSmith-Setup-1.4.2.exe", o);
            Assert.Contains("signature: FAIL - 更新记录未签名", o);
            // An http URL is refused by policy, also with exit code 2.
            Assert.Equal(2, Exe.Run(out o, "--verify-release", Record("http", "http://dl.dllsmith.example/DllSmith-Setup-1.4.2.exe")));
            Assert.Contains("policy   : reject - 更新地址不是 HTTPS", o);
        }

        [Fact]
        public void SelfcheckGate_RefusesEveryTamperedCopy()
        {
            // A signature of the right size that ds1 never made, so the kid case reaches the key check.
            string real = Record("real", "https://dl.dllsmith.example/DllSmith-Setup-1.4.2.exe", Convert.ToBase64String(new byte[384]));
            // Unsigned and pointing at another host, so it has to fail.
            string forged = Record("forged", "https://evil.example/x.exe");
            string o;
            // Exit code 1 comes from the single mismatch expected below, the real record.
            Assert.Equal(1, Exe.Run(out o, "--selfcheck-gate", real, forged));
            // Every tampered or forged case is expected to fail its signature, and that failure is
            // scored as PASS.
            foreach (string c in new[] { "tampered version", "tampered url", "tampered sha256", "missing sig", "kid=ds1-test", "forged: forged.json" })
                Assert.Matches(c + @"\s+signature=FAIL .*\[PASS\]", o);
            // Not signed by ds1, the real record can't verify here: only the key holder can sign.
            Assert.Matches(@"real record\s+signature=FAIL .*\[MISMATCH\]", o);
            Assert.Contains("GATE FAIL (1 case(s) mismatched)", o);
        }

        [Fact]
        public void CleanCancelTest_StopsMidway()
        {
            string o;
            Assert.Equal(0, Exe.Run(out o, "--clean-cancel-test"));
            Assert.Contains("cancelFlag=True stoppedEarly=True", o);
        }

        /// <summary>
        /// Runs one openssl command in the given folder and blocks until it exits.
        /// </summary>
        static void Openssl(string dir, string args)
        {
            Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
        }

        [Fact]
        public void TlsProbe_RefusesUnpinnedServer_AndBadPinFailsAsExpected()
        {
            string dir = Exe.TempDir("DllSmithTls");
            // The probes below reach these local servers by the name dllsmith.test, so that name
            // has to resolve to this machine.
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=dllsmith.test -addext subjectAltName=DNS:dllsmith.test");
            // A forged chain: its top certificate carries the pinned root's key but was signed by another one.
            File.WriteAllText(Path.Combine(dir, "pin.cnf"), "asn1=SEQUENCE:k\n[k]\nn=INTEGER:0x" + BitConverter.ToString(Convert.FromBase64String(TlsPin.RootModulusB64)).Replace("-", "") + "\ne=INTEGER:65537\n");
            File.WriteAllText(Path.Combine(dir, "ca.ext"), "basicConstraints=critical,CA:TRUE\n");
            File.WriteAllText(Path.Combine(dir, "leaf.ext"), "subjectAltName=DNS:dllsmith.test\nauthorityKeyIdentifier=none\n");
            // The steps run in order. First the pinned modulus becomes a PEM public key. A
            // throwaway CA key a.key is made, and root.pem gets the pinned public key but is
            // signed with a.key. Last, the leaf is issued by that CA.
            foreach (string step in new[] { "asn1parse -genconf pin.cnf -out pin.der -noout", "rsa -RSAPublicKey_in -inform DER -in pin.der -pubout -out pin.pem",
                "req -x509 -newkey rsa:2048 -nodes -keyout a.key -out ca.pem -days 2 -subj /CN=Root", "x509 -new -force_pubkey pin.pem -key a.key -subj /CN=Root -days 2 -extfile ca.ext -out root.pem",
                "req -newkey rsa:2048 -nodes -keyout l.key -subj /CN=dllsmith.test -out l.csr", "x509 -req -in l.csr -CA ca.pem -CAkey a.key -set_serial 2 -days 2 -extfile leaf.ext -out leaf.pem" })
                Openssl(dir, step);
            // Two free ports, one for the self-signed server and one for the forged chain.
            int port = Exe.FreePort(), forgedPort = Exe.FreePort();
            using (Process server = Process.Start(new ProcessStartInfo("openssl", "s_server -quiet -www -accept " + port + " -cert c.pem -key k.pem")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            using (Process forged = Process.Start(new ProcessStartInfo("openssl", "s_server -quiet -www -accept " + forgedPort + " -cert leaf.pem -key l.key -cert_chain root.pem")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            using (var plain = new FileServer(new Dictionary<string, byte[]> { { "", new byte[] { 65 } } }))
            {
                // Gives both openssl servers time to start listening before the probes connect.
                Thread.Sleep(1000);
                try
                {
                    string url = "https://dllsmith.test:" + port + "/", o;
                    // A self-signed certificate is neither pinned nor under the pinned root.
                    Assert.Equal(3, Exe.Run(out o, "--tls-probe", url));
                    Assert.Contains("result : HANDSHAKE FAILED", o);
                    // With --badpin, the failure is the expected outcome, so the run exits 0.
                    Assert.Equal(0, Exe.Run(out o, "--tls-probe", url, "--badpin"));
                    Assert.Contains("pin    : BROKEN(=expected fail)", o);
                    // The forged chain is expected to fail too, even though its top certificate
                    // holds the pinned key.
                    Assert.Equal(3, Exe.Run(out o, "--tls-probe", "https://dllsmith.test:" + forgedPort + "/"));
                    Assert.Contains("result : HANDSHAKE FAILED", o);
                    // Plain http enforces no pin, so a broken one can't be shown to fail there.
                    Assert.Equal(3, Exe.Run(out o, "--tls-probe", plain.Root, "--badpin"));
                    Assert.Contains("result : HANDSHAKE OK - the broken pin was not enforced", o);
                }
                finally { server.Kill(); forged.Kill(); }
            }
        }

        [Fact]
        public void VerifyManifestAll_ListsEveryShippedKeyOffline()
        {
            string o;
            // Exit code 1, with no catalog trusted and all nine read-only.
            Assert.Equal(1, Exe.Run(out o, "--verify-manifest-all"));
            // Every catalog file shipped next to the exe must appear in the output as Offline.
            foreach (string f in Directory.GetFiles(Path.Combine(Exe.Dir, "Json"), "*.json", SearchOption.AllDirectories))
                Assert.Matches(Path.GetFileNameWithoutExtension(f) + @"\s+Offline", o);
            Assert.Contains("summary: trusted=0 readonly=9 errored=0", o);
        }

        [Fact]
        public void ExtCensus_CountsTargetsByExtension()
        {
            string o;
            // Only the output is checked here; the exit code is ignored.
            Exe.Run(out o, "--ext-census");
            Assert.Contains("extension census  catalogs=9", o);
            Assert.Matches(@"\.msc\s+8\s+0\s+8", o);
            Assert.Matches(@"\.dls\s+4\s+0\s+4", o);
            // The .sys extension has to stay rejected for this line to pass.
            Assert.Contains(".sys   must stay rejected                     -> [PASS]", o);
        }

        [Fact]
        public void ScanReport_WritesTotalsByCategory()
        {
            string file = Path.Combine(Exe.TempDir("DllSmithReport"), "report.txt"), o;
            // The totals depend on the shipped catalogs. All 24 items are expected absent on this
            // machine.
            Assert.Equal(0, Exe.Run(out o, "--scan-report", file));
            string text = File.ReadAllText(file);
            Assert.Contains("total=24 absent=24 present=0", text);
            Assert.Contains("SystemDll: absent=8 present=0", text);
            Assert.Contains("DirectX: absent=3 present=0", text);
        }

        [Fact]
        public void PayloadSelftest_PassesAllCases()
        {
            string o;
            Assert.Equal(0, Exe.Run(out o, "--payload-selftest"));
            // Counting the PASS markers makes a single missing case fail the test.
            Assert.Equal(13, System.Text.RegularExpressions.Regex.Matches(o, @"\[PASS\]").Count);
        }

        [Fact]
        public void Rollback_ListsABackup()
        {
            string target = Path.Combine(Exe.TempDir("DllSmithRollbackCli"), "x.dll");
            File.WriteAllText(target, "original");
            // The backup is expected as target plus ".rebuild.bak", per the listing below.
            BackupStore.Backup(target);
            try
            {
                string o;
                Assert.Equal(0, Exe.Run(out o, "--rollback"));
                Assert.Contains(target + "  <-  " + target + ".rebuild.bak", o);
            }
            finally { BackupStore.Restore(BackupStore.Scan().Find(e => e.Target == target)); }
        }

        [Fact]
        public void VerifyManifest_ReadsServerCatalogAsReadOnlyUnsigned()
        {
            // The server stands only for the duration of this using block.
            using (new StubServer())
            {
                string o;
                // Four items, with an empty server signature, so repair stays read-only and the
                // run exits 1.
                Assert.Equal(1, Exe.Run(out o, "--verify-manifest", "VC_Scan"));
                Assert.Contains("items    : 4", o);
                Assert.Contains("reason   : 清单未签名（服务端 sig 为空）", o);
                Assert.Contains("repair   : READ-ONLY", o);
            }
        }

        [Fact]
        public void Selftest_DownloadsAServedFile()
        {
            using (new StubServer())
            {
                string o;
                // The request names an https download host. The report is expected to show the
                // stub's own /files URL instead.
                Assert.Equal(0, Exe.Run(out o, "--selftest", "https://dl.dllsmith.example/DLL/mfc42.dll"));
                // The selftest writes its report next to the exe.
                string report = File.ReadAllText(Path.Combine(Exe.Dir, "selftest.txt"));
                Assert.Matches(@"used    : http://dllsmith\.test:\d+/files/DLL/mfc42\.dll", report);
                Assert.Contains("format  : PE/MZ", report);
            }
        }

        [Fact]
        public void PayloadRehearse_LandsMscAndDlsRows()
        {
            using (new StubServer())
            {
                string o;
                Assert.Equal(0, Exe.Run(out o, "--payload-rehearse"));
                Assert.Contains("summary: written=3 rejected=0 total=3", o);
                // The gm.dls row lands in the temp rehearsal folder under its resolved file name
                // and must begin with a RIFF header.
                Assert.StartsWith("RIFF", File.ReadAllText(Path.Combine(Path.GetTempPath(), "DllSmithRehearsal", Path.GetFileName(Paths.ResolveX(@"X:\Windows\System32\drivers\gm.dls")))));
            }
        }

        [Fact]
        public void RepairDownload_PullsOneRow()
        {
            using (new StubServer())
            {
                string o;
                // Downloads only the mfc42.dll row of the SystemDll_Win10 catalog.
                Assert.Equal(0, Exe.Run(out o, "--repair-download", "SystemDll_Win10", "mfc42.dll"));
                Assert.Contains("success  : 1", o);
                Assert.Contains("state    : Done", o);
            }
        }
    }
}
