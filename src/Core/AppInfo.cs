/*
 * Fixed product identity strings and version. As const fields they are copied into referencing
 * assemblies at compile time, so changing them requires those callers to be rebuilt.
 */
namespace DllFix.Core
{
    public static class AppInfo
    {
        public const string ProductName = "DllSmith";
        public const string ChineseName = "DLL 修复匠";
        public const string Tagline = "开源运行库与 DLL 修复工具";
        public const string Version = "1.4.1";
        public const string License = "GPL-3.0";
        public const string SiteUrl = "https://203.0.113.10:9443/download";
        public const string BuildTag = "opensource";
    }
}
