/*
 * Decides whether a catalog package's PRC version bounds admit a given host version, and picks the
 * most specific compatible package from several variants. Bound strings are parsed and normalized
 * so that missing build or revision parts count as 0. IsCompatible rejects any non-blank bound
 * that does not parse. SelectPackage runs each variant through IsCompatible and keeps the one
 * IsMoreSpecific prefers. Nothing is shared between calls.
 */
using System;
using System.Collections.Generic;

namespace AddInManager.Classes
{
    public static class AddInCompatibility
    {
        /// <summary>
        /// Returns false and leaves version null for blank or unparseable text. On success the
        /// value is trimmed and normalized, so " 5.3 " yields 5.3.0.0.
        /// </summary>
        public static bool TryParseVersion(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            Version parsed;
            if (!Version.TryParse(value.Trim(), out parsed))
            {
                return false;
            }

            version = Normalize(parsed);
            return true;
        }

        /// <summary>
        /// Version stores unset Build and Revision as -1, so 5.3 would compare below 5.3.0.0.
        /// Clamping them to 0 makes the two equal.
        /// </summary>
        private static Version Normalize(Version version)
        {
            return new Version(
                version.Major,
                version.Minor,
                version.Build < 0 ? 0 : version.Build,
                version.Revision < 0 ? 0 : version.Revision);
        }

        public static bool IsCompatible(AddInCatalogItem item, Version hostVersion)
        {
            if (item == null)
            {
                return false;
            }

            Version minVersion;
            Version maxVersion;
            bool hasMin = TryParseVersion(item.PrcMinVersion, out minVersion);
            bool hasMax = TryParseVersion(item.PrcMaxVersion, out maxVersion);
            // A blank bound means "no limit", while non-blank text that failed to parse is treated
            // as broken.
            bool minTextInvalid = IsInvalidVersionText(item.PrcMinVersion, hasMin);
            bool maxTextInvalid = IsInvalidVersionText(item.PrcMaxVersion, hasMax);

            // Invalid bounds are conservative: the host cannot be proven compatible.
            if (minTextInvalid || maxTextInvalid)
            {
                return false;
            }

            if (hostVersion == null)
            {
                // Without PRC version the catalog rule cannot be enforced safely,
                // so only an unbounded package remains installable.
                return !hasMin && !hasMax;
            }

            // Normalized the same way as the bounds, so a host given as 5.3 compares equal to a
            // bound of 5.3.0.0.
            hostVersion = Normalize(hostVersion);

            // Bounds mean "inclusive minimum" and "exclusive maximum", eg 5.3 covers 5.3.x.
            if (hasMin && hostVersion < minVersion)
            {
                return false;
            }

            if (hasMax && hostVersion >= maxVersion)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null list returns null, and null items are rejected by IsCompatible. On a tie the
        /// earlier item stays, because a replacement must be strictly more specific.
        /// </summary>
        public static AddInCatalogItem SelectPackage(IEnumerable<AddInCatalogItem> variants, Version hostVersion)
        {
            AddInCatalogItem best = null;

            if (variants == null)
            {
                return null;
            }

            foreach (AddInCatalogItem item in variants)
            {
                if (!IsCompatible(item, hostVersion))
                {
                    continue;
                }

                if (best == null || IsMoreSpecific(item, best))
                {
                    best = item;
                }
            }

            return best;
        }

        /// <summary>
        /// The higher minimum wins, and with equal minimums the lower maximum wins. Example: [5.3,
        /// 5.4) beats [5.0, none) since 5.3 &gt; 5.0. With both minimums at 5.3, a max of 5.4 beats
        /// no max, because CompareUpperBound returns -1.
        /// </summary>
        private static bool IsMoreSpecific(AddInCatalogItem candidate, AddInCatalogItem current)
        {
            Version candidateMin;
            Version currentMin;
            bool candidateHasMin = TryParseVersion(candidate.PrcMinVersion, out candidateMin);
            bool currentHasMin = TryParseVersion(current.PrcMinVersion, out currentMin);

            Version candidateMax;
            Version currentMax;
            bool candidateHasMax = TryParseVersion(candidate.PrcMaxVersion, out candidateMax);
            bool currentHasMax = TryParseVersion(current.PrcMaxVersion, out currentMax);

            int minComparison = CompareLowerBound(candidateHasMin, candidateMin, currentHasMin, currentMin);
            if (minComparison != 0)
            {
                return minComparison > 0;
            }

            return CompareUpperBound(candidateHasMax, candidateMax, currentHasMax, currentMax) < 0;
        }

        /// <summary>
        /// A missing lower bound ranks below any present one, like negative infinity.
        /// </summary>
        private static int CompareLowerBound(bool hasLeft, Version left, bool hasRight, Version right)
        {
            if (!hasLeft && !hasRight)
            {
                return 0;
            }

            if (!hasLeft)
            {
                return -1;
            }

            if (!hasRight)
            {
                return 1;
            }

            return left.CompareTo(right);
        }

        /// <summary>
        /// A missing upper bound ranks above any present one, like positive infinity, so a bounded
        /// range counts as narrower.
        /// </summary>
        private static int CompareUpperBound(bool hasLeft, Version left, bool hasRight, Version right)
        {
            if (!hasLeft && !hasRight)
            {
                return 0;
            }

            if (!hasLeft)
            {
                return 1;
            }

            if (!hasRight)
            {
                return -1;
            }

            return left.CompareTo(right);
        }

        /// <summary>
        /// True only when there was text and it failed to parse.
        /// </summary>
        private static bool IsInvalidVersionText(string text, bool parsed)
        {
            return !string.IsNullOrWhiteSpace(text) && !parsed;
        }
    }
}
