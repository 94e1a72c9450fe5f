/*
 * Parses HL7 date/time text into a DateTime. It checks the shape by hand before an exact parse, so
 * malformed text yields DateTime.MinValue rather than an exception.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DravaZo.Integrations
{
    public static class HL7Helpers
    {
        /// <summary>
        /// There is one format per precision, from the year alone down to four fraction digits of a
        /// second.
        /// </summary>
        private static readonly string[] HL7DateFormats =
        {
            "yyyy", "yyyyMM", "yyyyMMdd", "yyyyMMddHH", "yyyyMMddHHmm", "yyyyMMddHHmmss",
            "yyyyMMddHHmmss.F", "yyyyMMddHHmmss.FF", "yyyyMMddHHmmss.FFF", "yyyyMMddHHmmss.FFFF"
        };

        /// <summary>
        /// Reads an HL7 DTM/TS value, YYYY[MM[DD[HH[MM[SS[.S[S[S[S]]]]]]]]][+/-ZZZZ]. The time zone
        /// offset is checked but not applied. Text that is not such a date gives DateTime.MinValue.
        /// </summary>
        public static DateTime GetDateFromHL7Date(string hl7Date)
        {
            var text = (hl7Date ?? string.Empty).Trim();
            // The first '+' or '-' starts the zone. "202401151030+1100" gives zone "1100" and date
            // "202401151030"; "2024-13-45" gives zone "13-45", which fails the length check.
            var zoneIndex = text.IndexOfAny(new[] { '+', '-' });
            if (zoneIndex >= 0)
            {
                var zone = text.Substring(zoneIndex + 1);
                if (zone.Length != 4 || !zone.All(char.IsDigit))
                {
                    return DateTime.MinValue;
                }
                text = text.Substring(0, zoneIndex);
            }

            // Rejects text shorter than four characters, text ending in '.', and any character
            // other than digits and '.'.
            if (text.Length < 4 || !char.IsDigit(text[text.Length - 1]) || text.Any(c => !char.IsDigit(c) && c != '.'))
            {
                return DateTime.MinValue;
            }

            return DateTime.TryParseExact(text, HL7DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : DateTime.MinValue;
        }
    }
}
