/*
 * Shows a legacy task-detail screen, binding it to a view model built from the two passed models,
 * and refreshes the photo count and photo text whenever a page above it is popped.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Aufgaben.Legacy {
    [XamlFilePath("Modules/Aufgaben/Legacy/LegacyAufgabeDetails/LegacyAufgabeDetailsPage.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegacyAufgabeDetailsPage : ModulePage {
        public LegacyAufgabeDetailsViewModel AufgabeDetailsVM { get; set; }
        public LegacyAufgabeDetailsPage(LegacyAufgabeDetailsModel aufgabeDetailsModel, BaseModel baseModel) {
            InitializeComponent();

            NativeBackAllowed = false;
            AufgabeDetailsVM = new LegacyAufgabeDetailsViewModel(aufgabeDetailsModel, baseModel);
            // XAML bindings on this page resolve against the view model.
            BindingContext = AufgabeDetailsVM;
        }

        public override void OnAppearingAfterPop() {
            AufgabeDetailsVM.SetLocalImageCountValueToDefault();
            // The count is reset first and both properties are then announced, so bound views
            // re-read the defaulted values before the photo text is set again below.
            AufgabeDetailsVM.NotifyPropertyChanged("LocalImagesCount");
            AufgabeDetailsVM.NotifyPropertyChanged("FotosText");

            AufgabeDetailsVM.SetFotosTextAfterPopup();
            base.OnAppearingAfterPop();
        }
    }
}
