/*
 * Builds a page whose bindings come from a view model made from the two constructor arguments.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Interfaces;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.AnlageAuswahl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnlageAuswahlPage : ModulePage
    {
        private AnlagenModel anlagenModel;

        public AnlageAuswahlPage(AnlagenModel anlagenModel, IAnlageSelectable anlageSelectable)
        {
            // Assigned before InitializeComponent, so the elements built from the XAML inherit
            // this view model as their binding context when they are created.
            BindingContext = new AnlageAuswahlViewModel(anlagenModel, anlageSelectable);
            InitializeComponent();
        }
    }
}
