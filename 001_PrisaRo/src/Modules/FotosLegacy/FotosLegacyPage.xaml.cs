/*
 * Page that binds to a photo view model and tidies up around navigation: before a pop it calls
 * RemoveSolriraImages unless local images are showing, and after the pop it offers to upload local
 * images if the upload button is enabled.
 */
using System;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.FotosLegacy
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FotosLegacyPage
    {
        public FotosLegacyViewModel ViewModel { get; set; }

        public FotosLegacyPage(FotosLegacyViewModel viewModel)
        {
            ViewModel = viewModel;
            // The view model is assigned before InitializeComponent, so bindings built from the
            // XAML already find their context.
            BindingContext = ViewModel;
            InitializeComponent();
        }

        public override bool OnDisappearingBeforePop()
        {
            if (!ViewModel.IsShowingLocalImages)
            {
                ViewModel.RemoveSolriraImages();
            }

            return true;
        }
        
        public override void OnDisappearingAfterPop()
        {
            if (ViewModel.IsShowingLocalImages && ViewModel.ShowUploadButton)
            {
                // "Ja" uploads the whole Images collection; "Nein" has no action.
                Popup.Show("Möchten Sie die hinterlegten Fotos jetzt hochladen?",
                    "Fotos hochladen",
                    false,
                    "Ja", async () =>
                    {
                        await ViewModel.UploadImage(ViewModel.Images);
                    },
                    null, "Nein", null);
            }
        }
    }
}
