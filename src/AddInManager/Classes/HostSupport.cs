/*
 * Four outcomes for host support: unknown, supported, host too old, host too new.
 */
namespace AddInManager.Classes
{
    public enum HostSupport
    {
        Unknown,
        Supported,
        TooOld,
        TooNew
    }
}
