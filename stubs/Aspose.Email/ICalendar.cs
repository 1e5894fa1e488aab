// Stand-in for Aspose.Email (paid licence, cannot be used here): holds only the members this project calls,
// keeping the Exchange mailbox as files in a local folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Email
{
    /// <summary>The bit of RFC 5545 the stand-in needs: escaped text values, UTC dates, lines folded at 75 octets.</summary>
    internal static class ICalendar
    {
        public static string Escape(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
                     .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

        public static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' || c == 'N' ? '\n' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static string Date(DateTime d) =>
            d.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        public static string FromUri(string value) =>
            value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? value.Substring(7) : value;

        /// <summary>Writes one content line, folded so that no physical line is longer than 75 octets.</summary>
        public static void Line(TextWriter w, string line)
        {
            int octets = 0;
            for (int i = 0; i < line.Length; )
            {
                int n = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
                string piece = line.Substring(i, n);
                int size = Encoding.UTF8.GetByteCount(piece);
                if (octets + size > 75) { w.Write("\r\n "); octets = 1; }
                w.Write(piece);
                octets += size;
                i += n;
            }
            w.Write("\r\n");
        }

        /// <summary>Unfolds the text and returns its content lines as (NAME, value) pairs, parameters dropped.</summary>
        public static List<KeyValuePair<string, string>> Read(string text)
        {
            var result = new List<KeyValuePair<string, string>>();
            string unfolded = text.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "");
            foreach (string line in unfolded.Split('\n'))
            {
                int colon = -1;
                bool quoted = false;
                for (int i = 0; i < line.Length && colon < 0; i++)
                {
                    if (line[i] == '"') quoted = !quoted;
                    else if (line[i] == ':' && !quoted) colon = i;
                }
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Split(';')[0].ToUpperInvariant();
                result.Add(new KeyValuePair<string, string>(name, line.Substring(colon + 1)));
            }
            return result;
        }

        /// <summary>The unescaped text of the first property of that name, or null.</summary>
        public static string Get(List<KeyValuePair<string, string>> props, string name) =>
            props.Where(p => p.Key == name).Select(p => Unescape(p.Value)).FirstOrDefault();
    }
}
