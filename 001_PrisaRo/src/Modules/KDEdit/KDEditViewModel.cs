/*
 * Backs the page that creates or edits a KDAuftr order held in Auftrag. The order is written to
 * the local SQLite store from the start and stays marked incomplete until the user finishes. Most
 * commands open a popup, picker or page, and in its callback they attach Auftrag to a fresh
 * SqliteDB context, change one property and save. Address and Anlage choices flow through
 * SelectAdresse, SelectAnlage and ChangeBillingAddress; the last may return an overdue-invoice
 * popup, which callers show only after saving. FinishPressedCommand validates with
 * GetUnfinishedMessage and can upload the order, while CancelPressedCommand restores the copy
 * taken at construction or deletes a newly created order.
 */
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.AnlageAuswahl;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.AnlageDetails;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.Karteikarten;
using PrisaRo.Modules.Logbuch;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Wartungstermine;
using PrisaRo.Overlays;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using Xamarin.Forms;
using static PrisaRo.Data.HttpHandler;
using static PrisaRo.Modules.Anlagen.AnlagenModel;

namespace PrisaRo.Modules.KDEdit
{
    /// <summary>
    /// Acts as the selection target for the address and Anlage pages and as the delegate for
    /// address creation, so those pages can hand results back through SelectAdresse, SelectAnlage
    /// and CreateAddress.
    /// </summary>
    public class KDEditViewModel : ModulePageViewModel, IAdresseSelectable, IAnlageSelectable, ICreateAddressDelegate
    {
        /// <summary>
        /// Copy of the order kept by the editing constructor, which CancelPressedCommand saves back
        /// in place of the edited order; it is null when this view model created the order, and
        /// then cancel deletes the order instead.
        /// </summary>
        readonly KDAuftr OrderWithoutChanges;
        /// <summary>
        /// Optional listener told through OnEditFinished whenever the finish flow saves the order,
        /// whether as complete or as a draft.
        /// </summary>
        IKDEditDelegate KDEditDelegate { get; set; }

        /// <summary>
        /// Set to true by the setters of DeviceId and the three Is...Enabled flags, so any
        /// SelectAnlage call marks the page as edited; nothing here resets it.
        /// </summary>
        public bool HasBeenEdited { get; set; }

        /// <summary>
        /// Together with SelectingRechnungsAdresse, tells SelectAdresse which address the user is
        /// choosing; OpenAdresseAuswahlCommand sets exactly one of the pair to true before pushing
        /// the selection page.
        /// </summary>
        public bool SelectingBauAdresse { get; set; }

        public bool SelectingRechnungsAdresse { get; set; }

        /// <summary>
        /// The order being edited; every command reads and changes this instance, and
        /// CancelPressedCommand may replace it with the stored copy or set it to null.
        /// </summary>
        public KDAuftr Auftrag { get; set; }

        /// <summary>
        /// Visible only when the Kalender access feature is set for the user.
        /// </summary>
        public bool IsKalenderButtonVisible
        {
            get
            {
                return KalenderFeatures.AccessKalender.IsSet();
            }
        }

        /// <summary>
        /// The technician can be changed only when the user may create orders for others.
        /// </summary>
        public bool IsTechnicianPickerEnabled
        {
            get
            { 
                return KundendienstFeatures.AddAuftragForOthers.IsSet(); 
            }
        }

        bool _IsKarteikarteEnabled;
        /// <summary>
        /// Enables the Karteikarte sidebar entry and command; SelectAnlage sets it from whether the
        /// chosen Anlage has Karteikarte entries.
        /// </summary>
        public bool IsKarteikarteEnabled
        {
            get { return _IsKarteikarteEnabled; }
            set
            {
                HasBeenEdited = true;
                _IsKarteikarteEnabled = value;
                NotifyPropertyChanged();
            }
        }

        string _DeviceId;
        /// <summary>
        /// Anlagennummer typed by the user or copied from the selected Anlage;
        /// FetchAnlageDataByDeviceIdCommand looks it up, and SelectAnlage(null) clears it to an
        /// empty string.
        /// </summary>
        public string DeviceId
        {
            get
            {
                return _DeviceId;
            }
            set
            {
                _DeviceId = value;
                HasBeenEdited = true;
                NotifyPropertyChanged();
            }
        }

        bool _IsWartungstermineEnabled;
        /// <summary>
        /// True only while the selected Anlage has at least one Wartungstermin, as computed in
        /// SelectAnlage.
        /// </summary>
        public bool IsWartungstermineEnabled
        {
            get { return _IsWartungstermineEnabled; }
            set
            {
                HasBeenEdited = true;
                _IsWartungstermineEnabled = value;
                NotifyPropertyChanged();
            }
        }

