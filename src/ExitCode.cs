/*
 * Process exit codes shared across the program, with zero meaning success and the other values set
 * explicitly.
 */
namespace DllFix
{
    public enum ExitCode : int
    {
        Ok = 0,
        Failed = 1,
        BadInput = 2,
        SelfCheckBusy = 3,
    }
}
