using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace RobotControl.Utils
{
    /// <summary>
    /// Compares the content of text files, e.g. a file downloaded from the controller with the
    /// local copy.
    /// </summary>
    public static class FileComparer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True if both files exist and hold the same text. With ignoreLineEndings, CR LF, CR and LF
        /// count as the same line break; with ignoreTrailingWhitespace, blanks at the end of each
        /// line and empty lines at the end of the file are ignored.
        /// </summary>
        public static bool CompareTextFiles(string file1, string file2, bool ignoreLineEndings, bool ignoreTrailingWhitespace)
        {
            if (!File.Exists(file1) || !File.Exists(file2))
            {
                return false;
            }
            try
            {
                string text1 = File.ReadAllText(file1);
                string text2 = File.ReadAllText(file2);
                if (!ignoreLineEndings && !ignoreTrailingWhitespace)
                {
                    return text1 == text2;
                }

                List<string> lines1 = SplitLines(text1, ignoreLineEndings, ignoreTrailingWhitespace);
                List<string> lines2 = SplitLines(text2, ignoreLineEndings, ignoreTrailingWhitespace);
                if (lines1.Count != lines2.Count)
                {
                    return false;
                }
                for (int i = 0; i < lines1.Count; i++)
                {
                    if (lines1[i] != lines2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (IOException e)
            {
                log.ErrorFormat("Could not compare \"{0}\" with \"{1}\": {2}", file1, file2, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Lines of text; each keeps its line break unless ignoreLineEndings.
        /// </summary>
        private static List<string> SplitLines(string text, bool ignoreLineEndings, bool ignoreTrailingWhitespace)
        {
            List<string> lines = new List<string>();
            int start = 0;
            while (start < text.Length)
            {
                int end = text.IndexOfAny(new[] { '\r', '\n' }, start);
                string line;
                string lineBreak;
                if (end < 0)
                {
                    line = text.Substring(start);
                    lineBreak = "";
                    start = text.Length;
                }
                else
                {
                    int breakLength = (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n') ? 2 : 1;
                    line = text.Substring(start, end - start);
                    lineBreak = text.Substring(end, breakLength);
                    start = end + breakLength;
                }
                if (ignoreTrailingWhitespace)
                {
                    line = line.TrimEnd(' ', '\t');
                }
                lines.Add(ignoreLineEndings ? line : line + lineBreak);
            }
            if (ignoreTrailingWhitespace)
            {
                while (lines.Count > 0 && lines[lines.Count - 1].Trim(' ', '\t', '\r', '\n').Length == 0)
                {
                    lines.RemoveAt(lines.Count - 1);
                }
            }
            return lines;
        }
    }
}
