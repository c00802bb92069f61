/*
 * Holds the interface's fixed Chinese text as constants, together with a formatting helper and a
 * per-page cache of scan results. Many constants are composite format templates with {0}, {1}
 * placeholders that are meant to be filled through F. F returns the raw template instead of
 * throwing when formatting fails. ScanStore keeps one list per integer page key in a static
 * dictionary that lasts for the whole process: Put stores a copy, Get returns the stored list or
 * null, and Drop forgets it.
 */
using System.Collections.Generic;
using DllFix.Core;

namespace DllFix.Ui
{
    public static class Str
    {
        public const string MainTitle = "电脑系统修复与 DLL 修复工具";
        public const string MainSubtitle = "一键检测并修复系统运行库、DirectX、系统 DLL 等常见问题，\n让电脑运行更稳定、更流畅。";
        public const string Ready = "就绪";
        public const string VisitSite = "访问官网  ↗";
        public const string GitHubProject = "GitHub 开源项目";

        public const string NavOverview = "全面体检";
        public const string NavRuntime = "运行库修复";
        public const string NavDirectX = "DirectX 修复";
        public const string NavSystemDll = "系统 DLL 修复";
        public const string NavDownLevel = "系统 API 修复";
        public const string NavDownload = "离线包下载";
        public const string NavClean = "C 盘清理";

        public const string DescRuntime = "检测并修复 Microsoft Visual C++ 运行库，解决程序无法启动、缺少 DLL 等问题。";
        public const string DescDirectX = "修复 DirectX 组件缺失或损坏导致的游戏报错、画面异常问题。";
        public const string DescSystemDll = "解决运行游戏或打开应用时提示 DLL 文件缺失或损坏的问题。";
        public const string DescDownLevel = "修复 DownLevel API 集（api-ms-win-*）缺失，解决旧程序在新系统上无法启动的问题。";
        public const string DescDownload = "从镜像源下载系统文件与运行库安装包（仅下载，不安装）。";

        public const string BtnScan = "开始检查";
        public const string BtnRescan = "重新检查";
        public const string BtnRepair = "一键修复";
        public const string BtnDownloadOnly = "一键下载";
        public const string BtnStop = "停止";

        public const string EmptyScan = "尚未检查：点击右上角「开始检查」开始检测这一类。";
        /// <summary>
        /// Two arguments: total items, then missing items. For example, F(StatusScanDone, 40, 3)
        /// gives "扫描完成：共 40 项，缺失/待修复 3 项".
        /// </summary>
        public const string StatusScanDone = "扫描完成：共 {0} 项，缺失/待修复 {1} 项";
        public const string StatusScanDoneReadOnly = "扫描完成：共 {0} 项，缺失/待修复 {1} 项（只读：目录未通过完整性校验）";
        /// <summary>
        /// Three arguments in order: current index, total count and missing so far.
        /// </summary>
        public const string StatusChecking = "检测中 {0}/{1}，缺失 {2}";
        public const string StatusManifest = "正在校验目录签名…（{0} 条）";
        public const string StatusLoadCatalog = "正在加载目录…";
        public const string RepairConfirmTitle = "确认修复";
        /// <summary>
        /// Two arguments: the number of items with hash coverage, then the total.
        /// </summary>
        public const string RepairCoverage = "目录完整性：已通过签名校验（HTTPS）。\n哈希覆盖 {0} / {1}";
        public const string RepairUncovered = "\n注意：{0} 项内容未做哈希校验（目录已签名、走 HTTPS）。";
        public const string RepairDeadSkipped = "\n其中 {0} 项「源缺失」已跳过（暂不支持自动修复）。";

        public const string LabelSourceDead = "源缺失";
        public const string DetailSourceDead = "源缺失，暂不支持自动修复";
        public const string DetailDriver = "驱动文件，不在修复范围";
        public const string LabelHashUncovered = "哈希未覆盖";

        public const string ReadOnlyBanner = "目录完整性校验失败，已切换为只读：";

        public const string UpdateRejectedTitle = "更新记录未通过校验";
        public const string UpdateRejectedBody = "为保证安全，本次更新已中止：不会下载、不会运行任何文件。\n详情见 Logs\\ 目录。";
        public const string UpdateMandatoryTitle = "必须更新";
        public const string UpdateMandatoryBody = "当前版本已停止支持，需更新后继续使用。";
        public const string UpdateNow = "立即更新";
        public const string UpdateExit = "退出程序";
        public const string UpdateOptionalTitle = "发现新版本";

        public const string BtnRollback = "还原被替换的文件";
        public const string RollbackHint = "覆盖系统文件前会自动留档 .rebuild.bak，可在这里一键还原。";

        public const string ColumnCheck = "校验";
        public const string ColumnProgress = "进度";
        public const string HashUncovered = "哈希未覆盖";
        public const string HashChecked = "已校验";
        public const string RecheckForTrust = "请重新检查以校验目录签名";

        public const string NeedAdminTitle = "需要管理员权限";
        /// <summary>
        /// {0} is the count of items skipped when the user picks Cancel. The text itself explains
        /// what the OK and Cancel choices do.
        /// </summary>
        public const string NeedAdminCleanBody = "清理系统缓存（Windows\\Temp、更新缓存、日志等）需要管理员权限。\n\n确定 = 以管理员身份重新启动\n取消 = 只清理当前用户可写的项（跳过 {0} 项）";
        public const string FreedZero = "没有可释放的内容：文件可能正被占用、已在上次清理过，或当前权限不足。\n未被删除的文件不会影响正常使用。";
        public const string RepairFailedTitle = "部分条目修复失败";
        /// <summary>
        /// {0} is the failure count and {1} is the already-joined text of the first reasons.
        /// </summary>
        public const string RepairFailedBody = "失败 {0} 项，前几条原因如下（完整明细见执行日志）：\n\n{1}";

        /// <summary>
        /// Returns its argument unchanged, so text passed through T is shown exactly as written.
        /// </summary>
        public static string T(string s) { return s; }

        public static string F(string template, params object[] args)
        {
            // If the template has more placeholders than arguments, string.Format throws and the
            // template comes back untouched. For example, F(RepairCoverage, 5) returns the text
            // with {0} and {1} still in it.
            try { return string.Format(template, args); }
            catch { return template; }
        }
    }

    // 扫描结果缓存：按页面保存一份扫描结果。
    public static class ScanStore
    {
        /// <summary>
        /// The key is the page index. Entries stay until they are dropped or overwritten.
        /// </summary>
        private static readonly Dictionary<int, List<CatalogItem>> Map = new Dictionary<int, List<CatalogItem>>();

        public static void Put(int page, List<CatalogItem> items)
        {
            // A negative page or null list is ignored silently, and any entry already stored for
            // that page is kept.
            if (page < 0 || items == null) return;
            // Storing a new list means later adds or removes on the caller's list do not change
            // the cache. The CatalogItem objects themselves are still shared.
            Map[page] = new List<CatalogItem>(items);
        }

        public static List<CatalogItem> Get(int page)
        {
            List<CatalogItem> v;
            // Returns the stored list itself, not a copy, so changes made by the caller are
            // visible to later Get calls. Null means nothing was stored or it was dropped.
            return Map.TryGetValue(page, out v) ? v : null;
        }

        /// <summary>
        /// Removing a page that was never stored does nothing.
        /// </summary>
        public static void Drop(int page) { Map.Remove(page); }
    }
}
