/*
 * Turns a sample field value into a template expression by replacing its numeric part with a
 * counter or random-number placeholder, and returns values without digits unchanged. The three
 * public entry points share one pipeline. ID values first try a short letter-prefix form, numbers
 * go straight to the numeric checks, and unknown values are routed by their normalized field name
 * or by their shape. A single number becomes a Counter that starts at the power of ten for its
 * significant digit count and is formatted to keep leading zeros and decimals. Values with several
 * digit runs get Rand placeholders only on long runs at either end.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MessageEditor
{
    /// <summary>
    /// Builds variable-script expressions like ${Counter(1):000} and ${Rand(0,999):000}
    /// from already-known id/number values.
    /// </summary>
    public static class VariableSyntaxHelper
    {
        /// <summary>
        /// Shortest digit run that is turned into a variable; it mirrors the {3,} quantifier in the
        /// prefix and plain-number regexes, so changing one means changing the others.
        /// </summary>
        private const int MinimumVariableDigitCount = 3;

        /// <summary>
        /// The short letter-prefix form is tried before the plain-number test, so "AB-0042" becomes
        /// "AB-${Counter(10):0000}" and "AB123.5" becomes "AB${Counter(100):000.0}", which the
        /// number path would leave unchanged because it sees two short digit runs.
        /// </summary>
        public static string GetVariableSyntaxFromID(string value)
        {
            if (string.IsNullOrEmpty(value) || !ContainsDigit(value))
            {
                return value;
            }

            if (TryBuildShortPrefixCounter(value, out string shortPrefixCounter))
            {
                return shortPrefixCounter;
            }

            if (LooksLikeSingleNumericValue(value))
            {
                return BuildCounterExpression(value);
            }

            // Several digit runs, as in "12-34-5678", go to random placeholders, while a single
            // run is handled as one counter below.
            if (CountNumericGroups(value) > 1)
            {
                return BuildRandomizedPattern(value);
            }

            return BuildSingleNumericGroupPattern(value);
        }

        /// <summary>
        /// Follows the same steps as GetVariableSyntaxFromID except the short-prefix step, so
        /// "AB123" still becomes "AB${Counter(100)}" through the single-group path.
        /// </summary>
        public static string GetVariableSyntaxFromNumber(string value)
        {
            if (string.IsNullOrEmpty(value) || !ContainsDigit(value))
            {
                return value;
            }

            if (LooksLikeSingleNumericValue(value))
            {
                return BuildCounterExpression(value);
            }

            if (CountNumericGroups(value) > 1)
            {
                return BuildRandomizedPattern(value);
            }

            return BuildSingleNumericGroupPattern(value);
        }

        public static string GetVariableSyntaxFromUnknown(string value, string fieldName)
        {
            // The digit check runs before the field-name test, so a uid field whose value has no
            // digits is returned unchanged rather than as ${UUID}.
            if (string.IsNullOrEmpty(value) || !ContainsDigit(value))
            {
                return value;
            }

            // Field names are compared after every character that is not a letter or digit is
            // dropped and the rest is lower-cased, so "Customer_No" and "customer-no" both become
            // "customerno".
            string normalizedFieldName = NormalizeFieldName(fieldName);

            if (EndsWithSuffix(normalizedFieldName, "uid") ||
                EndsWithSuffix(normalizedFieldName, "guid") ||
                EndsWithSuffix(normalizedFieldName, "uuid"))
            {
                return "${UUID}";
            }

            // Any listed ending sends the value to the ID path, for example "InvoiceNumber", which
            // normalizes to "invoicenumber" and ends in "number".
            if (HasAnyIdSuffix(normalizedFieldName))
            {
                return GetVariableSyntaxFromID(value);
            }

            // When the field name gives no hint, the value's own shape decides: one to three
            // letters followed by at least three digits is treated as an ID.
            if (LooksLikeShortPrefixId(value))
            {
                return GetVariableSyntaxFromID(value);
            }

            return GetVariableSyntaxFromNumber(value);
        }

        /// <summary>
        /// Matches the whole value as up to three letters, an optional dash, at least three digits
        /// and an optional decimal part, then rebuilds it with the letters and dash kept verbatim
        /// and the digits replaced by one counter; result stays null when it returns false.
        /// </summary>
        private static bool TryBuildShortPrefixCounter(string value, out string result)
        {
            result = null;

            Match match = Regex.Match(
                value,
                @"^(?<prefix>[A-Za-z]{1,3})(?<dash>-?)(?<number>\d{3,})(?<fraction>\.\d+)?$"
            );

            if (!match.Success)
            {
                return false;
            }

            string prefix = match.Groups["prefix"].Value;
            string dash = match.Groups["dash"].Value;
            string integerPart = match.Groups["number"].Value;
            string fractionalPart = match.Groups["fraction"].Value;

            // The fraction group still holds its dot, so the concatenation restores a string like
            // "123.5" that SplitNumberParts can split again.
            string counter = BuildCounterExpression(integerPart + fractionalPart);
            result = prefix + dash + counter;
            return true;
        }

        /// <summary>
        /// Uses the same pattern as TryBuildShortPrefixCounter without the named groups, so any
        /// value routed to the ID path by shape is also converted by the short-prefix step.
        /// </summary>
        private static bool LooksLikeShortPrefixId(string value)
        {
            return Regex.IsMatch(value, @"^[A-Za-z]{1,3}-?\d{3,}(\.\d+)?$");
        }

        private static bool LooksLikeSingleNumericValue(string value)
        {
            // True only for a bare number with at least three integer digits and an optional
            // decimal part, such as "0042" or "123.45"; "12.5" fails.
            return Regex.IsMatch(value, @"^\d{3,}(\.\d+)?$");
        }

        /// <summary>
        /// For example, "0042" gives start 10 and format 0000, producing ${Counter(10):0000}, while
        /// "123.45" gives ${Counter(100):000.00}.
        /// </summary>
        private static string BuildCounterExpression(string numericValue)
        {
            SplitNumberParts(numericValue, out string integerPart, out string fractionalPart);

            long initialValue = GetCounterInitializer(integerPart);
            string format = BuildNumericFormat(integerPart, fractionalPart);

            if (string.IsNullOrEmpty(format))
            {
                return "${Counter(" + initialValue + ")}";
            }

            return "${Counter(" + initialValue + "):" + format + "}";
        }

        /// <summary>
        /// Returns empty when there is neither a leading zero nor a decimal part, so "500" gets no
        /// format; otherwise the format has one zero for each captured digit on each side of the
        /// dot.
        /// </summary>
        private static string BuildNumericFormat(string integerPart, string fractionalPart)
        {
            bool needsIntegerFormat = NeedsIntegerFormat(integerPart);
            bool hasFraction = !string.IsNullOrEmpty(fractionalPart);

            if (!needsIntegerFormat && !hasFraction)
            {
                return string.Empty;
            }

            StringBuilder format = new StringBuilder();

            if (integerPart.Length > 0)
            {
                format.Append(new string('0', integerPart.Length));
            }

            if (hasFraction)
            {
                format.Append('.');
                format.Append(new string('0', fractionalPart.Length));
            }

            return format.ToString();
        }

        private static bool NeedsIntegerFormat(string integerPart)
        {
            if (string.IsNullOrEmpty(integerPart))
            {
                return false;
            }

            int digitLength = integerPart.Length;

            // Counter(1) naturally prints as 1, 2, 3...
            // Only add :000 / :0000 when the captured value clearly has that width,
            // e.g. 001, 0001.
            return digitLength >= 1 && integerPart[0] == '0';
        }

        /// <summary>
        /// The start depends only on the count of significant digits: "0042" trims to "42" and
        /// starts at 10, "12345" starts at 10000, and "007" or "000" start at 1.
        /// </summary>
        private static long GetCounterInitializer(string integerPart)
        {
            string trimmed = TrimLeadingZeros(integerPart);

            if (trimmed.Length == 0)
            {
                return 1;
            }

            if (trimmed.Length <= 1)
            {
                return 1;
            }

            // For multi-digit integers the start is 10^(length - 1).
            long initialValue = 1;

            // The guard stops multiplying before the long can overflow, so trimmed runs of 19 or
            // more digits all start at 10^18.
            for (int i = 1; i < trimmed.Length && initialValue <= long.MaxValue / 10; i++)
            {
                initialValue *= 10;
            }

            return initialValue;
        }

        /// <summary>
        /// Walks the value once, copying non-digits as they are and treating each maximal digit run
        /// as one unit.
        /// </summary>
        private static string BuildRandomizedPattern(string value)
        {
            StringBuilder output = new StringBuilder();
            bool replacedAny = false;

            int index = 0;
            while (index < value.Length)
            {
                if (char.IsDigit(value[index]))
                {
                    int start = index;
                    while (index < value.Length && char.IsDigit(value[index]))
                    {
                        index++;
                    }

                    int length = index - start;

                    // Only runs of three or more digits that touch the start or the end are
                    // randomized, so "12345-AB-678" becomes
                    // "${Rand(0,99999):00000}-AB-${Rand(0,999):000}".
                    bool replaceWithRandom =
                        length >= MinimumVariableDigitCount &&
                        (
                            start == 0 ||
                            index == value.Length
                        );

                    if (replaceWithRandom)
                    {
                        output.Append(BuildRandomExpression(length));
                        replacedAny = true;
                    }
                    else
                    {
                        output.Append(value, start, length);
                    }
                }
                else
                {
                    output.Append(value[index]);
                    index++;
                }
            }

            // If no run qualified, the original string is returned, so "1.5" stays "1.5".
            return replacedAny ? output.ToString() : value;
        }

        private static string BuildSingleNumericGroupPattern(string value)
        {
            Match match = Regex.Match(value, @"\d+");

            if (!match.Success)
            {
                return value;
            }

            if (match.Length < MinimumVariableDigitCount)
            {
                return value;
            }

            // Numbers in the middle of the text stay as-is.
            if (match.Index > 0 && match.Index + match.Length < value.Length)
            {
                return value;
            }

            // Text around the run is kept verbatim, so "Order-0042" becomes
            // "Order-${Counter(10):0000}", while a short run such as the one in "A12" was already
            // returned unchanged above.
            string prefix = value.Substring(0, match.Index);
            string suffix = value.Substring(match.Index + match.Length);
            string counter = BuildCounterExpression(match.Value);

            return prefix + counter + suffix;
        }

        /// <summary>
        /// The upper bound and the format both have digitCount places, so 4 gives
        /// ${Rand(0,9999):0000}.
        /// </summary>
        private static string BuildRandomExpression(int digitCount)
        {
            string upperBound = new string('9', digitCount);
            string format = new string('0', digitCount);
            return "${Rand(0," + upperBound + "):" + format + "}";
        }

        /// <summary>
        /// Splits at the first dot and drops it, so "123.45" gives "123" and "45"; without a dot
        /// the fraction is empty.
        /// </summary>
        private static void SplitNumberParts(
            string numericValue,
            out string integerPart,
            out string fractionalPart)
        {
            int separatorIndex = numericValue.IndexOf('.');

            if (separatorIndex < 0)
            {
                integerPart = numericValue;
                fractionalPart = string.Empty;
                return;
            }

            integerPart = numericValue.Substring(0, separatorIndex);
            fractionalPart = numericValue.Substring(separatorIndex + 1);
        }

        private static int CountNumericGroups(string value)
        {
            return Regex.Matches(value, @"\d+").Count;
        }

        private static bool ContainsDigit(string value)
        {
            return value.Any(char.IsDigit);
        }

        /// <summary>
        /// Null, empty or whitespace names become empty, and an empty name matches no suffix.
        /// </summary>
        private static string NormalizeFieldName(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder(fieldName.Length);

            foreach (char character in fieldName)
            {
                if (char.IsLetterOrDigit(character))
                {
                    result.Append(char.ToLowerInvariant(character));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// These are checked only as endings of the normalized field name, and since the test is
        /// Any, the order of entries does not change the result.
        /// </summary>
        private static readonly string[] IdSuffixes =
        {
            "identifier",
            "identification",
            "ident",
            "reference",
            "number",
            "token",
            "guid",
            "uuid",
            "code",
            "key",
            "uid",
            "ref",
            "num",
            "id",
            "no"
        };

        private static bool HasAnyIdSuffix(string normalizedFieldName)
        {
            if (string.IsNullOrEmpty(normalizedFieldName))
            {
                return false;
            }

            return IdSuffixes.Any(suffix =>
                EndsWithSuffix(normalizedFieldName, suffix));
        }

        /// <summary>
        /// Ordinal comparison is sufficient because names are already lower-cased by
        /// NormalizeFieldName.
        /// </summary>
        private static bool EndsWithSuffix(
    string normalizedFieldName,
    string suffix)
        {
            return normalizedFieldName.EndsWith(
                suffix,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Empty or all-zero input yields empty, which GetCounterInitializer treats as start 1.
        /// </summary>
        private static string TrimLeadingZeros(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            int index = 0;

            while (index < value.Length && value[index] == '0')
            {
                index++;
            }

            return index < value.Length ? value.Substring(index) : string.Empty;
        }
    }
}
