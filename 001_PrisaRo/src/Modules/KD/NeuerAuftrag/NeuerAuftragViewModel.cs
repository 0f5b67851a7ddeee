/*
 * Drives the page for entering a new order: it wraps a NeuerAuftragModel, exposes its fields as
 * bindable properties and offers commands for dates, times, staff, addresses and the device
 * (Anlage). The constructor wires every command and stores itself on the model, so the model and
 * the view model hold references to each other. A device is found either from a typed or scanned
 * device number or from the chosen site address; SendRequestAnlagen then copies the device and its
 * addresses into the model and enables the sidebar entries. SelectFertig checks the required
 * fields in a fixed order and only then runs FinishAddAuftragCommand, which updates the model and
 * leaves the page. When the overdue-payment feature is on, RgAdresseChanged looks up open invoices
 * for a new billing address and warns the user.
 */
using System;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Interfaces;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.AnlageDetails;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.Karteikarten;
using PrisaRo.Modules.Logbuch;
using PrisaRo.Modules.ModuleTemplate;
using static PrisaRo.Models.Feature;
using PrisaRo.Overlays;
using Xamarin.Forms;
using System.Windows.Input;
using System.Collections.Generic;
using System.Globalization;

namespace PrisaRo.Modules.KD.NeuerAuftrag
{
    /// <summary>
    /// View Model of page <see cref="NeuerAuftragPage"/>.
    /// </summary>
    public class NeuerAuftragViewModel : ModulePageViewModel, ICreateAddressDelegate
    {
        /// <summary>
        /// Backing field of MitarbeiterPickerShown; ShowMitarbeiterPicker sets it to true.
        /// </summary>
        private bool _MitarbeiterPickerShown;
        /// <summary>
        /// All command properties below are assigned once in the constructor; SelectFertigCommand
        /// and FinishAddAuftragCommand use IsExecutable as their can-execute check.
        /// </summary>
        public ICommand OpenAdresseAuswahlCommand { get; protected set; }
        public ICommand SelectFertigCommand { get; protected set; }
        public ICommand ShowMitarbeiterPickerCommand { get; protected set; }
        public ICommand ShowZeitTimepickerCommand { get; protected set; }
        public ICommand ActivateSofortCommand { get; protected set; }
        public ICommand DeactivateSofortCommand { get; protected set; }

        public ICommand ShowAnlagenCommand { get; protected set; }
        public ICommand SendRequestAnlagenCommand { get; protected set; }
        public ICommand ShowKarteikartenCommand { get; protected set; }
        public ICommand ShowWartungstermineCommand { get; protected set; }
        public ICommand ShowLogbuchCommand { get; protected set; }
        public ICommand FinishAddAuftragCommand { get; protected set; }
        public ICommand ScanQrCodeCommand { get; protected set; }

        /// <summary>
        /// Builds one sidebar group with a single Karteikarte entry. Its enabled state is read from
        /// the model when the list is built, so it reflects the model at that moment.
        /// </summary>
        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            return new List<SidebarContentGroup>
            {
                new SidebarContentGroup("Anlage")
                {
                    new SidebarContent
                        {Text = "Karteikarte", Command = ShowKarteikartenCommand, IsEnabled = NeuerAuftragModel.IsKarteikarteEnabled, Source = "kartei.png", DisabledSource = "karteikarte_grau.png"}
                }
            };
        }

        /// <summary>
        /// Set in ShowLogbuch and used by the callback that pushes the Logbuch page once the model
        /// has loaded.
        /// </summary>
        LogbuchModel LogbuchModel { get; set; }
        /// <summary>
        /// Filled by CreateAddress from the fields of a newly created address; setting it raises no
        /// change notification.
        /// </summary>
        public string AnmerkungPlaceholder { get; set; }
        private bool _IsSofort;
        /// <summary>
        /// Device number typed by the user or taken from a scanned sticker; SendRequestAnlagen
        /// prefers it over the site address.
        /// </summary>
        private string _DeviceId;
        private string _QuestionOffenePosten;
        private bool _IsOffenePostenQuestionShown;

