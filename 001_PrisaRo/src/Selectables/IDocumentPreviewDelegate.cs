/*
 * Notified when the document preview disappears.
 */
namespace PrisaRo.Selectables
{
    public interface IDocumentPreviewDelegate
    {
        void OnDocumentPreviewDisappear();
    }
}
