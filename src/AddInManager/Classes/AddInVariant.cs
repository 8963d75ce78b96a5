/*
 * Fixes this build to the PRC 5.3 host range, and supplies the hint text naming the 5.4 variant
 * for newer hosts.
 */
namespace AddInManager.Classes
{
    /// <summary>
    /// Build-level host rule for this assembly.
    /// </summary>
    internal static class AddInVariant
    {
        public static HostCompatibility Compatibility
        {
            get { return HostCompatibility.Prc53; }
        }

        public static string TooNewHint
        {
            get { return " Für ProjectCenter 5.4 gibt es die Variante AddInManager v5.4."; }
        }
    }
}
