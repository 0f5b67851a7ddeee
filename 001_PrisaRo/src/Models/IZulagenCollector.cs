/*
 * Notified when the Zulagen collection changes; no details are passed.
 */
namespace PrisaRo.Models
{
    public interface IZulagenCollector
    {
        void ZulagenCollectionChanged();
    }
}
