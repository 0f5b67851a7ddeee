/*
 * Shows the details of one task, identified by labelId, through a view model created in the
 * constructor and used as the binding context. When pushed, the page loads data through that view
 * model and shows any returned text in a popup. When it reappears after a page above it is popped,
 * it resets the local image count and refreshes the bound photo properties.
 */
using PrisaRo.Overlays;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Aufgaben
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AufgabeDetailsPage : ModuleTemplate.ModulePage
    {
        AufgabeDetailsViewModel AufgabeDetailsViewModel { get; set; }

        public AufgabeDetailsPage(int labelId, ModuleTemplate.BaseModel baseModel = null)
        {
            InitializeComponent();
            NativeBackAllowed = false;
            AufgabeDetailsViewModel = new AufgabeDetailsViewModel(labelId, baseModel);
            BindingContext = AufgabeDetailsViewModel;
        }

        public async override void OnPush()
        {
            base.OnPush();

            string result = await AufgabeDetailsViewModel.GetAufgabeFromSolrira();

            // A null or empty result shows no popup.
            if (!string.IsNullOrEmpty(result))
            {
                Popup.Show(result);
            }
        }


        public override void OnAppearingAfterPop()
        {
            // The reset comes before the change notifications, so bound views read the default
            // count.
            AufgabeDetailsViewModel.SetLocalImageCountValueToDefault();
            AufgabeDetailsViewModel.NotifyPropertyChanged("LocalImagesCount");
            AufgabeDetailsViewModel.NotifyPropertyChanged("FotosText");
            AufgabeDetailsViewModel.SetFotosTextAfterPopup();
            base.OnAppearingAfterPop();
        }
    }
}
