/*
 * Opens the task module after checking the user's feature permission, and picks between this page
 * and a legacy page based on a version requirement check. The current page is pushed at once and
 * loads its tasks in OnPush, then reloads them each time it reappears after a page above it is
 * popped. The legacy path loads its model under a loading overlay before pushing, and aborts if
 * loading fails.
 */
using System;
using System.Threading.Tasks;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.Aufgaben.Legacy;
using PrisaRo.Modules.Aufgaben.Liste;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Aufgaben
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AufgabenPage : ModulePage
    {
        private AufgabenViewModel AufgabenViewModel { get; set; }
    
        /// <summary>
        /// Private, so outside code can create the page only through Show, after the permission and
        /// version checks.
        /// </summary>
        private AufgabenPage(string subTitle, string previousPageTitle, int adresseLabelId)
        {
            InitializeComponent();
            AufgabenViewModel = new AufgabenViewModel(subTitle, previousPageTitle, adresseLabelId);
            BindingContext = AufgabenViewModel;
        }

        /// <summary>
        /// Returns false when access is denied or the legacy load reports an error, and true once a
        /// page has been pushed.
        /// </summary>
        public static async Task<bool> Show(string subTitle, string previousPageTitle, int adresseLabelId = 0)
        {
            if (!AufgabenFeatures.AccessAufgaben.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung für das Aufgaben-Modul.");
                return false;
            }

            if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 10, 19)))
            {
                await PushAsync(new AufgabenPage(subTitle, previousPageTitle, adresseLabelId));
            }
            else
            {
                var aufgabenModel = new LegacyAufgabenModel(previousPageTitle, adresseLabelId, false);
                var loadingOverlay = new LoadingOverlay();
                await loadingOverlay.Show();
                // Update returns an error text; null or empty means the load succeeded.
                var errorMessage = await aufgabenModel.Update();
                // The overlay is removed in both outcomes, before any error popup appears.
                await loadingOverlay.FadeOutAndPop();
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Popup.Show(errorMessage);
                    return false;
                }
                
                await PushAsync(new LegacyAufgabenPage(aufgabenModel));
            }

            return true;
        }
        
        public override void OnPush()
        {
            base.OnPush();
            AufgabenTaetigkeit.InitializeTaetigkeitenFromSolrira();
            AufgabenViewModel.GetAufgaben();
        }

        public override void OnAppearingAfterPop()
        {
            base.OnAppearingAfterPop();
            
            // Refetches so changes made on pages pushed above this one show up here.
            AufgabenViewModel.GetAufgaben();
        }
    }
}