        /// <summary>
        /// A new command is built on each read. It opens the calendar at the current date, and the
        /// page is pushed only from UpdateModel's callback.
        /// </summary>
        public ICommand ShowKalender
        {
            get
            {
                return new Command(async () =>
                {
                    KalenderModel kalenderModel = new KalenderModel(NeuerAuftragModel.PageTitle);

                    KalenderModel.KalenderUpdateParameters kalenderModelParams = new KalenderModel.KalenderUpdateParameters()
                    {
                        UpdateDatum = true,
                        Datum = DateTime.Now
                    };

                    await UpdateModel(kalenderModel, kalenderModelParams, async () =>
                    {
                        await ModulePage.PushAsync(new Kalender.KalenderPage(kalenderModel, false));
                        return true;
                    });
                });
            }
        }

        /// <summary>
        /// Clears the selected device by passing null to the model's SelectAnlage.
        /// </summary>
        public ICommand DeleteAnlageCommand
        {
            get
            {
                return new Command(() =>
                {
                    NeuerAuftragModel.SelectAnlage(null);
                });
            }
        }

        /// <summary>
        /// The calendar button appears only when the AccessKalender feature is set.
        /// </summary>
        public bool IsKalenderButtonVisible => KalenderFeatures.AccessKalender.IsSet();

        public bool IsEditingEnabled { get; set; }

        public bool MitarbeiterPickerShown
        {
            get => _MitarbeiterPickerShown;
            set { _MitarbeiterPickerShown = value; NotifyPropertyChanged("MitarbeiterPickerShown"); }

        }

        public NeuerAuftragModel NeuerAuftragModel { get; protected set; }
        /// <summary>
        /// The following properties write through to the model or its Auftrag and then raise change
        /// notification; Arbeitstext maps to Auftrag.Auftragtext.
        /// </summary>
        public List<Personal> Personalliste
        {
            get => NeuerAuftragModel.Personalliste;
            set { NeuerAuftragModel.Personalliste = value; NotifyPropertyChanged("Personalliste"); }
        }

        public Personal Personal
        {
            get => NeuerAuftragModel.Personal;
            set { NeuerAuftragModel.Personal = value; NotifyPropertyChanged("Personal"); }
        }

        public string Arbeitstext
        {
            get => NeuerAuftragModel.Auftrag.Auftragtext;
            set { NeuerAuftragModel.Auftrag.Auftragtext = value; NotifyPropertyChanged("Arbeitstext"); }
        }

        public string Anmerkung
        {
            get => NeuerAuftragModel.Auftrag.Anmerkung;
            set { NeuerAuftragModel.Auftrag.Anmerkung = value; NotifyPropertyChanged("Anmerkung"); }
        }

        public string Anrufer
        {
            get => NeuerAuftragModel.Auftrag.Anrufer;
            set { NeuerAuftragModel.Auftrag.Anrufer = value; NotifyPropertyChanged("Anrufer"); }
        }

        /// <summary>
        /// Switched by ActivateSofort and DeactivateSofort, which also reset the time window.
        /// </summary>
        public bool IsSofort
        {
            get => _IsSofort;
            set { _IsSofort = value; NotifyPropertyChanged("IsSofort"); }
        }

        public string DeviceId
        {
            get => _DeviceId;
            set { _DeviceId = value; NotifyPropertyChanged("DeviceId"); }
        }

        public string QuestionOffenePosten
        {
            get => _QuestionOffenePosten;
            set { _QuestionOffenePosten = value; NotifyPropertyChanged("QuestionOffenePosten"); }
        }

        /// <summary>
        /// FinishAddAuftrag sets this back to false before saving.
        /// </summary>
        public bool IsOffenePostenQuestionShown
        {
            get => _IsOffenePostenQuestionShown;
            set { _IsOffenePostenQuestionShown = value; NotifyPropertyChanged("IsOffenePostenQuestionShown"); }
        }

