/*
 * Applies a ThemeMode, whose values are Auto, Light or Dark.
 */
using PrisaRo.Themes;

namespace PrisaRo.Dependencies
{
    public interface IThemeChanger
    {
        void SetTheme(ThemeMode themeMode);
    }
}
