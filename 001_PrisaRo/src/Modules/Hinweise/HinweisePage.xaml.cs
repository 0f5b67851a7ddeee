/*
 * Shows the Hinweise module as a compiled XAML page, binding its layout to a view model built from
 * the supplied model.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace PrisaRo.Modules.Hinweise
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HinweisePage : ModulePage
    {
        public HinweisePage(HinweiseModel hinweiseModel)
        {
            InitializeComponent();
            // Each page builds its own view model, which the XAML bindings then read from.
            BindingContext = new HinweiseViewModel(hinweiseModel);
        }
    }
}
