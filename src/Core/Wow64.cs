/*
 * Turns WOW64 file-system redirection off and back on for the calling thread, so a 32-bit
 * process sees the real System32 while it scans. Disable answers true only when this call turned
 * redirection off; the caller then calls Enable on the same thread, which reverts it with the value
 * Disable kept for that thread.
 */
using System;
using System.Runtime.InteropServices;

namespace DllFix.Core
{
    public static class Wow64
    {
        [ThreadStatic] static IntPtr _old;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64DisableWow64FsRedirection(out IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        public static bool Disable()
        {
            // A 64-bit process is never redirected, and without kernel32 the call can't be made.
            if (Environment.Is64BitProcess) return false;
            try { IntPtr old; if (!Wow64DisableWow64FsRedirection(out old)) return false; _old = old; return true; }
            catch (Exception) { return false; }
        }

        public static void Enable()
        {
            try { Wow64RevertWow64FsRedirection(_old); }
            catch (Exception ex) { Log.Error("wow64 revert failed", ex); }
        }
    }
}
