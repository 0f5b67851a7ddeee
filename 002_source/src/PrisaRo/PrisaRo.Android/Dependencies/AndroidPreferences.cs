using PrisaRo.Dependencies;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.AndroidPreferences))]
namespace PrisaRo.Droid
{
    /// <summary>
    /// Anmeldedaten in den geteilten Einstellungen des Geräts (für das Teilen von Dateien ohne laufende App)
    /// </summary>
    public class AndroidPreferences : IPreferences
    {
        public void SetStringForKey(string value, string key)
        {
            // A null value is stored as an empty string, so a later read cannot tell null from "".
            Xamarin.Essentials.Preferences.Set(key, value ?? "");
        }

        public void RemovePreference(string key)
        {
            Xamarin.Essentials.Preferences.Remove(key);
        }
    }
}
