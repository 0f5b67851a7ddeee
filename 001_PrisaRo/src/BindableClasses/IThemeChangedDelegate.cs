/*
 * Callback contract notified when the app's theme changes; it takes no arguments.
 */
namespace PrisaRo
{
    public interface IThemeChangedDelegate
    {
        void OnThemeChanged();
    }
}
