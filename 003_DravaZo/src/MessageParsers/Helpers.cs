using DravaZo.Integrations;
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DravaZo.MessageParsers
{
    public static class Helpers
    {
        private const string OutsideStorageAddress = "https://storage.example/";
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Where the storage files are read instead of the outside storage host, e.g. the app's own
        /// "data/" folder ("https://host/data/" serves "data/knowntypes/v1Entitites"). While it is
        /// not set, nothing is read and every file is empty.
        /// </summary>
        public static string StorageAddress { get; set; }

        /// <summary>
        /// Escapes the default HL7 delimiters |^~\&amp; so the value stays one part. Example:
        /// "High &amp; Main" becomes "High \T\ Main".
        /// </summary>
        public static string HL7Encode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\': sb.Append("\\E\\"); break;
                    case '|': sb.Append("\\F\\"); break;
                    case '^': sb.Append("\\S\\"); break;
                    case '&': sb.Append("\\T\\"); break;
                    case '~': sb.Append("\\R\\"); break;
                    default: sb.Append(character); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows an HL7 (ISO 8601 basic) date such as "20091102102200" as "2009-11-02 10:22:00".
        /// Text that is not such a date is returned as it is.
        /// </summary>
        public static string ParseISO8601StringToString(string value)
        {
            var date = HL7Helpers.GetDateFromHL7Date(value);
            return date == DateTime.MinValue ? value : date.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// How long ago an HL7 date was, e.g. "3 days ago". Text that is not a date gives "".
        /// </summary>
        public static string GetTimeAgo(string value)
        {
            var date = HL7Helpers.GetDateFromHL7Date(value);
            if (date == DateTime.MinValue)
            {
                return "";
            }

            var span = DateTime.Now - date;
            if (span.TotalMinutes < 1 && span.TotalMinutes > -1)
            {
                return "just now";
            }

            var ago = span < TimeSpan.Zero ? "from now" : "ago";
            span = span.Duration();
            if (span.TotalHours < 1) return Plural((int)span.TotalMinutes, "minute", ago);
            if (span.TotalDays < 1) return Plural((int)span.TotalHours, "hour", ago);
            if (span.TotalDays < 30) return Plural((int)span.TotalDays, "day", ago);
            if (span.TotalDays < 365) return Plural((int)(span.TotalDays / 30), "month", ago);
            return Plural((int)(span.TotalDays / 365), "year", ago);
        }

        private static string Plural(int count, string unit, string ago)
        {
            return $"{count} {unit}{(count == 1 ? "" : "s")} {ago}";
        }

        /// <summary>
        /// The layout of a sample date as an anchored regular expression: digit runs become \d{n}
        /// and the other characters stay as they are. Example: "2024-01-15" gives
        /// ^\d{4}-\d{2}-\d{2}$, which a value in another layout fails.
        /// </summary>
        public static string GetDateFormat(string sample)
        {
            if (string.IsNullOrWhiteSpace(sample))
            {
                return null;
            }

            var pattern = new StringBuilder("^");
            var text = sample.Trim();
            for (var i = 0; i < text.Length; i++)
            {
                if (char.IsDigit(text[i]))
                {
                    var start = i;
                    while (i + 1 < text.Length && char.IsDigit(text[i + 1]))
                    {
                        i++;
                    }
                    pattern.Append("\\d{").Append(i - start + 1).Append('}');
                }
                else
                {
                    pattern.Append(Regex.Escape(text[i].ToString()));
                }
            }
            return pattern.Append('$').ToString();
        }

        /// <summary>
        /// Reads a storage file through StorageAddress, never from the outside host. A missing
        /// file, or no StorageAddress, gives "".
        /// </summary>
        public static async Task<string> GetStringFromAzureStorage(string url)
        {
            if (string.IsNullOrWhiteSpace(StorageAddress))
            {
                return "";
            }

            var relativePath = url.StartsWith(OutsideStorageAddress, StringComparison.OrdinalIgnoreCase)
                ? url.Substring(OutsideStorageAddress.Length)
                : url;
            var response = await httpClient.GetAsync(StorageAddress.TrimEnd('/') + "/" + relativePath);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
        }
    }
}
