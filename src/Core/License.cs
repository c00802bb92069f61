/*
 * The build's licence badge, made from AppInfo; the log and the window show it. It is a label
 * only: this open-source build checks nothing.
 */
namespace DllFix.Core
{
    public static class License
    {
        public static string BadgeText { get { return AppInfo.License + " · " + AppInfo.BuildTag; } }
    }
}
