/*
 * Shows one project's details through a ProjektDetailsViewModel bound as the page's context, and
 * registers the project with StampStatus.Current when built and again after a page above it is
 * popped. When pushed, it may open StempeluhrPopup, depending on settings and the user's last time
 * report.
 */
using System;
using System.Threading.Tasks;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Projekte;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.ProjektDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjektDetailsPage : ModulePage
    {
        ProjektDetailsModel ProjektDetailsModel { get; set; }
        ProjektDetailsViewModel ProjektDetailsViewModel { get; set; }

        public ProjektDetailsPage(ProjektDetailsModel projektDetailsModel, ProjekteViewModel projekteViewModel = null)
        {
            ProjektDetailsModel = projektDetailsModel;
            ProjektDetailsViewModel = new ProjektDetailsViewModel(projektDetailsModel, projekteViewModel);
            // BindingContext is set before InitializeComponent so that XAML bindings resolve
            // against the view model from the start.
            BindingContext = ProjektDetailsViewModel;
            InitializeComponent();

            StampStatus.Current.SetCurrentObjective(projektDetailsModel.Projekt);
        }

        public override void OnAppearingAfterPop()
        {
            // update leistung
            ProjektDetailsViewModel.NotifyPropertyChanged(nameof(ProjektDetailsViewModel.LeistungCircleNumber));
            ProjektDetailsViewModel.CalculateImageCount();

            StampStatus.Current.SetCurrentObjective(ProjektDetailsModel.Projekt);
        }

        public override void OnAppearingAfterPushOrPop()
        {
            // The local photo count is recomputed only when the new gallery feature is
            // unsupported.
            if (!ProjektDetailsViewModel.IsNewGalleryFeatureSupported)
            {
                ProjektDetailsViewModel.CalculateLocalNoPhotos();
            }
        }

        public async override void OnPush()
        {
            base.OnPush();
            Zeitmeldung currentStamp = AttendanceRecorder.CurrentUser?.LastActiveTimeReport;
            // The popup needs the Stempeluhr feature on, the suppress setting not "1" and the
            // project-work setting exactly "1".
            if (Feature.Stempeluhr && Einstellung.Lesen(Einstellung.Keys.StempeluhrPopupUnterdruecken) != "1" && Einstellung.Lesen(Einstellung.Keys.StempeluhrAuftragsOderProjektArbeitMoeglich) == "1")
            {
                // Skipped only when the last report already matches this project's LabelId, link
                // type Projekt and kind ProjektAuftragsarbeit; no report, or any mismatch, shows
                // it.
                if (currentStamp == null || (currentStamp != null && (currentStamp.LinkedLabelId != ProjektDetailsViewModel.ProjektDetailsModel.Projekt.LabelId || currentStamp.LinkedLabelType != (int)LinkedLabelTypes.Projekt || currentStamp.Meldungsart != StampType.ProjektAuftragsarbeit)))
                {
                    await Task.Delay(200);
                    await StempeluhrPopup.Show(ProjektDetailsViewModel.ProjektDetailsModel.Projekt);
                }
            }
        }
    }
}
