/*
 * Sets or removes a string preference by key; the value parameter comes before the key.
 */
namespace PrisaRo.Dependencies
{
    public interface IPreferences
    {
        void SetStringForKey(string value, string key);
        void RemovePreference(string key);
    }
}