        bool _IsLogbuchEnabled;
        /// <summary>
        /// True only while the selected Anlage has a Karteikarte and a positive AnzLogEintraege
        /// count.
        /// </summary>
        public bool IsLogbuchEnabled
        {
            get { return _IsLogbuchEnabled; }
            set
            {
                HasBeenEdited = true;
                _IsLogbuchEnabled = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// When true, FinishPressedCommand uploads a complete order right after saving it.
        /// </summary>
        bool UploadIfOrderEntryIsComplete { get; set; }
        /// <summary>
        /// Project given to the creating constructor; SetAddress reads its addresses and returns at
        /// once while it is null.
        /// </summary>
        Projekt _KdProject;
        /// <summary>
        /// Constant false, so GetUnfinishedMessage stops before the three Fremdnummer length
        /// checks.
        /// </summary>
        public bool AreFremdnummernEditable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a new order, either standalone or as a follow-up that copies the main order's
        /// number, label id, both addresses, Anlage and caller. Both variants start with status
        /// open, normal priority, the current technician, today as the date window and
        /// IsOrderEntryIncomplete set to true.
        /// </summary>
        public KDEditViewModel(string previousPageTitle, KDAuftr mainOrder = null, IKDEditDelegate kDEditDelegate = null,
            bool uploadIfOrderEntryIsComplete = false, Projekt kdProject = null) : base(previousPageTitle, "Neuer Auftrag")
        {
            // No copy is kept, so CancelPressedCommand treats the order as new and deletes it.
            OrderWithoutChanges = null;
            KDEditDelegate = kDEditDelegate;
            UploadIfOrderEntryIsComplete = uploadIfOrderEntryIsComplete;
            _KdProject = kdProject;

            if (mainOrder != null)
            {
                // The title passed to the base constructor is replaced here and in the else
                // branch, depending on whether a main order is given.
                PageTitle = "Folgeauftrag"; // create follow-up order
                Auftrag = new KDAuftr()
                {
                    MainOrderLabelId = mainOrder.LabelId,
                    MainOrderNumber = mainOrder.Auftrnr,
                    AdrBau = mainOrder.AdrBau,
                    Anlage = mainOrder.Anlage,
                    AdrRg = mainOrder.AdrRg,
                    Anrufer = mainOrder.Anrufer,
                    Status = KDStatus.GetStatusOffen(),
                    Prioritaet = Prioritaet.GetFromDbByNummer(Prioritaet.PrioritaetNummerNormal),
                    Monteur = Personal.GetPersonalByLabelId(Personal.AktuelleMonteurIdentNr),
                    Termineingrenzung = new CalendarInterval(new DatetimeInterval(DateTime.Today, DateTime.Today)),
                    Auftragsdatum = DateTime.Now,
                    IsOrderEntryIncomplete = true,
                    Projekt = kdProject
                };
            }
            else
            {
                PageTitle = "Neuer Auftrag"; // create new order
                Auftrag = new KDAuftr()
                {
                    Status = KDStatus.GetStatusOffen(),
                    Prioritaet = Prioritaet.GetFromDbByNummer(Prioritaet.PrioritaetNummerNormal),
                    Monteur = Personal.GetPersonalByLabelId(Personal.AktuelleMonteurIdentNr),
                    Termineingrenzung = new CalendarInterval(new DatetimeInterval(DateTime.Today, DateTime.Today)),
                    Auftragsdatum = DateTime.Now,
                    IsOrderEntryIncomplete = true,
                    Projekt = kdProject
                };
            }

            // Saved immediately, so the draft exists in the database even if the page is left
            // without finishing or cancelling, and later commands can attach a stored row.
            Auftrag.SaveToDb();
        }

        /// <summary>
        /// Opens an existing order for editing. A copy is kept for cancel, and the stored order is
        /// flagged incomplete so it counts as a draft until FinishPressedCommand clears the flag.
        /// </summary>
        public KDEditViewModel(KDAuftr auftrag, string previousPageTitle, IKDEditDelegate kDEditDelegate = null, bool uploadIfOrderEntryIsComplete = false) : base(previousPageTitle, "Neuer Auftrag")
        {
            Auftrag = auftrag;

            KDEditDelegate = kDEditDelegate;
            UploadIfOrderEntryIsComplete = uploadIfOrderEntryIsComplete;
            // Kept for CancelPressedCommand, which saves it back in place of the edited order.
            OrderWithoutChanges = Auftrag.Copy();

            // Attach first, then set the flag, then save, so the context records the new value;
            // the commands below follow the same order.
            using (SqliteDB db = new SqliteDB())
            {
                db.Attach(Auftrag);
                Auftrag.IsOrderEntryIncomplete = true;
                db.SaveChanges();
            }

            // A positive MainOrderLabelId marks a follow-up order, which here only changes the
            // title.
            if (Auftrag.MainOrderLabelId > 0)
            {
                PageTitle = "Folgeauftrag"; // create follow-up order
            }
        }

        /// <summary>
        /// Fills the order's addresses from the project. With both an object address and an address
        /// named "Rechnungsadresse", the object address becomes AdrBau and the named one becomes
        /// the billing address. With only an object address, the billing address is fetched from
        /// the server; with only the named address, just the billing address is set. The order is
        /// then saved, except after a server error, which shows a message and returns without
        /// saving.
        /// </summary>
        public async Task SetAddress()
        {
            if (_KdProject == null)
            {
                return;
            }
            IsLoading = true;
            // Adressen may be null, which leaves invoiceAddress null and falls through to the
            // object-address-only branch or to saving without any change.
            var invoiceAddress = _KdProject.Adressen?.FirstOrDefault(x => x.Name == "Rechnungsadresse");
            if (_KdProject.ObjektAdresse != null && invoiceAddress != null)
            {
                Auftrag.AdrBau = _KdProject.ObjektAdresse;
                await SetInvoiceAddress(invoiceAddress);

            }
            else if(_KdProject.ObjektAdresse != null)
            {
                Auftrag.AdrBau = _KdProject.ObjektAdresse;
                // ConfigureAwait(false) lets the rest of this method continue off the UI thread,
                // which is why SetInvoiceAddress shows its popup through RunOnMainThread.
                var (address, message) = await GetInvoiceAddressFromObjektAddress(_KdProject.ObjektAdresseLabelId
                    ).ConfigureAwait(false);
                // An empty message means success; any other text is shown, loading is ended, and
                // the method leaves before saving.
                if (message != string.Empty)
                {
                    Popup.ShowOnMainThread(message, "");
                    IsLoading = false;
                    return;
                }
                await SetInvoiceAddress(address);
            }
            else if(invoiceAddress != null)
            {
                await SetInvoiceAddress(invoiceAddress);
            }
            // Reached on every path except the error return, including when the project has
            // neither address.
            Auftrag.SaveToDb();
            IsLoading = false;
        }

        /// <summary>
        /// Routes the address through ChangeBillingAddress, which sets AdrRg on each return path,
        /// and shows any overdue-invoice or error popup it returns on the main thread.
        /// </summary>
        private async Task SetInvoiceAddress(Adresse invoiceAddress)
        {
            PopupPage billingAddressPopup = await ChangeBillingAddress(invoiceAddress);
            if (billingAddressPopup is not null)
            {
                Tools.RunOnMainThread(() =>
                {
                    billingAddressPopup.Show();
                });
            }
        }

        /// <summary>
        /// Requests the details of the project's object address from the server and reads the
        /// billing address from the rgadr element: its id attribute becomes LabelId and its text
        /// becomes Suchwort. When no rgadr element exists, the object address itself is returned;
        /// when the request fails, an empty Adresse is returned with the error text. The second
        /// tuple item is empty on success, which is what SetAddress tests.
        /// </summary>
        private async Task<(Adresse, string)> GetInvoiceAddressFromObjektAddress(int objektAddressLabelId)
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>
            {
                ["id"] = _KdProject.ObjektAdresse.LabelId.ToString()
            };

            // The shared RequestHandler instance holds the prepared request and, after sending,
            // the response read below, so these steps must run in this order.
            RequestHandler.Instance.PrepareRequestXml(Request.AdresseDetails, parameters);
            string errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse();

            if (errorMessage != "")
            {
                return (new Adresse(), errorMessage);
            }

            // Path below the response root that holds the address element.
            var addressNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/adr");
            Adresse address = new Adresse();

            XmlNode xmlWriteNode = addressNode.SelectSingleNode("rgadr");

            if (xmlWriteNode is not null)
            {
                // Only id and Suchwort are filled; every other field of this Adresse keeps its
                // default.
                address.LabelId = int.Parse(xmlWriteNode.Attributes.GetNamedItem("id").InnerText);
                address.Suchwort = xmlWriteNode.InnerText;
                return (address, String.Empty);
            }
            else
            {
                return (_KdProject.ObjektAdresse, String.Empty);
            }
        }
        #region Sidebar

        /// <summary>
        /// Adds one sidebar group with the Karteikarte entry; IsEnabled copies the flag's current
        /// value when this list is built.
        /// </summary>
        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            return new List<SidebarContentGroup>()
            {
               new SidebarContentGroup("Anlage")
               {
                   new SidebarContent()
                   {
                       Text = "Karteikarte",
                       Command = ShowKarteikartenCommand,
                       IsEnabled = IsKarteikarteEnabled,
                       Source = "kartei.png",
                       DisabledSource = "karteikarte_grau.png"
                   }
               }
            };
        }

