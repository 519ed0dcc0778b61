/*
 * Builds WPF themes at runtime and switches between themes through the ControlzEx ThemeManager.
 * CreateTheme maps a fixed set of resource keys to hex color strings, taken from the static
 * palette fields and the caller's accent and highlight colors, with one of two palettes chosen by
 * the base scheme name. It passes that map, base-scheme parameters deserialized from JSON embedded
 * in the Fluent.Ribbon assembly, and a XAML template read from application content to the
 * XamlColorSchemeGenerator. It then parses the generated XAML into a ResourceDictionary and
 * registers it as a theme. ChangeTheme and IsLightMode look up or detect already-registered themes
 * by name, and the two hex helpers turn palette strings into byte or 0..1 component form.
 */
using ControlzEx.Theming;
using log4net;
using Newtonsoft.Json;
using RobotControl;
using RobotControl.DataTypes;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace RobotControl
{
    /// <summary>
    /// Stateless helper: apart from the logger, every member is either a read-only color constant
    /// or a static method that works through ThemeManager.Current and Application.Current.
    /// </summary>
    public static class ThemeHelper
    {
        /// <summary>
        /// The logger is named after the declaring type, so CreateTheme's duplicate-name warning is
        /// filed under this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The theme choice passed to ChangeTheme; System is not a theme of its own and is resolved
        /// to Light or Dark before any lookup.
        /// </summary>
        public enum UITheme
        {
            System,
            Dark,
            Light,
        }

        /// <summary>
        /// Palette entries are 9-character "#AARRGGBB" strings. CreateTheme's light branch relies
        /// on that length when it swaps the alpha pair of ColorBasic300 by taking Substring(3).
        /// </summary>
        public static readonly string ColorBasic300 = "#FF787878";
        public static readonly string ColorBasic200 = "#FFD8D8D8";
        public static readonly string ColorBasic50 = "#FFF2F2F2";
        public static readonly string ColorBasic0 = "#FFFFFFFF";

        /// <summary>
        /// Further fixed grey entries, also in "#AARRGGBB" form, used by both palettes in
        /// CreateTheme.
        /// </summary>
        public static readonly string ColorCustom1 = "#FFCECECE";
        public static readonly string ColorCustom2 = "#FFF8F8F8";
        public static readonly string ColorCustom3 = "#FFA5A5A5";

        /// <summary>
        /// Signal colors are 7-character "#RRGGBB" strings with no alpha pair. ColorFromHexByte
        /// accepts this form as well as the 9-character one.
        /// </summary>
        public static readonly string ColorSignalSuccess = "#209C49";
        public static readonly string ColorSignalDanger = "#CE1200";
        public static readonly string ColorSignalInfo = "#2C74A9";

        /// <summary>
        /// Converts a hex string to a color.
        /// </summary>
        /// <param name="hex">The hex string that should be converted.</param>
        /// <returns>The converted color or null.</returns>
        public static Tuple<byte, byte, byte> ColorFromHexByte(string hex)
        {
            // A 7-character value starting with '#' is "#RRGGBB", so only the '#' is dropped. For
            // example, "#209C49" becomes "209C49".
            if (hex.Length == 7 && hex[0] == '#')
            {
                hex = hex.Substring(1);
            }
            else if (hex.Length == 9 && hex[0] == '#')
            {
                // A 9-character value is "#AARRGGBB". Dropping three characters removes both the
                // '#' and the alpha pair, so alpha is ignored: "#FF787878" becomes "787878".
                hex = hex.Substring(3);
            }
            else
            {
                // Any other length, or a first character other than '#', is rejected. A null
                // argument fails earlier, with a NullReferenceException on hex.Length.
                throw new ArgumentException("invalid hex color definition '" + hex + "'");
            }

            // After trimming, exactly six characters remain, so these three fixed two-character
            // slices are always in range.
            string rString = hex.Substring(0, 2);
            string gString = hex.Substring(2, 2);
            string bString = hex.Substring(4, 2);

            // Each pair is parsed as hexadecimal with the invariant culture, and parsing stops at
            // the first failure. For example, "787878" yields (120, 120, 120), while a pair such
            // as "G1" fails.
            if (byte.TryParse(rString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(gString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(bString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                return new Tuple<byte, byte, byte>(r, g, b);
            }

            // This message shows the trimmed string, without '#' or alpha, rather than the
            // original argument.
            throw new ArgumentException("invalid hex color definition '" + hex + "'");
        }

        public static Vector3 ColorFromHexVec(string hex)
        {
            // Deconstructing the Tuple returned by ColorFromHexByte carries the same validation
            // and exceptions into this method.
            var (r, g, b) = ColorFromHexByte(hex);
            // Each channel is divided by 255.0, so components fall in 0..1. For example, 120
            // becomes about 0.47, and 255 becomes exactly 1.
            return new Vector3(r / 255.0, g / 255.0, b / 255.0);
        }

        /// <summary>
        /// Creates a theme at runtime.
        /// </summary>
        /// <param name="baseColorScheme">The base color scheme of the theme (light, dark).</param>
        /// <param name="accentBaseColor">The primary accent color of the theme.</param>
        /// <param name="highlightColor">The color of the highlight effects of the theme.</param>
        /// <param name="name">The name of the theme. If null or empty a default name will be set.</param>
        /// <param name="changeImmediately">Change to this theme immediately.</param>
        /// <returns>Theme name and resource instance.</returns>
        public static Tuple<string, ResourceDictionary> CreateTheme(string baseColorScheme, Color accentBaseColor, Color highlightColor, string name = null, bool changeImmediately = false)
        {
            // Only null triggers the default name. It is built from the base scheme and the
            // accent's "#AARRGGBB" text with '#' removed, so "Light" with accent #FF2C74A9 gives
            // "RuntimeTheme_Light_FF2C74A9".
            if (name == null)
            {
                name = ("RuntimeTheme_" + baseColorScheme + "_" + accentBaseColor.ToString().Replace("#", string.Empty));
            }

            // Both the generator parameters and the template are read and parsed again from their
            // embedded sources on every call; nothing is cached.
            var generatorParameters = GetGeneratorParameters();
            var themeTemplateContent = GetThemeTemplateContent();
            // First throws InvalidOperationException if baseColorScheme matches none of the base
            // scheme names in the embedded parameters, and the match is case-sensitive.
            var baseScheme = generatorParameters.BaseColorSchemes.First(x => x.Name == baseColorScheme);

            // The color scheme is named after the accent hex without '#'. Its Values map is filled
            // below and is what the generator substitutes into the template.
            var colorScheme = new XamlColorSchemeGenerator.ColorScheme
            {
                Name = accentBaseColor.ToString().Replace("#", string.Empty),
            };

            // From here on every theme.Add writes a resource key and hex string into
            // colorScheme.Values, so the keys must match the names used in the template.
            var theme = colorScheme.Values;

            // WPF Color.ToString() yields "#AARRGGBB", so accent and highlight values use the same
            // 9-character form as the palette fields.
            var colorAccentMain = accentBaseColor.ToString();
            var highlightColorMain = highlightColor.ToString();

            // Only the exact string "Light" selects this palette. Any other name that passed the
            // First lookup gets the dark palette in the else branch. Both branches fill the same
            // set of keys.
            if (baseColorScheme == "Light") {
                // This light-grey value serves as the resting background for buttons, menus and
                // text boxes in the light palette.
                var colorButtonBackgroundTransparent = "#FFECECEC";
                theme.Add("IRC.Colors.ProgramTitle", ColorBasic200);
                theme.Add("IRC.Colors.RibbonBackground", ColorBasic0);
                theme.Add("IRC.Colors.RibbonButton.BorderHover", ColorBasic200);
                theme.Add("IRC.Colors.WindowBackground", ColorBasic50);
                theme.Add("IRC.Colors.SideBarBackground", ColorCustom2);
                theme.Add("IRC.Colors.ViewportBackground", ColorBasic50);
                theme.Add("IRC.Colors.ScrollBarThumb", ColorBasic200);

                // In the light palette the regular and dark foregrounds are the same mid grey, so
                // the two "NotAvailable" variants below are equal too.
                var colorForeground = ColorBasic300;
                // The alpha pair of the foreground is replaced with 80, about half opacity. For
                // example, "#FF787878" becomes "#80787878".
                var colorForegroundNotAvailable = "#80" + colorForeground.Substring(3);
                var colorForegroundDark = colorForeground;
                var colorForegroundDarkNotAvailable = "#80" + colorForegroundDark.Substring(3);
                theme.Add("IRC.Colors.Foreground", colorForeground);
                theme.Add("IRC.Colors.ForegroundNotAvailable", colorForegroundNotAvailable);
                theme.Add("IRC.Colors.ForegroundDark", colorForegroundDark);
                theme.Add("IRC.Colors.ForegroundDarkNotAvailable", colorForegroundDarkNotAvailable);

                // fluent ribbon colors
                theme.Add("Fluent.Ribbon.Colors.IdealForeground", colorForeground);
                // The Fluent.Ribbon foreground keys reuse the IRC foreground values, so ribbon
                // text matches the rest of the light UI.
                theme.Add("Fluent.Ribbon.Colors.IdealForegroundDisabled", colorForegroundNotAvailable);
                theme.Add("Fluent.Ribbon.Colors.DarkIdealForegroundDisabled", colorForegroundDarkNotAvailable);

                theme.Add("IRC.Colors.Button.Foreground", colorForeground);
                theme.Add("IRC.Colors.Button.ForegroundHover", colorForeground);
                theme.Add("IRC.Colors.Button.ForegroundChecked", ColorBasic0);
                theme.Add("IRC.Colors.Button.ForegroundDisabled", ColorCustom3);

                theme.Add("IRC.Colors.Button.BackgroundLight", ColorBasic50);
                theme.Add("IRC.Colors.Button.Background", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.Button.BackgroundHover", ColorBasic200);
                // Checked and checked-hover states take the caller's accent and highlight colors;
                // here and in the other "selected" and "clicked" keys below, these are the only
                // theme values that depend on the arguments.
                theme.Add("IRC.Colors.Button.BackgroundChecked", colorAccentMain);
                theme.Add("IRC.Colors.Button.BackgroundCheckedHover", highlightColorMain);
                theme.Add("IRC.Colors.Button.BackgroundDisabled", ColorBasic50);

                theme.Add("IRC.Colors.Button.Border", colorForeground);
                theme.Add("IRC.Colors.Button.BorderHover", colorForeground);
                theme.Add("IRC.Colors.Button.BorderChecked", colorAccentMain);
                theme.Add("IRC.Colors.Button.BorderCheckedHover", highlightColorMain);
                theme.Add("IRC.Colors.Button.BorderDisabled", ColorBasic200);

                theme.Add("IRC.Colors.RobotButton.Foreground", ColorBasic300);
                theme.Add("IRC.Colors.RobotButton.ForegroundHover", colorForeground);
                theme.Add("IRC.Colors.RobotButton.ForegroundClicked", ColorBasic0);
                theme.Add("IRC.Colors.RobotButton.ForegroundDisabled", ColorCustom3);

                theme.Add("IRC.Colors.RobotButton.Background", ColorBasic0);
                theme.Add("IRC.Colors.RobotButton.BackgroundHover", ColorBasic200);
                theme.Add("IRC.Colors.RobotButton.BackgroundClicked", colorAccentMain);

                theme.Add("IRC.Colors.RobotButton.Border", colorForeground);
                theme.Add("IRC.Colors.RobotButton.BorderHover", colorForeground);
                theme.Add("IRC.Colors.RobotButton.BorderClicked", colorAccentMain);

                theme.Add("IRC.Colors.Menu.Foreground", colorForeground);
                theme.Add("IRC.Colors.Menu.ForegroundHover", colorForeground);
                theme.Add("IRC.Colors.Menu.ForegroundDisabled", ColorCustom3);

                theme.Add("IRC.Colors.Menu.Background", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.Menu.BackgroundHover", ColorBasic200);
                theme.Add("IRC.Colors.Menu.BackgroundDisabled", colorButtonBackgroundTransparent);

                theme.Add("IRC.Colors.Menu.Border", colorForeground);
                theme.Add("IRC.Colors.Menu.BorderHover", ColorBasic200);
                theme.Add("IRC.Colors.Menu.BorderDisabled", ColorBasic200);

                theme.Add("IRC.Colors.Tile.Foreground", colorForeground);
                theme.Add("IRC.Colors.Tile.ForegroundHover", ColorBasic0);
                theme.Add("IRC.Colors.Tile.Background", ColorBasic200);
                theme.Add("IRC.Colors.Tile.BackgroundHover", ColorCustom3);
                theme.Add("IRC.Colors.Tile.BackgroundNotAvailable", ColorBasic200);

                theme.Add("IRC.Colors.TextBox.Foreground", colorForeground);
                theme.Add("IRC.Colors.TextBox.ForegroundHover", colorForeground);
                theme.Add("IRC.Colors.TextBox.ForegroundSelected", ColorBasic0);
                theme.Add("IRC.Colors.TextBox.ForegroundDisabled", ColorCustom3);

                theme.Add("IRC.Colors.TextBox.Background", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.TextBox.BackgroundLight", ColorCustom2);
                theme.Add("IRC.Colors.TextBox.BackgroundHover", ColorBasic200);
                theme.Add("IRC.Colors.TextBox.BackgroundSelected", ColorBasic200);
                theme.Add("IRC.Colors.TextBox.BackgroundDisabled", ColorBasic50);

                theme.Add("IRC.Colors.TextBox.Border", colorForeground);
                theme.Add("IRC.Colors.TextBox.BorderLight", colorForeground);
                theme.Add("IRC.Colors.TextBox.BorderHover", colorForeground);
                theme.Add("IRC.Colors.TextBox.BorderSelected", colorAccentMain);
                theme.Add("IRC.Colors.TextBox.BorderDisabled", ColorBasic200);

                theme.Add("IRC.Colors.GridViewHeader.Foreground", colorForeground);
                theme.Add("IRC.Colors.GridViewHeader.ForegroundHover", ColorBasic0);
                theme.Add("IRC.Colors.GridViewHeader.ForegroundClicked", ColorBasic0);
                theme.Add("IRC.Colors.GridViewHeader.Background", ColorBasic200);
                theme.Add("IRC.Colors.GridViewHeader.BackgroundHover", highlightColorMain);
                theme.Add("IRC.Colors.GridViewHeader.BackgroundClicked", colorAccentMain);
                theme.Add("IRC.Colors.GridViewHeader.Border", ColorBasic200);
                theme.Add("IRC.Colors.GridViewHeader.BorderHover", highlightColorMain);
                theme.Add("IRC.Colors.GridViewHeader.BorderClicked", colorAccentMain);

                theme.Add("IRC.Colors.DataGrid.Background", ColorBasic0);
                theme.Add("IRC.Colors.DataGrid.BackgroundAlternating", ColorBasic50);

                theme.Add("IRC.Colors.ProjectButton.Background", ColorBasic0);

                theme.Add("IRC.Colors.ProgramEditor.Background", ColorBasic50);
                theme.Add("IRC.Colors.ProgramEditor.TabBackground", ColorCustom2);

                theme.Add("IRC.Colors.ProgramEditor.Command.Foreground", ColorBasic300);
                theme.Add("IRC.Colors.ProgramEditor.Command.ForegroundHover", ColorBasic50);
                theme.Add("IRC.Colors.ProgramEditor.Command.ForegroundSelected", ColorBasic0);
                theme.Add("IRC.Colors.ProgramEditor.Command.ForegroundSelectedHover", ColorBasic0);
                theme.Add("IRC.Colors.ProgramEditor.Command.Background", ColorBasic50);
                theme.Add("IRC.Colors.ProgramEditor.Command.BackgroundHover", ColorCustom3);
                theme.Add("IRC.Colors.ProgramEditor.Command.BackgroundSelected", colorAccentMain);
                theme.Add("IRC.Colors.ProgramEditor.Command.BackgroundSelectedHover", highlightColorMain);
                theme.Add("IRC.Colors.ProgramEditor.Command.Border", ColorBasic200);
                theme.Add("IRC.Colors.ProgramEditor.Command.BorderHover", ColorBasic50);
                theme.Add("IRC.Colors.ProgramEditor.Command.BorderSelected", colorAccentMain);
                theme.Add("IRC.Colors.ProgramEditor.Command.BorderSelectedHover", highlightColorMain);

                theme.Add("IRC.Colors.ProgramEditor.CommandParameters.Background", ColorBasic0);
            }
            else
            {
                // The dark palette uses a mid-grey value for text box, editor and hover
                // backgrounds in place of the light palette's near-white.
                var colorButtonBackgroundTransparent = "#FF909090";
                theme.Add("IRC.Colors.ProgramTitle", ColorBasic300);
                theme.Add("IRC.Colors.RibbonBackground", ColorCustom1);
                theme.Add("IRC.Colors.RibbonButton.BorderHover", ColorBasic300);
                theme.Add("IRC.Colors.WindowBackground", ColorCustom3);
                theme.Add("IRC.Colors.SideBarBackground", ColorCustom3);
                theme.Add("IRC.Colors.ViewportBackground", ColorBasic300);
                theme.Add("IRC.Colors.ScrollBarThumb", ColorBasic300);

                // Dark mode uses white text. Its "NotAvailable" variants are a fixed light grey
                // rather than an alpha-reduced copy of the foreground.
                var colorForeground = ColorBasic0;
                var colorForegroundNotAvailable = ColorBasic50;
                var colorForegroundDark = colorForeground;
                var colorForegroundDarkNotAvailable = ColorBasic50;
                theme.Add("IRC.Colors.Foreground", colorForeground);
                theme.Add("IRC.Colors.ForegroundNotAvailable", colorForegroundNotAvailable);
                theme.Add("IRC.Colors.ForegroundDark", colorForegroundDark);
                theme.Add("IRC.Colors.ForegroundDarkNotAvailable", colorForegroundDarkNotAvailable);

                // fluent ribbon colors
                theme.Add("Fluent.Ribbon.Colors.IdealForeground", ColorBasic300);
                // Unlike the IRC foreground keys above, the Fluent.Ribbon ideal foreground here is
                // the mid grey rather than white.
                theme.Add("Fluent.Ribbon.Colors.IdealForegroundDisabled", ColorBasic50);
                theme.Add("Fluent.Ribbon.Colors.DarkIdealForegroundDisabled", ColorBasic50);

                theme.Add("IRC.Colors.Button.Foreground", ColorBasic0);
                theme.Add("IRC.Colors.Button.ForegroundHover", ColorBasic300);
                theme.Add("IRC.Colors.Button.ForegroundChecked", ColorBasic0);
                theme.Add("IRC.Colors.Button.ForegroundDisabled", ColorBasic300);

                theme.Add("IRC.Colors.Button.BackgroundLight", ColorBasic300);
                theme.Add("IRC.Colors.Button.Background", ColorBasic300);
                theme.Add("IRC.Colors.Button.BackgroundHover", ColorBasic200);
                theme.Add("IRC.Colors.Button.BackgroundChecked", colorAccentMain);
                theme.Add("IRC.Colors.Button.BackgroundCheckedHover", highlightColorMain);
                theme.Add("IRC.Colors.Button.BackgroundDisabled", ColorBasic200);

                theme.Add("IRC.Colors.Button.Border", ColorBasic300);
                theme.Add("IRC.Colors.Button.BorderHover", ColorBasic200);
                theme.Add("IRC.Colors.Button.BorderChecked", colorAccentMain);
                theme.Add("IRC.Colors.Button.BorderCheckedHover", highlightColorMain);
                theme.Add("IRC.Colors.Button.BorderDisabled", ColorBasic200);

                theme.Add("IRC.Colors.RobotButton.Foreground", ColorBasic300);
                theme.Add("IRC.Colors.RobotButton.ForegroundHover", ColorBasic300);
                theme.Add("IRC.Colors.RobotButton.ForegroundClicked", ColorBasic0);
                theme.Add("IRC.Colors.RobotButton.ForegroundDisabled", ColorBasic300);

                theme.Add("IRC.Colors.RobotButton.Background", ColorBasic200);
                theme.Add("IRC.Colors.RobotButton.BackgroundHover", ColorBasic50);
                theme.Add("IRC.Colors.RobotButton.BackgroundClicked", colorAccentMain);

                theme.Add("IRC.Colors.RobotButton.Border", ColorBasic300);
                theme.Add("IRC.Colors.RobotButton.BorderHover", ColorBasic200);
                theme.Add("IRC.Colors.RobotButton.BorderClicked", colorAccentMain);

                theme.Add("IRC.Colors.Menu.Foreground", ColorBasic0);
                theme.Add("IRC.Colors.Menu.ForegroundHover", ColorBasic200);
                theme.Add("IRC.Colors.Menu.ForegroundDisabled", ColorBasic200);

                theme.Add("IRC.Colors.Menu.Background", ColorBasic300);
                theme.Add("IRC.Colors.Menu.BackgroundHover", ColorCustom3);
                theme.Add("IRC.Colors.Menu.BackgroundDisabled", ColorBasic300);

                theme.Add("IRC.Colors.Menu.Border", ColorBasic300);
                theme.Add("IRC.Colors.Menu.BorderHover", ColorCustom3);
                theme.Add("IRC.Colors.Menu.BorderDisabled", ColorBasic200);

                theme.Add("IRC.Colors.Tile.Foreground", colorForeground);
                theme.Add("IRC.Colors.Tile.ForegroundHover", ColorBasic300);
                theme.Add("IRC.Colors.Tile.Background", ColorBasic300);
                theme.Add("IRC.Colors.Tile.BackgroundHover", ColorBasic200);
                theme.Add("IRC.Colors.Tile.BackgroundNotAvailable", ColorBasic300);

                theme.Add("IRC.Colors.TextBox.Foreground", colorForeground);
                theme.Add("IRC.Colors.TextBox.ForegroundHover", ColorBasic300);
                theme.Add("IRC.Colors.TextBox.ForegroundSelected", ColorBasic0);
                theme.Add("IRC.Colors.TextBox.ForegroundDisabled", ColorBasic300);

                theme.Add("IRC.Colors.TextBox.Background", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.TextBox.BackgroundLight", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.TextBox.BackgroundHover", ColorBasic200);
                theme.Add("IRC.Colors.TextBox.BackgroundSelected", colorAccentMain);
                theme.Add("IRC.Colors.TextBox.BackgroundDisabled", ColorBasic200);

                theme.Add("IRC.Colors.TextBox.Border", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.TextBox.BorderLight", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.TextBox.BorderHover", ColorBasic200);
                theme.Add("IRC.Colors.TextBox.BorderSelected", colorAccentMain);
                theme.Add("IRC.Colors.TextBox.BorderDisabled", ColorBasic200);

                theme.Add("IRC.Colors.GridViewHeader.Foreground", colorForeground);
                theme.Add("IRC.Colors.GridViewHeader.ForegroundHover", ColorBasic0);
                theme.Add("IRC.Colors.GridViewHeader.ForegroundClicked", ColorBasic0);
                theme.Add("IRC.Colors.GridViewHeader.Background", ColorBasic300);
                theme.Add("IRC.Colors.GridViewHeader.BackgroundHover", highlightColorMain);
                theme.Add("IRC.Colors.GridViewHeader.BackgroundClicked", colorAccentMain);
                theme.Add("IRC.Colors.GridViewHeader.Border", ColorBasic300);
                theme.Add("IRC.Colors.GridViewHeader.BorderHover", highlightColorMain);
                theme.Add("IRC.Colors.GridViewHeader.BorderClicked", colorAccentMain);

                theme.Add("IRC.Colors.DataGrid.Background", ColorBasic300);
                theme.Add("IRC.Colors.DataGrid.BackgroundAlternating", ColorCustom3);

                theme.Add("IRC.Colors.ProjectButton.Background", ColorBasic200);

                theme.Add("IRC.Colors.ProgramEditor.Background", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.ProgramEditor.TabBackground", ColorCustom3);

                theme.Add("IRC.Colors.ProgramEditor.Command.Foreground", ColorCustom2);
                theme.Add("IRC.Colors.ProgramEditor.Command.ForegroundHover", ColorCustom2);
                theme.Add("IRC.Colors.ProgramEditor.Command.ForegroundSelected", ColorCustom2);
                theme.Add("IRC.Colors.ProgramEditor.Command.ForegroundSelectedHover", ColorCustom2);
                theme.Add("IRC.Colors.ProgramEditor.Command.Background", ColorBasic300);
                theme.Add("IRC.Colors.ProgramEditor.Command.BackgroundHover", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.ProgramEditor.Command.BackgroundSelected", colorAccentMain);
                theme.Add("IRC.Colors.ProgramEditor.Command.BackgroundSelectedHover", highlightColorMain);
                theme.Add("IRC.Colors.ProgramEditor.Command.Border", ColorBasic300);
                theme.Add("IRC.Colors.ProgramEditor.Command.BorderHover", colorButtonBackgroundTransparent);
                theme.Add("IRC.Colors.ProgramEditor.Command.BorderSelected", colorAccentMain);
                theme.Add("IRC.Colors.ProgramEditor.Command.BorderSelectedHover", highlightColorMain);

                theme.Add("IRC.Colors.ProgramEditor.CommandParameters.Background", ColorBasic300);
            }

            // Keys from here to the end are shared by both palettes and depend only on the two
            // color arguments or on fixed values.
            theme.Add("IRC.Colors.Brand500", colorAccentMain);
            theme.Add("IRC.Colors.Brand600", highlightColorMain);

            theme.Add("Fluent.Ribbon.Colors.AccentBase", accentBaseColor.ToString());
            // The accent tints keep the accent's RGB and only lower alpha: 204, 153, 102 and 51
            // are 80, 60, 40 and 20 percent of 255. For example, accent #FF2C74A9 gives Accent60
            // "#992C74A9".
            theme.Add("Fluent.Ribbon.Colors.Accent80", Color.FromArgb(204, accentBaseColor.R, accentBaseColor.G, accentBaseColor.B).ToString());
            theme.Add("Fluent.Ribbon.Colors.Accent60", Color.FromArgb(153, accentBaseColor.R, accentBaseColor.G, accentBaseColor.B).ToString());
            theme.Add("Fluent.Ribbon.Colors.Accent40", Color.FromArgb(102, accentBaseColor.R, accentBaseColor.G, accentBaseColor.B).ToString());
            theme.Add("Fluent.Ribbon.Colors.Accent20", Color.FromArgb(51, accentBaseColor.R, accentBaseColor.G, accentBaseColor.B).ToString());
            theme.Add("Fluent.Ribbon.Colors.Highlight", highlightColor.ToString());

            // The theme is always marked as not high contrast, stored as the string "False".
            theme.Add("IsHighContrast", bool.FalseString);
            // These Fluent accent light and dark variants and their foregrounds all get one fixed
            // opaque color, whatever the accent passed in.
            theme.Add("Fluent.Ribbon.Colors.AccentLight1", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentLight1.Foreground", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentLight2", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentLight2.Foreground", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentLight3", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentLight3.Foreground", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentDark1", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentDark1.Foreground", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentDark2", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentDark2.Foreground", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentDark3", "#FFFF0000");
            theme.Add("Fluent.Ribbon.Colors.AccentDark3.Foreground", "#FFFF0000");

            // The generator fills the template with the base scheme and color scheme values, and
            // the name is used for both name arguments. The result is XAML text.
            var themeContent = new XamlColorSchemeGenerator.ColorSchemeGenerator().GenerateColorSchemeFileContent(generatorParameters, baseScheme, colorScheme, themeTemplateContent, name, name);
            // Parsing turns the generated XAML into live resources. Malformed template output
            // surfaces here as a XamlReader exception.
            var resources = (ResourceDictionary)XamlReader.Parse(themeContent);

            // The parsed dictionary is wrapped as a ControlzEx library theme and then as a Theme
            // that ThemeManager can register and apply.
            var libraryTheme = new LibraryTheme(resources, null);
            var newTheme = new Theme(libraryTheme);

            // AddTheme returns the instance it holds for the theme. A result other than newTheme
            // means a theme with the same name was already registered.
            var addedTheme = ThemeManager.Current.AddTheme(newTheme);

            // A name clash only logs a warning; the method continues, and still returns the
            // freshly generated content.
            if (newTheme != addedTheme)
            {
                log.WarnFormat("Could not add generated theme, the name '{0}' already exists", newTheme.Name);
            }

            // Switching is optional, so callers can build and register a theme without changing
            // the running application's look.
            if (changeImmediately)
            {
                ThemeManager.Current.ChangeTheme(Application.Current, newTheme);
            }

            // Returns both the generated XAML text and the parsed dictionary, and the parsed
            // dictionary is the same one wrapped into the registered theme.
            return new Tuple<string, ResourceDictionary>(themeContent, resources);
        }

        public static void ChangeTheme(UITheme theme)
        {
            // The System choice is resolved through App.AppsUseLightTheme, so after this step the
            // value is only Light or Dark.
            if (theme == UITheme.System)
            {
                theme = App.AppsUseLightTheme() ? UITheme.Light : UITheme.Dark;
            }

            // Both theme names are looked up in ThemeManager's registry, and neither is created
            // here.
            Theme appPlusTheme;
            if (theme == UITheme.Dark)
            {
                appPlusTheme = ThemeManager.Current.GetTheme("Dark.Branded");
            }
            else
            {
                appPlusTheme = ThemeManager.Current.GetTheme("Light.Branded");
            }

            // If no theme with the chosen name is registered, GetTheme gives null and the current
            // theme stays as it is.
            if (appPlusTheme != null)
            {
                ThemeManager.Current.ChangeTheme(Application.Current, appPlusTheme);
            }
        }

        private static string GetThemeTemplateContent()
        {
            // Reads the XAML template from application content through a relative pack URI, and
            // disposes both the stream and the reader when the method returns.
            using var stream = Application.GetContentStream(new Uri("/PkgUserInterface/Theming/IRCThemeTemplate.xaml", UriKind.Relative)).Stream;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Gets the build-in generator parameters.
        /// </summary>
        /// <returns>The generator parameters.</returns>
        private static XamlColorSchemeGenerator.GeneratorParameters GetGeneratorParameters()
        {
            var generatorParametersJson = GetGeneratorParametersJson();
            // The embedded JSON is deserialized with Json.NET into the generator's parameter type,
            // which supplies the base color schemes that CreateTheme searches by name.
            return JsonConvert.DeserializeObject<XamlColorSchemeGenerator.GeneratorParameters>(generatorParametersJson);
        }

        /// <summary>
        /// Gets the build-in generator parameters json.
        /// </summary>
        /// <returns>The build-in generator parameters.</returns>
        private static string GetGeneratorParametersJson()
        {
            // The JSON is read from a manifest resource of the Fluent.Ribbon assembly. If that
            // resource name is not found, GetManifestResourceStream returns null and the
            // StreamReader constructor throws.
            using var stream = typeof(Fluent.Ribbon).Assembly.GetManifestResourceStream("Fluent.Themes.Themes.GeneratorParameters.json");
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            return json;
        }

        /// <summary>
        /// Returns true if the theme is light.
        /// </summary>
        public static bool IsLightMode()
        {
            // DetectTheme inspects the current application's resources and may return null when no
            // registered theme is found there.
            var currentTheme = ThemeManager.Current.DetectTheme();
            // A null theme counts as not light. Otherwise the result depends only on a
            // case-sensitive "Light" substring in the theme name, such as "Light.Branded".
            return currentTheme != null && currentTheme.Name.Contains("Light");
        }
    }
}
