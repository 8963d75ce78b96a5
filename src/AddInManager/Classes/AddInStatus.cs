/*
 * The status values that Build assigns to each list row.
 */
namespace AddInManager.Classes
{
    public enum AddInStatus
    {
        NotInstalled,
        UpdateAvailable,
        Current,
        Manual,
        Incompatible
    }
}
