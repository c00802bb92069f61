/*
 * Declares the cleanup kinds and a progress host interface whose StatusChanged event carries a
 * string, an int and a bool.
 */
using System;

namespace DllFix.Ui
{
    public enum CleanKind { Cache, BigFolder }

    public interface IProgressHost
    {
        event Action<string, int, bool> StatusChanged;
    }
}
