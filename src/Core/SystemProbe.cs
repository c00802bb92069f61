/*
 * Reads the few facts about this machine that the repair tool needs: the machine GUID that the
 * install id hashes, whether the process runs elevated, the uninstall entries of installed
 * programs (HKLM and HKCU, 64- and 32-bit views) and the OS generation that picks the system DLL
 * catalog. One uninstall search serves both the scanner's registry checks and the installed
 * version lookup.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DllFix.Core
{
    public static class SystemProbe
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>MachineGuid of HKLM\SOFTWARE\Microsoft\Cryptography in the 64-bit view; null when absent.</summary>
        public static string MachineGuid()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return k == null ? null : k.GetValue("MachineGuid") as string;
        }

        /// <summary>True when the current Windows identity is in the Administrators role.</summary>
        public static bool IsElevated
        {
            get
            {
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        /// <summary>DisplayVersion of the installed program whose DisplayName matches, in any view; null when none.</summary>
        public static string FindInstalledVersion(string displayName)
        {
            return FindUninstallEntry(displayName, RegistryView.Registry64, RegistryView.Registry32);
        }

        /// <summary>
        /// Searches the uninstall entries of HKLM and HKCU in the given views for a DisplayName that
        /// equals displayName (ignoring case) or, when it holds * or ?, matches it as a wildcard
        /// pattern. Returns the first match's DisplayVersion ("" when it has none), or null when no
        /// entry matches.
        /// </summary>
        public static string FindUninstallEntry(string displayName, params RegistryView[] views)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            Regex pattern = displayName.IndexOfAny(new[] { '*', '?' }) < 0 ? null
                : new Regex("^" + Regex.Escape(displayName).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in views)
                {
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var list = root.OpenSubKey(UninstallKey))
                        {
                            if (list == null) continue;
                            foreach (string sub in list.GetSubKeyNames())
                            {
                                using (var k = list.OpenSubKey(sub))
                                {
                                    string name = k == null ? null : k.GetValue("DisplayName") as string;
                                    if (string.IsNullOrEmpty(name)) continue;
                                    bool hit = pattern != null ? pattern.IsMatch(name)
                                        : string.Equals(name.Trim(), displayName.Trim(), StringComparison.OrdinalIgnoreCase);
                                    if (hit) return Convert.ToString(k.GetValue("DisplayVersion")) ?? "";
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log.Error("uninstall lookup failed: " + hive + "/" + view, ex); }
                }
            }
            return null;
        }

        /// <summary>
        /// "Win7", "Win8", "Win10" or "Win11" from Win32_OperatingSystem.Version (build 22000 and up
        /// is Win11); "Win10" when WMI can't answer.
        /// </summary>
        public static string OsTag()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        var v = new Version(Convert.ToString(o["Version"]));
                        if (v.Major == 6 && v.Minor == 1) return "Win7";
                        if (v.Major == 6 && v.Minor >= 2) return "Win8";
                        return v.Build >= 22000 ? "Win11" : "Win10";
                    }
                }
            }
            catch (Exception ex) { Log.Error("os version query failed", ex); }
            return "Win10";
        }
    }
}
