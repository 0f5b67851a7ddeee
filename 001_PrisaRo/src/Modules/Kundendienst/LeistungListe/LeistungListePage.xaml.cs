/*
 * Hosts a list page built for either a KDAuftr or a Projekt, with navigation hooks that call
 * Leistung's cleanup on push, reload the list whenever the page appears, and refresh the
 * uploadable count after returning.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.LeistungListe
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeistungListePage : ModulePage
    {
        private LeistungListeViewModel ViewModel { get; set; }

        public LeistungListePage(string previousPageTitle, KDAuftr auftrag)
        {
            InitializeComponent();
            ViewModel = new LeistungListeViewModel(previousPageTitle, auftrag);
            // Set after InitializeComponent so the XAML bindings resolve against this view model.
            BindingContext = ViewModel;
        }

        public LeistungListePage(string previousPageTitle, Projekt projekt)
        {
            InitializeComponent();
            ViewModel = new LeistungListeViewModel(previousPageTitle, projekt);
            BindingContext = ViewModel;
        }

        public override void OnPush()
        {
            Data.Leistung.RemoveOldUploadedProjectServices();
        }

        public override void OnAppearingAfterPop()
        {
            // Only raises a change notification, so bindings re-read the count without rebuilding
            // anything.
            ViewModel.NotifyPropertyChanged(nameof(ViewModel.NumberUploadableObjects));
        }

        public override void OnAppearingAfterPushOrPop()
        {
            ViewModel.UpdateLeistungListe();
        }
    }
}
