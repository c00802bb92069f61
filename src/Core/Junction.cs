/*
 * Makes a directory junction with "cmd /c mklink /J". An empty folder left at the link path is
 * removed first, since mklink refuses an existing name. The caller judges success by looking at
 * the link afterwards; the returned text is the command's output, or the error message.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DllFix.Core
{
    public static class Junction
    {
        public static string Create(string link, string target)
        {
            try
            {
                if (Directory.Exists(link) && Directory.GetFileSystemEntries(link).Length == 0) Directory.Delete(link);
                var psi = new ProcessStartInfo("cmd.exe", "/c mklink /J " + ProcArgs.Quote(link) + " " + ProcArgs.Quote(target))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return output.Trim();
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
