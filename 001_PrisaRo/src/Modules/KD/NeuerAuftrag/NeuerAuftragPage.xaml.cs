/*
 * Builds a page whose bindings go to a view model made from the given model, then sets
 * NativeBackAllowed to false.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.KD.NeuerAuftrag
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NeuerAuftragPage : Modules.ModuleTemplate.ModulePage
    {
        public NeuerAuftragPage(NeuerAuftragModel neuerAuftragModel)
        {
            // This is set before InitializeComponent, so the elements created from the XAML
            // inherit this binding context as they are built.
            BindingContext = new NeuerAuftragViewModel(neuerAuftragModel);
            InitializeComponent();

            NativeBackAllowed = false;
        }
    }
}
