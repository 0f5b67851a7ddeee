/*
 * Android answer to the dead-screen-space query, registered with the DependencyService: top and
 * bottom are always reported as 0.
 */
using Android.Content.Res;
using PrisaRo.Dependencies;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.DeviceSpecificProperties))]
namespace PrisaRo.Droid
{
    public class DeviceSpecificProperties : IDeviceSpecificProperties
    {
        public double GetTopDeadScreenSpace()
        {
            return 0.0;
        }

        public double GetBottomDeadScreenSpace()
        {
            return 0.0;
        }
    }
}
