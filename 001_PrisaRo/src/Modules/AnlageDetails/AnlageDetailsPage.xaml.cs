using System;
using System.Threading.Tasks;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.AnlageDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Modules/AnlageDetails/AnlageDetailsPage.xaml")]
    public partial class AnlageDetailsPage : ModulePage
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private ModulePage AnlageDetailsModulePage;

        public AnlageDetailsViewModel AnlageDetailsViewModel { get; set; }

        public AnlageDetailsPage(AnlageDetailsModel anlageDetailsModel, bool IsNavigationToAnlageOrGeraeteAllowed = true)
        {
            AnlageDetailsViewModel = new AnlageDetailsViewModel(anlageDetailsModel, IsNavigationToAnlageOrGeraeteAllowed);
            BindingContext = AnlageDetailsViewModel;
            
            InitializeComponent ();

            NativeBackAllowed = false;
            anlageDetailsModel.UnsavedChanges = false;
        }

        public static async Task Show(int anlageLabelId, string previousPageTitle, bool IsNavigationToAnlageOrGeraeteAllowed = true)
        {
            DeviceProvider deviceProvider = new DeviceProvider(anlageLabelId);
            await deviceProvider.GetFromDbAndUpdateFromSolrira();

            if (!String.IsNullOrEmpty(deviceProvider.ErrorMessage))
            {
                Popup.Show(deviceProvider.ErrorMessage, "", false, "Ok", null, null, "", null, true, false, "", false, "", null, false, "", 200d, "", -1, null, false);
                return;
            }

            await PushPage(deviceProvider.Anlage, previousPageTitle, IsNavigationToAnlageOrGeraeteAllowed);
        }

        private static async Task PushPage(Anlage anlage, string previousPageTitle, bool IsNavigationToAnlageOrGeraeteAllowed)
        {
            AnlageDetailsModel anlageDetailsModel = new AnlageDetailsModel(previousPageTitle);
            anlageDetailsModel.LabelId = anlage.LabelId;
            if (anlage.IsGeraet)
            {
                anlageDetailsModel.PageTitle = "Gerät";
            }
            anlageDetailsModel.AnlageDb = anlage;
            anlageDetailsModel.Anlage = anlage;
            anlageDetailsModel.Info = anlage.Info;
            anlageDetailsModel.Standort = anlage.Standorttext;
            anlageDetailsModel.DeviceId = anlage.DeviceId;
            anlageDetailsModel.Zusatz1 = anlage.Zusatz1;
            anlageDetailsModel.Zusatz2 = anlage.Zusatz2;
            anlageDetailsModel.Zusatz3 = anlage.Zusatz3;
            PrisaRo.Models.Checkliste checkliste = PrisaRo.Models.Checkliste.GetFromDbByAnlage(anlage);
            anlageDetailsModel.AnzahlCheckgruppen = checkliste.CheckItemGroups.Count;
            await PushAsync(new AnlageDetailsPage(anlageDetailsModel, IsNavigationToAnlageOrGeraeteAllowed), true);
        }

        public override void OnAppearingAfterPop()
        {
            AnlageDetailsViewModel.SetLocalImageCountValueToDefault();
            AnlageDetailsViewModel.NotifyPropertyChanged(nameof(AnlageDetailsViewModel.FotosText));
            base.OnAppearingAfterPop();
        }
    }
}
