/*
 * Sets up the Feature Tester page model, whose only work is fixing its page title.
 */
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.FeatureTester
{
    public class FeatureTesterModel : BaseModel
    {

        public FeatureTesterModel(string previousPageTitle) : base(previousPageTitle)
        {
            this.PageTitle = "Feature Tester";
        }
    }
}
