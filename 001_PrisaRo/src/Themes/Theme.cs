/*
 * Holds the app's chosen theme as a lazily loaded static value that is read once from a stored
 * setting and written back whenever it is replaced. Only this class can create Theme instances,
 * and it builds one per mode in Themes.
 */
using PrisaRo.Data;
using System.Collections.Generic;
using System.Linq;

namespace PrisaRo.Themes
{
    public class Theme
    {
        public static List<Theme> Themes = new List<Theme> { new Theme(ThemeMode.Auto), new Theme(ThemeMode.Dark), new Theme(ThemeMode.Light) };

        private static Theme _CurrentTheme = null;
        private static ThemeMode? _CurrentThemeMode = null;
        public static Theme CurrentTheme
        {
            get
            {
                if (_CurrentTheme == null)
                {
                    // int.Parse throws if the stored setting is not a whole number.
                    _CurrentThemeMode = (ThemeMode?) int.Parse(Einstellung.Lesen(Einstellung.Keys.ThemeMode));
                    // A stored 0, the enum's default, is treated as Auto.
                    if (_CurrentThemeMode == default(ThemeMode)) _CurrentThemeMode = ThemeMode.Auto;
                    // If no entry matches, _CurrentTheme stays null, so the next read parses the
                    // setting again.
                    _CurrentTheme = Themes.FirstOrDefault(t => t.ThemeMode == _CurrentThemeMode);
                }
                return _CurrentTheme;
            }
            set
            {
                _CurrentTheme = value;

                Einstellung.Schreiben(Einstellung.Keys.ThemeMode, ((int)_CurrentTheme.ThemeMode).ToString());

            }
        }
        public static ThemeMode CurrentThemeMode { get => CurrentTheme.ThemeMode; }

        public ThemeMode ThemeMode { get; private set; }

        private Theme(ThemeMode themeMode)
        {
            ThemeMode = themeMode;
        }

        public override string ToString()
        {
            // Auto and any unlisted mode get the last label.
            return ThemeMode switch
            {
                ThemeMode.Light => "Hell",
                ThemeMode.Dark => "Dunkel",
                _ => "wie System-Einstellungen des Gerätes",
            };
        }
    }
}
