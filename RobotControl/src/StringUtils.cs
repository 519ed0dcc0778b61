/*
 * Converts text to and from backslash-escaped form, splits on unescaped separators, and parses
 * long hex strings. The two lookup tables are not exact inverses: unescaping maps only letter
 * codes and keeps any other escaped character as itself, which covers backslash and quotes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RobotControl {
  public class StringUtils {
    private static readonly Dictionary<char, char> EscapeSequences =
      new Dictionary<char, char> {
        {'\\', '\\'},
        {'\"', '\"'},
        {'\'', '\''},
        {'\a', 'a'},
        {'\b', 'b'},
        {'\f', 'f'},
        {'\n', 'n'},
        {'\r', 'r'},
        {'\t', 't'},
        {'\v', 'v'}};

    private static readonly Dictionary<char, char> UnescapeSequences =
      new Dictionary<char, char> {
        {'a', '\a'},
        {'b', '\b'},
        {'f', '\f'},
        {'n', '\n'},
        {'r', '\r'},
        {'t', '\t'},
        {'v', '\v'}};


    public static string EscapeBackslash(string str) {
      var result = new List<char>();
      // Reserves the worst case, where every character needs an escape.
      result.Capacity = 2 * str.Length;
      foreach (char c in str) {
        char escaped;
        if (EscapeSequences.TryGetValue(c, out escaped)) {
          result.Add('\\');
          result.Add(escaped);
        } else {
          result.Add(c);
        }
      }
      return new string(result.ToArray());
    }


    public static string UnescapeBackslash(string str) {
      var result = new List<char>();
      result.Capacity = str.Length;
      bool escape = false;
      for (int i = 0; i < str.Length; ++i) {
        char c = str[i];
        if (escape) {
          var unescaped = c;
          // After a backslash, n becomes a newline, while a quote or q is kept as itself.
          if (UnescapeSequences.TryGetValue(c, out var result2)) {
            unescaped = result2;
          }
          result.Add(unescaped);
          escape = false;
        } else if (c == '\\') {
          escape = true;
        } else {
          result.Add(c);
          escape = false;
        }
      }
      return new string(result.ToArray());
    }


    // Splits by separator, but ignores escaped separators.
    public static string[] SplitIgnoreEscaped(string str, char separator,
                                              bool onlyInPairs = false) {
      var result = new List<string>();
      int currentStart = 0;
      // Counts the backslashes in a row. A separator is literal only when preceded by an odd
      // count.
      int escaped = 0;
      int pair = 0;
      
      for (int i = 0; i < str.Length; ++i) {
        char c = str[i];
        if (c == '\\') {
          escaped++;
          continue;
        }
        // Example with ','. In a\,b,c the first comma follows one backslash, so the result is a,b
        // and c.
        if (c == separator && escaped % 2 != 1) {
          // With onlyInPairs, only text between each opening and closing separator is kept. With
          // '"', x"y"z yields only y, and the trailing z is skipped below.
          if (!onlyInPairs || pair % 2 != 0) {
            result.Add(UnescapeBackslash(str.Substring(
                currentStart, i - currentStart)));
          }
          currentStart = i + 1;
          pair++;
        } else {
          escaped = 0;
        }
      }

      // A string ending in an unescaped separator gives a trailing empty piece. An empty input
      // gives one empty piece.
      if (!onlyInPairs && currentStart <= str.Length) {
        result.Add(UnescapeBackslash(str.Substring(currentStart)));
      }
      return result.ToArray();
    }


    /// <summary>
    /// Cuts the digits into 16-digit chunks from the right, least significant first. A 1 followed
    /// by sixteen zeros gives [0, 1].
    /// </summary>
    public static List<ulong> ParseLongUnsignedHexString(string str) {
      // Only a lowercase 0x prefix is removed.
      if (str.StartsWith("0x")) {
        str = str.Substring(2);
      }

      List<ulong> values = new List<ulong>();
      // An input of just 0x also ends up empty here and is rejected.
      if (str.Length == 0) {
        throw new FormatException("Could not parse empty hex string");
      }
      while (str.Length > 0) {
        string substr;
        if (str.Length <= 16) {
          substr = str;
          str = "";
        } else {
          int charsToTake = Math.Min(str.Length, 16);
          substr = str.Substring(str.Length - charsToTake, charsToTake);
          str = str.Substring(0, str.Length - charsToTake);
        }
        if (!UInt64.TryParse(substr, NumberStyles.HexNumber,
                             CultureInfo.InvariantCulture, out ulong value)) {
          throw new FormatException("Could not parse hex string");
        }
        values.Add(value);
      }
      return values;
    }
  }
}
