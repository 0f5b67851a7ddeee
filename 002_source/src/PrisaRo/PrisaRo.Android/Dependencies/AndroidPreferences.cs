using PrisaRo.Dependencies;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.AndroidPreferences))]
namespace PrisaRo.Droid
{
    /// <summary>
    /// Anmeldedaten verschlüsselt im sicheren Speicher des Geräts (für das Teilen von Dateien ohne laufende App)
    /// </summary>
    public class AndroidPreferences : IPreferences
    {
        public void SetStringForKey(string value, string key)
        {
            Xamarin.Essentials.SecureStorage.SetAsync(key, value ?? "");
        }

        public void RemovePreference(string key)
        {
            Xamarin.Essentials.SecureStorage.Remove(key);
        }
    }
}