        /// <summary>
        /// Opens the date overlay preset with the model's date and writes the chosen date back to
        /// the model.
        /// </summary>
        public ICommand ShowDatepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.DatePicker.Show(NeuerAuftragModel.Datum, result =>
                    {
                        NeuerAuftragModel.Datum = result;
                    });
                });
            }
        }

        public bool IsAddAuftragForOthersVisible => KundendienstFeatures.AddAuftragForOthers.IsSet();

        /// <summary>
        /// The model keeps a reference back to this view model, and the base NavigateBackCommand is
        /// replaced so that going back also closes open modal pages.
        /// </summary>
        public NeuerAuftragViewModel(NeuerAuftragModel neuerAuftragModel) : base(neuerAuftragModel)
        {
            NeuerAuftragModel = neuerAuftragModel;
            NeuerAuftragModel.neuerAuftragViewModel = this;
            OpenAdresseAuswahlCommand = new Command(OpenAdresseAuswahl);
            SelectFertigCommand = new Command(SelectFertig, IsExecutable);
            ShowMitarbeiterPickerCommand = new Command(ShowMitarbeiterPicker);
            ActivateSofortCommand = new Command(ActivateSofort);
            DeactivateSofortCommand = new Command(DeactivateSofort);
            ShowAnlagenCommand = new Command(ShowAnlagen);
            SendRequestAnlagenCommand = new Command(SendRequestAnlagen);
            ShowKarteikartenCommand = new Command(ShowKarteikarten);
            ShowWartungstermineCommand = new Command(ShowWartungstermine);
            ShowLogbuchCommand = new Command(ShowLogbuch);
            ShowZeitTimepickerCommand = new Command(ShowZeitTimepicker);
            FinishAddAuftragCommand = new Command(FinishAddAuftrag, IsExecutable);
            ScanQrCodeCommand = new Command(ScanQrCode);
            NavigateBackCommand = NeuerAuftragNavigateBackCommand;
        }

        private ICommand NeuerAuftragNavigateBackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Modal pages are popped without animation one at a time until none is left;
                    // only then is the module page popped.
                    while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync(false);
                    }
                    await ModulePage.PopAsync(true,1);
                });
            }
        }

        /// <summary>
        /// The command parameter picks the field: "Von" edits the start time and "Bis" edits the
        /// end time, and any other value does nothing.
        /// </summary>
        private void ShowZeitTimepicker(object obj)
        {
            string selectedZeit = (string)obj;
            if (selectedZeit == "Von")
            {
                Overlays.TimePicker.Show(NeuerAuftragModel.Vonzeit, result =>
                {
                    NeuerAuftragModel.Vonzeit = result;
                });
            }
            else if (selectedZeit == "Bis")
            {
                Overlays.TimePicker.Show(NeuerAuftragModel.Biszeit, result =>
                {
                    NeuerAuftragModel.Biszeit = result;
                });
            }
        }

        /// <summary>
        /// Sets an immediate appointment. The current time is rounded to five minutes and the
        /// window runs one hour from there. For example, 14:07 rounds to 14:05, so Von is 14:05 and
        /// Bis is 15:05, and Termin gets the date's string form.
        /// </summary>
        private void ActivateSofort()
        {
            IsSofort = true;
            NeuerAuftragModel.Datum = Tools.RoundToNearest(DateTime.Now, TimeSpan.FromMinutes(5));
            var dateTime = NeuerAuftragModel.Datum.Value;
            var von = new TimeSpan(dateTime.Hour,dateTime.Minute,0);
            var bis = new TimeSpan(dateTime.Hour + 1,dateTime.Minute,0);
            NeuerAuftragModel.Vonzeit = von;
            NeuerAuftragModel.Biszeit = bis;
            NeuerAuftragModel.Termin = NeuerAuftragModel.Datum.ToString();
        }

        /// <summary>
        /// Restores the default window of 07:00 to 08:00 and leaves the date as it is.
        /// </summary>
        private void DeactivateSofort()
        {
            IsSofort = false;
            NeuerAuftragModel.Vonzeit = TimeSpan.FromHours(7);
            NeuerAuftragModel.Biszeit = TimeSpan.FromHours(8);
        }

        /// <summary>
        /// Personalliste is announced again before the picker opens, so the picker binds to the
        /// model's current list.
        /// </summary>
        private void ShowMitarbeiterPicker()
        {
            NotifyPropertyChanged("Personalliste");
            MitarbeiterPickerShown = true;
        }

        /// <summary>
        /// The parameter "RechnungsAdresse" selects the billing address; any other value selects
        /// the site address. The two flags tell the model which address the picked entry fills.
        /// </summary>
        private async void OpenAdresseAuswahl(object parameter)
        {
            if ((string)parameter == "RechnungsAdresse")
            {
                ((NeuerAuftragModel)Model).SelectingBauAdresse = false;
                ((NeuerAuftragModel)Model).SelectingRechnungsAdresse = true;
            }
            else
            {
                ((NeuerAuftragModel)Model).SelectingBauAdresse = true;
                ((NeuerAuftragModel)Model).SelectingRechnungsAdresse = false;
            }

            // The model is passed as IAdresseSelectable, and this view model is passed as well so
            // that it can receive a newly created address.
            await ModulePage.PushAsync(new AdresseAuswahlPage((IAdresseSelectable)(NeuerAuftragModel)Model, Model.PageTitle, this));
        }

        /// <summary>
        /// Loads the devices at the chosen site address by its LabelId, so ObjAdresse must be set.
        /// The selection page opens only from UpdateModel's callback.
        /// </summary>
        private async void ShowAnlagen()
        {
            AnlagenModel anlagenModel = new AnlagenModel(Model.PageTitle);

            AnlagenModel.AnlagenParameters anlagenParams = new AnlagenModel.AnlagenParameters()
            {
                AdresseId = NeuerAuftragModel.ObjAdresse.LabelId
            };

            await UpdateModel(anlagenModel, anlagenParams, async () =>
            {
                await ModulePage.PushAsync(new AnlageAuswahl.AnlageAuswahlPage(anlagenModel, (NeuerAuftragModel)Model));
                return true;
            });
        }

        /// <summary>
        /// Looks a device up by DeviceId when one is present, or else by the site address when both
        /// its search word and ObjAdresse are set. If neither applies, no request is sent, Anlage
        /// stays null and the not-found message is shown.
        /// </summary>
        public async void SendRequestAnlagen()
        {
            AnlageDetailsModel anlageDetailsModel = new AnlageDetailsModel(Model.PageTitle);

            if (!string.IsNullOrEmpty(DeviceId))
            {
                AnlageDetailsModel.AnlageDetailsParameters anlageDetailsParams = new AnlageDetailsModel.AnlageDetailsParameters()
                {
                    DeviceId = DeviceId
                };

                await UpdateModel(anlageDetailsModel, anlageDetailsParams);
            }
            else if(!String.IsNullOrEmpty(NeuerAuftragModel.AdrBauSuchwort) && NeuerAuftragModel.ObjAdresse != null)
            {
                ((NeuerAuftragModel)Model).SelectingBauAdresse = true;
                AnlageDetailsModel.AnlageDetailsParameters anlageDetailsParams = new AnlageDetailsModel.AnlageDetailsParameters()
                {
                    LabelId = NeuerAuftragModel.ObjAdresse.LabelId
                };

                await UpdateModel(anlageDetailsModel, anlageDetailsParams);
            }

            // On a hit, the device's site and billing addresses replace the ones in the order, so
            // an address picked earlier is overwritten.
            if (anlageDetailsModel.Anlage != null)
            {
                NeuerAuftragModel.ObjAdresse = anlageDetailsModel.Anlage.StandortAdr;
                NeuerAuftragModel.AdrBauSuchwort = anlageDetailsModel.Anlage.StandortAdr.Suchwort;
                NeuerAuftragModel.RgAdresse = anlageDetailsModel.Anlage.RechnungAdr;
                NeuerAuftragModel.AnlageName = anlageDetailsModel.Anlage.Hauptnummer;
                NeuerAuftragModel.Anlage = anlageDetailsModel.Anlage;
                NeuerAuftragModel.Anlage.Karteikarte = anlageDetailsModel.Anlage.Karteikarte;
                NeuerAuftragModel.Anlage.WartungstermineList = anlageDetailsModel.Anlage.WartungstermineList;
                NeuerAuftragModel.Anlage.AnzLogEintraege = anlageDetailsModel.Anlage.AnzLogEintraege;
                // The Karteikarte, Wartungstermine and Logbuch flags are only ever set to true
                // here; a device with no entries leaves any earlier true value unchanged.
                if (anlageDetailsModel.Anlage.Karteikarte.Eintraege.Count > 0)
                {
                    NeuerAuftragModel.IsKarteikarteEnabled = true;
                }

                if (anlageDetailsModel.Anlage.WartungstermineList.Count > 0)
                {
                    NeuerAuftragModel.IsWartungstermineEnabled = true;
                }

                if (anlageDetailsModel.Anlage.AnzLogEintraege > 0)
                {
                    NeuerAuftragModel.IsLogbuchEnabled = true;
                }
            }
            else
            {
                MessageBoxText = "Die Anlagennummer '" + DeviceId + "' konnte nicht gefunden werden." + Environment.NewLine + "Bitte überprüfen Sie Ihre Eingabe!";
                ShowMessageBox = true;
            }
            // Runs in both branches so that the sidebar indicator follows the Karteikarte flag.
            AnlageChanged();
        }

        /// <summary>
        /// Needs a loaded Anlage, because it reads its Karteikarte and Hauptnummer.
        /// </summary>
        private async void ShowKarteikarten()
        {
            await ModulePage.PushAsync(new KarteikartenPage(new KarteikartenModel(Model.PageTitle,NeuerAuftragModel.Anlage.Karteikarte,NeuerAuftragModel.Anlage.Hauptnummer)));
        }

        private async void ShowWartungstermine()
        {
            await ModulePage.PushAsync(new Wartungstermine.WartungsterminePage(new Wartungstermine.WartungstermineModel(Model.PageTitle, NeuerAuftragModel.Anlage.WartungstermineList, NeuerAuftragModel.Anlage.Hauptnummer)));
        }

        /// <summary>
        /// Requests the log entries for the current device's LabelId and opens the log page once
        /// they have arrived.
        /// </summary>
        private async void ShowLogbuch()
        {
            LogbuchModel = new LogbuchModel(Model.PageTitle, NeuerAuftragModel.Anlage.Hauptnummer);

            LogbuchModel.LogbuchParameters logbuchParams = new LogbuchModel.LogbuchParameters()
            {
                AnlageId = NeuerAuftragModel.Anlage.LabelId,
                LogbuchHolen = true
            };

            await UpdateModel(LogbuchModel, logbuchParams, async () =>
            {
                await ModulePage.PushAsync(new Logbuch.LogbuchPage(LogbuchModel));
                return true;
            });
        }

        /// <summary>
        /// Is called when page <see cref="NeuerAuftragPage"/> gets closed and all important information
        /// was entered.
        /// </summary>
        private async void SelectFertig()
        {
            // The checks run in order, and the first one that fails shows its message and stops.
            // Equal start and end times pass; for example, Von 09:00 with Bis 08:30 is rejected.
            Console.WriteLine("SELECT FERTIG");
            if (NeuerAuftragModel.ObjAdresse == null)
            {
                MessageBoxText = "Sie haben noch keinen Einsatzort ausgewählt.";
                ShowMessageBox = true;
                return;
            }

            if (NeuerAuftragModel.Vonzeit == null || NeuerAuftragModel.Biszeit == null)
            {
                MessageBoxText = "Sie haben die Start- & Endzeit noch nicht vollständig ausgefüllt.";
                ShowMessageBox = true;
                return;
            }

            if (NeuerAuftragModel.Biszeit < NeuerAuftragModel.Vonzeit)
            {
                MessageBoxText = "Die Endzeit darf nicht vor der Startzeit liegen.";
                ShowMessageBox = true;
                return;
            }

            if (NeuerAuftragModel.Auftrag.Anrufer == null || NeuerAuftragModel.Auftrag.Anrufer == "")
            {
                MessageBoxText = "Sie haben noch keinen Anrufer erfasst.";
                ShowMessageBox = true;
                return;
            }

            if (NeuerAuftragModel.Auftrag.Auftragtext == null || NeuerAuftragModel.Auftrag.Auftragtext == "")
            {
                MessageBoxText = "Sie haben noch keinen Arbeitstext erfasst.";
                ShowMessageBox = true;
                return;
            }

            if (NeuerAuftragModel.RgAdresse == null)
            {
                MessageBoxText = "Sie haben noch keine Rechnungsadresse ausgewählt.";
                ShowMessageBox = true;
                return;
            }
            
            // Saving is started only after every check above has passed.
            FinishAddAuftragCommand.Execute(null);
        }

        /// <summary>
        /// Hides the open-items question, runs the page's own model update, and then pops one page
        /// from UpdateModel's callback.
        /// </summary>
        private async void FinishAddAuftrag()
        {
            IsOffenePostenQuestionShown = false;

            await UpdateModel(async () =>
            {
                await ModulePage.PopAsync(true, 1);

                return true;
            });
        }

        /// <summary>
        /// Scans a label QR code. A value starting with a digit is used as the device number, and a
        /// value starting with "AN" in any case loses those two characters, so "AN12345" becomes
        /// "12345". Anything else shows a format error.
        /// </summary>
        private async void ScanQrCode()
        {
            string qrCodeStr = await QRVerweis.ScanAndDecodeLabelQrCode();
            if(!string.IsNullOrEmpty(qrCodeStr))
            {
                string SerialNo = "";
                if (Char.IsDigit(qrCodeStr[0]))
                {
                    SerialNo = qrCodeStr;
                }
                else if (qrCodeStr.ToUpper().StartsWith("AN"))
                {
                    // Checking and removing Prefix
                    SerialNo = qrCodeStr.Substring(2);
                }
                else
                {
                    Popup.Show("Der Service Sticker konnte nicht gelesen werden:" + Environment.NewLine + "Falsches Datenformat");
                    return;
                }
                // Setting DeviceId makes SendRequestAnlagen look the device up by this number.
                DeviceId = SerialNo;
                SendRequestAnlagen();
            }
        }

        /// <summary>
        /// The billing address last checked for overdue payments, so the same address is not
        /// queried again.
        /// </summary>
        private PrisaRo.Data.Adresse lastRgAdresse;

        public async void RgAdresseChanged()
        {
            bool showOpWarnung = KundendienstFeatures.ShowOpWarnung.IsSet();

            if (showOpWarnung)
            {
                // The lookup runs only when no address has been checked yet or when the LabelId
                // differs from the last one checked.
                if (lastRgAdresse == null || lastRgAdresse.LabelId != NeuerAuftragModel.RgAdresse.LabelId)
                {
                    AdresseDetailsModel adresseDetailsModel = new AdresseDetailsModel(Model.PageTitle);
                    AdresseDetailsModel.AdresseDetailsParameters adresseDetailsParameters = new AdresseDetailsModel.AdresseDetailsParameters()
                    {
                        AdrRgLabelId = NeuerAuftragModel.RgAdresse.LabelId
                    };

                    // If the update fails, the method returns before lastRgAdresse is stored, so
                    // the next call tries again.
                    if (await UpdateModel(adresseDetailsModel, adresseDetailsParameters) == false)
                    {
                        return;
                    }

                    // The null-conditional chain treats a missing address as having no overdue
                    // amount. The amount uses German formatting, so 1234.5 shows as "1.234,50 €",
                    // and answering "Nein" navigates back from the page.
                    if (adresseDetailsModel?.Adresse?.OverduePaymentAmount > 0)
                    {
                        Popup.Show(
                            $"Für die Rechnungsadresse {NeuerAuftragModel.RgAdresse.Suchwort} gibt es überfällige offene Rechnungen in Höhe von: " +
                            $"{adresseDetailsModel.Adresse.OverduePaymentAmount.ToString("N", CultureInfo.GetCultureInfo("de-DE"))} €" + Environment.NewLine + Environment.NewLine +
                            "Möchten Sie den Auftrag trotzdem anlegen?",
                            "Offene Rechnungen", false, "Ja",
                            null, null, "Nein", () => { NavigateBackCommand.Execute(null); });
                    }

                    // Stored whether or not a warning was shown.
                    lastRgAdresse = NeuerAuftragModel.RgAdresse;
                }
            }
        }

        /// <summary>
        /// Reacts to the changed Anlage. 
        /// </summary>
        public void AnlageChanged()
        {
            // The sidebar indicator shows exactly when the Karteikarte entry is enabled.
            IsSidebarButtonIndicatorVisible = NeuerAuftragModel.IsKarteikarteEnabled;
        }

        /// <summary>
        /// Receives a newly created address. All of its fields are joined with spaces into the
        /// placeholder text, and the site search word becomes "country, " followed by the town.
        /// </summary>
        public void CreateAddress(PrisaRo.Data.Adresse adresse)
        {
            AnmerkungPlaceholder = adresse.Anrede + " " + adresse.Name + " " + adresse.Name2 + " " + adresse.Email + " " + adresse.Tel1 + " country " + adresse.Ort + " " + adresse.Strasse + " " + adresse.PLZ;
            NeuerAuftragModel.AdrBauSuchwort = "country, " + adresse.Ort;
        }
    }
}
