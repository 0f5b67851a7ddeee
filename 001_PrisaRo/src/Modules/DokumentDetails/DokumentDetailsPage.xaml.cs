/*
 * Builds a page bound to a view model made from the given model, and while the page is shown
 * registers that view model as the app-wide document preview delegate, clearing it before the page
 * is popped.
 */
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.DokumentDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DokumentDetailsPage : ModulePage
    {
        public DokumentDetailsViewModel dokumentDetailsViewModel;

        public DokumentDetailsPage(DokumentDetailsModel dokumentDetailsModel)
        {
            InitializeComponent();
            dokumentDetailsViewModel = new DokumentDetailsViewModel(dokumentDetailsModel);
            BindingContext = dokumentDetailsViewModel;
        }

        public override void OnAppearingAfterPushOrPop()
        {
            ((App)Application.Current).DocumentPreviewDelegate = dokumentDetailsViewModel;
        }

        /// <summary>
        /// Clearing the delegate stops the app from sending previews to a view model whose page is
        /// leaving.
        /// </summary>
        public override bool OnDisappearingBeforePop()
        {
            ((App)Application.Current).DocumentPreviewDelegate = null;
            return true;
        }
    }
}
