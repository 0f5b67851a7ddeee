/*
 * Progress and result callbacks for updating KDAuftr orders: index and count progress, a finished
 * signal, and per-order found or deleted notices.
 */
namespace PrisaRo.Models
{
    public interface KDAuftraegeDelegate
    {
        void OnUpdateAuftrag(int index, int count);
        void UpdateFinished();

        void FoundAuftragToUpdate(Data.KDAuftr auftr);
        void FoundMissingAuftrag(Data.KDAuftr auftr);
        void FoundWeiterenAuftrag(Data.KDAuftr auftr);
        void AuftragDeleted(Data.KDAuftr auftr);
    }
}
