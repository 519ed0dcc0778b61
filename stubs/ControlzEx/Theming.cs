// Stand-in for ControlzEx's theme manager (ControlzEx.Theming): only the members RobotControl uses.
// A theme is a ResourceDictionary whose string resource "Theme.Name" names it; changing the theme
// swaps that dictionary in the application's merged dictionaries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ControlzEx.Theming
{
    /// <summary>The resources of one theme, as given by a library.</summary>
    public class LibraryTheme
    {
        private const string NameKey = "Theme.Name";

        /// <param name="resourceDictionary">The theme's resources; they must hold a "Theme.Name" string.</param>
        /// <param name="libraryThemeProvider">Not used; RobotControl passes null.</param>
        public LibraryTheme(ResourceDictionary resourceDictionary, object libraryThemeProvider)
        {
            this.Resources = resourceDictionary ?? throw new ArgumentNullException(nameof(resourceDictionary));
            this.Name = resourceDictionary[NameKey] as string;
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new ArgumentException("The theme resources have no '" + NameKey + "' string.", nameof(resourceDictionary));
            }
        }

        internal string Name { get; }

        internal ResourceDictionary Resources { get; }
    }

    /// <summary>A theme that can be applied to an application.</summary>
    public class Theme
    {
        public Theme(LibraryTheme libraryTheme)
        {
            if (libraryTheme == null)
            {
                throw new ArgumentNullException(nameof(libraryTheme));
            }

            this.Name = libraryTheme.Name;
            this.Resources = libraryTheme.Resources;
        }

        public string Name { get; }

        internal ResourceDictionary Resources { get; }
    }

    public class ThemeChangedEventArgs : EventArgs
    {
    }

    /// <summary>Keeps the known themes and applies one of them to an application.</summary>
    public class ThemeManager
    {
        private readonly List<Theme> themes = new List<Theme>();

        private ThemeManager()
        {
        }

        public static ThemeManager Current { get; } = new ThemeManager();

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        /// <summary>Adds the theme unless one of that name is known; returns the theme now known by that name.</summary>
        public Theme AddTheme(Theme theme)
        {
            if (theme == null)
            {
                throw new ArgumentNullException(nameof(theme));
            }

            lock (this.themes)
            {
                Theme existing = this.GetTheme(theme.Name);
                if (existing != null)
                {
                    return existing;
                }

                this.themes.Add(theme);
                return theme;
            }
        }

        /// <summary>Returns the known theme of that name, ignoring case, or null.</summary>
        public Theme GetTheme(string name)
        {
            lock (this.themes)
            {
                return this.themes.FirstOrDefault(theme => string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Returns the known theme applied to the current application, or null.</summary>
        public Theme DetectTheme()
        {
            Application application = Application.Current;
            if (application == null)
            {
                return null;
            }

            lock (this.themes)
            {
                // The last merged dictionary wins, so it is looked at first.
                return application.Resources.MergedDictionaries
                    .Reverse()
                    .Select(dictionary => this.themes.FirstOrDefault(theme => theme.Resources == dictionary))
                    .FirstOrDefault(theme => theme != null);
            }
        }

        /// <summary>
        /// Replaces the resources of any known theme in the application's merged dictionaries by
        /// those of the given theme and raises ThemeChanged.
        /// </summary>
        public void ChangeTheme(Application application, Theme theme)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (theme == null)
            {
                throw new ArgumentNullException(nameof(theme));
            }

            var dictionaries = application.Resources.MergedDictionaries;
            lock (this.themes)
            {
                for (int i = dictionaries.Count - 1; i >= 0; i--)
                {
                    if (dictionaries[i] == theme.Resources || this.themes.Any(known => known.Resources == dictionaries[i]))
                    {
                        dictionaries.RemoveAt(i);
                    }
                }
            }

            dictionaries.Add(theme.Resources);
            this.ThemeChanged?.Invoke(this, new ThemeChangedEventArgs());
        }
    }
}
