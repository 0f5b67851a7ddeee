using LabelMobile.Common.Permissions;
using LabelMobile.Common.Services;
using LabelMobile.Common.UI.CustomComponents;
using LabelMobile.Common.XF.Xaml;
using LabelMobile.Core.Helpers.ErrorsHandler;
using LabelMobile.DataHelpers.Contracts.Filters;
using LabelMobile.DataHelpers.Database.Entities;
using LabelMobile.DataHelpers.Database.Services;
using PrisaRo.Models.Identification;
using PrisaRo.Models.Orders;
using PrisaRo.Modules.TakePhoto;
using PrisaRo.Modules.TakePhoto.TPViewModels;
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
            BindingContext = AufgabeDetailsVM;
        }

        public override void OnAppearingAfterPop() {
            AufgabeDetailsVM.SetLocalImageCountValueToDefault();
            AufgabeDetailsVM.NotifyPropertyChanged("LocalImagesCount");
            AufgabeDetailsVM.NotifyPropertyChanged("FotosText");

            AufgabeDetailsVM.SetFotosTextAfterPopup();
            base.OnAppearingAfterPop();
        }
    }
}
