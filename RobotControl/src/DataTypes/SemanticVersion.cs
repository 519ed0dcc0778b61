/*
 * Holds an immutable major.minor.patch version with optional pre-release and build labels, parses
 * it from text and formats it back. FromString takes the first version-shaped substring found by a
 * regular expression, and ToString writes the same shape with '-' and '+' separators. Ordering and
 * equality differ: CompareTo ignores Build and treats null and empty labels alike, while Equals
 * compares every field exactly.
 */
using System;
using System.Text.RegularExpressions;

namespace RobotControl.DataTypes
{
    public class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;
        public readonly string PreRelease;
        public readonly string Build;

        public SemanticVersion(
            int major = 0, 
            int minor = 0, 
            int patch = 0, 
            string preRelease = null,
            string build = null)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.PreRelease = preRelease;
            this.Build = build;
        }
        /// <summary>
        /// Numeric fields decide first; when they tie, a version without a pre-release ranks above
        /// one with it, so 1.0.0-rc &lt; 1.0.0. Two pre-release labels compare ordinally by
        /// character, so "rc.10" sorts before "rc.2".
        /// </summary>
        public int CompareTo(SemanticVersion other)
        {
            if (this.Major != other.Major)
                return this.Major.CompareTo(other.Major);
            if (this.Minor != other.Minor)
                return this.Minor.CompareTo(other.Minor);
            if (this.Patch != other.Patch)
                return this.Patch.CompareTo(other.Patch);
            bool thisPre = !string.IsNullOrEmpty(this.PreRelease);
            bool otherPre = !string.IsNullOrEmpty(other.PreRelease);
            if (thisPre != otherPre)
                return thisPre ? -1 : 1;
            return thisPre ? string.CompareOrdinal(this.PreRelease, other.PreRelease) : 0;
        }
        /// <summary>
        /// Build and the exact label strings count here: 1.0.0+a and 1.0.0+b compare as 0 yet are
        /// not equal, and a null PreRelease differs from an empty one.
        /// </summary>
        public bool Equals(SemanticVersion other)
        {
            return this.Major == other.Major &&
                this.Minor == other.Minor &&
                this.Patch == other.Patch &&
                this.PreRelease == other.PreRelease &&
                this.Build == other.Build;
        }
        public override string ToString()
        {
            string v = string.Format("{0}.{1}.{2}",
                this.Major, this.Minor, this.Patch);
            // Empty labels are left out together with their separator, giving e.g. 1.2.3-beta+7 or
            // plain 1.2.3.
            if (!string.IsNullOrEmpty(this.PreRelease))
                v += "-" + this.PreRelease;
            if (!string.IsNullOrEmpty(this.Build))
                v += "+" + this.Build;
            return v;
        }

        public static SemanticVersion FromString(string str)
        {
            var m = Regex.Match(str, @"(\d+)\.(\d+)\.(\d+)(-[^+]+)?(\+.+)?");
            // A successful Match holds one capture and a failed one none, so this is the success
            // test.
            if (m.Captures.Count == 1)
            {
                int major = 0, minor = 0, patch = 0;
                string preRelease = null, build = null;
                try
                {
                    // The pattern always defines five groups plus the whole match, so this holds
                    // whenever a match was found.
                    if (m.Groups.Count >= 4)
                    {
                        major = int.Parse(m.Groups[1].Value);
                        minor = int.Parse(m.Groups[2].Value);
                        patch = int.Parse(m.Groups[3].Value);
                    }
                    for (int i = 4; i < 6; ++i)
                    {
                        string value = m.Groups[i].Value;
                        // A group that did not take part has an empty Value, which this skips; the
                        // leading character then tells the pre-release label from the build label.
                        if (value.Length > 1)
                        {
                            if (value[0] == '-')
                            {
                                preRelease = value.Substring(1);
                            }
                            else if (value[0] == '+')
                            {
                                build = value.Substring(1);
                            }
                        }
                    }
                    return new SemanticVersion(major, minor, patch, preRelease, build);
                }
                catch (Exception)
                {
                    // int.Parse failures, such as 99999999999 being too large for int, surface as
                    // the same ArgumentException as text with no match.
                    throw new ArgumentException("invalid version string");
                }
            }
            throw new ArgumentException("invalid version string");
        }
    }
}
