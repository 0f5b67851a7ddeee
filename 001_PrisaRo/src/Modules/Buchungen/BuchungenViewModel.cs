/*
 * Shows one staff member's time bookings for a chosen day by combining bookings loaded for Solrira
 * with local entries that have not been uploaded yet. Each change of employee or date, whether
 * from a picker or a swipe, ends in UpdateLeistungen. That method runs on a background task,
 * enforces the configured age limit and refreshes the bookings from Solrira when online. It then
 * rebuilds the grouped list and the time sum. VonDatum and BisDatum are kept in order and are used
 * to detect a changed selection, but the queries read only Datum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.Buchungen
{
    public class BuchungenViewModel : Modules.ModuleTemplate.ModulePageViewModel
    {
        public const int IncrementVonDatumParameter = 1;
        public const int IncrementBisDatumParameter = 2;
        public const int DecrementVonDatumParameter = 3;
        public const int DecrementBisDatumParameter = 4;
        public const int IncrementDatumParameter = 5;
        public const int DecrementDatumParameter = 6;

        /// <summary>
        /// Number of months back that bookings may be requested; read from the Buchungenmonate
        /// setting in the constructor.
        /// </summary>
        private int _buchungenmonate;

        private Data.Personal _Personal;
        public Data.Personal Personal
        {
            get => _Personal;
            set
            {
                _Personal = value;
                NotifyPropertyChanged();
            }
        }

        private DateTime _VonDatum;
        public DateTime VonDatum
        {
            get => _VonDatum;
            set
            {
                _VonDatum = value;
                NotifyPropertyChanged();
            }
        }

        private DateTime _BisDatum;
        public DateTime BisDatum
        {
            get => _BisDatum;
            set
            {
                _BisDatum = value;
                NotifyPropertyChanged();
            }
        }

        private DateTime _Datum;
        public DateTime Datum
        {
            get => _Datum;
            set
            {
                _Datum = value;
                NotifyPropertyChanged();
            }
        }

        private TimeSpan _Summe;
        public TimeSpan Summe
        {
            get => _Summe;
            set
            {
                _Summe = value;
                NotifyPropertyChanged();
            }
        }

        private ObservableCollection<LeistungenGroup> _LeistungenGroups;
        public ObservableCollection<LeistungenGroup> LeistungenGroups
        {
            get => _LeistungenGroups;
            set
            {
                _LeistungenGroups = value;
                NotifyPropertyChanged();
            }
        }

        private bool _IsSummeVisible;
        public bool IsSummeVisible
        {
            get => _IsSummeVisible;
            set
            {
                _IsSummeVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Choosing another employee is only possible when the Chef feature package is active.
        /// </summary>
        public bool IsMitarbeiterPickerEnabled => Models.Feature.Paket == Models.Feature.Pakete.Chef;

        /// <summary>
        /// Last date that passed the age check; UpdateLeistungen falls back to it when a too-old
        /// date is chosen.
        /// </summary>
        private DateTime _letztesDatum = DateTime.Today;

        public BuchungenViewModel(string previousPageTitle) : base(previousPageTitle, "Zeitbuchungen")
        {
            _VonDatum = DateTime.Today.Date;
            _BisDatum = DateTime.Today.Date;
            _Datum = DateTime.Today.Date;
            // int.Parse throws if the Identnr setting is not numeric; Personal stays null when no
            // employee matches, which UpdateLeistungen reports with a popup.
            _Personal = Data.Personal.GetPersonalByLabelId(int.Parse(Data.Einstellung.Lesen(Data.Einstellung.Keys.Identnr)));
            _buchungenmonate = int.Parse(Data.Einstellung.Lesen(Data.Einstellung.Keys.Buchungenmonate));

            // Local bookings are pruned before the first load, so the list starts without entries
            // older than this one-day span.
            Models.Leistungen.RemoveOldBuchungen(TimeSpan.FromDays(1));
            // The returned task is not awaited, so the constructor returns while the first load is
            // still running.
            UpdateLeistungen();
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        private Task UpdateLeistungen()
        {
            var cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            // All UI-bound properties are set from this background task and rely on
            // NotifyPropertyChanged for the view to pick them up.
            return Task.Run(async () =>
            {
                if (Personal == null)
                {
                    Overlays.Popup.ShowOnMainThread("Die Buchungen können nicht angezeigt werden, da der Mitarbeiter nicht in der Personalliste gefunden wurde.", "");
                    return;
                }

                // Snapshot of the selection, compared again after the network call to see whether
                // the user changed it in the meantime.
                int labelId = Personal.LabelId;
                var vonDatum = VonDatum;
                var bisDatum = BisDatum;
                var datum = Datum;
                // The limit is moved back to the first day of its month: on the 17th with a limit
                // of 2 months, AddDays(1 - 17) goes back 16 days to the 1st of the month two
                // months earlier.
                var datumsgrenze = DateTime.Today.AddMonths(-_buchungenmonate);
                datumsgrenze = datumsgrenze.AddDays(1 - datumsgrenze.Day);
                if (datum < datumsgrenze)
                {
                    // Setting Datum here only notifies the view and does not start another load,
                    // so the rollback cannot loop.
                    Datum = _letztesDatum;
                    Overlays.Popup.ShowOnMainThread(
                        $"Das Alter der abrufbaren Buchungen ist auf {(_buchungenmonate == 1 ? "einen Monat" : _buchungenmonate.ToString() + " Monate")} begrenzt. " +
                        $"Der verfügbare Zeitraum beginnt am {datumsgrenze.ToShortDateString()}", "");
                    return;
                }
                _letztesDatum = datum;
                
                //set ui to booking loading state
                IsSummeVisible = false;
                IsLoading = true;
                // Called without arguments, it returns an empty collection, which clears the list
                // while loading.
                LeistungenGroups = CreateLeistungenGroups();

                //solrira data
                var buchungenFromSolrira = Models.Leistungen.GetBuchungenFromDb(Personal.LabelId, Datum, Datum);
                string errorMessage = "";
                bool isConnected =  DependencyService.Get<PrisaRo.Data.RestClient.ConnectionStatus>().IsConnected();
                if (isConnected)
                    errorMessage = await buchungenFromSolrira.UpdateFromSolrira();
                // If the selection changed during the await, this result is dropped so that it
                // cannot overwrite the newer call's output.
                if (labelId != Personal.LabelId || vonDatum != VonDatum || bisDatum != BisDatum || datum != Datum)
                    return;
                if (cancellationToken.IsCancellationRequested)
                    return;

            //upload status
            List<UploadStatus> uploadStatuses = new List<UploadStatus>
            {
                UploadStatus.NotTried,
                UploadStatus.Failed
            };

                //db data
                var leistungenDb = Models.Leistungen.GetLeistungenFromDb(Personal.LabelId, Datum, Datum, uploadStati: uploadStatuses);
                foreach (var buchung in buchungenFromSolrira)
                {
                    // A local entry is taken out if either its work-time or its travel-time
                    // booking id equals a Solrira booking's id, so the same time is not listed
                    // twice. Only the first match per booking is removed.
                    var leistungDb = leistungenDb.FirstOrDefault(l => (l.BuchungArbeitszeitLabelId == buchung.LabelId) || (l.BuchungFahrtzeitLabelId == buchung.LabelId));
                    if (leistungDb != null)
                    {
                        leistungenDb.Remove(leistungDb);
                    }
                }
                    
                // When offline or after an error, the sum is hidden and reset because the Solrira
                // data may be incomplete, but the list is still built.
                if ((errorMessage != "") || !isConnected)
                {
                    IsSummeVisible = false;
                    Summe = TimeSpan.Zero;

                    if (errorMessage != "")
                    {
                        Overlays.PopupPage errorMessagePage = new Overlays.PopupPage(errorMessage) { CancelOnBackgroundClick = false };
                        // The popup page is shown via the main thread because this code runs on a
                        // worker thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            errorMessagePage.Show();
                        });
                    }
                }
                else
                {
                    // The sum is built in the backing field without notifications and published
                    // once through the Summe setter.
                    _Summe = TimeSpan.Zero;
                    foreach (var buchung in buchungenFromSolrira)
                    {
                        //only count buchung, not leistungen, because they do not get uploaded via solrira if offline
                        if (buchung.GebuchteZeit != null)
                            _Summe += (TimeSpan)buchung.GebuchteZeit;
                    }

                    Summe = _Summe;
                    IsSummeVisible = true;
                }
                IsLoading = false;
                // Groups with no entries are left out, so the list can show one, two or no
                // sections.
                LeistungenGroups = CreateLeistungenGroups(buchungenFromSolrira, leistungenDb);
            }, cancellationToken);
        }

        /// <summary>
        /// Builds the grouped list, with Solrira bookings first and then local entries not yet
        /// uploaded.
        /// </summary>
        private ObservableCollection<LeistungenGroup> CreateLeistungenGroups(Models.Leistungen buchungenFromSolrira = null, Models.Leistungen leistungenDb = null)
        {
            var newLeistungenGroups = new ObservableCollection<LeistungenGroup>();

            if (buchungenFromSolrira != null && buchungenFromSolrira.Count > 0)
                newLeistungenGroups.Add(new LeistungenGroup("Buchungen in Solrira", buchungenFromSolrira));
            if (leistungenDb != null && leistungenDb.Count > 0)
                newLeistungenGroups.Add(new LeistungenGroup("Noch nicht hochgeladene Leistungen", leistungenDb));

            return newLeistungenGroups;
        }

        public ICommand ShowMitarbeiterPickerCommand
        {
            get => new Command(() =>
            {
                Overlays.PickerPage.Show(
                    new List<Interfaces.ILabelObject>(Data.Personal.GewerblichPersonal),
                    Personal?.LabelId ?? 0,
                    (result) =>
                    {
                        Personal = (Data.Personal)result;
                        UpdateLeistungen();
                    });
            });
        }
        
        public ICommand ShowVonDatepickerCommand
        {
            get => new Command(() =>
            {
                Overlays.DatePicker.Show(VonDatum,
                    (result) =>
                    {
                        // Pushes BisDatum forward so the range never ends before it starts.
                        if (result > BisDatum)
                            BisDatum = result;
                        VonDatum = result;
                        UpdateLeistungen();
                    });
            });
        }

        public ICommand ShowBisDatepickerCommand
        {
            get => new Command(() =>
            {
                Overlays.DatePicker.Show(BisDatum,
                    (result) =>
                    {
                        // Pulls VonDatum back for the same reason when the end date goes before
                        // the start.
                        if (result < VonDatum)
                            VonDatum = result;
                        BisDatum = result;
                        UpdateLeistungen();
                    });
            });
        }

        public ICommand ShowDatepickerCommand
        {
            get => new Command(() =>
            {
                Overlays.DatePicker.Show(Datum, (result) =>
                {
                    Datum = result;
                    UpdateLeistungen();
                });
            });
        }

        public ICommand SwipeCommand
        {
            // The command parameter must be one of the int constants above; the cast throws for
            // anything that is not a boxed int.
            get => new Command((obj) =>
            {
                switch ((int)obj)
                {
                    case IncrementVonDatumParameter:
                        // Moving the start forward can pass the end, so the end follows; moving
                        // the end forward or the start back cannot break the order and needs no
                        // check.
                        var newVonDatum = VonDatum.AddDays(1);
                        if (newVonDatum > BisDatum)
                            BisDatum = newVonDatum;
                        VonDatum = newVonDatum;
                        break;

                    case IncrementBisDatumParameter:
                        BisDatum = BisDatum.AddDays(1);
                        break;

                    case DecrementVonDatumParameter:
                        VonDatum = VonDatum.AddDays(-1);
                        break;

                    case DecrementBisDatumParameter:
                        var newBisDatum = BisDatum.AddDays(-1);
                        if (newBisDatum < VonDatum)
                            VonDatum = newBisDatum;
                        BisDatum = newBisDatum;
                        break;

                    case IncrementDatumParameter:
                        Datum = Datum.AddDays(1);
                        break;

                    case DecrementDatumParameter:
                        Datum = Datum.AddDays(-1);
                        break;

                    default:
                        // Unknown parameters show a notice and return before the reload, so
                        // nothing is refreshed.
                        Overlays.Popup.Show("Diese Aktion wird nicht unterstützt.");
                        return;
                }

                UpdateLeistungen();
            });
        }
    }
}
