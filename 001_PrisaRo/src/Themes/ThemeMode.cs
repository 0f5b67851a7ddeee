/*
 * Theme modes start at 1, so the default value 0 matches none of them.
 */
namespace PrisaRo.Themes
{
    public enum ThemeMode
    {
        Auto = 1,
        Light = 2,
        Dark = 3
    }
}
