using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.ProjektDetails
{
    public partial class ProjektDetailsPage : ModulePage
    {
    }
}
