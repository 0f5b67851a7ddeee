/*
 * Notified of collection changes, with one callback before and one after a pop.
 */
namespace PrisaRo.Dependencies
{
    public interface IPhotoCollectorDelegate
    {
        void CollectionChangedBeforePop();
        void CollectionChangedAfterPop();
    }
}
