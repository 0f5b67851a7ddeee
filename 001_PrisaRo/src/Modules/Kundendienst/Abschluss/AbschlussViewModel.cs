/*
 * Drives the completion step of a service order (KDAuftr): it decides whether follow-up work is
 * required, links an optional follow-up order found through its MainOrderLabelId, and writes every
 * user change to SQLite at once. The main order in Auftrag is attached to a new SqliteDB context
 * for each save. Any change to the checkbox or to FollowUpOrder is followed by
 * SetAndSaveUploadStatus, then GetIsBueroinfoMissing, then GetFollowUpOrderText, in that order.
 * The Büroinfo check reads the status that was just saved, and the label text reads the checkbox
 * and the follow-up. Closing validates the order, marks it uploadable, optionally uploads it
 * through OrderUploader, then pops the pages and may show the time-clock popup.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Modules.Kundendienst.Ansicht;
using PrisaRo.Modules.KDEdit;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;



namespace PrisaRo.Modules.Kundendienst.Abschluss
{
    /// <summary>
    /// Implements IKDEditDelegate so the follow-up edit page opened by
    /// AddOrShowFollowUpOrderCommand can hand its result back through OnEditFinished.
    /// </summary>
    public class AbschlussViewModel : ModulePageViewModel, IKDEditDelegate
    {
        public IAbschlussOverlayDelegate AbschlussOverlayDelegate { get; set; }

        /// <summary>
        /// Optional and null by default; it is only passed on to OrderUploader when closing.
        /// </summary>
        private KDAuftraegeDelegate KdAuftraegeDelegate { get; set; }

        /// <summary>
        /// Set after every successful save and never reset, so NavigateBack shows its information
        /// popup once anything has been stored on this page.
        /// </summary>
        private bool hasChanges;

        private string _FollowUpOrderText;

        /// <summary>
        /// Lazily computed and cached; a null backing field means it has not been computed yet.
        /// Callers refresh it by assigning GetFollowUpOrderText() so the binding is notified.
        /// </summary>
        public string FollowUpOrderText
        {
            get
            {
                if (_FollowUpOrderText == null)
                {
                    _FollowUpOrderText = GetFollowUpOrderText();
                }

                return _FollowUpOrderText;
            }

            private set
            {
                _FollowUpOrderText = value;

                NotifyPropertyChanged(nameof(FollowUpOrderText));
            }
        }

        /// <summary>
        /// Checks run in priority order. Unchecked wins over everything, then a missing follow-up,
        /// then an incomplete entry, then LabelId and Auftrnr. For example, checked with a
        /// follow-up whose LabelId is 7 and Auftrnr is empty gives "Folgeauftrag hochgeladen".
        /// LabelId 0 with a complete entry gives "Folgeauftrag vorhanden".
        /// </summary>
        private string GetFollowUpOrderText()
        {
            if (!IsFollowUpWorkRequiredChecked)
            {
                return "Kein Folgeauftrag hinterlegt";
            }

            if (FollowUpOrder == null)
            {
                return "Folgeauftrag hinterlegen";
            }
            else if (FollowUpOrder.IsOrderEntryIncomplete)
            {
                return "Unfertiger Folgeauftrag";
            }
            else
            {
                if (FollowUpOrder.LabelId > 0)
                {
                    if (!String.IsNullOrEmpty(FollowUpOrder.Auftrnr))
                    {
                        return "Folgeauftrag: " + FollowUpOrder.Auftrnr;
                    }

                    return "Folgeauftrag hochgeladen";
                }

                return "Folgeauftrag vorhanden";
            }
        }

        private bool _IsFollowUpWorkRequiredChecked;

        /// <summary>
        /// The setter only notifies the UI and does not persist anything. Every caller that changes
        /// it must also call SetAndSaveUploadStatus so AbschlussStatus matches.
        /// </summary>
        public bool IsFollowUpWorkRequiredChecked
        {
            get
            {
                return _IsFollowUpWorkRequiredChecked;
            }

            set
            {
                _IsFollowUpWorkRequiredChecked = value;
                NotifyPropertyChanged(nameof(IsFollowUpWorkRequiredChecked));
            }
        }

        /// <summary>
        /// The checkbox stays enabled while there is no follow-up, or while the follow-up's LabelId
        /// is still 0.
        /// </summary>
        public bool IsFollowUpWorkRequiredCheckboxEnabled
        {
            get
            {
                if (FollowUpOrder == null)
                {
                    return true;
                }

                return FollowUpOrder.LabelId == 0;
            }
        }

        /// <summary>
        /// Each get returns a new Command. Unchecking while a follow-up exists is blocked if that
        /// follow-up's upload is Done or Failed; otherwise the user must confirm its deletion.
        /// Checking, or unchecking with no follow-up, falls through to the plain toggle below.
        /// </summary>
        public ICommand ToggleFollowUpWorkRequiredCommand
        {
            get
            {
                return new Command(() =>
                {
                    if (IsFollowUpWorkRequiredChecked) //Vorherige Zustand
                    {
                        if (FollowUpOrder != null)
                        {
                            if (FollowUpOrder.UploadStatus == OrderUploadStatus.Done)
                            {
                                Popup.Show("Die erforderlichen Folgearbeiten können nicht mehr abgewählt werden, da bereits ein Folgeauftrag hochgeladen wurde.", "Folgearbeiten unveränderbar", false, "Ok");

                                return;
                            }
                            else if (FollowUpOrder.UploadStatus == OrderUploadStatus.Failed)
                            {
                                Popup.Show("Die erforderlichen Folgearbeiten können nicht mehr abgewählt werden, da der hinterlegte Folgeauftrag nicht verändert werden kann.", "Folgearbeiten unveränderbar", false, "Ok");

                                return;
                            }
                            else
                            {
                                // Popup.Show returns immediately, so this command returns before
                                // the user answers. The state changes only happen inside the
                                // confirm callback, and "Abbrechen" leaves everything unchanged.
                                Popup.Show("Sie sind dabei die erforderlichen Folgearbeiten abzuwählen, obwohl Sie bereits einen Folgeauftrag angelegt haben. Wollen Sie den Folgeauftrag löschen und fortfahren?", "Folgeauftrag löschen?", false, "Ja", null, () =>
                                {
                                    // The stored follow-up is deleted by its Id before the
                                    // reference is cleared, because FollowUpOrder.Id is no longer
                                    // reachable afterwards.
                                    KDAuftr.DeleteAuftrag(FollowUpOrder.Id);

                                    FollowUpOrder = null;
                                    IsFollowUpWorkRequiredChecked = false;

                                    SetAndSaveUploadStatus();

                                    IsBueroinfoMissing = GetIsBueroinfoMissing();

                                    FollowUpOrderText = GetFollowUpOrderText();
                                }, "Abbrechen");

                                return;
                            }
                        }
                    }

                    // Only reached when no confirmation is needed; the toggled value decides which
                    // status SetAndSaveUploadStatus writes.
                    IsFollowUpWorkRequiredChecked = !IsFollowUpWorkRequiredChecked;

                    SetAndSaveUploadStatus();
                    IsBueroinfoMissing = GetIsBueroinfoMissing();

                    FollowUpOrderText = GetFollowUpOrderText();
                });
            }
        }

        /// <summary>
        /// Unlike unchecking, this deletes the follow-up but leaves the checkbox checked. The
        /// status then becomes Folgearbeiten, and a Büroinfo may be required again before closing.
        /// </summary>
        public ICommand FolgeauftragLoeschenCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("Soll der Folgeauftrag gelöscht werden?", "Folgeauftrag löschen", false, "Ja", null, () =>
                    {
                        // Re-checked inside the callback because FollowUpOrder may have changed
                        // between showing the popup and the user confirming.
                        if (FollowUpOrder != null)
                        {
                            KDAuftr.DeleteAuftrag(FollowUpOrder.Id);

                            FollowUpOrder = null;
                            SetAndSaveUploadStatus();

                            IsBueroinfoMissing = GetIsBueroinfoMissing();

                            FollowUpOrderText = GetFollowUpOrderText();
                        }
                    }, "Abbrechen");
                });
            }
        }

        /// <summary>
        /// Maps the page state to AbschlussStatus: unchecked gives Erledigt, and checked without a
        /// follow-up gives Folgearbeiten. Checked with a follow-up gives FolgeauftragAngelegt only
        /// when the label version requirement is met, and otherwise Erledigt. Auftrag is attached
        /// before it is modified so the context tracks and saves the change.
        /// </summary>
        private void SetAndSaveUploadStatus()
        {
            using (var dbContext = new SqliteDB())
            {
                dbContext.Attach(Auftrag);
                if (!IsFollowUpWorkRequiredChecked)
                {
                    Auftrag.AbschlussStatus = KDAuftr.AbschlussStati.Erledigt;
                }
                else if (FollowUpOrder != null)
                {
                    if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2024, 3, 12)))
                    {
                        Auftrag.AbschlussStatus = KDAuftr.AbschlussStati.FolgeauftragAngelegt;
                    }
                    else
                    {
                        Auftrag.AbschlussStatus = KDAuftr.AbschlussStati.Erledigt;
                    }
                }
                else
                {
                    Auftrag.AbschlussStatus = KDAuftr.AbschlussStati.Folgearbeiten;
                }

                dbContext.SaveChanges();
                hasChanges = true;
            }
        }

        /// <summary>
        /// Follow-up controls are hidden whenever the global feature KeineFolgeauftraege is set.
        /// </summary>
        public bool IsFolgearbeitenVisible
        {
            get
            {
                return !Feature.GlobalFeatures.KeineFolgeauftraege.IsSet();
            }
        }

        /// <summary>
        /// Cached like FollowUpOrderText; the nullable backing field distinguishes "not computed
        /// yet" from false.
        /// </summary>
        public bool IsBueroinfoMissing
        {
            get
            {
                if (_IsBueroinfoMissing == null)
                {
                    _IsBueroinfoMissing = GetIsBueroinfoMissing();
                }

                return (bool)_IsBueroinfoMissing;
            }
            private set
            {
                _IsBueroinfoMissing = value;

                NotifyPropertyChanged(nameof(IsBueroinfoMissing));
            }
        }

        private bool? _IsBueroinfoMissing;

        /// <summary>
        /// Only the Folgearbeiten status demands a Büroinfo; Erledigt and FolgeauftragAngelegt
        /// never do. It reads the persisted status, so it must be called after
        /// SetAndSaveUploadStatus.
        /// </summary>
        private bool GetIsBueroinfoMissing()
        {
            return Auftrag.AbschlussStatus == KDAuftr.AbschlussStati.Folgearbeiten && String.IsNullOrEmpty(Auftrag.Bueroinfo);
        }

        /// <summary>
        /// Filled once in the constructor from the application resource of the same name.
        /// </summary>
        public Xamarin.Forms.Color BorderColorInteractiveFrame { get; protected set; }

        public BorderedEntry KundenEmailBorderedEntry { get; set; }

        private KDAuftr _Auftrag;

        /// <summary>
        /// The same instance is attached to each new SqliteDB context, so edits to it from any
        /// command are saved to the same row.
        /// </summary>
        public KDAuftr Auftrag
        {
            get
            {
                return _Auftrag;
            }
            protected set
            {
                _Auftrag = value;
            }
        }

        private KDAuftr _FollowUpOrder;

        /// <summary>
        /// Null when the main order has no follow-up. It is loaded in the constructor and replaced
        /// by OnEditFinished or cleared by the delete paths.
        /// </summary>
        public KDAuftr FollowUpOrder
        {
            get
            {
                return _FollowUpOrder;
            }
            set
            {
                _FollowUpOrder = value;

                NotifyPropertyChanged(nameof(FollowUpOrder));
            }
        }

        private bool _UploadOrderOnCompletion;

        /// <summary>
        /// Set to true in the constructor; when false, CloseOrderCommand closes the order without
        /// trying to upload.
        /// </summary>
        public bool UploadOrderOnCompletion
        {
            get
            {
                return _UploadOrderOnCompletion;
            }
            set
            {
                _UploadOrderOnCompletion = value;
                
                NotifyPropertyChanged(nameof(UploadOrderOnCompletion));
            }
        }

        /// <summary>
        /// Evaluated once when the view model is created. The stored setting must parse as an
        /// integer, because int.Parse throws otherwise.
        /// </summary>
        public bool IsUserLoggedInOnMultipleDevice
        {
            get;
        } = int.Parse(Einstellung.Lesen(Einstellung.Keys.NumberLoggedInDevices)) > 1;

        /// <summary>
        /// Requires both the label version check and the CreateFollowUpOrders feature flag, and is
        /// evaluated once at construction.
        /// </summary>
        public bool IsCreatingFollowUpOrdersInAppPossible
        {
            get;
        } = LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 12, 13)) && PrisaRo.Models.Feature.KundendienstFeatures.CreateFollowUpOrders.IsSet();

        /// <summary>
        /// Order matters here: the follow-up is looked up first, then an Offen status is persisted
        /// as Erledigt, then the checkbox is derived from the status. Example: with status Offen
        /// and no follow-up, Erledigt is saved, the checkbox is false and the text becomes "Kein
        /// Folgeauftrag hinterlegt".
        /// </summary>
        public AbschlussViewModel(IAbschlussOverlayDelegate abschlussOverlayDelegate, KDAuftr auftrag, KDAuftraegeDelegate kdAuftraegeDelegate = null) : base("Abschluss")
        {
            NavigateBackCommand = new Command(NavigateBack);

            KdAuftraegeDelegate = kdAuftraegeDelegate;

            Auftrag = auftrag;

            using (var dbContext = new SqliteDB())
            {
                // Matches on the main order's LabelId; if several orders match, only the first one
                // found is used.
                FollowUpOrder = dbContext.KDAuftraege.FirstOrDefault(o => o.MainOrderLabelId == Auftrag.LabelId);

                if (Auftrag.AbschlussStatus == KDAuftr.AbschlussStati.Offen)
                {
                    dbContext.Attach(Auftrag);
                    Auftrag.AbschlussStatus = KDAuftr.AbschlussStati.Erledigt; //Default
                    dbContext.SaveChanges();
                }
            }

            IsFollowUpWorkRequiredChecked = Auftrag.AbschlussStatus == KDAuftr.AbschlussStati.Folgearbeiten || FollowUpOrder != null; //Filtert alle anderen KDAuftr.AbschlussStati heraus, unter Anderem Erledigt

            FollowUpOrderText = GetFollowUpOrderText();

            UploadOrderOnCompletion = true;

            // The colour comes from the application resource dictionary at runtime rather than
            // from a constant.
            Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out var borderColorInteractiveFrame);
            BorderColorInteractiveFrame = (Color)borderColorInteractiveFrame;

            AbschlussOverlayDelegate = abschlussOverlayDelegate;
        }

        /// <summary>
        /// Three checks run in turn, and each stops the command with a popup: customer email,
        /// Büroinfo, and an incomplete follow-up. Only after all three pass is the order marked
        /// uploadable and then left or uploaded.
        /// </summary>
        public ICommand CloseOrderCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // KundenEmailSenden above 0 means a report should go to the customer, so an
                    // empty address blocks closing.
                    if (Auftrag.KundenEmailSenden > 0 && String.IsNullOrEmpty(Auftrag.KundenEmail))
                    {
                        Popup.Show("Um einen Bericht an den Kunden zu senden, geben Sie eine E-Mail-Adresse ein.", "E-Mail fehlt", false, "Ok");

                        return;
                    }

                    if (IsBueroinfoMissing)
                    {
                        Popup.Show("Formulieren Sie eine Büroinfo zu den erforderlichen Folgearbeiten.", "Büroinfo fehlt", false, "Ok");

                        return;
                    }

                    if (FollowUpOrder != null && FollowUpOrder.IsOrderEntryIncomplete)
                    {
                        Popup.Show("Die Erfassung des Folgeauftrages ist unvollständig.", "Unfertiger Folgeauftrag", false, "Ok");
                        return;
                    }

                    // IsHochladbar is persisted before any upload attempt, so an order closed
                    // offline, without upload, or after an upload error stays marked for a later
                    // upload.
                    using (var dbContext = new SqliteDB())
                    {
                        dbContext.Attach(Auftrag);
                        Auftrag.IsHochladbar = 1;
                        dbContext.SaveChanges();
                    }

                    if (!UploadOrderOnCompletion)
                    {
                        await LeaveOrder(async () =>
                        {
                            await ShowStempeluhrIfNeeded();
                        });

                        return;
                    }
                    else if (!DependencyService.Get<ConnectionStatus>().IsConnected())
                    {
                        Popup.Show("Sie sind offline. Der Auftrag wurde abgeschlossen aber nicht hochgeladen. Sie können den Auftrag zu einem späteren Zeitpunkt aus dem Hauptmenü hochladen.", "Offline", false, "Ok", null, async () =>
                        {
                            await LeaveOrder(async () =>
                            {
                                await ShowStempeluhrIfNeeded();
                            });
                        }, "", null, false);

                        return;
                    }

                    // Uploads the main order together with its follow-up, which may be null. An
                    // empty or null error string means success.
                    OrderUploader orderUploader = new OrderUploader(Auftrag, FollowUpOrder, KdAuftraegeDelegate);

                    string error = await orderUploader.Upload();

                    if (!String.IsNullOrEmpty(error))
                    {
                        // After an upload error the error text is shown, and the page is still
                        // left once the popup is dismissed; the order keeps IsHochladbar set.
                        Popup.Show(error, "", false, "Ok", null, async () =>
                        {
                            await LeaveOrder(async () =>
                            {
                                await ShowStempeluhrIfNeeded();
                            });
                        }, "", null, false);

                        return;
                    }

                    await LeaveOrder(async () =>
                    {
                        await ShowStempeluhrIfNeeded();
                    });
                });
            }
        }

        /// <summary>
        /// Pops the pages with PopAsync(true, 3) before running taskAfterLeave. Because
        /// taskAfterLeave is an Action, the async lambdas passed by callers run without being
        /// awaited here.
        /// </summary>
        private async Task LeaveOrder(Action taskAfterLeave)
        {
            await ModulePage.PopAsync(true, 3);

            taskAfterLeave.Invoke();
        }
        /// <summary>
        /// The popup appears only if the Stempeluhr feature is on, the suppression setting is not
        /// "1", and the order-or-project-work setting is "1". It waits 300 ms before showing.
        /// </summary>
        private async Task ShowStempeluhrIfNeeded()
        {
            if (PrisaRo.Models.Feature.Stempeluhr && Einstellung.Lesen(Einstellung.Keys.StempeluhrPopupUnterdruecken) != "1" && Einstellung.Lesen(Einstellung.Keys.StempeluhrAuftragsOderProjektArbeitMoeglich) == "1")
            {
                await Task.Delay(300);

                await StempeluhrPopup.Show(true);
            }
        }

        /// <summary>
        /// Opens an input popup prefilled with the current address. A null result is stored as an
        /// empty string, so this command never writes null to KundenEmail.
        /// </summary>
        public ICommand EnterCustomerEmailCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("", "", false, "Ok", null, null, "", null, true, true, Auftrag.KundenEmail, false, "E-Mail-Adresse", (string result) =>
                    {
                        if (result == null)
                        {
                            result = "";
                        }

                        using (var dbContext = new SqliteDB())
                        {
                            dbContext.Attach(Auftrag);
                            Auftrag.KundenEmail = result;
                            dbContext.SaveChanges();
                            hasChanges = true;
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Flips between 1 and 0; any stored value other than 1 becomes 1. The change is persisted
        /// immediately.
        /// </summary>
        public ICommand ToggleEmailToCustomerCheckboxCommand
        {
            get
            {
                return new Command(() =>
                {
                    using (var dbContext = new SqliteDB())
                    {
                        dbContext.Attach(Auftrag);

                        if (Auftrag.KundenEmailSenden == 1)
                        {
                            Auftrag.KundenEmailSenden = 0;
                        }
                        else
                        {
                            Auftrag.KundenEmailSenden = 1;
                        }

                        dbContext.SaveChanges();
                        hasChanges = true;
                    }
                });
            }
        }

        /// <summary>
        /// Opens a text popup prefilled with the current Büroinfo and saves the result. It then
        /// re-evaluates IsBueroinfoMissing, so the close check sees the new text.
        /// </summary>
        public ICommand EditBueroinfoCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show("", "Büroinfo", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, "", null, true, Auftrag.Bueroinfo, 200, "", -1, (string result) =>
                    {
                        using (SqliteDB dbContext = new SqliteDB())
                        {
                            dbContext.Attach(Auftrag);
                            Auftrag.Bueroinfo = result;
                            dbContext.SaveChanges();
                            hasChanges = true;
                        }

                        IsBueroinfoMissing = GetIsBueroinfoMissing();
                    }, true);
                });
            }
        }

        /// <summary>
        /// With no follow-up, the editor opens for a new order. If the follow-up has a LabelId or
        /// its upload status is no longer Outstanding, it opens in KDAnsichtPage instead of the
        /// editor. Otherwise the existing follow-up reopens in the editor with this view model as
        /// its delegate.
        /// </summary>
        public ICommand AddOrShowFollowUpOrderCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (FollowUpOrder == null)
                    {
                        await ModulePage.PushAsync(KDEditPage.CreateEditPageFromNewOrder(PageTitle, Auftrag, this));
                    }
                    else if (FollowUpOrder.LabelId > 0 || FollowUpOrder.UploadStatus != OrderUploadStatus.Outstanding)
                    {
                        await ModulePage.PushAsync(new KDAnsichtPage(PageTitle, FollowUpOrder, true, null, true));
                    }
                    else
                    {
                        await ModulePage.PushAsync(KDEditPage.CreateEditPageFromExistingOrder(PageTitle, FollowUpOrder, this, false));
                    }
                });
            }
        }

        /// <summary>
        /// Called back by the edit page with the saved follow-up. It runs the same status, Büroinfo
        /// and text refresh sequence as the toggle and delete commands.
        /// </summary>
        public void OnEditFinished(KDAuftr order)
        {
            FollowUpOrder = order;

            SetAndSaveUploadStatus();
            IsBueroinfoMissing = GetIsBueroinfoMissing();
            FollowUpOrderText = GetFollowUpOrderText();
        }

        /// <summary>
        /// Pops immediately when nothing was saved. Otherwise it first tells the user that the
        /// page's data is stored, and pops only when the popup is confirmed.
        /// </summary>
        public async void NavigateBack()
        {
            if (!hasChanges)
            {
                await ModulePage.PopAsync();
            }
            else
            {
                Popup.Show("Alle Informationen, die Sie auf der Abschluss-Seite hinterlegt haben, sind gespeichert.", "Zurück zur Ausführung", false, "Ok", null, async () =>
                {
                    await ModulePage.PopAsync();
                });
            }
        }
    }
}
