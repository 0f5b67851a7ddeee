/*
 * Creates a ModulePage whose view, once its compiled XAML layout is loaded, binds to a new
 * EinstellungenViewModel built from the module selection view model and the previous page's title.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Login;
using ZXing.Net.Mobile.Forms;
using PrisaRo.Data;
using PrisaRo.Controls;
using PrisaRo.Themes;
using PrisaRo.Models;


namespace PrisaRo.Modules.Einstellungen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EinstellungenPage : ModulePage
    {
        public EinstellungenPage(ModuleSelectionViewModel moduleSelectionViewModel,
            string previousPageTitle)
        {
            InitializeComponent();

            // Each page instance gets its own view model, and the controls created by
            // InitializeComponent inherit it as their binding context.
            BindingContext = new EinstellungenViewModel(moduleSelectionViewModel, previousPageTitle);
        }
    }
}
