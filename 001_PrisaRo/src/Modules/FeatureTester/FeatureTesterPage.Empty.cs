using Xamarin.Forms;

namespace PrisaRo.Modules.FeatureTester
{
	public partial class FeatureTesterPage : ModuleTemplate.ModulePage
	{
	}
}
