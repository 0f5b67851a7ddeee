/*
 * Shows one customer service order, built either from a given order or from a label id and order
 * number, bound to a view model and registered with StampStatus as the current objective. Data
 * loads when the page is pushed, and after returning from another page the photo count text is
 * refreshed.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Ansicht
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDAnsichtPage : ModulePage
    {
        private bool _updateCustomerOrder;

        private KDAnsichtViewModel ViewModel { get; set; }

        public KDAnsichtPage(string previousPageTitle, KDAuftr auftrag, bool isLogbookOrder = false, KDAuftraegeDelegate kdAuftraegeDelegate = null, bool updateKdAuftr = true)
        {
            InitializeComponent();
            // Only this constructor lets the caller skip updating the order during loading; the
            // other constructor always sets true.
            _updateCustomerOrder = updateKdAuftr;

            ViewModel = new KDAnsichtViewModel(previousPageTitle, auftrag, isLogbookOrder, kdAuftraegeDelegate);

            BindingContext = ViewModel;

            StampStatus.Current.SetCurrentObjective(ViewModel.Auftrag);
        }

        public KDAnsichtPage(string previousPageTitle, int labelId, string orderNumber, bool isLogbookOrder = false, KDAuftraegeDelegate kdAuftraegeDelegate = null)
        {
            InitializeComponent();
            _updateCustomerOrder = true;

            ViewModel = new KDAnsichtViewModel(previousPageTitle, labelId, orderNumber, isLogbookOrder, kdAuftraegeDelegate);

            BindingContext = ViewModel;

            StampStatus.Current.SetCurrentObjective(ViewModel.Auftrag);
        }

        public async override void OnPush()
        {
            // The stored flag decides whether loading also updates the order; the second argument
            // is true on every push.
            await ViewModel.InitializeDataOnBackgroundthread(_updateCustomerOrder, true);
        }

        public override void OnAppearingAfterPop()
        {
            // Nothing is refreshed or re-registered while the view model holds no order.
            if (ViewModel.Auftrag != null)
            {
                // Wenn die neue Bildergalerie nicht unterstützt wird, die Anzahl der
                // Bilder durch Auflisten der Dateien im Ordner bestimmen
                if (!ViewModel.IsNewGalleryFeatureSupported)
                {
                    ViewModel.CalculateLocalImageCountForLegacyPage();
                }
                else
                {
                    ViewModel.SetFotosTextAfterPagePop();
                }
                // Raised after both branches so the binding re-reads the photo text however it was
                // computed.
                ViewModel.NotifyPropertyChanged(nameof(ViewModel.FotosText));

                StampStatus.Current.SetCurrentObjective(ViewModel.Auftrag);
            }
        }
    }
}
