/*
 * Shows a document list bound to a view model built from the given model. While this page is on
 * top, its view model is the app-wide document preview delegate, and the delegate is cleared when
 * the page is popped. Pushing the page also refreshes the local documents. When the last item of
 * the list appears, more documents are loaded.
 */
using PrisaRo.Modules.ModuleTemplate;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Dokumente
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DokumentePage : ModulePage
    {
        public DokumenteViewModel dokumenteViewModel { get; set; }

        private DokumenteModel model;

        public DokumentePage(DokumenteModel dokumenteModel, bool isAddAllowed = true)
        {
            InitializeComponent();

            model = dokumenteModel;
            dokumenteViewModel = new DokumenteViewModel(model, isAddAllowed);
            BindingContext = dokumenteViewModel;
        }

        public override void OnPush()
        {
            ((App)Xamarin.Forms.Application.Current).DocumentPreviewDelegate = dokumenteViewModel;
            model.LokaleDokumenteAktualisieren();
        }

        /// <summary>
        /// Runs when a page above this one was popped, so it only registers the delegate again and
        /// does not refresh.
        /// </summary>
        public override void OnAppearingAfterPop()
        {
            ((App)Xamarin.Forms.Application.Current).DocumentPreviewDelegate = dokumenteViewModel;
        }

        /// <summary>
        /// Clears the delegate so previews no longer go to this page's view model.
        /// </summary>
        public override bool OnDisappearingBeforePop()
        {
            ((App)Xamarin.Forms.Application.Current).DocumentPreviewDelegate = null;
            return true;
        }

        async void DokumenteListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // Nothing happens while IsLoading is set, so item appearances during a load do not
            // start another load.
            if (!dokumenteViewModel.IsLoading)
            {
                if (dokumenteViewModel.DokumenteModel.MoreItemsAvailable == false) { return; }
                if (model.LabelDokumente.Count <= 0) { return; }
                if (e.ItemIndex < 0) { return; }

                var currentItem = e.Item as Models.Dokument;
                if (currentItem == null) { return; }
                // Casting to object forces a reference comparison, so only the very last entry of
                // LabelDokumente triggers LoadMore.
                if ((object)currentItem != model.LabelDokumente[model.LabelDokumente.Count - 1]) { return; }

                await dokumenteViewModel.LoadMore();
            }
        }
    }
}
