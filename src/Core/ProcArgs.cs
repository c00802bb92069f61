/*
 * Wraps one path in double quotes so a child process reads it as a single argument, and refuses
 * any value that could end the quoted argument early.
 */
using System;

namespace DllFix.Core
{
    // Unquoted paths with spaces let a child process parse a different file path,
    // so every constructed command line goes through this function.
    public static class ProcArgs
    {
        public static string Quote(string value)
        {
            // A null value becomes empty and surrounding whitespace is dropped, so null, empty and
            // blank input all end at the exception below. For example, " C:\a b\ " becomes C:\a b,
            // and that is then wrapped in quotes.
            string s = value == null ? "" : value.Trim();
            if (s.Length == 0) throw new ArgumentException("空路径不能作为进程参数");
            // Paths containing quote/injection characters are rejected directly (defense in depth).
            if (s.IndexOf('"') >= 0 || s.IndexOf('\'') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                throw new ArgumentException("路径含非法字符（引号/换行），已拒绝：" + s);
            // Under Windows quoting rules a trailing backslash inside the quotes escapes the closing
            // quote, so it is dropped; a drive root keeps its backslash doubled: "C:\\" reads as C:\.
            s = s.EndsWith(":\\", StringComparison.Ordinal) ? s + "\\" : s.TrimEnd('\\');
            return "\"" + s + "\"";
        }
    }
}
