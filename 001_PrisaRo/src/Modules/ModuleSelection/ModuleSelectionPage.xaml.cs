/*
 * Drives the module selection screen, whose view model is its binding context. Each time the page
 * reappears it registers that view model with the current user and refreshes the count of
 * uploadable objects. It then either runs UpdateGrunddaten in the background or skips it once, and
 * only afterwards updates the user and starts stamp status monitoring. Next it turns App Center
 * analytics and crash reporting on or off, and finally updates unread news.
 */
using PrisaRo.Models;
using PrisaRo.Modules.Stempeluhr;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.ModuleSelection
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ModuleSelectionPage : ModuleTemplate.ModulePage, IThemeChangedDelegate
    {
        private ModuleSelectionViewModel ModuleSelectionViewModel { get; set; }
        /// <summary>
        /// Set by the constructor and cleared on first appearance, so only that first appearance
        /// skips UpdateGrunddaten.
        /// </summary>
        private bool SkipUpdateGrunddaten;

        public ModuleSelectionPage(string previousPageTitle = "", bool skipUpdateGrunddaten = false)
        {
            InitializeComponent();
            NativeBackAllowed = false;

            this.ModuleSelectionViewModel = new ModuleSelectionViewModel(previousPageTitle);
            this.BindingContext = this.ModuleSelectionViewModel;
            this.SkipUpdateGrunddaten = skipUpdateGrunddaten;
        }

        public async override void OnAppearingAfterPushOrPop()
        {
            base.OnAppearingAfterPushOrPop();

            AttendanceRecorder.CurrentUser.RegisterDelegate(ModuleSelectionViewModel);

            ModuleSelectionViewModel viewModel = (ModuleSelectionViewModel)BindingContext;

            viewModel.RefreshNumberUploadableObjects();

            // Skip path: the user update and monitoring start run at once on the UI path, with no
            // base data refresh.
            if (this.SkipUpdateGrunddaten)
            {
                this.SkipUpdateGrunddaten = false;
                AttendanceRecorder.CurrentUser.Update();
                StampStatusMonitoring.StartMonitoring();
            }
            else
            {
                // Not awaited, so analytics setup and the news update go ahead while
                // UpdateGrunddaten is still running.
                Task.Run(async () =>
                {
                    await viewModel.UpdateGrunddaten();
                    AttendanceRecorder.CurrentUser.Update();
                    StampStatusMonitoring.StartMonitoring();
                });
            }

            // Analytics stays on only when no debugger is attached and the feature flag is set; in
            // every other case it is switched off if it was on.
            if (!System.Diagnostics.Debugger.IsAttached && Models.Feature.GlobalFeatures.Fehlerprotokollierung.IsSet())
            {
                // Start runs only while analytics reports disabled, so later appearances do not
                // start App Center again.
                if (!(await Analytics.IsEnabledAsync()))
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        AppCenter.Start("<ios-app-secret>", typeof(Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
                    }
                    else if (Device.RuntimePlatform == Device.Android)
                    {
                        AppCenter.Start("<android-app-secret>", typeof(Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
                    }
                    else if (Device.RuntimePlatform == Device.UWP)
                    {
                        AppCenter.Start("<uwp-app-secret>", typeof(Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
                    }
                    await Analytics.SetEnabledAsync(true);
                }
            }
            else
            {
                if (await Analytics.IsEnabledAsync())
                {
                    await Analytics.SetEnabledAsync(false);
                }
            }

            await viewModel.UpdateUnreadNews();
        }

        public void OnThemeChanged()
        {
            // A theme change only writes this console line; the page is not redrawn here.
            System.Console.WriteLine("OnThemeChanged: ModuleSelectionPage");
        }
    }
}