        /// <summary>
        /// Removes the Anlage from the order: SelectAnlage(null) clears it along with DeviceId and
        /// the three Anlage flags, and the change is saved because it happens after Attach.
        /// </summary>
        public ICommand DeleteDeviceCommand
        {
            get
            {
                return new Command(() =>
                {
                    using (SqliteDB db = new SqliteDB())
                    {
                        db.Attach(Auftrag);
                        SelectAnlage(null);
                        db.SaveChanges();
                    }
                });
            }
        }
        #endregion
        #region Zusatzfelder

        /// <summary>
        /// Edits one of the free text fields named by the command parameter, which must be a
        /// string: Anrufer with a maximum length of 30, Fremdnummer1 with 50, or Fremdnummer2 or
        /// Fremdnummer3 with 15 each. The popup shows the configured label and the current value,
        /// and its result is written to the property of the same name and saved.
        /// </summary>
        public ICommand OpenZusatzfeldEditorCommand
        {
            get
            {
                return new Command((obj) =>
                {
                    // A parameter that is not a string, including null, stops here with an error
                    // popup before the switch.
                    if (!(obj is string))
                    {
                        Popup.Show("Fehler: Es fehlt eine Information, um das Zusatzfeld zu ermitteln.");
                        return;
                    }

                    string propertyname;
                    string message;
                    string text;
                    int maxlength;

                    switch (obj)
                    {
                        case "Anrufer":
                            message = KDZusatzfelder.AnruferBezeichner;
                            text = Auftrag.Anrufer;
                            propertyname = "Anrufer";
                            maxlength = 30;
                            break;
                        case "Fremdnummer1":
                            message = KDZusatzfelder.Fremdnummer1Bezeichner;
                            text = Auftrag.Fremdnummer1;
                            propertyname = "Fremdnummer1";
                            maxlength = 50;
                            break;
                        case "Fremdnummer2":
                            message = KDZusatzfelder.Fremdnummer2Bezeichner;
                            text = Auftrag.Fremdnummer2;
                            propertyname = "Fremdnummer2";
                            maxlength = 15;
                            break;
                        case "Fremdnummer3":
                            message = KDZusatzfelder.Fremdnummer3Bezeichner;
                            text = Auftrag.Fremdnummer3;
                            propertyname = "Fremdnummer3";
                            maxlength = 15;
                            break;
                        // Any other string names no known field and is rejected.
                        default:
                            Popup.Show("Fehler: Das Zusatzfeld konnte nicht ermittelt werden.");
                            return;
                    }

                    // maxlength, the last argument, differs per field as set in the switch.
                    Popup.Show("", message, false, "Übernehmen",
                        null, null, "Abbrechen", null, true, true, text, false, "", (string result) => {
                            using (SqliteDB db = new SqliteDB())
                            {
                                // Attached before the reflection call so the context sees the
                                // change when SaveChanges runs; propertyname is always one of the
                                // four names set in the switch.
                                db.KDAuftraege.Attach(Auftrag);

                                // BEWARE: could not find a better way
                                Auftrag.GetType().GetProperty(propertyname)
                                .SetValue(Auftrag, result);

                                db.SaveChanges();
                            }
                        }, false, "", 200, "", maxlength);
                });
            }
        }
        #endregion

