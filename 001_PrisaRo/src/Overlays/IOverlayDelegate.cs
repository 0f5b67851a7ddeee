/*
 * Notified when an overlay is closed.
 */
namespace PrisaRo.Overlays
{
    public interface IOverlayDelegate
    {
        void OnOverlayClosed();
    }
}
