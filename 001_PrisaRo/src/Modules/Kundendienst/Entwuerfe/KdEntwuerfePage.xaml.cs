/*
 * Code-behind for a module page: it creates its own view model, binds it, and has it update when
 * the page appears again after a pop.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Kundendienst
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KdEntwuerfePage : ModulePage
    {
        KdEntwuerfeViewModel ViewModel { get; set; }

        public KdEntwuerfePage()
        {
            InitializeComponent();

            ViewModel = new KdEntwuerfeViewModel();
            // Bindings in the XAML resolve against this one view model instance.
            BindingContext = ViewModel;

        }

        /// <summary>
        /// Reuses the existing view model rather than creating a new one.
        /// </summary>
        public override void OnAppearingAfterPop()
        {
            ViewModel.Update();
        }
    }
}
