/*
 * Page that binds to a view model built from the previous page's title, focuses
 * freitextReferenzEntry whenever it reappears after a push or pop, and reinitializes the document
 * after a pop.
 */
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Lager {
    [XamlCompilation(XamlCompilationOptions.Compile)]	
    public partial class LagerPage : ModulePage {
        private readonly LagerViewModel lagerViewModel;

        public LagerPage (string previousPageTitle) {
            lagerViewModel = new LagerViewModel(previousPageTitle);
            BindingContext = lagerViewModel;
            
            InitializeComponent();
        }
        
        public override void OnAppearingAfterPushOrPop() {
            freitextReferenzEntry.Focus();
        }
        
        public override void OnAppearingAfterPop() {
            base.OnAppearingAfterPop();
            
            // The document is reinitialized only when MatDokument reports IsUploadable; otherwise
            // the existing document stays as it is.
            if (lagerViewModel.MatDokument.IsUploadable) {
                lagerViewModel.InitializeDokument();
            }
        }
    }
}
