// Stand-in for XamlColorSchemeGenerator: only the members RobotControl uses.
// It fills {{Key}} placeholders of a XAML theme template with the values of two color schemes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

namespace XamlColorSchemeGenerator
{
    /// <summary>A named set of values: key to color (or other) text.</summary>
    public class ColorScheme
    {
        public string Name { get; set; }

        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>The generator's input as read from JSON.</summary>
    public class GeneratorParameters
    {
        /// <summary>The base schemes, such as "Light" and "Dark".</summary>
        public List<ColorScheme> BaseColorSchemes { get; set; } = new List<ColorScheme>();
    }

    public class ColorSchemeGenerator
    {
        private const int MaxPasses = 10;
        private static readonly Regex Placeholder = new Regex(@"\{\{([\w.]+)\}\}");

        /// <summary>
        /// Replaces every {{Key}} in the template by its value. The values are those of the base
        /// scheme, overridden by those of the color scheme, plus ThemeName, ThemeDisplayName,
        /// BaseColorScheme and ColorScheme. A value may itself hold placeholders. When the result
        /// has no "Theme.Name" resource, the four names are added as string resources
        /// "Theme.Name", "Theme.DisplayName", "Theme.BaseColorScheme" and "Theme.ColorScheme".
        /// </summary>
        /// <exception cref="InvalidOperationException">A placeholder has no value.</exception>
        public string GenerateColorSchemeFileContent(GeneratorParameters generatorParameters, ColorScheme baseColorScheme, ColorScheme colorScheme, string templateContent, string themeName, string themeDisplayName)
        {
            if (baseColorScheme == null)
            {
                throw new ArgumentNullException(nameof(baseColorScheme));
            }

            if (colorScheme == null)
            {
                throw new ArgumentNullException(nameof(colorScheme));
            }

            if (templateContent == null)
            {
                throw new ArgumentNullException(nameof(templateContent));
            }

            var names = new Dictionary<string, string>
            {
                ["Theme.Name"] = themeName,
                ["Theme.DisplayName"] = themeDisplayName,
                ["Theme.BaseColorScheme"] = baseColorScheme.Name,
                ["Theme.ColorScheme"] = colorScheme.Name,
            };

            var values = new Dictionary<string, string>(baseColorScheme.Values);
            foreach (var pair in colorScheme.Values)
            {
                values[pair.Key] = pair.Value;
            }

            values["ThemeName"] = themeName;
            values["ThemeDisplayName"] = themeDisplayName;
            values["BaseColorScheme"] = baseColorScheme.Name;
            values["ColorScheme"] = colorScheme.Name;

            string content = templateContent;
            for (int pass = 0; pass < MaxPasses && Placeholder.IsMatch(content); pass++)
            {
                content = Placeholder.Replace(content, match =>
                    values.TryGetValue(match.Groups[1].Value, out string value)
                        ? value
                        : throw new InvalidOperationException("The template placeholder '" + match.Value + "' has no value."));
            }

            if (!content.Contains("x:Key=\"Theme.Name\""))
            {
                content = AddNameResources(content, names);
            }

            return content;
        }

        /// <summary>Puts the names as string resources before the closing tag of the resource dictionary.</summary>
        private static string AddNameResources(string content, Dictionary<string, string> names)
        {
            int end = content.LastIndexOf("</ResourceDictionary>", StringComparison.Ordinal);
            if (end < 0)
            {
                return content;
            }

            string resources = string.Concat(names.Select(pair =>
                "<system:String xmlns:system=\"clr-namespace:System;assembly=mscorlib\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" x:Key=\""
                + pair.Key + "\">" + SecurityElement.Escape(pair.Value ?? "") + "</system:String>"
                + Environment.NewLine));
            return content.Insert(end, resources);
        }
    }
}
