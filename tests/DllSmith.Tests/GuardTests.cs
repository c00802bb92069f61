// PathGuard's target and clean-root rules as this machine can reach them, ApiClient's fetch
// policy, and Config's http handling.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    public class GuardTests
    {
        /// <summary>
        /// LocalApp is this user's local application data folder; the refusal cases build paths
        /// under it, so what they show depends on this machine's folder layout.
        /// </summary>
        static readonly string LocalApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        [Fact]
        public void CheckDllTarget_RefusalsThenRegisteredPass()
        {
            // A path outside every allowed folder is refused first; StartsWith is used because the
            // message carries more text after its fixed opening.
            Assert.StartsWith("目标路径不在允许的目录内", PathGuard.CheckDllTarget("/opt/dllsmith/x.dll"));
            // The test folder sits directly under LocalApp, so it passes the allowed-folder check
            // and the later checks decide the result.
            string d = Exe.TempDir("DllSmithGuardTest", LocalApp);
            // A .txt target inside an allowed folder is refused on its extension before
            // registration is even looked at.
            Assert.StartsWith("只允许覆盖 .dll / .msc", PathGuard.CheckDllTarget(Path.Combine(d, "x.txt")));
            // The Temp folder under LocalApp is refused with an exact message, although it lies
            // inside LocalApp and the name ends in .dll.
            Assert.Equal("目标位于 AppData\\Local\\Temp，拒绝写入", PathGuard.CheckDllTarget(Path.Combine(LocalApp, "Temp", "x.dll")));
            // Until Register is called, the test folder is allowed by location but not registered,
            // so a .dll target there is still refused.
            Assert.StartsWith("目标目录未登记", PathGuard.CheckDllTarget(Path.Combine(d, "x.dll")));
            PathGuard.Register(d);
            // After registration a null result means no refusal, and a subfolder that does not
            // exist yet is accepted as well.
            Assert.Null(PathGuard.CheckDllTarget(Path.Combine(d, "sub", "x.dll")));
            string link = Path.Combine(d, "link");
            // Makes a symbolic link inside the registered folder pointing to another temp folder;
            // ln -s needs a Unix host, and WaitForExit makes sure the link exists before the
            // checks run.
            Process.Start("ln", "-s " + Exe.TempDir("DllSmithGuardElsewhere") + " " + link).WaitForExit();
            // A link on the path is refused even though the link itself sits in a registered
            // folder.
            Assert.StartsWith("目标路径上存在目录联接/符号链接", PathGuard.CheckDllTarget(Path.Combine(link, "x.dll")));
            // A folder not made yet under the link does not end the walk before the link.
            Assert.StartsWith("目标路径上存在目录联接/符号链接", PathGuard.CheckDllTarget(Path.Combine(link, "new", "x.dll")));
            // CheckCleanRoot refuses a root that is itself a link.
            Assert.StartsWith("路径含目录联接/符号链接", PathGuard.CheckCleanRoot(link));
            // The recursive delete removes the test folder together with the link entry.
            Directory.Delete(d, true);
        }

        [Fact]
        public void CheckCleanRoot_OnlyWhitelistedFolders()
        {
            // A fresh folder under the temp path is accepted as a clean root, shown by the null
            // result.
            Assert.Null(PathGuard.CheckCleanRoot(Exe.TempDir("DllSmithCleanRoot")));
            // LocalApp itself is not a clean root, although folders below it can be repair
            // targets.
            Assert.StartsWith("不在清理白名单内", PathGuard.CheckCleanRoot(LocalApp));
            Assert.StartsWith("不在清理白名单内", PathGuard.CheckCleanRoot("/opt"));
        }

        [Fact]
        public void IsUnder_StopsAtSeparators()
        {
            // Matching works on whole path segments, and a trailing separator on the root still
            // matches a child.
            Assert.True(PathGuard.IsUnder("/a/app/x.dll", "/a/app/", false));
            // "/a/apple" shares the text prefix "/a/app" but is a different segment, so it does
            // not count as under it.
            Assert.False(PathGuard.IsUnder("/a/apple/x.dll", "/a/app", false));
            // With the last argument false, a path equal to the root is not under it; with true,
            // equality counts and a trailing separator on the path is ignored.
            Assert.False(PathGuard.IsUnder("/a/app", "/a/app", false));
            Assert.True(PathGuard.IsUnder("/a/app/", "/a/app", true));
        }

        [Theory]
        [InlineData("10.0.0.1", true)]
        [InlineData("9.255.255.255", false)]
        [InlineData("127.0.0.1", true)]
        [InlineData("169.254.169.254", true)]
        [InlineData("169.253.0.1", false)]
        [InlineData("172.15.255.255", false)]
        [InlineData("172.16.0.0", true)]
        [InlineData("172.31.255.255", true)]
        [InlineData("172.32.0.0", false)]
        [InlineData("192.168.1.1", true)]
        [InlineData("192.169.0.1", false)]
        [InlineData("0.0.0.0", true)]
        [InlineData("::1", true)]
        [InlineData("fe80::1", true)]
        [InlineData("2001:db8::1", false)]
        [InlineData("localhost", true)]
        [InlineData("", true)]
        [InlineData("dl.dllsmith.example", false)]
        public void IsPrivateHost_RangesAndEdges(string host, bool isPrivate)
        {
            // An empty host and the name localhost count as private, the same as loopback
            // addresses.
            Assert.Equal(isPrivate, ApiClient.IsPrivateHost(host));
        }

        [Fact]
        public void IsFetchableUrl_AndSafeUrl()
        {
            // Both https and http pass for a public host name, so the scheme alone does not
            // decide.
            Assert.True(ApiClient.IsFetchableUrl("https://dl.dllsmith.example/DLL/a.dll"));
            Assert.True(ApiClient.IsFetchableUrl("http://dl.dllsmith.example/a"));
            // Refused inputs: null, a UNC share path, a non-http scheme, a relative path, a
            // private IPv4 address and a bracketed IPv6 loopback.
            foreach (string u in new[] { null, "\\\\server\\share\\a.dll", "ftp://dl.dllsmith.example/a", "DLL/a.dll", "http://192.168.0.2/a", "https://[::1]/a" })
                Assert.False(ApiClient.IsFetchableUrl(u));
            // SafeUrl replaces the whole query string with a marker, so signed parameters stay out
            // of logs and messages.
            Assert.Equal("https://h/a.dll?<redacted>", ApiClient.SafeUrl("https://h/a.dll?sig=secret"));
            string longUrl = "https://h/" + new string('a', 300);
            // Long URLs are cut to their first 200 characters plus an ellipsis; the 310-character
            // URL here becomes 201 characters.
            Assert.Equal(longUrl.Substring(0, 200) + "…", ApiClient.SafeUrl(longUrl));
        }

        [Fact]
        public void GetRaw_FollowsNoRedirectToAPrivateHost()
        {
            using (var server = new FileServer(new Dictionary<string, byte[]> { { "inside", new byte[] { 65 } } }))
            {
                server.Moved["away"] = server.Root.Replace("dllsmith.test", "127.0.0.1") + "inside";
                // GetRaw gives an empty string, and the request count of 1 shows the redirect
                // target was never fetched.
                Assert.Equal("", ApiClient.GetRaw(server.Root + "away"));
                Assert.Equal(1, server.Requests);
            }
        }

        [Fact]
        public void Config_UpgradesHttpUnlessInsecureIsAllowed()
        {
            Assert.Equal("https://h:9443", Config.UpgradeToHttps("http://h:8787"));
            Assert.Equal("https://h", Config.UpgradeToHttps("http://h"));
            Assert.Equal("https://h:8080/api", Config.UpgradeToHttps("http://h:8080/api/"));
            using (Exe.Config("{\"server\": \"http://dllsmith.test:8787/\"}"))
            {
                string o;
                // The built exe runs in its own process, so it reads the config.json that
                // Exe.Config just wrote beside it.
                Exe.Run(out o, "--verify-manifest", "VC_Scan");
                // Upgraded to https:9443, where nothing answers here.
                Assert.Contains("reason   : 无法获取签名清单（https://dllsmith.test:9443/api/v1/manifest?<redacted>）", o);
            }
            // TestConfig sets Config's private fields directly: an http server is not usable
            // without the insecure allowance and is usable with it.
            TestConfig.Set("http://dllsmith.test:8787", false);
            Assert.False(Config.ServerUsable);
            TestConfig.Set("http://dllsmith.test:8787", true);
            Assert.True(Config.ServerUsable);
            // Clearing the server again matters because later in-process tests share Config's
            // static state.
            TestConfig.Set("", false);
        }
    }
}
