/*
 * Builds the page from its compiled XAML, then creates a view model for this page instance and
 * sets it as the binding context for the XAML bindings.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Spielwiese
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpielwiesePage : ModulePage
    {
        private SpielwieseViewModel ViewModel { get; set; }

        public SpielwiesePage()
        {
            InitializeComponent();
            ViewModel = new SpielwieseViewModel();

            BindingContext = ViewModel;
        }
    }
}
