/*
 * Reports the top and bottom screen space the device leaves unusable, as doubles.
 */
namespace PrisaRo.Dependencies
{
    public interface IDeviceSpecificProperties
    {
        double GetTopDeadScreenSpace();
        double GetBottomDeadScreenSpace();
    }
}