        /// <summary>
        /// Finishes the edit. When GetUnfinishedMessage reports a gap, the user may still keep the
        /// order as a draft: it is saved with IsOrderEntryIncomplete unchanged, the delegate is
        /// notified and the page is left. Otherwise the flag is cleared, the order is saved and the
        /// delegate notified before the optional upload, so a failed upload still leaves a complete
        /// order stored locally.
        /// </summary>
        public ICommand FinishPressedCommand
        {
            get
            {
                return new Command(async () =>
                {
                    string unfinishedMessage = GetUnfinishedMessage();
                    if (!string.IsNullOrEmpty(unfinishedMessage))
                    {
                        // Example: a missing Auftragtext yields "Sie haben noch keinen Arbeitstext
                        // erfasst." followed by this question.
                        unfinishedMessage += (" Soll der Auftrag trotzdem als Entwurf gespeichert werden?");

                        Popup.Show(unfinishedMessage, "", false, "Ja", null, async () =>
                        {
                            Auftrag.SaveToDb();
                            KDEditDelegate?.OnEditFinished(Auftrag);
                            await ModulePage.PopAsync();
                        },
                            "Abbrechen");

                        return;
                    }

                    // Clearing the flag marks the entry complete; both constructors set it to
                    // true.
                    Auftrag.IsOrderEntryIncomplete = false;
                    Auftrag.SaveToDb();
                    KDEditDelegate?.OnEditFinished(Auftrag);

                    // The upload runs only for complete orders and only when the constructor asked
                    // for it.
                    if (UploadIfOrderEntryIsComplete)
                    {
                        LoadingOverlay loadingOverlay = new LoadingOverlay("Auftrag wird hochgeladen");
                        await loadingOverlay.Show();

                        string errorMessage = await Auftrag.UploadAsNewOrder();
                        // Empty text means the upload succeeded; on failure the loading overlay is
                        // ended before the error popup, whose Ok button leaves the page.
                        if (errorMessage != "")
                        {
                            await Popup.EndLoadingOnMainThreadAsync();
                            Popup.Show("Beim Hochladen des Auftrages ist ein Fehler aufgetreten. Der Auftrag wurde jedoch gespeichert und kann aus dem Hauptmenü hochgeladen werden. Fehler-Details: " +
                                Environment.NewLine + errorMessage, "", false, "Ok", null, async () => { await ModulePage.PopAsync(); });
                            return;
                        }

                        await Popup.EndLoadingOnMainThreadAsync();
                    }

                    await ModulePage.PopAsync();

                });
            }
        }

