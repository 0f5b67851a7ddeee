using PrisaRo.Dependencies;
using PrisaRo.Themes;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.ThemeChanger))]
namespace PrisaRo.Droid
{
    /// <summary>
    /// Wechselt die Farbressourcen der App (hell/dunkel); "Auto" folgt dem Nachtmodus des Geräts
    /// </summary>
    public class ThemeChanger : IThemeChanger
    {
        public void SetTheme(ThemeMode themeMode)
        {
            var activity = MainActivity.GetInstance();
            // Auto without a running activity falls back to light.
            bool dunkel = themeMode == ThemeMode.Dark || (themeMode == ThemeMode.Auto && activity != null && activity.IsNightmode());

            var resources = Xamarin.Forms.Application.Current?.Resources;
            // Without a running Application nothing changes, App.AppTheme included.
            if (resources == null)
                return;

            // App.xaml loads LightTheme as its source dictionary, which is looked up before any merged one: the colours go in as own keys
            foreach (var eintrag in dunkel ? (ResourceDictionary)new DarkTheme() : new LightTheme())
                resources[eintrag.Key] = eintrag.Value;

            // Records the theme actually applied, with Auto already resolved to Dark or Light.
            App.AppTheme = dunkel ? App.Theme.Dark : App.Theme.Light;
            activity?.SetStatusBarColor();
        }
    }
}
