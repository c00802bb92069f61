// SystemProbe, Wow64, Catalog's row mapping and Scanner's checks, on files and registry entries
// that the tests make (Mono keeps HKCU in its own registry store).
using System;
using System.Collections.Generic;
using System.IO;
using DllFix.Core;
using Microsoft.Win32;
using Xunit;

namespace DllFix.Tests
{
    public class CatalogScanTests : IDisposable
    {
        /// <summary>
        /// Subkey under HKCU's uninstall list. The display name and version written here are what
        /// the version lookups and the registry checks below expect to find; Mono keeps this key in
        /// its own registry store.
        /// </summary>
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DllSmithTestEntry";
        /// <summary>
        /// Test catalogs live in their own subfolder of the catalog folder, so Dispose can delete
        /// every one of them with one recursive call.
        /// </summary>
        readonly string _jsonDir = Path.Combine(Paths.JsonDir, "test-only");

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor writes the uninstall
        /// entry before every test and Dispose removes it afterwards.
        /// </summary>
        public CatalogScanTests()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall))
            {
                k.SetValue("DisplayName", "DllSmith Test Runtime (x64) - 2.1");
                k.SetValue("DisplayVersion", "2.1.7");
            }
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown when the subkey is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
            if (Directory.Exists(_jsonDir)) Directory.Delete(_jsonDir, true);
        }

        [Fact]
        public void Wow64_DisableAnswersFalseHere_AndEnableIsNotCalled()
        {
            // A 64-bit Mono process is never redirected, so the pairing never reaches Enable.
            bool off = Wow64.Disable();
            // The try/finally makes sure that, if Disable unexpectedly reports true, redirection
            // is switched back on even though the assertion then fails.
            try { Assert.False(off); }
            finally { if (off) Wow64.Enable(); }
        }

        [Fact]
        public void FindInstalledVersion_FindsTheWrittenEntry_ByNameOrPattern()
        {
            // A lowercase query still finds the mixed-case name, so the lookup is expected to
            // ignore case.
            Assert.Equal("2.1.7", SystemProbe.FindInstalledVersion("dllsmith test runtime (x64) - 2.1"));
            // The '*' wildcard has to cover the "1" left after "2.".
            Assert.Equal("2.1.7", SystemProbe.FindInstalledVersion("DllSmith Test Runtime (x64) - 2.*"));
            // This pattern differs in "x86", so '?' matching the last character can't rescue it.
            Assert.Null(SystemProbe.FindInstalledVersion("DllSmith Test Runtime (x86) - 2.?"));
            // A bare prefix with no wildcard finds nothing, so names are matched whole, not as
            // substrings.
            Assert.Null(SystemProbe.FindInstalledVersion("DllSmith Test Runtime"));
        }

        /// <summary>
        /// Wraps the given comma-separated row objects in brackets, so the file holds a JSON array
        /// named after the catalog key.
        /// </summary>
        void WriteCatalog(string key, string rows)
        {
            Directory.CreateDirectory(_jsonDir);
            File.WriteAllText(Path.Combine(_jsonDir, key + ".json"), "[" + rows + "]");
        }

        [Fact]
        public void LoadRuntime_MapsKindCheckDriverAndFiltersX64On32Bit()
        {
            // Six rows, each covering a different mix of fields. There is a driver path, a
            // wildcard display name, a package URL with a MATCH field, a nameless row whose
            // FILEPATH and VERSION are placeholders, and an x64 row (b.sys).
            WriteCatalog("DllSmithTestCat",
                "{\"FILENAME\":\"a.dll\",\"FILEPATH\":\"X:\\\\Windows\\\\System32\\\\a.dll\",\"DISPLAYNAME\":\"A Runtime\",\"ARCH\":\"x86\"}," +
                "{\"FILENAME\":\"b.sys\",\"FILEPATH\":\"X:\\\\Windows\\\\System32\\\\drivers\\\\b.sys\",\"ARCH\":\"x64\"}," +
                "{\"DISPLAYNAME\":\"C Runtime - 1.*\",\"DOWNLOAD\":\"https://dl.dllsmith.example/c.exe\",\"ARCH\":\"x86\"}," +
                "{\"FILENAME\":\"d.dll\",\"DISPLAYNAME\":\"D Package\",\"PKGURL\":\"https://dl.dllsmith.example/d.zip\",\"MATCH\":\"d.dll\"}," +
                "{\"DOWNLOAD\":\"https://dl.dllsmith.example/e.exe\",\"FILEPATH\":\"-\",\"VERSION\":\"—\"}," +
                "{\"FILENAME\":\"f.dll\",\"FILEPATH\":\"X:\\\\Windows\\\\System32\\\\f.dll\",\"PKGURL\":\"https://dl.dllsmith.example/f.zip\",\"VERSION\":\"9.1\"}");
            // With the third argument true, all six rows load. With false (see the last
            // assertion), the x64 row is dropped.
            List<CatalogItem> all = Catalog.LoadRuntime("Test", "DllSmithTestCat", true);
            Assert.Equal(6, all.Count);
            Assert.All(all, i => { Assert.Equal("Test", i.Category); Assert.Equal("DllSmithTestCat", i.SourceKey); });
            // The kinds follow the download fields. Rows with DOWNLOAD are installers, rows with
            // PKGURL are archives, and the rest are redists.
            Assert.Equal(new[] { ItemKind.Redist, ItemKind.Redist, ItemKind.Installer, ItemKind.Archive, ItemKind.Installer, ItemKind.Archive }, all.ConvertAll(i => i.Kind).ToArray());
            // The checks follow path and name. A path plus a display name gives Both, and a path
            // alone gives FileExists. A name with '*' gives MatchPattern, and a plain name gives
            // RegistryDisplayName. A "-" path with no name gives Unknown.
            Assert.Equal(new[] { CheckKind.Both, CheckKind.FileExists, CheckKind.MatchPattern, CheckKind.RegistryDisplayName, CheckKind.Unknown, CheckKind.FileExists }, all.ConvertAll(i => i.Check).ToArray());
            // Only the .sys row, which sits under drivers, counts as a driver.
            Assert.Equal(new[] { false, true, false, false, false, false }, all.ConvertAll(i => i.IsDriver).ToArray());
            // Name takes FILENAME, falls back to DISPLAYNAME, and ends as "" when both are
            // missing.
            Assert.Equal(new[] { "a.dll", "b.sys", "C Runtime - 1.*", "d.dll", "", "f.dll" }, all.ConvertAll(i => i.Name).ToArray());
            // A missing or placeholder VERSION stays null, so the page looks the installed one up.
            Assert.Equal(new[] { null, null, null, null, null, "9.1" }, all.ConvertAll(i => i.Version).ToArray());
            // The doubled backslashes in the JSON source decode to single ones, and the X: prefix
            // is kept as written.
            Assert.Equal(@"X:\Windows\System32\a.dll", all[0].FilePath);
            // A 32-bit OS scans only its own set.
            Assert.Equal(5, Catalog.LoadRuntime("Test", "DllSmithTestCat", false).Count);
        }

        [Fact]
        public void SystemDllKey_MakesEveryRowASystemDll()
        {
            // The second row has only a display name yet is still expected to be a SystemDll, so
            // the kind comes from the key, not the row.
            WriteCatalog("SystemDll_TestOnly", "{\"FILENAME\":\"x.dll\",\"FILEPATH\":\"X:\\\\Windows\\\\System32\\\\x.dll\"},{\"DISPLAYNAME\":\"Y\"}");
            Assert.All(Catalog.LoadCatalogFileExact("SystemDll_TestOnly"), i => Assert.Equal(ItemKind.SystemDll, i.Kind));
            // An unknown key is expected to give an empty list rather than null or an exception.
            Assert.Empty(Catalog.LoadByKey("NoSuchCatalog"));
        }

        [Fact]
        public void IsAbsent_JudgesEachCheckKind()
        {
            string present = Path.Combine(Exe.TempDir("DllSmithScan"), "here.dll");
            File.WriteAllText(present, "x");
            string missing = present + ".gone";
            // Each case builds an item holding only the check kind, path and display name.
            Func<CheckKind, string, string, bool> absent = (check, path, name) =>
                Scanner.IsAbsent(new CatalogItem { Check = check, FilePath = path, DisplayName = name });
            Assert.False(absent(CheckKind.FileExists, present, null));
            Assert.True(absent(CheckKind.FileExists, missing, null));
            Assert.False(absent(CheckKind.RegistryDisplayName, null, "DllSmith Test Runtime (x64) - 2.1"));
            // RegistryDisplayName needs the exact name; "2.2" differs from the written "2.1".
            Assert.True(absent(CheckKind.RegistryDisplayName, null, "DllSmith Test Runtime (x64) - 2.2"));
            Assert.False(absent(CheckKind.MatchPattern, null, "DllSmith Test Runtime (x64) - *"));
            Assert.True(absent(CheckKind.MatchPattern, null, "DllSmith Other Runtime*"));
            // Both needs the file and the registry entry together; losing either one makes the
            // item absent.
            Assert.False(absent(CheckKind.Both, present, "DllSmith Test Runtime (x64) - 2.1"));
            Assert.True(absent(CheckKind.Both, present, "DllSmith Test Runtime (x64) - 9.9"));
            Assert.True(absent(CheckKind.Both, missing, "DllSmith Test Runtime (x64) - 2.1"));
            // An Unknown check never reports absence, even when the path is missing.
            Assert.False(absent(CheckKind.Unknown, missing, "nothing"));
        }

        [Fact]
        public void Scan_SetsStateDetailAndProgress()
        {
            // The first path can't exist, so that item is absent. The second item has no check and
            // is expected to count as present.
            var items = new List<CatalogItem>
            {
                new CatalogItem { Check = CheckKind.FileExists, FilePath = "/nonexistent/dllsmith.dll" },
                new CatalogItem { Check = CheckKind.Unknown },
            };
            var seen = new List<string>();
            // The callback gets (done, total) after each item, giving "1/2" and then "2/2".
            Scanner.Scan(items, (d, t) => seen.Add(d + "/" + t));
            Assert.Equal(new[] { "1/2", "2/2" }, seen);
            Assert.Equal(ItemState.Absent, items[0].State);
            Assert.Equal("缺失", items[0].Detail);
            Assert.Equal(ItemState.Present, items[1].State);
            Assert.Equal("已安装", items[1].Detail);
        }
    }
}
