/*
 * Sends one recall row to the strategy that matches its ServiceObjectType, building a new handler
 * for each call; an unsupported type throws before anything is deleted.
 */
using MobileLayer.Model;
using MobileLayer.SQLite;
using MobileLayer.Tools.ServiceAktions.Strategy;
using MobileLayer.WebService.DataService;
using MobileLayer.WebService.WebServiceConnection;

namespace MobileLayer.Tools.ServiceAktions
{
    public class ServiceActionCreator
    {

        public void RecallActionByObject(ServiceActions recallRow)
        {
            RecallStrategyHandler handler = new RecallStrategyHandler(recallRow.ServiceObjectType);
            handler.RecallActionHandle(recallRow);
        }
    }
}
