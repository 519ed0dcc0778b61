/*
 * {lang:Loc Key=SomeKey} in XAML: the text of SomeKey from the string table; an unknown key shows the
 * key itself. With Format='...' the text is formatted with that value as its argument {0}. The one
 * user, CameraIFMO2DListEntryControl.xaml, writes Format='{}{0}' (XAML for "{0}") so that the header
 * keeps a {0}, which its code-behind later fills with the camera name
 * (string.Format(Header.Text, name)). The table text of such a key has one placeholder.
 */
using System;
using System.Globalization;
using System.Windows.Markup;

namespace RobotControl.PkgLanguage
{
    /// <summary>
    /// Markup extension that returns a text of the string table (see <see cref="Strings"/>).
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        /// <summary>Key of the text in the string table.</summary>
        [ConstructorArgument("key")]
        public string Key { get; set; }

        /// <summary>Optional value for the placeholder {0} of the text.</summary>
        public string Format { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            string text = Strings.Get(Key) ?? string.Empty;
            if (string.IsNullOrEmpty(Format))
            {
                return text;
            }
            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, Format);
            }
            catch (FormatException)
            {
                return text;
            }
        }
    }
}
