/*
 * Drives the detail view of one customer-service order (Auftrag) and lets the user edit single
 * fields of it. The base class holds the order. The Is…Editable properties combine
 * IsCustomerOrderEditable, the feature package and one permission flag each, and the page binds to
 * them. InitializeDataOnBackgroundthread refreshes the order and its checklist on a worker thread,
 * then sets _isDataInitialized and raises change notifications so those bindings are read again.
 * Most edit commands follow one sequence: write the change locally with ChangePropertyUserSide,
 * call UploadChangesToSolrira, show any error and recompute ModifiedValuesText. Address and
 * installation choices return through SelectAdresse and SelectAnlage, called by the picker pages
 * this instance is handed to.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.AnlageAuswahl;
using PrisaRo.Modules.QrCode;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Page = Xamarin.Forms.Page;
using PrisaRo.Modules.Kundendienst.Details;
using PrisaRo.Modules.Kundendienst.LeistungListe;
using System.Linq;
using System.Collections.Generic;
using PrisaRo.Modules.Kundendienst.Ausfuehrung;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Data.RestClient;

namespace PrisaRo.Modules.Kundendienst.Ansicht
{
    /// <summary>
    /// The IAdresseSelectable and IAnlageSelectable interfaces let AdresseAuswahlPage and
    /// AnlageAuswahlPage receive this instance and report the user's choice back through
    /// SelectAdresse or SelectAnlage.
    /// </summary>
    public class KDAnsichtViewModel : KDDetailsViewModel, IAdresseSelectable, IAnlageSelectable
    {
        /// <summary>
        /// Stays false until InitializeDataOnBackgroundthread reaches its finally block, which also
        /// runs after early returns and exceptions. While it is false, IsAusfuehrenButtonShown
        /// returns false.
        /// </summary>
        private bool _isDataInitialized;

        /// <summary>
        /// OpenAdresseAuswahlCommand sets these two as a pair, so at most one is true.
        /// SelectAdresse reads them to decide which address to replace; if neither is set, it
        /// changes nothing but still uploads.
        /// </summary>
        private bool SelectingBauAdresse { get; set; }
        private bool SelectingRechnungsAdresse { get; set; }

        /// <summary>
        /// Unlike the sibling flags, this one also requires the order to have a priority at all.
        /// All of these flags are false in the Foto package, whatever the permissions.
        /// </summary>
        public bool IsPrioritaetEditable =>
            Auftrag.Prioritaet != null &&
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangePriority.IsSet();

        /// <summary>
        /// A status of Unknown makes the status read-only even when the ChangeStatus permission is
        /// set.
        /// </summary>
        public bool IsStatusEditable =>
            Auftrag.Statusnummer != Statusnummern.Unknown &&
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangeStatus.IsSet();

        /// <summary>
        /// Chooses the permission by ownership. If MonteurLabelId equals the current user's id (for
        /// example 12 and 12), only EditEigeneTermine counts; otherwise only EditFremdeTermine
        /// counts. This flag does not check the Foto package.
        /// </summary>
        public bool IsAppointmentEditable =>
            IsCustomerOrderEditable && ((Auftrag.MonteurLabelId == Personal.AktuelleMonteurIdentNr &&
            Feature.KundendienstFeatures.EditEigeneTermine.IsSet()) || 
                (Auftrag.MonteurLabelId != Personal.AktuelleMonteurIdentNr &&
                Feature.KundendienstFeatures.EditFremdeTermine.IsSet()));

        /// <summary>
        /// Constant false, independent of permissions and package.
        /// </summary>
        public bool IsAdresseEditable => false;

        public bool IsAnlageEditable =>
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangeAnlage.IsSet();

        /// <summary>
        /// Order text and note (the next property) are both governed by the ChangeText permission.
        /// </summary>
        public bool IsAuftragstextEditable =>
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangeText.IsSet();

        public bool IsAnmerkungEditable =>
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangeText.IsSet();

        /// <summary>
        /// Caller and additional field (the next property) share the ChangeWeitereInformationen
        /// permission.
        /// </summary>
        public bool IsAnruferEditable =>
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangeWeitereInformationen.IsSet();

        public bool IsZusatzfeldEditable =>
            IsCustomerOrderEditable &&
            Feature.Paket != Feature.Pakete.Foto &&
            Feature.KundendienstFeatures.ChangeWeitereInformationen.IsSet();

        /// <summary>
        /// Lazy cache. Null means not yet computed, so the first read calls GetModifiedValuesText.
        /// The commands assign it after each upload so the bound text and its change notification
        /// update.
        /// </summary>
        private string _ModifiedValuesText;
        public string ModifiedValuesText
        {
            get
            {
                if(_ModifiedValuesText == null)
                    _ModifiedValuesText = GetModifiedValuesText();

                return _ModifiedValuesText;
            }
            set
            {
                _ModifiedValuesText = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Returns an empty string when the order has no EntityBackup. Otherwise it returns the
        /// notice about changes that have not been uploaded yet.
        /// </summary>
        private string GetModifiedValuesText()
        {
            if(Auftrag.EntityBackup == null)
                return "";

            return "Sie haben Änderungen an diesem " + "Auftrag vorgenommen die noch nicht hochgeladen sind.";
        }

        /// <summary>
        /// Checks run in a fixed order: permission, loaded order, known status, then readiness. The
        /// main technician always gets the button. When a customer signature is offered, nobody
        /// else does. Otherwise an additional technician gets it only if the order allows booking
        /// services for additional technicians. ShowAusfuehrungCommand makes the same decisions.
        /// </summary>
        public bool IsAusfuehrenButtonShown
        {
            get
            {
                if(!Feature.KundendienstFeatures.AccessKundendienst.IsSet())
                    return false;

                if(Auftrag == null)
                    return false;

                if(Auftrag.Status == null || Auftrag.Statusnummer == Statusnummern.Unknown)
                    return false;

                // The button stays hidden in a detail view opened while another one is already on
                // the navigation stack, and in the photo app.
                if(!_isDataInitialized || this.IsAnotherKdAnsichtOnPageStack || IsFotoApp)
                    return false;

                if(IsAuftragMine)
                    return true;

                if(Auftrag.LMOption.KundenunterschriftAnbieten)
                    return false;

                return IsUserWeitererMonteur && Auftrag.LMOption.IsLeistungBuchbarFuerWeitereMonteure;
            }
        }

        /// <summary>
        /// False for the main technician even if the main technician's id is also in the list, so
        /// the two roles never overlap here.
        /// </summary>
        public bool IsUserWeitererMonteur
        {
            get
            {
                if(IsAuftragMine)
                    return false;

                if(Auftrag.WeitereMonteureLabelIdsString == null)
                    return false;

                // Splits the comma-separated id string and compares each part as an exact string
                // with the current user's id. For example, "7,12,30" with user 12 gives true;
                // parts are not trimmed, so " 12" would not match.
                return Auftrag.WeitereMonteureLabelIdsString.Split(',').ToList()
                    .Contains(Personal.AktuelleMonteurIdentNr.ToString());
            }
        }

        /// <summary>
        /// Evaluated once in each constructor and not updated afterwards.
        /// </summary>
        private bool IsAnotherKdAnsichtOnPageStack { get; set; }

        /// <summary>
        /// This overload passes a label id and order number to the base class; the other passes an
        /// existing order object. Both set the titles and take their page-stack snapshot at
        /// construction time.
        /// </summary>
        public KDAnsichtViewModel(string previousPageTitle, int labelId, string orderNumber,
            bool isLogbookOrder = false,
            KDAuftraegeDelegate kdAuftraegeDelegate = null) : base(labelId, orderNumber, isLogbookOrder, null,
                kdAuftraegeDelegate)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Auftrag";
            IsAnotherKdAnsichtOnPageStack = IsKdAnsichtOnPageStack();
        }

        public KDAnsichtViewModel(string previousPageTitle, KDAuftr auftrag, bool isLogbookOrder = false,
            KDAuftraegeDelegate kdAuftraegeDelegate = null) : base(auftrag, isLogbookOrder, null, kdAuftraegeDelegate)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Auftrag";
            IsAnotherKdAnsichtOnPageStack = IsKdAnsichtOnPageStack();
        }

        /// <summary>
        /// Looks only at the navigation stack of the application's main page; the modal stack is
        /// not searched.
        /// </summary>
        private bool IsKdAnsichtOnPageStack()
        {
            foreach(Xamarin.Forms.Page page in Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack)
                if(page is KDAnsichtPage)
                    return true;

            return false;
        }

        /// <summary>
        /// The whole body runs via Task.Run, so every popup is dispatched to the main thread with
        /// BeginInvokeOnMainThread. If updateCustomerOrder is false, no loading happens and only
        /// the time-clock prompt check runs. The try has no catch, so an exception still faults the
        /// returned task after the finally block has marked the data as initialized.
        /// </summary>
        public Task InitializeDataOnBackgroundthread(bool updateCustomerOrder, bool showStempeluhrPopupIfNeeded = false)
        {
            return Task.Run(async () =>
            {
                try
                {
                    if(updateCustomerOrder)
                        if(Auftrag == null)
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                Popup.Show("Der Auftrag konnte nicht geladen werden.", "", false, "Ok");
                            });
                        else
                        {
                            // Offline, the method returns without loading. A message appears only
                            // for an order with a positive LabelId and no Auftrnr.
                            if(!DependencyService.Get<ConnectionStatus>().IsConnected())
                            {
                                if(Auftrag.LabelId > 0 && string.IsNullOrEmpty(Auftrag.Auftrnr))
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        Popup.Show("Sie sind offline und der Auftrag steht auf Ihrem Gerät nicht zur Verfügung, weil er noch nie abgeglichen wurde.", "", false, "Ok");
                                    });

                                return;
                            }

                            // IsLoading is set only when a download starts. Each failing step
                            // clears it itself before returning, because the finally block does
                            // not reset it.
                            IsLoading = true;

                            // An empty or null string from UpdateFromSolrira means success; any
                            // other text is shown to the user as the error.
                            string errorMessage = await Auftrag.UpdateFromSolrira(false);

                            if(!String.IsNullOrEmpty(errorMessage))
                            {
                                IsLoading = false;
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    Popup.Show(errorMessage, "", false, "Ok");
                                });
                                return;
                            }

                            // Stores the refreshed order locally. The checklist for the order is
                            // then fetched from the server only when the local copy has no item
                            // groups.
                            Auftrag.SaveToDb();

                            Models.Checkliste checklist = Models.Checkliste.GetFromDbByAuftrag(Auftrag);

                            if(checklist.CheckItemGroups.Count <= 0)
                            {
                                errorMessage = await checklist.UpdateFromSolrira();
                                if(!String.IsNullOrEmpty(errorMessage))
                                {
                                    IsLoading = false;
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                    {
                                        Popup.Show(errorMessage, "", false, "Ok");
                                    });
                                    return;
                                }
                            }
                        }

                    // The time-clock prompt is offered only for orders outside the logbook. It
                    // also requires the Stempeluhr feature, the suppress setting not equal to "1",
                    // and order or project work enabled ("1").
                    if(showStempeluhrPopupIfNeeded && !this.IsLogbookOrder)
                    {
                        Zeitmeldung currentLastUnfinishedTimeReport = AttendanceRecorder.CurrentUser?.LastActiveTimeReport;
                        if(Feature.Stempeluhr
                               && Einstellung.Lesen(Einstellung.Keys.StempeluhrPopupUnterdruecken) != "1"
                               && Einstellung.Lesen(Einstellung.Keys.StempeluhrAuftragsOderProjektArbeitMoeglich) == "1")
                        {
                            // Prompts when there is no open time report, or when the open one does
                            // not cover this order. That is the case if its linked label id
                            // differs, its linked type is not Auftrag, or its stamp type is not
                            // ProjektAuftragsarbeit. Example: an open report on this order with a
                            // different stamp type still triggers the prompt. The popup is shown
                            // after a 200 ms delay on the main thread.
                            if(currentLastUnfinishedTimeReport == null
                                || (currentLastUnfinishedTimeReport != null && ((currentLastUnfinishedTimeReport.LinkedLabelId
                                                                                    != Auftrag.LabelId)
                                                                                || (currentLastUnfinishedTimeReport.LinkedLabelType
                                                                                    != (int)LinkedLabelTypes.Auftrag)
                                                                                || (currentLastUnfinishedTimeReport.Meldungsart
                                                                                    != StampType.ProjektAuftragsarbeit))))
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Task.Delay(200);
                                    await StempeluhrPopup.Show(Auftrag);
                                });
                        }
                    }


                    // Reached only when no early return was taken.
                    IsLoading = false;
                }
                finally
                {
                    // Runs on every exit path, so the view is always notified, even when loading
                    // failed or was skipped.
                    _isDataInitialized = true;
                    NotifyAllProperties();
                }
            });
        }

        /// <summary>
        /// NotifyAll comes from the base class. The computed properties are then raised by name
        /// because they have no setters that would raise them. A new computed property the view
        /// must refresh needs its own line here.
        /// </summary>
        private void NotifyAllProperties()
        {
            NotifyAll();
            NotifyPropertyChanged("IsAusfuehrenButtonShown");
            NotifyPropertyChanged("IsChangeMitarbeiterButtonEnabled");
            NotifyPropertyChanged("BeteiligteMonteure");
            NotifyPropertyChanged("IsPrioritaetEditable");
            NotifyPropertyChanged("IsStatusEditable");
            NotifyPropertyChanged("IsAppointmentEditable");
            NotifyPropertyChanged("IsAdresseEditable");
            NotifyPropertyChanged("IsAnlageEditable");
            NotifyPropertyChanged("IsAuftragstextEditable");
            NotifyPropertyChanged("IsAnmerkungEditable");
            NotifyPropertyChanged("IsAnruferEditable");
            NotifyPropertyChanged("IsZusatzfeldEditable");
            NotifyPropertyChanged("IsUserWeitererMonteur");
        }

        /// <summary>
        /// Falls back to WeitereMonteureString when Beteiligte is null, empty or whitespace.
        /// </summary>
        public string BeteiligteMonteure
        {
            get
            {
                if(string.IsNullOrWhiteSpace(Auftrag.Beteiligte))
                    return Auftrag.WeitereMonteureString;

                return Auftrag.Beteiligte;
            }
        }

        /// <summary>
        /// Each read of a command property creates a new Command instance. This command only shows
        /// a not-supported message.
        /// </summary>
        public ICommand ShowCalendarCommand => new Command(() =>
        {
            Popup.Show("Diese Funktion wird noch nicht unterstützt.", "", false, "Ok");
        });

        /// <summary>
        /// Mirrors IsAusfuehrenButtonShown but explains each refusal. The main technician gets the
        /// full execution page. An additional technician gets only the service list
        /// (LeistungListePage).
        /// </summary>
        public ICommand ShowAusfuehrungCommand => new Command(async () =>
        {
            if(Auftrag == null)
            {
                Popup.Show("Fehler beim Ausführen des Auftrages: Auftrag konnte nicht geladen werden.", "", false, "Ok");
                return;
            }

            if(IsAuftragMine)
            {
                await ModuleTemplate.ModulePage.PushAsync(() =>
                        new KDAusfuehrungPage(PageTitle, Auftrag, DocumentCollector, KdAuftraegeDelegate));
                return;
            }

            if(Auftrag.LMOption.KundenunterschriftAnbieten)
            {
                Popup.Show("Nur der Hauptmonteur kann den Auftrag ausführen.", "", false, "Ok");
                return;
            }

            if(IsUserWeitererMonteur && Auftrag.LMOption.IsLeistungBuchbarFuerWeitereMonteure)
            {
                await ModuleTemplate.ModulePage.PushAsync(new LeistungListePage(PageTitle, Auftrag));
                return;
            }

            Popup.Show("Sie sind weder Hauptmonteur, noch an dem Auftrag beteiligt. Der Auftrag kann von Ihnen nicht ausgeführt werden.", "", false, "Ok");
        });

        /// <summary>
        /// Three guards run in order before the picker opens: a main technician id of 0, a missing
        /// ChangeMitarbeiter permission, and additional technicians already assigned.
        /// </summary>
        public ICommand ShowPersonalPickerCommand => new Command(() =>
        {
            if(Auftrag.MonteurLabelId == 0)
            {
                Popup.Show("Fehler beim Ändern des Mitarbeiters: Der zugewiesene Mitarbeiter ist unbekannt.", "Unbekannter Mitarbeiter", false, "Ok");
                return;
            }

            if(!Feature.KundendienstFeatures.ChangeMitarbeiter.IsSet())
            {
                Popup.Show("Sie haben nicht das Recht den Mitarbeiter zu ändern.", "", false, "Ok");
                return;
            }

            if(Auftrag.WeitereMonteureLabelIds.Count > 0)
            {
                Popup.Show("Der Mitarbeiter kann nicht geändert werden, da bereits mehrere Mitarbeiter beteiligt sind.", "Beteiligte Mitarbeiter", false, "Ok");
                return;
            }

            // The picker lists the trade staff with the current main technician preselected. The
            // result is cast to Personal and sent with ChangeMitarbeiter while a loading overlay
            // is shown.
            PickerPage.Show(new List<ILabelObject>(Personal.GewerblichPersonal), Auftrag.MonteurLabelId, async (result) =>
            {
                var loadingOverlay = new LoadingOverlay("", "");
                await loadingOverlay.Show();

                string errorMessage = await Auftrag.ChangeMitarbeiter((Personal)result);

                await loadingOverlay.FadeOutAndPop();

                // Only an empty string counts as success here.
                if(errorMessage != "")
                {
                    Popup.Show(errorMessage, "", false, "Ok");
                    return;
                }

                // A new main technician changes ownership, so the ownership-dependent properties
                // are raised again.
                NotifyPropertyChanged("IsAuftragMine");
                NotifyPropertyChanged("IsAusfuehrenButtonShown");
                NotifyPropertyChanged("IsUserWeitererMonteur");
            }, null, "Mitarbeiter wählen");
        });

        /// <summary>
        /// The command parameter picks which numbers to offer: "adrobj" uses AdrBau, "adrrg" uses
        /// AdrRg and "adtel" uses Ansprechpartner. Null, non-string or other values do nothing.
        /// </summary>
        public ICommand ShowPhonePickerCommand => new Command((obj) =>
        {
            if(obj == null)
                return;
            if(!(obj is string))
                return;

            string ident = (string)obj;

            if(Object.Equals(ident, "adrobj"))
                PhonePicker.Show(Auftrag.AdrBau);

            if(Object.Equals(ident, "adrrg"))
                PhonePicker.Show(Auftrag.AdrRg);

            if(Object.Equals(ident, "adtel"))
                PhonePicker.Show(Auftrag.Ansprechpartner);
        });

        /// <summary>
        /// Uploads whatever local changes are pending. Afterwards the notice is recomputed, so it
        /// reflects whether an EntityBackup still exists after the upload, whether or not the
        /// upload failed.
        /// </summary>
        public ICommand UploadChangesCommand => new Command(async () =>
        {
            IsLoading = true;

            string errorMessage = await Auftrag.UploadChangesToSolrira();

            IsLoading = false;

            if(errorMessage != "")
            {
                Popup.Show(errorMessage, "", false, "Ok");
            }

            ModifiedValuesText = GetModifiedValuesText();
        });

        /// <summary>
        /// The parameter must be "BauAdresse" or "RechnungsAdresse"; any other string returns
        /// before navigating. The flags set here are consumed later by SelectAdresse.
        /// </summary>
        public ICommand OpenAdresseAuswahlCommand => new Command(async (obj) =>
        {
            string type = (string)obj;

            if(type == "BauAdresse")
            {
                this.SelectingBauAdresse = true;
                this.SelectingRechnungsAdresse = false;
            }
            else if(type == "RechnungsAdresse")
            {
                this.SelectingBauAdresse = false;
                this.SelectingRechnungsAdresse = true;
            }
            else
            {
                return;
            }

            await ModuleTemplate.ModulePage.PushAsync(
                new AdresseAuswahlPage(this, PageTitle));
        });

        /// <summary>
        /// The picker preselects the current priority number.
        /// </summary>
        public ICommand OpenPrioritaetPickerCommand => new Command(() =>
        {
            PickerPage.Show(Prioritaet.GetPrioritaetenliste(), Auftrag.PrioritaetNummer, async (result) =>
            {
                // Any result that is not a Prioritaet, including null, ends the callback without a
                // change.
                if (!(result is Prioritaet newPriority))
                    return;

                IsLoading = true;

                // The order is attached to a fresh database context so SaveChanges persists the
                // change recorded by ChangePropertyUserSide. The using block closes the context
                // before the network upload, so the local change remains even when the upload
                // fails.
                using (var db = new SqliteDB())
                {
                    db.KDAuftraege.Attach(Auftrag);
                    Auftrag.ChangePropertyUserSide(nameof(Auftrag.PrioritaetNummer), newPriority.Nummer);
                    // ChangePropertyUserSide records the number; the related object is assigned
                    // separately so bound views show the new priority.
                    Auftrag.Prioritaet = newPriority;
                    db.SaveChanges();
                }

                string errorMessage = await Auftrag.UploadChangesToSolrira();

                IsLoading = false;

                if(errorMessage != "")
                    Popup.Show(errorMessage, "", false, "Ok");

                ModifiedValuesText = GetModifiedValuesText();
            });
        });

        /// <summary>
        /// Statuses from Erledigt upward are final; this relies on the numeric order of
        /// Statusnummern. The message depends on the main status. A main status at or above
        /// Erledigt that is not one of the five listed returns silently.
        /// </summary>
        public ICommand OpenStatusPickerCommand => new Command(() =>
        {
            if(Auftrag.Statusnummer >= Statusnummern.Erledigt)
            {
                KDStatus hauptstatus = Auftrag.Status.Hauptstatus;

                if(hauptstatus.Statusnummer == Statusnummern.Erledigt)
                    Popup.Show("Der Status von erledigten Aufträgen kann nicht mehr geändert werden.", "", false, "Ok");
                else if(hauptstatus.Statusnummer == Statusnummern.Berechnet)
                    Popup.Show("Der Status von berechneten Aufträgen kann nicht mehr geändert werden.", "", false, "Ok");
                else if(hauptstatus.Statusnummer == Statusnummern.Storniert)
                    Popup.Show("Der Status von stornierten Aufträgen kann nicht mehr geändert werden.", "", false, "Ok");
                else if(hauptstatus.Statusnummer == Statusnummern.OhneBerechnung)
                    Popup.Show("Der Status von nicht-berechneten Aufträgen kann nicht mehr geändert werden.", "", false, "Ok");
                else if(hauptstatus.Statusnummer == Statusnummern.Projektabrechnung)
                    Popup.Show("Der Status Projektabrechnung kann nicht mehr geändert werden.", "", false, "Ok");

                return;
            }

            // Same sequence as the priority picker: record the status number, assign the status
            // object, save locally, then upload.
            StatusPickerPopup.ShowSingleSelection(Auftrag.Statusnummer, async (status) =>
            {
                IsLoading = true;

                using (var db = new SqliteDB())
                {
                    db.KDAuftraege.Attach(Auftrag);
                    Auftrag.ChangePropertyUserSide(nameof(Auftrag.Statusnummer), status.Statusnummer);
                    Auftrag.Status = status;
                    db.SaveChanges();
                }

                string errorMessage = await Auftrag.UploadChangesToSolrira();

                IsLoading = false;

                if(errorMessage != "")
                    Popup.Show(errorMessage, "", false, "Ok");

                ModifiedValuesText = GetModifiedValuesText();
            });
        });

        /// <summary>
        /// Edits the appointment note with the current value prefilled and input limited to 30
        /// characters. The result string is written as entered.
        /// </summary>
        public ICommand OpenTerminanmerkungEditorCommand => new Command(() =>
        {
            Popup.Show("",
                "Terminanmerkung",
                false,
                "Übernehmen",
                null,
                null,
                "Abbrechen",
                null,
                true,
                true,
                Auftrag.Terminanmerkung,
                false,
                "",
                async (result) =>
                {
                    IsLoading = true;

                    using (var db = new SqliteDB())
                    {
                        db.KDAuftraege.Attach(Auftrag);
                        Auftrag.ChangePropertyUserSide(nameof(Auftrag.Terminanmerkung), result);
                        db.SaveChanges();
                    }

                    string errorMessage = await Auftrag.UploadChangesToSolrira();

                    IsLoading = false;

                    if(errorMessage != "")
                        Popup.Show(errorMessage, "", false, "Ok");

                    ModifiedValuesText = GetModifiedValuesText();
                }, maxLength: 30);
        });



        /// <summary>
        /// Same save-then-upload sequence as the appointment note, but through the longer
        /// Popup.Show overload with no maxLength argument.
        /// </summary>
        public ICommand OpenAuftragtextEditorCommand => new Command(() =>
        {
            Popup.Show("",
                "Arbeit",
                false,
                "Übernehmen",
                null,
                null,
                "Abbrechen",
                null,
                true,
                false,
                "",
                false,
                "",
                null,
                true,
                Auftrag.Auftragtext,
                200d,
                "",
                -1,
                async (result) =>
                {
                    IsLoading = true;

                    using (var db = new SqliteDB())
                    {
                        db.KDAuftraege.Attach(Auftrag);
                        Auftrag.ChangePropertyUserSide(nameof(Auftrag.Auftragtext), result);
                        db.SaveChanges();
                    }

                    string errorMessage = await Auftrag.UploadChangesToSolrira();

                    IsLoading = false;

                    if(errorMessage != "")
                        Popup.Show(errorMessage, "", false, "Ok");

                    ModifiedValuesText = GetModifiedValuesText();
                });
        });

        /// <summary>
        /// Identical to the order-text editor except that it targets Anmerkung.
        /// </summary>
        public ICommand OpenAnmerkungEditorCommand => new Command(() =>
        {
            Popup.Show("",
                "Anmerkung",
                false,
                "Übernehmen",
                null,
                null,
                "Abbrechen",
                null,
                true,
                false,
                "",
                false,
                "",
                null,
                true,
                Auftrag.Anmerkung,
                200d,
                "",
                -1,
                async (result) =>
                {
                    IsLoading = true;

                    using (var db = new SqliteDB())
                    {
                        db.KDAuftraege.Attach(Auftrag);
                        Auftrag.ChangePropertyUserSide(nameof(Auftrag.Anmerkung), result);
                        db.SaveChanges();
                    }

                    string errorMessage = await Auftrag.UploadChangesToSolrira();

                    IsLoading = false;

                    if(errorMessage != "")
                        Popup.Show(errorMessage, "", false, "Ok");

                    ModifiedValuesText = GetModifiedValuesText();
                });
        });

        /// <summary>
        /// The parameter selects one additional field. That choice fixes the label from
        /// KDZusatzfelder, the current value, the property name passed to ChangePropertyUserSide
        /// and the input limit. Example: "Fremdnummer2" gives Fremdnummer2Bezeichner, the current
        /// Fremdnummer2 and a limit of 15; Anrufer allows 30, Fremdnummer1 allows 50 and
        /// Fremdnummer3 allows 15.
        /// </summary>
        public ICommand OpenZusatzfeldEditorCommand => new Command((obj) =>
        {
            if(!(obj is string))
            {
                Popup.Show("Fehler: Es fehlt eine Information, um das Zusatzfeld zu ermitteln.", "", false, "Ok");
                return;
            }

            string field = (string)obj;
            string bezeichnung;
            string value;
            string propertyname;
            int maxLength;

            if(field == "Anrufer")
            {
                bezeichnung = KDZusatzfelder.AnruferBezeichner;
                value = Auftrag.Anrufer;
                propertyname = "Anrufer";
                maxLength = 30;
            }
            else if(field == "Fremdnummer1")
            {
                bezeichnung = KDZusatzfelder.Fremdnummer1Bezeichner;
                value = Auftrag.Fremdnummer1;
                propertyname = "Fremdnummer1";
                maxLength = 50;
            }
            else if(field == "Fremdnummer2")
            {
                bezeichnung = KDZusatzfelder.Fremdnummer2Bezeichner;
                value = Auftrag.Fremdnummer2;
                propertyname = "Fremdnummer2";
                maxLength = 15;
            }
            else if(field == "Fremdnummer3")
            {
                bezeichnung = KDZusatzfelder.Fremdnummer3Bezeichner;
                value = Auftrag.Fremdnummer3;
                propertyname = "Fremdnummer3";
                maxLength = 15;
            }
            else
            {
                Popup.Show("Fehler: Das Zusatzfeld konnte nicht ermittelt werden.", "", false, "Ok");
                return;
            }

            // The callback captures propertyname, so the chosen field is written even though this
            // branch has finished.
            Popup.Show("",
                bezeichnung,
                false,
                "Übernehmen",
                null,
                null,
                "Abbrechen",
                null,
                true,
                true,
                value,
                false,
                "",
                async (result) =>
                {
                    IsLoading = true;

                    using (var db = new SqliteDB())
                    {
                        db.KDAuftraege.Attach(Auftrag);
                        Auftrag.ChangePropertyUserSide(propertyname, result);
                        db.SaveChanges();
                    }

                    string errorMessage = await Auftrag.UploadChangesToSolrira();

                    IsLoading = false;

                    if(errorMessage != "")
                    {
                        Popup.Show(errorMessage, "", false, "Ok");
                    }

                    ModifiedValuesText = GetModifiedValuesText();
                }, maxLength: maxLength);
        });

        /// <summary>
        /// Unlike the field editors, no database context is opened here; the local change is made
        /// through ChangeAndSaveTermineingrenzungUserSide before uploading.
        /// </summary>
        private async Task UploadTerminChangesToSolrira(CalendarInterval calendarInterval)
        {
            IsLoading = true;

            Auftrag.ChangeAndSaveTermineingrenzungUserSide(calendarInterval);
            string errorMessage = await Auftrag.UploadChangesToSolrira();

            IsLoading = false;

            if(errorMessage != "")
            {
                Popup.Show(errorMessage, "", false, "Ok");
            }

            ModifiedValuesText = GetModifiedValuesText();
        }
        /// <summary>
        /// Appointments cannot be changed once additional technicians are assigned, the same rule
        /// as for changing the main technician.
        /// </summary>
        public ICommand ShowTermineingrenzungOverlay => new Command(() =>
        {
            if(Auftrag.WeitereMonteureLabelIds.Count > 0)
            {
                Popup.Show("Der Termin kann nicht geändert werden, da bereits mehrere Mitarbeiter beteiligt sind.", "Beteiligte Mitarbeiter", false, "Ok");
                return;
            }

            CalendarIntervalPickerPopup.Show(Auftrag.Termineingrenzung, true,
                async (result) =>
                {
                    // An unchanged interval triggers no upload.
                    if(Auftrag.Termineingrenzung.Equals(result))
                    {
                        return;
                    }

                    // Users with ShowUnterminierteAuftraege, and any exact date, upload at once. A
                    // week or month interval without that permission first shows a warning, and
                    // the upload happens only after the user confirms with "Ja".
                    if(Feature.KundendienstFeatures.ShowUnterminierteAuftraege.IsSet())
                    {
                        await UploadTerminChangesToSolrira(result);
                        return;
                    }

                    if(result.IsDatumtermin)
                    {
                        await UploadTerminChangesToSolrira(result);
                        return;
                    }

                    string warning;
                    if(result.IsMonatstermin)
                    {
                        warning = "Sie haben einen Monatstermin gewählt. Wenn Sie die Terminauswahl bestätigen, haben Sie in der KD-Auftragsliste nicht mehr die Möglichkeit, diesen Auftrag zu finden. Ihnen fehlt das Recht Aufträge nach Wochen- oder Monatsterminen einzugrenzen (Recht 7-50).";
                    }
                    else
                    {
                        warning = "Sie haben einen Wochentermin gewählt. Wenn Sie die Terminauswahl bestätigen, haben Sie in der KD-Auftragsliste nicht mehr die Möglichkeit, diesen Auftrag zu finden. Ihnen fehlt das Recht Aufträge nach Wochen- oder Monatsterminen einzugrenzen (Recht 7-50).";
                    }

                    Popup.Show(warning, "Hinweis zum Termin", false, "Ja", null,
                        async () =>
                        {
                            await UploadTerminChangesToSolrira(result);
                            return;
                        },
                        "Abbrechen", null, false);
                }, true);
        });

        /// <summary>
        /// Warns when checklists exist, counted on the order or found locally, because SelectAnlage
        /// deletes the local checklist. Continuing opens the same picker as the direct path.
        /// </summary>
        public ICommand OpenAnlagePickerCommand => new Command(() =>
        {
            if(this.Auftrag.AnzChecklisten > 0 || Models.Checkliste.IsKdChecklisteInDb(this.Auftrag.LabelId))
                Popup.Show("Sie sind dabei die Anlage des Auftrages zu ändern, obwohl dem Auftrag eine Checkliste zugeordnet ist. Die Checkliste geht bei der Änderung verloren.", "", false, "Fortfahren", null, () =>
                {
                    OpenAnlagePicker();
                }, "Abbrechen", null);
            else
                OpenAnlagePicker();
        });

        /// <summary>
        /// Loads the installations at the order's construction-site address before navigating. On a
        /// non-empty error message it shows the message and does not open the selection page.
        /// </summary>
        private async void OpenAnlagePicker()
        {
            var anlagenModel = new AnlagenModel(this.PageTitle);

            var parameters = new AnlagenModel.AnlagenParameters()
            {
                AdresseId = Auftrag.AdrBauLabelId,
            };

            var errorMessage = await anlagenModel.Update(parameters);

            if(errorMessage != "")
            {
                Popup.Show(errorMessage, "", false, "Ok");
                return;
            }

            await ModuleTemplate.ModulePage.PushAsync(new AnlageAuswahlPage(anlagenModel, this));
        }

        /// <summary>
        /// Choosing the address the order already has returns without any upload.
        /// </summary>
        public async void SelectAdresse(Adresse adresse)
        {
            if(SelectingBauAdresse)
            {
                if(Auftrag.AdrBau.LabelId == adresse.LabelId)
                    return;

                // The id is recorded through ChangePropertyUserSide and the address object is
                // assigned so the view shows it immediately.
                Auftrag.ChangePropertyUserSide("AdrBauLabelId", adresse.LabelId);
                Auftrag.AdrBau = adresse;

                if(Auftrag.Anlage != null)
                {
                    // Immer die Anlage zurücksetzen, wenn die Adresse geändert wird.
                    Auftrag.ChangePropertyUserSide("AnlageLabelId", 0);
                    Auftrag.Anlage = null;
                }
            }
            else if(SelectingRechnungsAdresse)
            {
                if(Auftrag.AdrRg.LabelId == adresse.LabelId)
                    return;

                Auftrag.ChangePropertyUserSide("AdrRgLabelId", adresse.LabelId);
                Auftrag.AdrRg = adresse;
            }

            // The upload runs under a loading overlay. The overlay is removed before any error is
            // shown, and the error text is prefixed with a context line.
            var loadingOverlay = new LoadingOverlay("Auftrag wird gespeichert", "");
            await loadingOverlay.Show();

            string errorMessage = await Auftrag.UploadChangesToSolrira();

            await loadingOverlay.FadeOutAndPop();

            if(errorMessage != "")
                Popup.Show("Beim Speichern des Auftrages ist der folgende Fehler aufgetreten:"
                    + Environment.NewLine + errorMessage, "", false, "Ok");
        }

        /// <summary>
        /// Re-selecting the current installation returns before anything is deleted or uploaded.
        /// </summary>
        public async void SelectAnlage(Anlage anlage)
        {
            if(Auftrag.AnlageLabelId == anlage.LabelId)
                return;

            var loadingOverlay = new LoadingOverlay("Anlage wird gespeichert", "");
            await loadingOverlay.Show();

            // The local checklist is deleted before the change, as announced by the warning in
            // OpenAnlagePickerCommand.
            Models.Checkliste.DeleteKdChecklisteFromDb(Auftrag.LabelId);

            Auftrag.ChangePropertyUserSide("AnlageLabelId", anlage.LabelId);
            Auftrag.Anlage = anlage;

            // On failure, EndLoadingAndShowMessage is used instead of FadeOutAndPop, and the order
            // is not reloaded.
            string errorMessage = await Auftrag.UploadChangesToSolrira();
            if(errorMessage != "")
            {
                Popup.EndLoadingAndShowMessage("Beim Speichern der Anlage ist folgender Fehler aufgetreten:"
                                               + Environment.NewLine + errorMessage);
                return;
            }

            loadingOverlay.SetMessage("Auftragsdaten werden neu abgerufen");

            // After a successful upload the order is fetched again so data that depends on the new
            // installation is refreshed; the overlay text is changed first to say so.
            errorMessage = await Auftrag.UpdateFromSolrira(false);
            if(errorMessage != "")
            {
                Popup.EndLoadingAndShowMessage(errorMessage);
                return;
            }

            await loadingOverlay.FadeOutAndPop();
        }

        /// <summary>
        /// Shows the key number of the order's installation both as QR content and as a text row.
        /// </summary>
        public ICommand ShowSchluesselQrCommand => new Command(async () =>
        {
            var qrDataTexts = new List<QrTextRow>()
            {
                new QrTextRow("Schlüssel-Nr.", Auftrag.Anlage.SchluesselNr)
            };

            await ModuleTemplate.ModulePage.PushAsync(new QrCodePage(PageTitle, "Schlüssel-Nr.", Auftrag.Anlage.SchluesselNr, qrDataTexts));
        });

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// True only when the version requirement check passes.
        /// </summary>
        public bool IsVerantwortlicherVisible =>
            LabelVersion.IsSolriraVersionRequirementFulfilled(5, 98, new DateTime(2023, 3, 13));

        /// <summary>
        /// Sets FotosText to "!" when at least one local file belongs to this order and to an empty
        /// string otherwise. Call it after returning from a page that can add files.
        /// </summary>
        public void SetFotosTextAfterPagePop()
        {
            using (var db = new SqliteDB())
            {
                bool hasFiles = db.LocalFiles.Any(x => x.KdAuftragLabelId == this.Auftrag.LabelId);
                this.FotosText = hasFiles ? "!" : String.Empty;
            }
        }

        /// <summary>
        /// One column when the installation has a key number, two otherwise. A missing order or
        /// installation also gives 2, through the null-conditional chain.
        /// </summary>
        public int AnlagenColumnSpan
        {
            get
            {
                if(!String.IsNullOrEmpty(Auftrag?.Anlage?.SchluesselNr))
                    return 1;
                else
                    return 2;
            }
        }
    }
}
