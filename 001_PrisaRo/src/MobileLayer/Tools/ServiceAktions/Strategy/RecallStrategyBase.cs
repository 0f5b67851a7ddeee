/*
 * Defines the single step each recall strategy performs for one action row.
 */
using MobileLayer.Model;

namespace MobileLayer.Tools.ServiceAktions.Strategy
{
    public abstract class RecallStrategyBase
    {
        public abstract void RecallActionFurther(ServiceActions recallRow);
    }
}
