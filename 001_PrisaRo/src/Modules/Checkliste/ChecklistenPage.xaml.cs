/*
 * Shows checklists in a Xamarin.Forms page for an optional KDAuftr and Anlage, binding itself to a
 * view model created in the constructor. When pushed, it syncs from the server only if a
 * connection exists and shows any returned error in a popup. When it reappears after a pop, it
 * re-evaluates completion state across all checklists.
 */
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Modules.Checklisten;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChecklistenPage : ModulePage
    {
        public ChecklistenViewModel ViewModel { get; set; }

        public ChecklistenPage(string previousPageTitle, KDAuftr auftr = null, Anlage anlage = null, int materialLabelId = 0)
        {
            InitializeComponent();

            // The view model must exist before Initialize runs, or BindingContext would be set to
            // null.
            ViewModel = new ChecklistenViewModel(previousPageTitle, auftr, anlage);
            Initialize();
        }

        private void Initialize()
        {
            BindingContext = ViewModel;
        }

        public override async void OnPush()
        {
            // When offline, the page skips the sync and shows no message.
            if (!DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                return;
            }

            // Prüfe ob neue Aufträge im Server vorhanden sind -> Synchronisieren
            var error = await ViewModel.UpdateFromSolrira();

            // Wenn Fehler -> Fehlermeldung anzeigen
            if (!string.IsNullOrEmpty(error))
            {
                Popup.Show(error);
            }
        }

        public override void OnAppearingAfterPop()
        {
            ViewModel.UpdateIsFertigInAllChecklists();
        }
    }
}
