/*
 * Exposes one static flag that any code in the process can read or set without an instance.
 */
namespace DllFix.Ui
{
    public static class RepairEngineHolder
    {
        public static bool DryRun { get; set; }
    }
}
