// Payload's plain/sealed rules and CleanEngine's cache scan and clean on folders the tests make.
using System.Collections.Generic;
using System.IO;
using System.Text;
using DllFix.Core;
using DllFix.Ui;
using Xunit;

namespace DllFix.Tests
{
    public class PayloadCleanTests
    {
        /// <summary>
        /// Begins with an XML declaration; LooksPlain accepts this as plain only for .msc targets.
        /// </summary>
        static readonly byte[] Xml = Encoding.ASCII.GetBytes("<?xml version=\"1.0\"?><root/>");
        /// <summary>
        /// A RIFF header, which LooksPlain accepts as plain for a .DLS target but not for .msc.
        /// </summary>
        static readonly byte[] Riff = Encoding.ASCII.GetBytes("RIFF\x10\0\0\0DLS colh");

        /// <summary>
        /// Writes the bytes to a file in dir and returns its full path, so one expression both
        /// creates and names a test input.
        /// </summary>
        static string Write(string dir, string name, byte[] data)
        {
            string f = Path.Combine(dir, name);
            File.WriteAllBytes(f, data);
            return f;
        }

        [Fact]
        public void LooksPlain_XmlAndRiffOnlyForTheirTargets()
        {
            string d = Exe.TempDir("DllSmithPlain");
            // The third file begins with the two MZ bytes of a Windows executable header.
            string xml = Write(d, "a", Xml), riff = Write(d, "b", Riff), mz = Write(d, "c", new byte[] { 0x4D, 0x5A, 0 });
            Assert.True(Payload.LooksPlain(xml, "x.msc"));
            Assert.False(Payload.LooksPlain(xml, "x.dll"));
            // An upper-case .DLS extension is still matched.
            Assert.True(Payload.LooksPlain(riff, "x.DLS"));
            Assert.False(Payload.LooksPlain(riff, "x.msc"));
            // An MZ header counts as plain even when the target is .msc.
            Assert.True(Payload.LooksPlain(mz, "x.msc"));
            // A lone 0x4D byte is too short to count as an MZ header.
            Assert.False(Payload.LooksPlain(Write(d, "e", new byte[] { 0x4D }), "x.dll"));
        }

        [Fact]
        public void Normalize_SizeRuleAndNoDecLeftAfterRefusal()
        {
            string d = Exe.TempDir("DllSmithSize");
            // Sizes 32 and 50 are refused as not encryptable, while 48 passes the size rule and
            // fails only on format.
            Assert.Equal(PayloadResult.NotEncryptable, Payload.Normalize(Write(d, "s32", new byte[32]), "x.dll"));
            Assert.Equal(PayloadResult.NotEncryptable, Payload.Normalize(Write(d, "s50", new byte[50]), "x.dll"));
            string s48 = Write(d, "s48", new byte[48]);
            Assert.Equal(PayloadResult.UnknownFormat, Payload.Normalize(s48, "x.dll"));
            // A refused payload leaves no .dec file behind.
            Assert.False(File.Exists(s48 + ".dec"));
            // A missing input file yields Failed rather than an exception.
            Assert.Equal(PayloadResult.Failed, Payload.Normalize(Path.Combine(d, "missing"), "x.dll"));
        }

        [Fact]
        public void SealedPayload_RoundTripsOnlyToItsOwnType()
        {
            string d = Exe.TempDir("DllSmithSeal");
            string sealedXml = Path.Combine(d, "x_encrypt");
            // SealForSelfTest seals the XML into x_encrypt; the copy gives a second sealed file to
            // try against the wrong target type.
            Payload.SealForSelfTest(Write(d, "plain", Xml), sealedXml);
            File.Copy(sealedXml, sealedXml + "2");
            // The sealed XML is refused for a .dll target and leaves no .dec file.
            Assert.Equal(PayloadResult.UnknownFormat, Payload.Normalize(sealedXml + "2", "t.dll"));
            Assert.False(File.Exists(sealedXml + "2.dec"));
            // For an .msc target the file is decrypted in place, and its sealed form is kept
            // beside it as .enc.
            Assert.Equal(PayloadResult.Decrypted, Payload.Normalize(sealedXml, "t.msc"));
            byte[] got = File.ReadAllBytes(sealedXml);
            // Only the leading bytes are compared, so any bytes after the XML do not fail the
            // test.
            Assert.Equal(Xml, new List<byte>(got).GetRange(0, Xml.Length).ToArray());
            Assert.True(File.Exists(sealedXml + ".enc"));
        }

