/*
 * Normalizes line endings to CRLF and tests text for a CRLF.
 */
using System;
using System.Text.RegularExpressions;

namespace ModelQueries
{
    internal class TextNormalizer
    {

        private const string NewLine = "\r\n";

        public static string? NormalizeNewLines(string? z)
        {
            // A lone CR or LF becomes CRLF, an existing CRLF stays single, and null is returned
            // unchanged.
            if (z is not null)
                z = Regex.Replace(z, "\r\n|\r|\n", "\r\n");
            return z;
        }

        public static bool ContainsNewLine(string z)
        {
            return z.Contains(NewLine);
        }
    }
}
