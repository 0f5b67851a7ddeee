/*
 * Chooses a recall strategy once, from the object type given to the constructor, and passes every
 * row handed to RecallActionHandle to that strategy.
 */
using System;
using MobileLayer.Model;

namespace MobileLayer.Tools.ServiceAktions.Strategy
{
    public class RecallStrategyHandler
    {
        private RecallStrategyBase recallStrategy;

        public RecallStrategyHandler(ServiceActionObject serviceObject)
        {
            recallStrategy = GetRecallStrategy(serviceObject);

        }

        /// <summary>
        /// MITARBEITER and AUFTRAGSPOSITION each get their own strategy; any other type throws
        /// here.
        /// </summary>
        private RecallStrategyBase GetRecallStrategy(ServiceActionObject serviceObject)
        {

            switch (serviceObject)
            {
                case ServiceActionObject.MITARBEITER:
                    return new RecallStrategyMitarbeiter();
                case ServiceActionObject.AUFTRAGSPOSITION:
                    return new RecallStrategyAuftragsposition();
                default:
                    // Because this runs in the constructor, an unsupported type fails before any
                    // handler exists and before any row is touched.
                    throw new Exception("Case: " + serviceObject + " not implemented Recall Strategy in ServiceAction.");
            }
        }

        public void RecallActionHandle(ServiceActions recallRow)
        {
            recallStrategy.RecallActionFurther(recallRow);
        }
    }
}
