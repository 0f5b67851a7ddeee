/*
 * Shows one employee's appointments for one day on an hourly grid. The constructor keeps the
 * model, wires the commands and builds 25 hour labels and separator lines from the model's row
 * height and offset. Swiping, the date picker and the employee picker all reload through
 * UpdateModel with KalenderUpdateParameters, after which Personal and Datum are re-announced to
 * the bindings. Tapping an appointment loads its details with the spinner running and then pushes
 * a TerminDetailsPage that shares this KalenderModel. AreEditingAndShortcutsEnabled gates the plus
 * button, the employee picker and new appointments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.TerminDetails;
using PrisaRo.Overlays;
using static PrisaRo.Models.Feature;

namespace PrisaRo.Modules.Kalender
{
    /// <summary>
    /// Tagesansicht des Kalenders: Mitarbeiter, Datum, Stundenraster und die Termine als Kästen
    /// </summary>
    public class KalenderViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Caption of one full hour in the grid, filled by CreateTimeLabelsAndLines.
        /// </summary>
        public class TimeLabel
        {
            public string Text { get; set; }
            public Rectangle Bounds { get; set; }
        }

        /// <summary>
        /// Horizontal separator for one full hour, filled by CreateTimeLabelsAndLines.
        /// </summary>
        public class TimeLine
        {
            public Color Color { get; set; }
            public Rectangle Bounds { get; set; }
        }

        public KalenderModel KalenderModel { get; protected set; }

        /// <summary>
        /// false, wenn der Kalender nur zum Nachsehen geöffnet ist (aus Aufgabe, Auftrag oder neuem Auftrag)
        /// </summary>
        public bool AreEditingAndShortcutsEnabled { get; protected set; }

        /// <summary>
        /// Both lists hold 25 entries for hours 0 to 24, so the grid is closed by a 24:00 row.
        /// </summary>
        public List<TimeLabel> TimeLabels { get; protected set; }
        public List<TimeLine> TimeLines { get; protected set; }

        public ICommand ShowNewTerminDetailsCommand { get; protected set; }
        public ICommand ShowExistingTerminDetailsCommand { get; protected set; }
        public ICommand ShowPersonalPickerCommand { get; protected set; }
        public ICommand ShowDatepickerCommand { get; protected set; }
        public ICommand SwipeCommand { get; protected set; }

        /// <summary>
        /// Name des Mitarbeiters, dessen Termine gezeigt werden
        /// </summary>
        public string Personal => KalenderModel.Personal?.Name ?? "";

        public DateTime Datum => KalenderModel.Datum;

        public bool IsPlusButtonVisible => AreEditingAndShortcutsEnabled;

        /// <summary>
        /// ShowPersonalPicker checks this again, because the command itself has no CanExecute.
        /// </summary>
        public bool IsPersonalPickerEnabled => AreEditingAndShortcutsEnabled && KalenderFeatures.ShowTermineOfOthers.IsSet();

        public KalenderViewModel(KalenderModel kalenderModel, bool areEditingAndShortcutsEnabled = true) : base(kalenderModel)
        {
            KalenderModel = kalenderModel;
            AreEditingAndShortcutsEnabled = areEditingAndShortcutsEnabled;
            PageTitle = kalenderModel.PageTitle;
            PreviousPageTitle = kalenderModel.PreviousPageTitle;

            ShowNewTerminDetailsCommand = new Command(ShowNewTerminDetails);
            ShowExistingTerminDetailsCommand = new Command(ShowExistingTerminDetails);
            ShowPersonalPickerCommand = new Command(ShowPersonalPicker);
            ShowDatepickerCommand = new Command(ShowDatepicker);
            SwipeCommand = new Command(Swipe);

            // The grid is computed only here, from the row height and offset present at
            // construction.
            CreateTimeLabelsAndLines();
        }

        private void CreateTimeLabelsAndLines()
        {
            int rowHeight = KalenderModel.RowHeight;
            int rowOffset = KalenderModel.RowOffset;
            var farbe = Tools.GetColorFromResources("SeparatorLineColor", Color.LightGray);

            // With rowHeight 60 and rowOffset 10, hour 3 gets a label at y 180 with height 20 and
            // a line at y 190, so each line runs through the middle of its label.
            TimeLabels = Enumerable.Range(0, 25).Select(stunde => new TimeLabel
            {
                Text = $"{stunde:00}:00",
                Bounds = new Rectangle(0, stunde * rowHeight, 1, 2 * rowOffset)
            }).ToList();

            TimeLines = Enumerable.Range(0, 25).Select(stunde => new TimeLine
            {
                Color = farbe,
                Bounds = new Rectangle(0, stunde * rowHeight + rowOffset, 1, 1)
            }).ToList();
        }

        /// <summary>
        /// Lädt die Termine des Tages (ohne Datum: des aktuellen Tages) neu
        /// </summary>
        public async void UpdateTermine(DateTime? datum)
        {
            // Without a date the current Datum is sent again with UpdateDatum false, which reloads
            // the same day.
            var parameters = new KalenderModel.KalenderUpdateParameters
            {
                UpdateDatum = datum != null,
                Datum = datum ?? KalenderModel.Datum
            };
            // The callback re-announces Personal and Datum; when UpdateModel returns false they
            // are re-announced here, so the bindings refresh either way.
            if (!await UpdateModel(KalenderModel, parameters, () => NotifyKalenderChanged()))
                NotifyKalenderChanged();
        }

        /// <summary>
        /// Only the employee is passed, so the shown date stays the same.
        /// </summary>
        private async void ChangePersonal(Data.Personal personal)
        {
            var parameters = new KalenderModel.KalenderUpdateParameters { Personal = personal };
            if (!await UpdateModel(KalenderModel, parameters, () => NotifyKalenderChanged()))
                NotifyKalenderChanged();
        }

        /// <summary>
        /// Only the header values are announced here.
        /// </summary>
        private void NotifyKalenderChanged()
        {
            NotifyPropertyChanged(nameof(Personal));
            NotifyPropertyChanged(nameof(Datum));
        }

        /// <summary>
        /// Any parameter other than the string "Right", null included, moves one day forward.
        /// </summary>
        private void Swipe(object parameter)
        {
            // Wischen nach links zeigt den nächsten Tag, nach rechts den vorherigen
            int tage = (parameter as string) == "Right" ? -1 : 1;
            UpdateTermine(KalenderModel.Datum.AddDays(tage));
        }

        private void ShowDatepicker()
        {
            // result.Date drops the time of day before the date is passed on.
            PrisaRo.Overlays.DatePicker.Show(KalenderModel.Datum, result => UpdateTermine(result.Date), "Datum wählen");
        }

        private void ShowPersonalPicker()
        {
            if (!IsPersonalPickerEnabled || KalenderModel.Personalliste == null)
                return;

            // The current employee's LabelId is preselected, or 0 when no employee is set.
            PickerPage.Show(new List<ILabelObject>(KalenderModel.Personalliste),
                KalenderModel.Personal?.LabelId ?? 0,
                result =>
                {
                    // Results that are not Data.Personal are ignored.
                    if (result is Data.Personal personal)
                        ChangePersonal(personal);
                },
                title: "Mitarbeiter wählen");
        }

        private async void ShowNewTerminDetails()
        {
            // Blocked in view-only mode and while a load is running.
            if (!AreEditingAndShortcutsEnabled || IsLoadingSpinnerRunning)
                return;

            var terminDetailsModel = TerminDetailsModel.CreateForNewAppointment(PageTitle, KalenderModel.Personalliste ?? new List<Data.Personal>(),
                KalenderModel.Datum, KalenderModel.Personal?.LabelId ?? 0);
            await ModulePage.PushAsync(new TerminDetailsPage(terminDetailsModel, KalenderModel));
        }

        private async void ShowExistingTerminDetails(object parameter)
        {
            // The parameter must be a positive int label id; anything else is ignored.
            if (IsLoadingSpinnerRunning || !(parameter is int terminLabelId) || terminLabelId <= 0)
                return;

            var terminDetailsModel = TerminDetailsModel.CreateForExistingAppointment(PageTitle, KalenderModel.Personalliste ?? new List<Data.Personal>(),
                terminLabelId, AreEditingAndShortcutsEnabled);

            // The spinner also blocks both detail commands from starting again while the load
            // runs.
            IsLoadingSpinnerRunning = true;
            var (fehler, fehlercode) = await terminDetailsModel.UpdateFromSolrira();
            IsLoadingSpinnerRunning = false;

            if (!string.IsNullOrEmpty(fehler))
            {
                MessageBoxText = fehler;
                ShowMessageBox = true;
                // An appointment that no longer exists makes the day reload, so its box
                // disappears.
                if (fehlercode == Data.HttpHandler.StatusCodes.AppointmentDoesNotExist)
                    UpdateTermine(null);
                return;
            }

            await ModulePage.PushAsync(new TerminDetailsPage(terminDetailsModel, KalenderModel));
        }
    }
}
