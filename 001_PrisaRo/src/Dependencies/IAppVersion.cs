/*
 * Supplies the app's version and build number, each as a string.
 */
namespace PrisaRo.Dependencies
{
    public interface IAppVersion
    {
        string GetAppVersion();
        string GetAppBuild();
    }
}
