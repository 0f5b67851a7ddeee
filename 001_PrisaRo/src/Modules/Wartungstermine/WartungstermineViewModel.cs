/*
 * Wraps a WartungstermineModel as a module page, passing it to the base class and keeping a typed
 * reference for direct access.
 */
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Wartungstermine
{
    public class WartungstermineViewModel : ModulePageViewModel
    {
        public WartungstermineModel WartungstermineModel { get; protected set; }

        public WartungstermineViewModel(WartungstermineModel wartungstermineModel) : base(wartungstermineModel)
        {
            this.WartungstermineModel = wartungstermineModel;
        }

        /// <summary>
        /// Overrides the base decision, so this page always shows the home button.
        /// </summary>
        public override bool IsHomebuttonVisible()
        {
            return true;
        }
    }
}
