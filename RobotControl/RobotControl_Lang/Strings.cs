/*
 * The program's string table: key -> English text, read once from the embedded file Strings.en.txt
 * (one "key = text" per line, see the file's header). App.LoadString formats the text with its
 * arguments; LocExtension shows it in XAML. This class uses no WPF type, so a test that cannot load
 * WPF can still call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RobotControl.PkgLanguage
{
    /// <summary>
    /// Read-only lookup of the program's texts by key.
    /// </summary>
    public static class Strings
    {
        /// <summary>Name of the embedded table (LogicalName in RobotControl_Lang.csproj).</summary>
        public const string ResourceName = "RobotControl.PkgLanguage.Strings.en.txt";

        private static readonly Lazy<Dictionary<string, string>> table =
            new Lazy<Dictionary<string, string>>(Load, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>Number of entries in the table.</summary>
        public static int Count => table.Value.Count;

        /// <summary>All keys of the table.</summary>
        public static IEnumerable<string> Keys => table.Value.Keys;

        /// <summary>
        /// Returns true and the text when the key is in the table; false and null otherwise
        /// (also for a null key). Keys are case-sensitive.
        /// </summary>
        public static bool TryGet(string key, out string text)
        {
            text = null;
            return key != null && table.Value.TryGetValue(key, out text);
        }

        /// <summary>
        /// Returns the text of the key, or the key itself when the table has no such key.
        /// </summary>
        public static string Get(string key)
        {
            return TryGet(key, out string text) ? text : key;
        }

        private static Dictionary<string, string> Load()
        {
            using (Stream stream = typeof(Strings).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The string table '" + ResourceName + "' is not embedded in " + typeof(Strings).Assembly.FullName + ".");
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return Parse(reader);
                }
            }
        }

        /// <summary>
        /// Parses the table format: '#' comment lines and empty lines are skipped; the key ends at the
        /// first '='; key and text are trimmed; in the text "\n" is a line break and "\\" a backslash.
        /// A later entry with the same key replaces the earlier one.
        /// </summary>
        public static Dictionary<string, string> Parse(TextReader reader)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#')
                {
                    continue;
                }
                int separator = trimmed.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }
                string key = trimmed.Substring(0, separator).Trim();
                string text = Unescape(trimmed.Substring(separator + 1).Trim());
                result[key] = text;
            }
            return result;
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    if (next == 'n') { sb.Append('\n'); i++; continue; }
                    if (next == 't') { sb.Append('\t'); i++; continue; }
                    if (next == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
