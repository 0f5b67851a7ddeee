/*
 * Recalls a Mitarbeiter action locally and, if a global id results, on the server too: the
 * matching row with Kz 2 and the action are deleted first, then RecallService is asked to recall
 * the entity.
 */
using MobileLayer.Tools.ServiceAktions.Strategy;
using System.Linq;
using System.Threading;
using MobileLayer.Model;
using MobileLayer.SQLite;
using MobileLayer.WebService;
using MobileLayer.WebService.DataService;

namespace MobileLayer.Tools.ServiceAktions.Strategy
{
    class RecallStrategyMitarbeiter : RecallStrategyBase
    {
        public override void RecallActionFurther(ServiceActions recallRow)
        {
            // Matches on AuftragId, not on Id.
            var mitarbeiter = SQLiteConnector.DB.Table<Mitarbeiter>().FirstOrDefault(c => c.AuftragId == recallRow.ServiceId);
            if (mitarbeiter != null && mitarbeiter.Kz == 2)
            {
                SQLiteConnector.DB.Delete(mitarbeiter);
                SQLiteConnector.DB.Delete(recallRow);
                long globaleId = OfflineDataHandler.DecreaseGlobalObjectId(recallRow.ServiceId);
                // A result of 0 skips the server recall, leaving only the local deletions.
                if (globaleId != 0)
                {
                    RecallService rs = new RecallService();
                    // A default CancellationToken can never be cancelled.
                    CancellationToken ct = new CancellationToken();
                    rs.RecallEntity(ServiceActionObject.MITARBEITER, globaleId, ct);
                }
            }
        }
    }
}
