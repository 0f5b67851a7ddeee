/*
 * Recalls an Auftragsposition action by deleting both the local row whose Id equals the action's
 * ServiceId and the action itself, but only when that row's Kz is 2.
 */
using MobileLayer.Tools.ServiceAktions.Strategy;
using System.Linq;
using MobileLayer.Model;
using MobileLayer.SQLite;

namespace MobileLayer.Tools.ServiceAktions.Strategy
{
    class RecallStrategyAuftragsposition : RecallStrategyBase
    {
        public override void RecallActionFurther(ServiceActions recallRow)
        {
            var auftragsposition = SQLiteConnector.DB.Table<Auftragsposition>().FirstOrDefault(c => c.Id == recallRow.ServiceId);
            // In any other case, both rows stay in the database untouched.
            if (auftragsposition != null && auftragsposition.Kz == 2)
            {
                SQLiteConnector.DB.Delete(auftragsposition);
                SQLiteConnector.DB.Delete(recallRow);
            }
        }
    }
}
