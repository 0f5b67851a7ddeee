/*
 * Shows a page bound to a QrCodeViewModel, which is built from a QR string with text rows, from
 * optional AbholIdentData, or passed in directly, and has the view model load its data whenever
 * the page is pushed.
 */
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;
using ZXing.Net.Mobile.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.QrCode
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QrCodePage : ModulePage
    {
        public QrCodeViewModel ViewModel { get; private set; }


        public QrCodePage(string previousPageTitle, string pageTitle, string qrCodeString, List<QrTextRow> textRows)
        {
            ViewModel = new QrCodeViewModel(previousPageTitle, pageTitle, qrCodeString, textRows);
            Initialize();
        }

        public QrCodePage(string previousPageTitle, string pageTitle, AbholIdentData abholIdentData = null)
        {
            ViewModel = new QrCodeViewModel(previousPageTitle, pageTitle, abholIdentData);
            Initialize();
        }

        private QrCodePage(QrCodeViewModel viewModel)
        {
            ViewModel = viewModel;
            Initialize();
        }

        /// <summary>
        /// Each constructor assigns ViewModel before calling this, so the controls are created
        /// first and then bind to that view model.
        /// </summary>
        private void Initialize()
        {
            InitializeComponent();
            BindingContext = ViewModel;
        }

        public override void OnPush()
        {
            base.OnPush();
            // Runs after the base push handling completes.
            ViewModel.GetDataFromSolrira();
        }

    }
}
