/*
 * Canonicalizes add-in IDs so that surrounding whitespace, braces and GUID formatting do not
 * affect comparison. EqualsId and Contains compare normalized forms case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace AddInManager.Classes
{
    public static class AddInId
    {
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Strips whitespace and braces in both orders. A GUID is rewritten in hyphenated "D"
            // form, so braced and unbraced spellings match. Any other text is returned trimmed as
            // it is.
            string text = value.Trim().Trim('{', '}').Trim();
            Guid guid;
            if (Guid.TryParse(text, out guid))
            {
                return guid.ToString("D");
            }

            return text;
        }

        public static bool EqualsId(string left, string right)
        {
            string normalizedLeft = Normalize(left);
            string normalizedRight = Normalize(right);
            // Two blank IDs never count as equal.
            return !string.IsNullOrWhiteSpace(normalizedLeft) &&
                   string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Contains(IEnumerable<string> ids, string id)
        {
            if (ids == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            foreach (string current in ids)
            {
                if (EqualsId(current, id))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
