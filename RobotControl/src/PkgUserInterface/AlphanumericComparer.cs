/*
 * Orders strings the way people read numbered names: a run of digits compares by its numeric
 * value, everything else character by character, so "P2" comes before "P10". With ignoreCase,
 * letters that differ only in case compare equal.
 */
using System.Collections.Generic;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Natural ("alphanumeric") order of strings; null comes first.
    /// </summary>
    public class AlphanumericComparer : IComparer<string>
    {
        private readonly bool m_ignoreCase;

        public AlphanumericComparer(bool ignoreCase)
        {
            m_ignoreCase = ignoreCase;
        }

        /// <summary>
        /// Negative if x comes before y, 0 if they are equal in this order, positive otherwise.
        /// Example: "a9" &lt; "a10" &lt; "a010" &lt; "b1".
        /// </summary>
        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }

            int ix = 0;
            int iy = 0;
            // Decides only if all else is equal: the first number written with more leading
            // zeros comes after.
            int leadingZeros = 0;
            while (ix < x.Length && iy < y.Length)
            {
                if (IsDigit(x[ix]) && IsDigit(y[iy]))
                {
                    int endX = EndOfDigits(x, ix);
                    int endY = EndOfDigits(y, iy);
                    // Leading zeros do not count for the value; the last digit is always kept.
                    int startX = ix;
                    while (startX < endX - 1 && x[startX] == '0')
                    {
                        startX++;
                    }
                    int startY = iy;
                    while (startY < endY - 1 && y[startY] == '0')
                    {
                        startY++;
                    }

                    // More significant digits mean a bigger number; of equal length the first
                    // differing digit decides.
                    int result = (endX - startX).CompareTo(endY - startY);
                    for (int k = 0; result == 0 && k < endX - startX; k++)
                    {
                        result = x[startX + k].CompareTo(y[startY + k]);
                    }
                    if (result == 0 && leadingZeros == 0)
                    {
                        leadingZeros = (endX - ix).CompareTo(endY - iy);
                    }
                    if (result != 0)
                    {
                        return result;
                    }
                    ix = endX;
                    iy = endY;
                }
                else
                {
                    char cx = m_ignoreCase ? char.ToUpperInvariant(x[ix]) : x[ix];
                    char cy = m_ignoreCase ? char.ToUpperInvariant(y[iy]) : y[iy];
                    if (cx != cy)
                    {
                        return cx.CompareTo(cy);
                    }
                    ix++;
                    iy++;
                }
            }

            // The shorter rest (a prefix of the other) comes first.
            int rest = (x.Length - ix).CompareTo(y.Length - iy);
            return rest != 0 ? rest : leadingZeros;
        }

        private static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private static int EndOfDigits(string s, int start)
        {
            int end = start;
            while (end < s.Length && IsDigit(s[end]))
            {
                end++;
            }
            return end;
        }
    }
}
