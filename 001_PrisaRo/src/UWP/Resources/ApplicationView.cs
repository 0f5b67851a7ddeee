/*
 * Registers this class with the Xamarin.Forms DependencyService; on UWP, MinimizeApp is empty.
 */
using PrisaRo.UWP.Resources;

[assembly: Xamarin.Forms.Dependency (typeof (ApplicationView))]
namespace PrisaRo.UWP.Resources
{
    public class ApplicationView
    {
        public void MinimizeApp ()
        {
        }
    }
}
