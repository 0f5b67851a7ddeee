using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Ausfuehrung
{
	public partial class KDAusfuehrungPage : PrisaRo.Modules.ModuleTemplate.ModulePage
    {
		
	}
}
