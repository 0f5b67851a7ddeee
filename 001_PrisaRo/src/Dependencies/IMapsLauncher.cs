/*
 * Opens a maps app for a location string and returns a string result.
 */
namespace PrisaRo.Dependencies
{
    public interface IMapsLauncher
    {
        string LaunchMaps(string location);
    }
}
