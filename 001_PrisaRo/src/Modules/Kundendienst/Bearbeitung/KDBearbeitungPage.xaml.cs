/*
 * Page that builds its view model from the previous page's title and an order, and binds to it;
 * when shown again after a page above it is popped, it resets the local image count and refreshes
 * the bound photo text.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Bearbeitung;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class KDBearbeitungPage : ModulePage
{
    public KDBearbeitungViewModel KDBearbeitungViewModel { get; set; }

    public KDBearbeitungPage(string previousPageTitle, KDAuftr auftrag)
    {
        InitializeComponent();

        KDBearbeitungViewModel = new KDBearbeitungViewModel(previousPageTitle, auftrag);
        BindingContext = KDBearbeitungViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
    }

    public override void OnAppearingAfterPop()
    {
        // Reset first so the change notification on the next line republishes FotosText from the
        // reset count.
        KDBearbeitungViewModel.SetLocalImagesCountToDefault();
        KDBearbeitungViewModel.NotifyPropertyChanged(nameof(KDBearbeitungViewModel.FotosText));
        base.OnAppearingAfterPop();
    }
}