        /// <summary>
        /// Asks for confirmation, then either saves the copy kept by the editing constructor or,
        /// for an order created by this view model, deletes it by Id and clears Auftrag, before
        /// leaving the page.
        /// </summary>
        public ICommand CancelPressedCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("Sind Sie sicher, dass Sie alle Änderungen verwerfen wollen?", "", false, "Ja", null, async () =>
                    {
                        if (OrderWithoutChanges != null)
                        {
                            Auftrag = OrderWithoutChanges;
                            Auftrag.SaveToDb();
                        }
                        else
                        {
                            KDAuftr.DeleteAuftrag(Auftrag.Id);
                            Auftrag = null;
                        }

                        await ModulePage.PopAsync();

                    }, "Abbrechen");
                });
            }
        }

        /// <summary>
        /// Opens the Karteikarte of the selected Anlage and needs Auftrag.Anlage to be set;
        /// IsKarteikarteEnabled is true only when an Anlage with entries is selected.
        /// </summary>
        public ICommand ShowKarteikartenCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PushAsync(new KarteikartenPage(new KarteikartenModel(PageTitle,
                        Auftrag.Anlage.Karteikarte, Auftrag.Anlage.Hauptnummer)));
                });
            }
        }

        /// <summary>
        /// Opens the calendar for the order's technician at the start of its date window. That is
        /// the interval start for a date range, the first of the month for a month window, or the
        /// ISO 8601 first day of a calendar week. With no window it opens on today, and any date
        /// before today is moved to today.
        /// </summary>
        public ICommand ShowKalender
        {
            get
            {
                return new Command(async () =>
                {
                    KalenderModel calendarModel = new KalenderModel(PageTitle);

                    DateTime today = DateTime.Today;
                    DateTime dateToShow = today;

                    if (Auftrag.Termineingrenzung != null)
                    {
                        if (Auftrag.Termineingrenzung.IsDatumtermin)
                        {
                            DatetimeInterval interval = (DatetimeInterval)Auftrag.Termineingrenzung.DatetimeInterval;
                            dateToShow = interval.Start;
                        }
                        else if (Auftrag.Termineingrenzung.CalendarMonth is CalendarMonth month)
                        {
                            // Example: Monatszahl 3 gives day 1 of month 3 in month.Jahr.
                            dateToShow = new DateTime(month.Jahr, month.Monatszahl, 1);
                        }
                        else if (Auftrag.Termineingrenzung.Kalenderwoche is Kalenderwoche week)
                        {
                            dateToShow = Kalenderwoche.FirstDateOfWeekISO8601(week.Jahr, week.Woche);
                        }
                    }

                    // Keeps the calendar from opening on a past date, for example a week window
                    // whose Monday is already over.
                    if (dateToShow < today)
                    {
                        dateToShow = today;
                    }

                    KalenderModel.KalenderUpdateParameters kalenderUpdateParameters = new KalenderModel.KalenderUpdateParameters
                    {
                        UpdateDatum = true,
                        Datum = dateToShow,
                        PersonalLabelId = Auftrag.MonteurLabelId
                    };

                    // The overlay is ended on both paths: with a message on error, or before
                    // pushing the page on success.
                    LoadingOverlay loadingOverlay = new LoadingOverlay("Termine werden geladen");
                    await loadingOverlay.Show();

                    string errorMessage = await calendarModel.Update(kalenderUpdateParameters);
                    if (errorMessage != "")
                    {
                        Popup.EndLoadingAndShowMessage(errorMessage);
                        return;
                    }


                    await Popup.EndLoadingOnMainThreadAsync();
                    await ModulePage.PushAsync(new KalenderPage(calendarModel));
                });
            }
        }

        /// <summary>
        /// Shows the Wartungstermine of the selected Anlage; like the Karteikarte command, it needs
        /// Auftrag.Anlage to be set.
        /// </summary>
        public ICommand ShowWartungstermineCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PushAsync(new WartungsterminePage(new WartungstermineModel(PageTitle,
                        Auftrag.Anlage.WartungstermineList, Auftrag.Anlage.Hauptnummer)));
                });
            }
        }

        /// <summary>
        /// Loads the Anlagen at the order's location address and pushes the selection page, passing
        /// this view model as the IAnlageSelectable target.
        /// </summary>
        public ICommand SelectAnlageCommand
        {
            get
            {
                return new Command(async () =>
                {
                    AnlagenModel anlagenModel = new AnlagenModel(PageTitle);
                    // AdrBauLabelId limits the list to the location address chosen on this order.
                    AnlagenParameters anlagenParameters = new AnlagenParameters
                    {
                        AdresseId = Auftrag.AdrBauLabelId
                    };

                    LoadingOverlay loadingOverlay = new LoadingOverlay("Anlagen werden geladen");
                    await loadingOverlay.Show();

                    string errorMessage = await anlagenModel.Update(anlagenParameters);
                    if (errorMessage != "")
                    {
                        Popup.EndLoadingAndShowMessage(errorMessage);
                        return;
                    }
                    await Popup.EndLoadingOnMainThreadAsync();

                    await ModulePage.PushAsync(new AnlageAuswahlPage(anlagenModel, this));
                });
            }
        }

        /// <summary>
        /// Leaves the page without validating or saving anything.
        /// </summary>
        public ICommand FertigCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PopAsync();
                });
            }
        }

        /// <summary>
        /// Loads the Logbuch of the selected Anlage by its LabelId through the base UpdateModel
        /// helper, passing a callback that pushes the Logbuch page.
        /// </summary>
        public ICommand ShowLogbuchCommand
        {
            get
            {
                return new Command(async () =>
                {
                    LogbuchModel LogbuchModel = new LogbuchModel(PageTitle, Auftrag.Anlage.Hauptnummer);

                    LogbuchModel.LogbuchParameters logbuchParameters = new LogbuchModel.LogbuchParameters
                    {
                        AnlageId = Auftrag.Anlage.LabelId,
                        LogbuchHolen = true
                    };

                    await UpdateModel(LogbuchModel, logbuchParameters,
                        async () =>
                        {
                            await ModulePage.PushAsync(new LogbuchPage(LogbuchModel));
                            return true;
                        });
                });
            }
        }

        /// <summary>
        /// Lets the user pick the date window, saves it into the order, and then shows the
        /// missing-right notice for month or week windows.
        /// </summary>
        public ICommand ShowTermineingrenzungOverlay
        {
            get
            {
                return new Command(() =>
                {
                    CalendarIntervalPickerPopup.Show(Auftrag.Termineingrenzung, true, (CalendarInterval result) =>
                    {
                        using (SqliteDB db = new SqliteDB())
                        {
                            db.KDAuftraege.Attach(Auftrag);
                            Auftrag.Termineingrenzung = result;
                            db.SaveChanges();
                        }
                        ShowPopupKeinRechtAufMonatsWochentermin(result);
                    });
                });
            }
        }

        /// <summary>
        /// Warns that a month or week window hides the order from the KD-Auftragsliste when the
        /// user lacks the ShowUnterminierteAuftraege right. Date windows, and users who have that
        /// right, get no popup. The method is static and reads only the interval passed in.
        /// </summary>
        public static void ShowPopupKeinRechtAufMonatsWochentermin(CalendarInterval calendarInterval)
        {
            if ((calendarInterval.IsMonatstermin || calendarInterval.IsWochentermin) && !KundendienstFeatures.ShowUnterminierteAuftraege.IsSet())
            {
                string message;
                if (calendarInterval.IsMonatstermin)
                {
                    message = "Sie haben einen Monatstermin gewählt. " +
                        "Wenn Sie die Terminauswahl bestätigen, haben Sie in der KD-Auftragsliste nicht mehr die Möglichkeit, diesen Auftrag zu finden. " +
                        "Ihnen fehlt das Recht Aufträge nach Wochen- oder Monatsterminen einzugrenzen (Recht 7-50).";
                }
                else
                {
                    message = "Sie haben einen Wochentermin gewählt. " +
                        "Wenn Sie die Terminauswahl bestätigen, haben Sie in der KD-Auftragsliste nicht mehr die Möglichkeit, diesen Auftrag zu finden. " +
                        "Ihnen fehlt das Recht Aufträge nach Wochen- oder Monatsterminen einzugrenzen (Recht 7-50).";
                }
                Popup.Show(message, "Hinweis zum Termin", false, "Ok", null, null, "", null, false);
            }
        }

        /// <summary>
        /// Shows the priority list with the current PrioritaetNummer preselected; a result that is
        /// not a Prioritaet, such as null, leaves the order unchanged.
        /// </summary>
        public ICommand OpenPrioritaetPickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    PickerPage.Show(Prioritaet.GetPrioritaetenliste(), Auftrag.PrioritaetNummer,
                        (object result) =>
                        {
                            Prioritaet prioritaet = result as Prioritaet;
                            if (prioritaet != null)
                            {
                                using (SqliteDB db = new SqliteDB())
                                {
                                    db.KDAuftraege.Attach(Auftrag);
                                    Auftrag.Prioritaet = prioritaet;
                                    db.SaveChanges();
                                }
                            }
                        });
                });
            }
        }

        /// <summary>
        /// Picks the technician from Personal.GewerblichPersonal with MonteurLabelId preselected;
        /// results that are not a Personal are ignored, and the change is saved only for a valid
        /// pick.
        /// </summary>
        public ICommand PickTechnikerCommand
        {
            get
            {
                return new Command(() =>
                {
                    PickerPage.Show(Personal.GewerblichPersonal, Auftrag.MonteurLabelId,
                        (object result) =>
                        {
                            Personal monteur = result as Personal;
                            if (monteur != null)
                            {
                                using (SqliteDB db = new SqliteDB())
                                {
                                    db.Attach(Auftrag);
                                    Auftrag.Monteur = monteur;
                                    db.SaveChanges();
                                }
                            }
                        });
                });
            }
        }

        /// <summary>
        /// Edits the order's Arbeit text in a popup seeded with Auftragtext; the result replaces it
        /// and is saved. GetUnfinishedMessage requires this text to be non-empty.
        /// </summary>
        public ICommand OpenArbeitEditorCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("", "Arbeit", false, "Übernehmen",
                    null, null, "Abbrechen", null, true, false, "", false, "", null, true, Auftrag.Auftragtext, 200, "", -1, (string result) =>
                    {
                        using (SqliteDB db = new SqliteDB())
                        {
                            db.Attach(Auftrag);
                            Auftrag.Auftragtext = result;
                            db.SaveChanges();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Same flow as the Arbeit editor, but writes to Anmerkung, which the validation does not
        /// check.
        /// </summary>
        public ICommand OpenAnmerkungEditorCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("", "Anmerkung", false, "Übernehmen",
                    null, null, "Abbrechen", null, true, false, "", false, "", null, true, Auftrag.Anmerkung, 200, "", -1, (string result) =>
                    {
                        using (SqliteDB db = new SqliteDB())
                        {
                            db.Attach(Auftrag);
                            Auftrag.Anmerkung = result;
                            db.SaveChanges();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Edits Terminanmerkung in a text popup with a maximum length argument of 30, and saves it
        /// after attaching like the other editors.
        /// </summary>
        public ICommand OpenTerminanmerkungEntryCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("", "Terminanmerkung", false, "Übernehmen",
                    null, null, "Abbrechen", null, true, true, Auftrag.Terminanmerkung, false, "", (string result) =>
                    {
                        using (SqliteDB db = new SqliteDB())
                        {
                            db.Attach<KDAuftr>(Auftrag);
                            Auftrag.Terminanmerkung = result;
                            db.SaveChanges();
                        }
                    }, false, "", 200, "", 30);
                });
            }
        }

        /// <summary>
        /// Sets and saves the status chosen in the status popup; a status whose MobilUnsichtbar is
        /// non-zero also triggers a warning popup after saving.
        /// </summary>
        public ICommand OpenStatusPickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    StatusPickerPopup.ShowSingleSelection(Auftrag.Statusnummer, (KDStatus status) =>
                    {
                        using (SqliteDB db = new SqliteDB())
                        {
                            db.KDAuftraege.Attach(Auftrag);
                            Auftrag.Status = status;
                            db.SaveChanges();

                            if (Auftrag.Status.MobilUnsichtbar != 0)
                            {
                                Popup.Show("Sie haben einen Status gewählt, der über Solrira als \"mobil unsichtbar\" gekennzeichnet ist. Sobald der Auftrag angelegt wurde, können Sie über PrisaRo nicht mehr darauf zugreifen.");
                            }
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Assigns the first stored status whose text contains "offen" in any letter case, or null
        /// when none matches; the change is only announced to the view and is not saved here.
        /// </summary>
        public void AssignDefaultStatus()
        {
            using (SqliteDB db = new SqliteDB())
            {
                Auftrag.Status = db.KDStati.FirstOrDefault(x => x.Statustext.ToLower().Contains("offen"));
                NotifyPropertyChanged("Auftrag");
            }
        }

        /// <summary>
        /// Looks up the first priority whose text contains "normal" in any letter case and applies
        /// its Nummer through ChangePropertyUserSide; nothing is saved to the database in this
        /// method.
        /// </summary>
        public void AssignDefaultPrioritaet()
        {
            using (SqliteDB db = new SqliteDB())
            {
                Prioritaet prioritaet = db.Prioritaeten.FirstOrDefault(x => x.Text.ToLower().Contains("normal"));

                Auftrag.ChangePropertyUserSide("PrioritaetNummer", prioritaet.Nummer);
                NotifyPropertyChanged("Auftrag");
            }
        }

        /// <summary>
        /// Looks up the typed Anlagennummer through DeviceProvider. When the Anlage has a Standort
        /// address, it becomes the selected Anlage and AdrBau, its Rechnungsadresse goes through
        /// ChangeBillingAddress, everything is saved, and any popup from that check is shown
        /// afterwards. An empty number, a lookup error or a missing address each show a message and
        /// change nothing.
        /// </summary>
        public ICommand FetchAnlageDataByDeviceIdCommand
        {
            get
            {
                return new Command(async() =>
                {
                    if (string.IsNullOrEmpty(DeviceId))
                    {
                        Popup.Show("Geben Sie eine Anlagennummer ein.");
                    }
                    else
                    {
                        DeviceProvider deviceProvider = new DeviceProvider(DeviceId);
                        await deviceProvider.GetFromDbAndUpdateFromSolrira();

                        if (!string.IsNullOrEmpty(deviceProvider.ErrorMessage))
                        {
                            Popup.Show(deviceProvider.ErrorMessage);
                        }
                        else
                        {
                            #region Is there a standort address
                            if (deviceProvider.Anlage.StandortAdr is null)
                            #endregion
                            {
                                Popup.Show("Zu der Anlage mit Anlagennummer '" + DeviceId +
                                    "' konnte keine Adresse gefunden werden.");
                            }
                            else
                            {
                                #region Set data
                                using (SqliteDB db = new SqliteDB())
                                {
                                    // Attached before SelectAnlage and the address assignments so
                                    // SaveChanges stores all of them together.
                                    db.KDAuftraege.Attach(Auftrag);
                                    SelectAnlage(deviceProvider.Anlage);
                                    Auftrag.AdrBau = deviceProvider.Anlage.StandortAdr;

                                    PopupPage billingAddressPopup = null;

                                    // Without a Rechnungsadresse on the Anlage, the order keeps
                                    // its current billing address.
                                    if (deviceProvider.Anlage.RechnungAdr != null)
                                    {
                                        billingAddressPopup = await ChangeBillingAddress(deviceProvider.Anlage.RechnungAdr);
                                    }

                                    db.SaveChanges();
                                    await Popup.EndLoadingOnMainThreadAsync();

                                    // Shown only after the save, so the notice appears once the
                                    // new addresses are stored.
                                    billingAddressPopup?.Show();
                                }

                            }

                            #endregion
                        }
                    }
                });
            }
        }

        #region Zweigstelle

        /// <summary>
        /// Sets which address the selection page is for: the parameter "RechnungsAdresse" selects
        /// the billing address, and any other value, including null, selects the location address.
        /// This view model is passed as the selection target.
        /// </summary>
        public ICommand OpenAdresseAuswahlCommand
        {
            get
            {
                return new Command(async (object parameter) =>
                {
                    if ((string)parameter == "RechnungsAdresse")
                    {
                        SelectingBauAdresse = false;
                        SelectingRechnungsAdresse = true;
                    }
                    else
                    {
                        SelectingBauAdresse = true;
                        SelectingRechnungsAdresse = false;
                    }
                    await ModulePage.PushAsync(new AdresseAuswahlPage(this, PageTitle, this));
                });
            }
        }

        /// <summary>
        /// Receives the address picked on the selection page. For the billing address, it runs the
        /// overdue check and saves. For the location address, it sets AdrBau and drops an Anlage
        /// standing elsewhere. It then takes the address's own billing address as the new AdrRg, or
        /// the address itself when it has none. In both cases any returned popup is shown after the
        /// save.
        /// </summary>
        public async void SelectAdresse(Adresse adresse)
        {
            using (SqliteDB db = new SqliteDB())
            {
                db.Attach(Auftrag);

                if (SelectingRechnungsAdresse)
                {
                    var billingAddressPopup = await ChangeBillingAddress(adresse);
                    db.SaveChanges();

                    billingAddressPopup?.Show();
                }
                else if (SelectingBauAdresse)
                {
                    Auftrag.AdrBau = adresse;

                    if (Auftrag.Anlage is not null)
                    {
                        // Example: an Anlage whose StandortAdr has LabelId 12 is removed when the
                        // new address has LabelId 15; a null StandortAdr also differs and removes
                        // the Anlage.
                        if (Auftrag.Anlage.StandortAdr?.LabelId != adresse.LabelId)
                        {
                            SelectAnlage(null);
                        }
                    }

                    PopupPage billingAddressPopup;

                    // A LabelId of 0 is taken to mean this address has no billing address of its
                    // own; adresse.AdrRg itself must not be null here.
                    if (adresse.AdrRg.LabelId == 0) // Noch keine Rechnungsadresse ausgewählt
                    {
                        billingAddressPopup = await ChangeBillingAddress(adresse);
                    }
                    else
                    {
                        billingAddressPopup = await ChangeBillingAddress(adresse.AdrRg);
                    }

                    db.SaveChanges();

                    billingAddressPopup?.Show();
                }
            }

        }

        /// <summary>
        /// Sets AdrRg to the given address on every return path and returns a popup to show, or
        /// null. The overdue check runs only when the ShowOpWarnung feature is set and the address
        /// differs by LabelId from the current billing address. A failed lookup still assigns the
        /// address and returns a popup carrying the error. A positive OverduePaymentAmount returns
        /// a popup with the amount, and callers show it themselves after saving.
        /// </summary>
        private async Task<PopupPage> ChangeBillingAddress(Adresse newBillingAddress)
        {
            if (!KundendienstFeatures.ShowOpWarnung.IsSet())
            {
                Auftrag.AdrRg = newBillingAddress;

                return null;
            }

            // Choosing the same billing address again skips the server request; a null AdrRg
            // always goes on to the check.
            if (Auftrag.AdrRg != null && Auftrag.AdrRg.LabelId == newBillingAddress.LabelId)
            {
                Auftrag.AdrRg = newBillingAddress;
                return null;
            }

            AdresseDetailsModel adresseDetailsModel = new AdresseDetailsModel(PageTitle);
            AdresseDetailsModel.AdresseDetailsParameters adresseDetailsParameters = new AdresseDetailsModel.AdresseDetailsParameters
            {
                AdrRgLabelId = newBillingAddress.LabelId
            };

            string errorMessage = await adresseDetailsModel.Update(adresseDetailsParameters);
            if (errorMessage != "")
            {
                Auftrag.AdrRg = newBillingAddress;

                return new PopupPage("Beim Versuch herauszufinden, ob zu der gewählten Rechnungsadresse noch überfällige offene Rechnungen bestehen, ist folgender Fehler aufgetreten: " + errorMessage);
            }

            PopupPage billingAddressPopup = null;

            // Example: an amount of 1234.5 is written as "1.234,50" by the "N" format in German
            // culture; zero, or a missing Adresse, gives no popup.
            if (adresseDetailsModel?.Adresse?.OverduePaymentAmount > 0)
            {
                var message = $"Für die Rechnungsadresse {newBillingAddress.Suchwort} gibt es überfällige offene Rechnungen in Höhe von: {adresseDetailsModel.Adresse.OverduePaymentAmount.ToString("N", CultureInfo.GetCultureInfo("de-DE"))} €";

                billingAddressPopup = new PopupPage(message, "Offene Rechnungen");
            }

            Auftrag.AdrRg = newBillingAddress;

            return billingAddressPopup;
        }

        #endregion

        #region Anlagen

        /// <summary>
        /// Sets or clears the order's Anlage and the flags that depend on it. Null clears the
        /// Anlage and DeviceId and disables Karteikarte, Wartungstermine and Logbuch. Otherwise
        /// DeviceId is copied from the Anlage, and each flag is true only when its data is present.
        /// Nothing is saved here; DeleteDeviceCommand, FetchAnlageDataByDeviceIdCommand and
        /// SelectAdresse call it inside an attached context.
        /// </summary>
        public void SelectAnlage(Anlage anlage)
        {
            if (anlage == null)
            {
                DeviceId = "";
                Auftrag.Anlage = null;

                IsKarteikarteEnabled = false;
                IsWartungstermineEnabled = false;
                IsLogbuchEnabled = false;
            }
            else
            {
                Auftrag.Anlage = anlage;
                DeviceId = Auftrag.Anlage.DeviceId;

                IsKarteikarteEnabled = anlage.Karteikarte != null && anlage.Karteikarte.Eintraege.Count > 0;
                IsWartungstermineEnabled = anlage.WartungstermineList != null && anlage.WartungstermineList.Count > 0;
                // Logbuch needs a Karteikarte as well as at least one log entry.
                IsLogbuchEnabled = anlage.Karteikarte != null && anlage.AnzLogEintraege > 0;

                // The sidebar indicator follows only the Karteikarte flag, and it keeps its last
                // value when the Anlage is cleared.
                IsSidebarButtonIndicatorVisible = IsKarteikarteEnabled;
            }
        }

        #endregion

        #region AddAddress
        /// <summary>
        /// Stores the created address as a JSON string on the order instead of assigning it as
        /// AdrBau or AdrRg; nothing is saved to the database here.
        /// </summary>
        public void CreateAddress(Adresse adresse)
        {
            Auftrag.CallOutAddressJsonString = System.Text.Json.JsonSerializer.Serialize(adresse);
        }
        #endregion

        #region Validate Order Entry
        /// <summary>
        /// Returns a message for the first missing or too short entry, or an empty string when the
        /// order is complete. Checks run in this order: date window, location address, billing
        /// address and Arbeit text. Then comes Anrufer when AnruferMindestlaenge is positive, and
        /// the Fremdnummer fields only when AreFremdnummernEditable is true.
        /// </summary>
        string GetUnfinishedMessage()
        {
            if (Auftrag.Termineingrenzung is null)
                return "Sie haben noch keinen Termin ausgewählt.";
            else if (Auftrag.AdrBau is null)
                return "Sie haben noch keinen Einsatzort erfasst.";
            else if (Auftrag.AdrRg is null)
                return "Sie haben noch keine Rechnungsadresse erfasst.";
            else if (string.IsNullOrEmpty(Auftrag.Auftragtext))
                return "Sie haben noch keinen Arbeitstext erfasst.";

            // Example: with AnruferMindestlaenge 3, an Anrufer of "Al" returns the minimum-length
            // message naming 3; with 0, no Anrufer is required.
            if (KDZusatzfelder.AnruferMindestlaenge > 0)
            {
                if (string.IsNullOrEmpty(Auftrag.Anrufer))
                    return "Sie haben noch keinen Anrufer erfasst.";
                else if (Auftrag.Anrufer.Length < KDZusatzfelder.AnruferMindestlaenge)
                    return "Der Anrufer erfordert die Eingabe von mindestens " + KDZusatzfelder.AnruferMindestlaenge + " Zeichen.";
            }

            if (!AreFremdnummernEditable)
                return "";

            // Each Fremdnummer check follows the Anrufer pattern and uses the configured label in
            // its message.
            if (KDZusatzfelder.Fremdnummer1Mindestlaenge > 0)
            {
                if (string.IsNullOrEmpty(Auftrag.Fremdnummer1))
                    return KDZusatzfelder.Fremdnummer1Bezeichner + " ist noch nicht erfasst.";
                else if (Auftrag.Fremdnummer1.Length < KDZusatzfelder.Fremdnummer1Mindestlaenge)
                    return KDZusatzfelder.Fremdnummer1Bezeichner + " erfordert die Eingabe von mindestens " +
                        KDZusatzfelder.Fremdnummer1Mindestlaenge + " Zeichen.";
            }

            if (KDZusatzfelder.Fremdnummer2Mindestlaenge > 0)
            {
                if (string.IsNullOrEmpty(Auftrag.Fremdnummer2))
                    return KDZusatzfelder.Fremdnummer2Bezeichner + " ist noch nicht erfasst.";
                else if (Auftrag.Fremdnummer2.Length < KDZusatzfelder.Fremdnummer2Mindestlaenge)
                    return KDZusatzfelder.Fremdnummer2Bezeichner + " erfordert die Eingabe von mindestens " +
                        KDZusatzfelder.Fremdnummer2Mindestlaenge + " Zeichen.";
            }

            if (KDZusatzfelder.Fremdnummer3Mindestlaenge > 0)
            {
                if (string.IsNullOrEmpty(Auftrag.Fremdnummer3))
                    return KDZusatzfelder.Fremdnummer3Bezeichner + " ist noch nicht erfasst.";
                else if (Auftrag.Fremdnummer3.Length < KDZusatzfelder.Fremdnummer3Mindestlaenge)
                    return KDZusatzfelder.Fremdnummer3Bezeichner + " erfordert die Eingabe von mindestens " +
                        KDZusatzfelder.Fremdnummer3Mindestlaenge + " Zeichen.";
            }

            // An empty string means no gaps; FinishPressedCommand tests it with IsNullOrEmpty.
            return "";
        }
        #endregion
    }
}
