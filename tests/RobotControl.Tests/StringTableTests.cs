/*
 * Scans every C# and XAML file under the RobotControl source folder for string-table keys, from
 * literal LoadString calls and Loc markup extensions, and asserts that the table resolves each
 * one.
 */
using System.Text.RegularExpressions;
using RobotControl.PkgLanguage;
using Xunit;

namespace RobotControl.Tests;

/// <summary>The string table of RobotControl_Lang that App.LoadString and the Loc markup extension read.</summary>
public class StringTableTests
{
    [Fact]
    public void Table_HoldsEveryKeyTheCodeUses()
    {
        string src = Path.Combine(UpdaterTests.Root, "RobotControl/src");
        var used = new SortedSet<string>();
        foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"LoadString\(\s*""([^""]+)"""))
                used.Add(m.Groups[1].Value);
        foreach (string file in Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\{lang:Loc\s+(?:Key=)?'?([\w.]+)"))
                used.Add(m.Groups[1].Value);

        // The lower bound keeps the check meaningful: if the regexes matched nothing, the next
        // assertion would pass on an empty set.
        Assert.True(used.Count > 700);
        Assert.Empty(used.Where(key => !Strings.TryGet(key, out _)));
    }
}