        [Fact]
        public void CleanCaches_EmptiesEveryRootOfAnItem()
        {
            string a = Exe.TempDir("DllSmithCleanA"), b = Exe.TempDir("DllSmithCleanB");
            Directory.CreateDirectory(Path.Combine(a, "sub"));
            Write(a, "sub/1.tmp", new byte[1000]);
            Write(b, "2.tmp", new byte[500]);
            // Path holds two roots joined by " ; "; CleanCaches empties both, and the returned
            // 1500 is 1000 + 500 bytes freed.
            var item = new CleanItem { Name = "test", Path = a + " ; " + b, Files = 2, Selected = true };
            // This row is not selected, so nothing is cleaned for it; b still ends up empty
            // because item lists it too.
            var skipped = new CleanItem { Name = "skipped", Path = b, Selected = false };
            // CancelRequested is static and shared, so each test clears it before cleaning or
            // scanning.
            CleanEngine.CancelRequested = false;
            Assert.Equal(1500, CleanEngine.CleanCaches(new[] { item, skipped }, null, null));
            Assert.Empty(Directory.GetFileSystemEntries(a));
            Assert.Empty(Directory.GetFileSystemEntries(b));
            // After cleaning, the item shows 100 percent and a status built from FormatSize(1500).
            Assert.Equal(100, item.Percent);
            Assert.Equal("已释放 " + CleanEngine.FormatSize(1500), item.Status);
        }

        [Fact]
        public void CleanCaches_RefusesFoldersOutsideTheWhitelist()
        {
            // A folder directly under the user profile, which is outside the clean whitelist.
            string home = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "DllSmithNotWhitelisted");
            Directory.CreateDirectory(home);
            string f = Write(home, "keep.tmp", new byte[10]);
            var log = new List<string>();
            // A refused root frees 0 bytes, keeps its files and is reported with its path through
            // the log callback.
            Assert.Equal(0, CleanEngine.CleanCaches(new[] { new CleanItem { Name = "x", Path = home, Selected = true } }, null, log.Add));
            Assert.True(File.Exists(f));
            Assert.Contains("拒绝清理（不在白名单）：" + home, log);
            // The test removes its own folder, because CleanCaches left it in place.
            Directory.Delete(home, true);
        }

        [Fact]
        public void ScanCaches_MeasuresTheTempFolder()
        {
            string d = Exe.TempDir("DllSmithScanCache");
            Write(d, "big.tmp", new byte[70000]);
            CleanEngine.CancelRequested = false;
            // The temp-files row is found by its display name; its Path equals Path.GetTempPath(),
            // trailing separator included.
            CleanItem temp = CleanEngine.ScanCaches(null, null).Find(i => i.Name == "用户临时文件");
            Assert.Equal(Path.GetTempPath(), temp.Path);
            // The checks use >= because the shared temp folder can hold other files.
            Assert.True(temp.Bytes >= 70000 && temp.Files >= 1);
        }

        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1023, "1023 B")]
        [InlineData(1536, "2 KB")]
        [InlineData(1572864, "1.5 MB")]
        [InlineData(3221225472, "3.00 GB")]
        public void FormatSize_PicksTheLargestUnit(long bytes, string text)
        {
            Assert.Equal(text, CleanEngine.FormatSize(bytes));
        }
    }
}
