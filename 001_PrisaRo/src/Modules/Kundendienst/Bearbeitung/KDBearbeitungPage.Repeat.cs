/*
 * Partial half of the order-editing page that holds its KDBearbeitungViewModel in a settable
 * property, so other code can reach it.
 */
using PrisaRo.Data;
using PrisaRo.Modules.KundendienstAuftrag;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data.Types;

namespace PrisaRo.Modules.Kundendienst.Bearbeitung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDBearbeitungPage : ModulePage
    {
        public KDBearbeitungViewModel KDBearbeitungViewModel { get; set; }
    }
}
