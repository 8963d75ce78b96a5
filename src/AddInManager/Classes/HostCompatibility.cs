/*
 * Defines two fixed half-open host ranges, [5.3.0, 5.4.0) and [5.4.0, 5.5.0). Evaluate sorts a
 * host version into Unknown, TooOld, TooNew or Supported, comparing normalized versions so missing
 * parts count as 0.
 */
using System;

namespace AddInManager.Classes
{
    /// <summary>
    /// Host-side compatibility rule for this build of the add-in manager.
    /// The host is the ProjectCenter installation on the computer, not the catalog version.
    /// </summary>
    public sealed class HostCompatibility
    {
        /// <summary>
        /// Every 5.3.x host is Supported, and 5.4.0 is already TooNew.
        /// </summary>
        public static HostCompatibility Prc53 { get; } =
            new HostCompatibility(new Version(5, 3, 0), new Version(5, 4, 0));

        public static HostCompatibility Prc54 { get; } =
            new HostCompatibility(new Version(5, 4, 0), new Version(5, 5, 0));

        private HostCompatibility(Version minimumPrcVersion, Version maximumPrcVersionExclusive)
        {
            MinimumPrcVersion = minimumPrcVersion;
            MaximumPrcVersionExclusive = maximumPrcVersionExclusive;
        }

        public Version MinimumPrcVersion { get; }

        public Version MaximumPrcVersionExclusive { get; }

        public HostSupport Evaluate(Version hostVersion)
        {
            if (hostVersion == null)
            {
                return HostSupport.Unknown;
            }

            var normalized = Normalize(hostVersion);

            if (normalized < Normalize(MinimumPrcVersion))
            {
                return HostSupport.TooOld;
            }

            // "Not less than" is the same as >=, so a host equal to the exclusive maximum, such as
            // 5.4 for Prc53, is TooNew.
            if (!(normalized < Normalize(MaximumPrcVersionExclusive)))
            {
                return HostSupport.TooNew;
            }

            return HostSupport.Supported;
        }

        /// <summary>
        /// Without clamping, a host given as 5.3 (build -1) would compare below 5.3.0 and be judged
        /// TooOld.
        /// </summary>
        private static Version Normalize(Version version)
        {
            return new Version(
                version.Major,
                version.Minor,
                Math.Max(version.Build, 0),
                Math.Max(version.Revision, 0));
        }
    }
}
