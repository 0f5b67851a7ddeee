/*
 * Backs the detail page of a single task (Aufgabe): it loads the task from the server as XML,
 * exposes its fields as bindable properties, lets the user edit them through picker and popup
 * overlays, and sends the result back in a save request. The constructor prepares an empty task,
 * which counts as new when the label id is 0. For an existing task, GetAufgabeFromSolrira then
 * fills it and finally snapshots a copy into OriginalAufgabe; the back and home actions compare
 * against that copy to decide whether to warn about unsaved changes. Editing rights depend on the
 * assigned employee or team and a feature flag, and derived flags such as calendar switch
 * visibility, time editing and the picker border color are re-raised whenever their inputs change.
 * FinishEditModeCommand validates date and times, uploads through UploadAufgabeToSolrira, then
 * pops the page and refreshes a calling documents model.
 */
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace PrisaRo.Modules.Aufgaben
{
    /// <summary>
    /// Implements IAdresseSelectable and IFarbeSelectable so address and color selection pages can
    /// hand the user's choice back through SelectAdresse and SelectFarbe.
    /// </summary>
    public class AufgabeDetailsViewModel : ModulePageViewModel, IAdresseSelectable, IFarbeSelectable
    {
        /// <summary>
        /// Model of the page that created this view model; after a successful save it is refreshed,
        /// but only when it is a DokumenteModel.
        /// </summary>
        BaseModel _BaseModel;

        /// <summary>
        /// Working copy the view binds to; picker callbacks and property setters write edits
        /// straight into it.
        /// </summary>
        public Models.Aufgabe Aufgabe { get; protected set; }
        
        /// <summary>
        /// Snapshot made with Copy at the very end of GetAufgabeFromSolrira; the back and home
        /// actions compare Aufgabe with it through Equals to detect unsaved edits.
        /// </summary>
        public Models.Aufgabe OriginalAufgabe { get; protected set; }

        /// <summary>
        /// Activity list filled from the load response and exposed to the view through
        /// Taetigkeitliste.
        /// </summary>
        List<Taetigkeit> Taetigkeiten { get; set; }

        /// <summary>
        /// Set before an address search is opened, so SelectAdresse knows to overwrite the main
        /// address; SelectAdresse clears it after copying.
        /// </summary>
        public bool SelectingAdresse { get; set; }

        /// <summary>
        /// Same as SelectingAdresse but for the object address; SelectAdresse checks the
        /// main-address flag first, so if both are set only the main address changes.
        /// </summary>
        public bool SelectingObjektAdresse { get; set; }

        /// <summary>
        /// True only when the constructor received label id 0.
        /// </summary>
        public bool IsNewAufgabe { get; set; }

        int _AnzahlFotos;

        /// <summary>
        /// Number of images stored on the server for this task, read from the anzbilder element; it
        /// feeds the "!" marker in FotosText.
        /// </summary>
        public int AnzahlFotos
        {
            get => _AnzahlFotos;
            set
            {
                _AnzahlFotos = value;
                NotifyPropertyChanged(nameof(AnzahlFotos));
            }
        }

        /// <summary>
        /// Created once in the constructor with the label id at that moment, so for a new task it
        /// holds id 0; the load updates its document count from anzdoks.
        /// </summary>
        public Dokumente.AufgabeDocumentCollector DocumentCollector { get; private set; }

        bool _IsEditingAllowed;

        /// <summary>
        /// The setter also raises change notifications for the three derived properties that read
        /// this flag, so their bindings refresh together with it.
        /// </summary>
        public bool IsEditingAllowed
        {
            get => _IsEditingAllowed;
            set
            {
                _IsEditingAllowed = value;
                NotifyPropertyChanged(nameof(IsEditingAllowed));
                NotifyPropertyChanged(nameof(FarbPickerBorderColor));
                NotifyPropertyChanged(nameof(IsKalendereintragSwitchVisible));
                NotifyPropertyChanged(nameof(IsTimeEditable));
            }
        }

        /// <summary>
        /// Uses the input-frame border color from app resources while editing is allowed and the
        /// display-frame border color otherwise.
        /// </summary>
        public Color FarbPickerBorderColor
        {
            get
            {
                if (IsEditingAllowed)
                {
                    return Tools.GetColorFromResources("BorderColorTextInputFrame");
                }

                return Tools.GetColorFromResources("BorderColorDisplayFrame");
            }
        }

        string _TextExtension;

        /// <summary>
        /// Extra text for an existing task; on save it is sent as the text field instead of
        /// Aufgabe.Text whenever the label id is not 0. A non-empty value counts as an unsaved
        /// change in the back and home actions.
        /// </summary>
        public string TextExtension
        {
            get => _TextExtension;
            set
            {
                _TextExtension = value;
                NotifyPropertyChanged(nameof(TextExtension));
            }
        }

        bool _KalendereintragErstellen;

        /// <summary>
        /// Sent as kalendereintrag 1 or 0 on save; it is switched off when the due date is cleared
        /// or a team is chosen as assignee.
        /// </summary>
        public bool KalendereintragErstellen
        {
            get => _KalendereintragErstellen;
            set
            {
                _KalendereintragErstellen = value;
                NotifyPropertyChanged(nameof(KalendereintragErstellen));
            }
        }

        bool _IsFaelligDatum;

        /// <summary>
        /// Mirrors whether the task has a due date; both the getter and the setter of FaelligDatum
        /// keep it in step.
        /// </summary>
        public bool IsFaelligDatum
        {
            get => _IsFaelligDatum;
            set
            {
                _IsFaelligDatum = value;
                NotifyPropertyChanged(nameof(IsFaelligDatum));
            }
        }

        /// <summary>
        /// True only when the task has no calendar entry yet (id 0), editing is allowed and the
        /// assignee is not a team. Example: an editable team task without an entry gives false
        /// because of the team check.
        /// </summary>
        public bool IsKalendereintragSwitchVisible => Aufgabe.KalendereintragLabelID == 0 && IsEditingAllowed && !(Aufgabe.PersonalOrTeam is Data.Team);

        /// <summary>
        /// Enabled only when the switch is visible and a due date exists; a hidden switch is always
        /// disabled.
        /// </summary>
        public bool IsKalenderSwitchEnabled => IsKalendereintragSwitchVisible ? FaelligDatum.HasValue : false;

        /// <summary>
        /// Depends on the calendar access feature flag alone, not on the task.
        /// </summary>
        public bool IsKalenderButtonVisible => KalenderFeatures.AccessKalender.IsSet();

        /// <summary>
        /// Reading has a side effect: the getter sets IsFaelligDatum, so every binding read keeps
        /// that flag matched to the model's date.
        /// </summary>
        public DateTime? FaelligDatum
        {
            get
            {
                IsFaelligDatum = Aufgabe.FaelligDatum.HasValue;

                return Aufgabe.FaelligDatum;
            }
            set
            {
                Aufgabe.FaelligDatum = value;
                IsFaelligDatum = value.HasValue;
                // Clearing the date also removes both times and the calendar entry request, since
                // FinishEditModeCommand rejects a calendar entry without date and times.
                if (value == null)
                {
                    VonZeit = null;
                    BisZeit = null;
                    KalendereintragErstellen = false;
                }
                else
                {
                    // When a date is set and neither time exists, both default to midnight so the
                    // save check requiring both times passes; existing times are kept when only
                    // the date changes.
                    if (VonZeit == null && BisZeit == null)
                    {
                        VonZeit = TimeSpan.Zero;
                        BisZeit = TimeSpan.Zero;
                    }
                }
                // Notifies the derived properties that read the due date, so the calendar switch
                // and time fields update with it.
                NotifyPropertyChanged(nameof(FaelligDatum));
                NotifyPropertyChanged(nameof(IsKalenderSwitchEnabled));
                NotifyPropertyChanged(nameof(IsTimeEditable));
            }
        }

        /// <summary>
        /// Times are editable only while editing is allowed and a due date is present.
        /// </summary>
        public bool IsTimeEditable => IsEditingAllowed ? Aufgabe.FaelligDatum.HasValue : false;

        public List<Taetigkeit> Taetigkeitliste
        {
            get { return Taetigkeiten; }
            set
            {
                Taetigkeiten = value;
                NotifyPropertyChanged(nameof(Taetigkeitliste));
            }
        }

        bool _TaetigkeitPickerShown;

        public bool TaetigkeitPickerShown
        {
            get => _TaetigkeitPickerShown;
            set
            {
                _TaetigkeitPickerShown = value;
                NotifyPropertyChanged(nameof(TaetigkeitPickerShown));
            }
        }

        /// <summary>
        /// Pass-through to the model with no ordering check of its own; the time picker commands
        /// keep the start no later than the end.
        /// </summary>
        public TimeSpan? VonZeit
        {
            get => Aufgabe.VonZeit;
            set
            {
                Aufgabe.VonZeit = value;
                NotifyPropertyChanged(nameof(VonZeit));
            }
        }

        public TimeSpan? BisZeit
        {
            get => Aufgabe.BisZeit;
            set
            {
                Aufgabe.BisZeit = value;
                NotifyPropertyChanged(nameof(BisZeit));
            }
        }

        IPersonalOrTeam _CurrentPersonOrTeam;

        public IPersonalOrTeam CurrentPersonOrTeam
        {
            get => _CurrentPersonOrTeam;
            set
            {
                _CurrentPersonOrTeam = value;
                NotifyPropertyChanged(nameof(CurrentPersonOrTeam));
            }
        }

        string _FotosText;

        /// <summary>
        /// Returns "!" when the task has photos and empty otherwise. While loading it always
        /// returns empty; otherwise the value is computed once and cached in _FotosText until the
        /// setter replaces it or the load resets it to null.
        /// </summary>
        public string FotosText
        {
            get
            {
                if (IsLoading)
                {
                    return string.Empty;
                }
                if (_FotosText == null)
                {
                    // With the new gallery, local images not yet fully uploaded also count.
                    // Example: 0 server photos and 2 pending local images give "!", while the
                    // legacy path would give empty.
                    if (IsNewGalleryFeatureSupported)
                    {
                        _FotosText = LocalImagesCount + AnzahlFotos > 0 ? "!" : string.Empty;
                    }
                    else
                    {
                        _FotosText = AnzahlFotos > 0 ? "!" : string.Empty;
                    }
                }

                return _FotosText;
            }
            set
            {
                _FotosText = value;
                NotifyPropertyChanged(nameof(FotosText));
            }
        }

        int? _LocalImagesCount;

        /// <summary>
        /// Lazily counts this task's local image files whose source is Aufgabe and whose upload is
        /// not Done; the count is cached until SetLocalImageCountValueToDefault clears it.
        /// </summary>
        public int LocalImagesCount
        {
            get
            {
                if (_LocalImagesCount == null)
                {
                    // Opens a short-lived database connection only on the first read after a
                    // reset; the using block disposes it once the count is taken.
                    using (var db = new Data.SqliteDB())
                    {
                        _LocalImagesCount = db.LocalFiles.Count(x => x.AufgabeLabelId == Aufgabe.LabelId && x.Type == MediaFileType.Image && x.UploadStatus != Data.FileUploadStatus.Done && x.EntityTypeSource == FileEntityType.Aufgabe);
                    }
                }

                return _LocalImagesCount.Value;
            }
        }

        string _ErfassInfo;

        /// <summary>
        /// Creator and creation date line, built by UpdateErfassInfo after a load.
        /// </summary>
        public string ErfassInfo
        {
            get => _ErfassInfo;
            set
            {
                _ErfassInfo = value;
                NotifyPropertyChanged(nameof(ErfassInfo));
            }
        }

      

        /// <summary>
        /// The base back command and home action are replaced with versions that check for unsaved
        /// changes before leaving.
        /// </summary>
        public AufgabeDetailsViewModel(int labelId, BaseModel baseModel) : base()
        {
            _BaseModel = baseModel;

            NavigateBackCommand = AufgabenDetailsNavigateBackCommand;

            HomebuttonAction = AufgabeHomebuttonAction;

            IsNewAufgabe = false;

            Aufgabe = new Models.Aufgabe();

            Aufgabe.LabelId = labelId;

            // Label id 0 means a new task: it is assigned to the current user and edit rights are
            // computed right away; for an existing task SetIsEditingAllowed runs at the end of
            // GetAufgabeFromSolrira instead.
            if (labelId == 0)
            {
                PageTitle = "Neue Aufgabe";
                IsNewAufgabe = true;
                CurrentPersonOrTeam = Data.Personal.GetPersonalByLabelId(Data.Personal.AktuelleMonteurIdentNr);
                // The cast expects the personal lookup to return a Data.Personal, since a new task
                // always starts with a person as assignee.
                Aufgabe.SetPersonal((Data.Personal)CurrentPersonOrTeam);
                SetIsEditingAllowed();
            }
            else
            {
                PageTitle = "Aufgabe";
            }

            // Built after LabelId is assigned so the collector receives the task's id, which is 0
            // for a new task.
            DocumentCollector = new Dokumente.AufgabeDocumentCollector(Aufgabe.LabelId);
        }



        /// <summary>
        /// Returns straight to module selection when the task equals its snapshot and no extension
        /// text exists; otherwise the user must confirm discarding changes, and the main page is
        /// replaced only on "Ja".
        /// </summary>
        private void AufgabeHomebuttonAction()
        {
            if (Aufgabe.Equals(OriginalAufgabe) && string.IsNullOrEmpty(TextExtension))
            {
                Application.Current.MainPage = new ModuleNavigationPage(new ModuleSelectionPage());
            }
            else
            {
                Overlays.Popup.Show("Möchten Sie ins Hauptmenü zurückkehren und Ihre offenen Änderungen verwerfen?", "Offene Änderungen", false, "Ja", null, () =>
                {
                    Application.Current.MainPage = new ModuleNavigationPage(new ModuleSelectionPage());
                }, "Abbrechen");
            }
        }

        /// <summary>
        /// Each read of this property builds a new Command; the picker lists employees first, then
        /// teams.
        /// </summary>
        public ICommand ShowPersonalPickerCommand
        {
            get => new Command(() =>
            {
                var list = GetPersAndTeams();
                IPersonalOrTeam defaultSelected = null;
                // Preselection matches on both type and label id, so a team sharing an id number
                // with the current person is not picked, and the reverse.
                if (CurrentPersonOrTeam is Data.Personal currentPersonal)
                {
                    defaultSelected = list.FirstOrDefault(p => p is Data.Personal && p.LabelId == currentPersonal.LabelId);
                }
                if (CurrentPersonOrTeam is Data.Team currentTeam)
                {
                    defaultSelected = list.FirstOrDefault(t => t is Data.Team && t.LabelId == currentTeam.LabelId);
                }
                PickerPage.Show(list, defaultSelected, (result) =>
                {
                    CurrentPersonOrTeam = (IPersonalOrTeam)result;

                    // Only one of the two branches can apply, so the task ends up assigned either
                    // to the chosen person or to the chosen team.
                    if (result is Data.Personal p)
                    {
                        Aufgabe.SetPersonal(p);
                    }
                    if (result is Data.Team t)
                    {
                        Aufgabe.SetTeam(t);
                    }

                    // The email flag depends on whether the assignee is a person or a team and on
                    // who that person is, so it is recomputed after every change.
                    UpdateEmailProperty();

                    // Team tasks cannot carry a calendar entry: switching to a team turns the
                    // request off and tells the user why.
                    if (KalendereintragErstellen && Aufgabe.PersonalOrTeam is Data.Team)
                    {
                        KalendereintragErstellen = false;
                        Overlays.Popup.Show(@"
Für Team-Aufgaben sind nur Termine ohne Kalendereintrag möglich. 
Die Aktivierung der Einstellung ""Kalendereintrag erstellen"" wurde zurückgesetzt.", "Sie haben den Mitarbeiter auf ein Team geändert");
                    }

                    // Visibility and enablement of the calendar switch both read the assignee
                    // type, so both are re-raised.
                    NotifyPropertyChanged(nameof(IsKalenderSwitchEnabled));
                    NotifyPropertyChanged(nameof(IsKalendereintragSwitchVisible));
                }, null, "Mitarbeiter wählen");
            });
        }

        public ICommand ShowTaetigkeitPickerCommand
        {
            get => new Command(() =>
            {
                // The current activity id, or 0 when none is set, marks the preselected entry.
                PickerPage.Show(new List<ILabelObject>(Taetigkeitliste), Aufgabe.Taetigkeit?.LabelId ?? 0, (result) =>
                {
                    var tae = result as Taetigkeit;
                    if (tae != null)
                    {
                        // Thema and Text are replaced only when empty or still equal to the
                        // previous activity's template, so text the user typed survives a change
                        // of activity; if no activity was set before, only empty fields are
                        // filled.
                        if (string.IsNullOrEmpty(Aufgabe.Thema) || (Aufgabe.Taetigkeit != null && Aufgabe.Thema == Aufgabe.Taetigkeit.Thema))
                        {
                            Aufgabe.Thema = tae.Thema;
                        }
                        if (string.IsNullOrEmpty(Aufgabe.Text) || (Aufgabe.Taetigkeit != null && Aufgabe.Text == Aufgabe.Taetigkeit.Text))
                        {
                            Aufgabe.Text = tae.Text;
                        }
                        // The activity is assigned after the comparisons above, which need the
                        // previous one; the color always follows the new activity.
                        Aufgabe.Taetigkeit = tae;
                        Aufgabe.Farbe = tae.Farbe;
                    }
                }, null, "Tätigkeit wählen");
            });
        }

        public ICommand ShowColorPickerCommand
        {
            get => new Command(() =>
            {
                Overlays.AufgabenColorPicker.Show((result) =>
                {
                    // The chosen color replaces any color set by an activity.
                    Aufgabe.Farbe = result;
                });
            });
        }

        public ICommand ShowTextOverlayCommand
        {
            get => new Command(() =>
            {
                // A new task edits its full text; an existing task edits only TextExtension, which
                // is what UploadAufgabeToSolrira sends for it.
                if (Aufgabe.LabelId == 0)
                {
                    Overlays.Popup.Show("", "Text", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, "", null, true, Aufgabe.Text, 200d, "", -1, (result) =>
                    {
                        Aufgabe.Text = result;
                    }, true);
                }
                else
                {
                    Overlays.Popup.Show("", "Texterweiterung", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, "", null, true, TextExtension, 200d, "", -1, (result) =>
                    {
                        TextExtension = result;
                    }, true);
                }
            });
        }

        public ICommand ShowTerminDatepickerCommand
        {
            get => new Command(() =>
            {
                Overlays.DatePicker.Show(FaelligDatum, (result) =>
                {
                    // Goes through the FaelligDatum setter, so clearing or setting the date
                    // applies its time defaults and notifications.
                    FaelligDatum = result;
                });
            });
        }

        public ICommand ShowTerminBisZeitTimepickerCommand
        {
            get => new Command(() =>
            {
                // After the end time is set, the start is pulled to it when the start is later or
                // missing. Example: start 10:00 and new end 09:00 leave both at 09:00.
                Overlays.TimePicker.Show(BisZeit, (result) =>
                {
                    BisZeit = result;

                    // The lifted comparison is false when either side is null, so a missing start
                    // needs the explicit null check.
                    if ((BisZeit < VonZeit) || (VonZeit == null))
                    {
                        VonZeit = result;
                    }
                });
            });
        }

        public ICommand ShowTerminVonZeitTimepickerCommand
        {
            get => new Command(() =>
            {
                // Mirror of the end-time picker: a start after the end, or a missing end, moves
                // the end to the start. Example: end 09:00 and new start 10:00 leave both at
                // 10:00.
                Overlays.TimePicker.Show(VonZeit, (result) =>
                {
                    VonZeit = result;

                    if ((BisZeit < VonZeit) || (BisZeit == null))
                    {
                        BisZeit = result;
                    }
                });
            });
        }

        public ICommand ShowExistingFotosCommand
        {
            get => new Command(async () =>
            {
                // Gallery settings carry the task id and edit right, so the gallery opens
                // read-only when editing is not allowed.
                var entityIdentifier = new TaskGallerySettings(Aufgabe.LabelId, IsEditingAllowed);

                // The combined gallery is used when supported; otherwise the legacy page is pushed
                // with IsLoading set around the push, which blanks FotosText meanwhile.
                if (IsNewGalleryFeatureSupported)
                {
                    await CombinedGalleryViewModel.PushGalleryPage(entityIdentifier, PageTitle, !IsEditingAllowed);
                }
                else
                {
                    IsLoading = true;
                    await FotosLegacyViewModel.PushFotosLegacyPageForSolriraImages(PageTitle, entityIdentifier);
                    IsLoading = false;
                }
            });
        }

        public ICommand ShowFotosCommand
        {
            get => new Command(async () =>
            {
                var entityIdentifier = new TaskGallerySettings(Aufgabe.LabelId, IsEditingAllowed);

                // Only this task's local images whose upload is still Outstanding are shown,
                // unlike LocalImagesCount, which counts every status except Done.
                System.Linq.Expressions.Expression<Func<LocalFile, bool>> predicate = x => (x.AufgabeLabelId == Aufgabe.LabelId && x.UploadStatus == Data.FileUploadStatus.Outstanding && x.EntityTypeSource == FileEntityType.Aufgabe && x.Type == MediaFileType.Image);

                await FotosLegacyViewModel.PushFotosLegacyPageForLocalImages(PageTitle, predicate, entityIdentifier);
            });
        }

        public ICommand ShowKalender
        {
            get => new Command(async () =>
            {
                var kalenderModel = new KalenderModel(PageTitle);
                // Opens the calendar at the assignee and due date, falling back to id 0 and to the
                // current time when absent.
                var param = new KalenderModel.KalenderUpdateParameters { PersonalLabelId = Aufgabe.PersonalOrTeam?.LabelId ?? 0, UpdateDatum = true, Datum = FaelligDatum ?? DateTime.Now };
                // UpdateModel fills the model first; the calendar page is pushed only inside its
                // callback.
                await UpdateModel(kalenderModel, param, async () =>
                {
                    await ModulePage.PushAsync(new KalenderPage(kalenderModel, false));
                    return true;
                });
            });
        }

        public ICommand ShowDokumenteCommand
        {
            get => new Command(async () =>
            {
                var dokumenteModel = new Dokumente.DokumenteModel(PageTitle, DocumentCollector, "Dokumente zur Aufgabe", "");
                var param = new DokumenteModel.DokumenteParameters { AufgabeLabelId = Aufgabe.LabelId };
                await UpdateModel(dokumenteModel, param, async () =>
                {
                    // Documents may be changed when the assignee's id equals the current user's
                    // number or the change-others feature flag is set.
                    var change = Aufgabe.PersonalOrTeam?.LabelId == Data.Personal.AktuelleMonteurIdentNr || AufgabenFeatures.ChangeAufgabenOfOthers.IsSet();
                    await ModulePage.PushAsync(new DokumentePage(dokumenteModel, change));
                    return true;
                });
            });
        }

        public ICommand FinishEditModeCommand
        {
            // Checks run in order and stop at the first failure: a Thema is required, a due date
            // needs both times, times must not be reversed, and a calendar entry needs date and
            // times.
            get => new Command(async () =>
            {
                if (string.IsNullOrEmpty(Aufgabe.Thema))
                {
                    Overlays.Popup.Show("Bitte erfassen Sie ein Thema.");
                }
                else if (FaelligDatum != null && (VonZeit == null || BisZeit == null))
                {
                    Overlays.Popup.Show("Bitte erfassen Sie die Uhrzeiten oder entfernen das Fälligkeitsdatum.");
                }
                else if (FaelligDatum != null && BisZeit != null && VonZeit != null && BisZeit < VonZeit)
                {
                    Overlays.Popup.Show("Die erfassten Uhrzeiten ergeben keine gültige Zeitspanne.");
                }
                else if (KalendereintragErstellen && (FaelligDatum == null || VonZeit == null || BisZeit == null))
                {
                    Overlays.Popup.Show("Für die Erstellung eines Kalendereintrages ist ein Fälligkeitsdatum und Uhrzeiten erforderlich.");
                }
                else
                {
                    // The overlay doubles as the loader for the image update inside the upload and
                    // is removed before any error popup appears.
                    var loadingOverlay = new LoadingOverlay("", "Aufgabe wird gespeichert");
                    await loadingOverlay.Show();

                    string errorMessage = await UploadAufgabeToSolrira(loadingOverlay);
                    await loadingOverlay.FadeOutAndPop();

                    // UploadAufgabeToSolrira returns an empty string on success and the error text
                    // otherwise.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Overlays.Popup.Show(errorMessage);
                    }
                    else
                    {
                        // On success this page is popped first, then a calling documents model is
                        // reloaded with default parameters so its list reflects the save.
                        await ModulePage.PopAsync(true, 1);

                        if (_BaseModel is DokumenteModel)
                        {
                            var param = new DokumenteModel.DokumenteParameters();
                            await UpdateModel(_BaseModel, param);
                        }
                    }
                }
            });
        }

        public ICommand AufgabenDetailsNavigateBackCommand
        {
            // Leaves at once when nothing changed or while a load is running; otherwise the user
            // confirms discarding changes first.
            get => new Command(() =>
            {
                if (Aufgabe.Equals(OriginalAufgabe) && string.IsNullOrEmpty(TextExtension))
                {
                    Cancel();
                }
                else
                {
                    if (!IsLoading)
                    {
                        System.Action pop = Cancel;
                        Overlays.Popup.Show("Sollen die Änderungen wirklich verworfen werden?", "", false, "Ja", null, pop, "Abbrechen", null, true);
                    }
                    else
                    {
                        Cancel();
                    }
                }
            });
        }

        /// <summary>
        /// Unlike the FotosText getter, this counts any local file linked to the task regardless of
        /// type or upload status; assigning through the setter raises the change notification.
        /// </summary>
        public void SetFotosTextAfterPopup()
        {
            bool fotoAdded;
            using (var db = new Data.SqliteDB())
            {
                fotoAdded = db.LocalFiles.Any(x => (x.AufgabeLabelId == Aufgabe.LabelId && x.EntityTypeSource == FileEntityType.Aufgabe));
            }

            FotosText = (fotoAdded || AnzahlFotos > 0) ? "!" : string.Empty;
        }

        /// <summary>
        /// Clears the cache so the next read of LocalImagesCount re-queries the database.
        /// </summary>
        public void SetLocalImageCountValueToDefault()
        {
            _LocalImagesCount = null;
        }

        /// <summary>
        /// Persons: editable when the change-others flag is set or the person is the current user.
        /// Teams: editable when the flag is set or the current user is a member. With no assignee,
        /// neither branch runs and IsEditingAllowed keeps its value.
        /// </summary>
        private void SetIsEditingAllowed()
        {
            // edit only one's own
            if (CurrentPersonOrTeam is Data.Personal currentPersonal)
            {
                if (!AufgabenFeatures.ChangeAufgabenOfOthers.IsSet() && currentPersonal.LabelId != Data.Personal.AktuelleMonteurIdentNr)
                {
                    IsEditingAllowed = false;
                }
                else
                {
                    IsEditingAllowed = true;
                }
            }

            // edit only own teams
            if (CurrentPersonOrTeam is Data.Team currentTeam)
            {
                // Team member numbers are fetched even when the feature flag alone would decide
                // the result; a null list means not editable without the flag.
                var teamMembersToCurrentTeam = Data.PersTeam.GetMontNrsByTeamIds(CurrentPersonOrTeam.LabelId);

                if (AufgabenFeatures.ChangeAufgabenOfOthers.IsSet())
                {
                    IsEditingAllowed = true;
                }
                else
                {
                    if (teamMembersToCurrentTeam != null && teamMembersToCurrentTeam.Contains(Data.Personal.AktuelleMonteurIdentNr)) // current user is part of the team
                    {
                        IsEditingAllowed = true;
                    }
                    else
                    {
                        IsEditingAllowed = false;
                    }
                }
            }
        }

        /// <summary>
        /// Pops one page; the returned task is not awaited, so the caller continues at once.
        /// </summary>
        void Cancel()
        {
            ModulePage.PopAsync(true, 1);
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// Hands the base class the task model as this page's message object.
        /// </summary>
        public override object GetNachrichtObjekt()
        {
            return Aufgabe;
        }

        /// <summary>
        /// DateTime.MinValue stands for "no creation date". Four cases by presence of creator and
        /// date; when both are missing the text is empty, and dates are shown as dd.MM.yyyy.
        /// </summary>
        void UpdateErfassInfo()
        {
            if (string.IsNullOrEmpty(Aufgabe.Erfasser) && Aufgabe.AnlageDatum == DateTime.MinValue)
            {
                ErfassInfo = "";
            }
            else if (string.IsNullOrEmpty(Aufgabe.Erfasser))
            {
                ErfassInfo = $"Angelegt am {Aufgabe.AnlageDatum.ToString("dd.MM.yyyy")}";
            }
            else if (Aufgabe.AnlageDatum == DateTime.MinValue)
            {
                ErfassInfo = $"Angelegt von {Aufgabe.Erfasser}";
            }
            else
            {
                ErfassInfo = $"Angelegt von {Aufgabe.Erfasser} am {Aufgabe.AnlageDatum.ToString("dd.MM.yyyy")}";
            }
        }

        /// <summary>
        /// Sends an AufgabeDetails request with the task id on a thread-pool task and parses the
        /// response into Aufgabe. Returns the validation error text, or empty on success. IsLoading
        /// is true during the work, which blanks FotosText until the end.
        /// </summary>
        public async Task<string> GetAufgabeFromSolrira()
        {
            return await Task.Run(async () =>
            {
                IsLoading = true;
                NotifyPropertyChanged(nameof(FotosText));

                var content = new Dictionary<string, string>()
                {
                    {"id", Aufgabe.LabelId.ToString() }
                };

                Data.RequestHandler.Instance.PrepareRequestXml(Data.HttpHandler.Request.AufgabeDetails, content);
                string response = await Data.RequestHandler.Instance.SendRequestAndValidateResponse();
                // A non-empty response is an error: loading is reset and the message returned
                // without changing the task.
                if (response != "")
                {
                    IsLoading = false;
                    return response;
                }

                var identnr = int.Parse(Data.Einstellung.Lesen(Data.Einstellung.Keys.Identnr));

                // Receives the id from the task's taetigkeit element so the matching entry from
                // the activity list below can replace the placeholder activity.
                int farbPickerValue = 0;

                // Task fields are read only when the aufg node exists; the activity list further
                // down is read either way.
                var aufgNode = Data.RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/aufg");
                if (aufgNode != null)
                {
                    Aufgabe.LabelId = int.Parse(aufgNode.Attributes.GetNamedItem("id").InnerText);

                    // thema, text, ansprname and ansprtel are expected in the response; the later
                    // optional elements are checked for null first.
                    Aufgabe.Thema = aufgNode.SelectSingleNode("thema").InnerText;

                    Aufgabe.Text = aufgNode.SelectSingleNode("text").InnerText;

                    Aufgabe.Anrufer = aufgNode.SelectSingleNode("ansprname").InnerText;

                    Aufgabe.Telefonnummer = aufgNode.SelectSingleNode("ansprtel").InnerText;

                    var erfasserNode = aufgNode.Attributes.GetNamedItem("erfasser");
                    if (erfasserNode != null)
                    {
                        Aufgabe.Erfasser = erfasserNode.InnerText;
                    }

                    // The contact person with three phone numbers is read only when the server
                    // meets the version requirement; its tel, tel2 and tel3 attributes are then
                    // expected.
                    if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 8, 23)))
                    {
                        var aufgAnspNode = aufgNode.SelectSingleNode("ansprechpartner");

                        Aufgabe.Ansprechpartner = new Data.Adtel
                        {
                            Name = aufgAnspNode.InnerText,
                            Tel1 = aufgAnspNode.Attributes.GetNamedItem("tel").Value,
                            Tel2 = aufgAnspNode.Attributes.GetNamedItem("tel2").Value,
                            Tel3 = aufgAnspNode.Attributes.GetNamedItem("tel3").Value
                        };
                    }

                    // statuszahl 1 marks the task done; any other number leaves it open.
                    Aufgabe.Erledigt = int.Parse(aufgNode.SelectSingleNode("statuszahl").InnerText) == 1;

                    if (aufgNode.SelectSingleNode("kalendereintrag") != null)
                    {
                        Aufgabe.KalendereintragLabelID = int.Parse(aufgNode.SelectSingleNode("kalendereintrag").InnerText);
                    }

                    // Dates use German culture parsing; an empty adatum leaves the creation date
                    // at its default, which UpdateErfassInfo treats as absent.
                    var adatum = aufgNode.SelectSingleNode("adatum").InnerText;
                    if (adatum != "")
                    {
                        Aufgabe.AnlageDatum = DateTime.Parse(adatum, new CultureInfo("de-DE"));
                    }

                    // Times are read only together with a non-empty due date; a missing or empty
                    // time becomes midnight. Example: vzeit "14:30" splits into hour 14 and minute
                    // 30.
                    var faelligDatumNode = aufgNode.SelectSingleNode("tdatum");
                    if (faelligDatumNode != null)
                    {
                        if (faelligDatumNode.InnerText != "")
                        {
                            Aufgabe.FaelligDatum = DateTime.Parse(faelligDatumNode.InnerText, new CultureInfo("de-DE"));

                            var vZeitNode = aufgNode.SelectSingleNode("vzeit");
                            if (vZeitNode != null && vZeitNode.InnerText != "")
                            {
                                string[] time = vZeitNode.InnerText.Split(':');

                                int hour = int.Parse(time[0]);
                                int minute = int.Parse(time[1]);

                                Aufgabe.VonZeit = new TimeSpan(hour, minute, 0);
                            }
                            else
                            {
                                Aufgabe.VonZeit = new TimeSpan();
                            }

                            var bZeitNode = aufgNode.SelectSingleNode("bzeit");
                            if (bZeitNode != null && bZeitNode.InnerText != "")
                            {
                                string[] time = bZeitNode.InnerText.Split(':');

                                int hour = int.Parse(time[0]);
                                int minute = int.Parse(time[1]);

                                Aufgabe.BisZeit = new TimeSpan(hour, minute, 0);
                            }
                            else
                            {
                                Aufgabe.BisZeit = new TimeSpan();
                            }
                        }
                    }

                    var adrNode = aufgNode.SelectSingleNode("adr");
                    if (adrNode != null)
                    {
                        // Suchwort is required; the other address parts may be missing and then
                        // stay null.
                        Aufgabe.Adresse = new Data.Adresse
                        {
                            LabelId = int.Parse(adrNode.Attributes.GetNamedItem("id").InnerText),
                            Suchwort = adrNode.SelectSingleNode("sw").InnerText,
                            Name = adrNode.SelectSingleNode("name")?.InnerText,
                            Name2 = adrNode.SelectSingleNode("name2")?.InnerText,
                            Strasse = adrNode.SelectSingleNode("str")?.InnerText,
                            PLZ = adrNode.SelectSingleNode("plz")?.InnerText,
                            Ort = adrNode.SelectSingleNode("ort")?.InnerText
                        };
                    }

                    var objektAdrNode = aufgNode.SelectSingleNode("objadr");
                    if (objektAdrNode != null)
                    {
                        Aufgabe.ObjektAdresse = new Data.Adresse();
                        Aufgabe.ObjektAdresse.LabelId = int.Parse(objektAdrNode.Attributes.GetNamedItem("id").InnerText);
                        Aufgabe.ObjektAdresse.Suchwort = objektAdrNode.SelectSingleNode("sw").InnerText;
                        Aufgabe.ObjektAdresse.Name = objektAdrNode.SelectSingleNode("name")?.InnerText;
                        Aufgabe.ObjektAdresse.Name2 = objektAdrNode.SelectSingleNode("name2")?.InnerText;
                        Aufgabe.ObjektAdresse.Strasse = objektAdrNode.SelectSingleNode("str")?.InnerText;
                        Aufgabe.ObjektAdresse.PLZ = objektAdrNode.SelectSingleNode("plz")?.InnerText;
                        Aufgabe.ObjektAdresse.Ort = objektAdrNode.SelectSingleNode("ort")?.InnerText;
                    }

                    var apersNode = aufgNode.SelectSingleNode("apers");
                    if (apersNode != null)
                    {
                        // Only the creator's name is known from the response, so the Personal
                        // object carries nothing else.
                        Aufgabe.AnlagePersonal = new Data.Personal { Name = apersNode.InnerText };
                    }

                    var farbeNode = aufgNode.SelectSingleNode("farbe");
                    if (farbeNode != null)
                    {
                        Aufgabe.Farbe = new Farbe();
                        Aufgabe.Farbe.LabelId = int.Parse(farbeNode.Attributes.GetNamedItem("id").InnerText);
                        // The color value comes from the element's hex text and its id from the id
                        // attribute.
                        Aufgabe.Farbe.Wert = Color.FromHex(farbeNode.InnerText);
                    }

                    var taetigkeitNode = aufgNode.SelectSingleNode("taetigkeit");
                    if (taetigkeitNode != null)
                    {
                        // Placeholder activity holding only the name; replaced below when its id
                        // matches an entry in the activity list.
                        Aufgabe.Taetigkeit = new Taetigkeit();
                        farbPickerValue = int.Parse(taetigkeitNode.Attributes.GetNamedItem("id").InnerText);
                        Aufgabe.Taetigkeit.Name = taetigkeitNode.InnerText;
                    }

                    // anzbilder and anzdoks are required counts for photos and documents.
                    AnzahlFotos = int.Parse(aufgNode.SelectSingleNode("anzbilder").InnerText);

                    var anzDocs = int.Parse(aufgNode.SelectSingleNode("anzdoks").InnerText);
                    DocumentCollector.UpdateNumberDocuments(anzDocs);

                    // Resetting the cached marker forces FotosText to recompute from the new photo
                    // count on the next read.
                    _FotosText = null;
                    NotifyPropertyChanged(nameof(FotosText));


                    var persNode = aufgNode.SelectSingleNode("pers");
                    var persId = int.Parse(persNode.Attributes.GetNamedItem("id").InnerText);
                    var teamId = int.Parse(persNode.Attributes.GetNamedItem("teamid").InnerText);
                    // A pers id above 0 marks an employee; otherwise teamid names the team.
                    // CurrentPersonOrTeam follows the model's assignee.
                    if (persId > 0) // ist ein Mitarbeiter
                    {
                        Aufgabe.SetPersonal(persId);
                    }
                    else // ist ein Team
                    {
                        Aufgabe.SetTeam(teamId);
                    }
                    CurrentPersonOrTeam = Aufgabe.PersonalOrTeam;

                    NotifyPropertyChanged(nameof(IsKalendereintragSwitchVisible));
                    NotifyPropertyChanged(nameof(IsKalenderSwitchEnabled));
                }

                // Each activity's color is looked up by id in AufgabenColors; an unknown id leaves
                // the color null.
                var taetigkeitenNode = Data.RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/taetigkeiten/taetigkeit");
                if (taetigkeitenNode != null)
                {
                    Taetigkeiten = new List<Taetigkeit>();
                    foreach (XmlNode taetigkeitNode in taetigkeitenNode)
                    {
                        var taetigkeit = new Taetigkeit
                        {
                            LabelId = int.Parse(taetigkeitNode.Attributes.GetNamedItem("id").InnerText),
                            Name = taetigkeitNode.SelectSingleNode("name").InnerText,
                            Thema = taetigkeitNode.SelectSingleNode("thema").InnerText,
                            Text = taetigkeitNode.SelectSingleNode("text").InnerText,
                            Farbe = Farbe.AufgabenColors.Find(f => f.LabelId == int.Parse(taetigkeitNode.SelectSingleNode("farbe").InnerText))
                        };
                        // Swaps the placeholder for the full list entry, so Thema and Text
                        // templates are available to the activity picker.
                        if (farbPickerValue == taetigkeit.LabelId)
                        {
                            Aufgabe.Taetigkeit = taetigkeit;
                        }
                        Taetigkeiten.Add(taetigkeit);
                    }
                }

                // The extension is cleared, and email flag, edit rights and creator info are
                // recomputed before notifications go out, so bindings read final values.
                TextExtension = "";

                UpdateEmailProperty();

                SetIsEditingAllowed();

                UpdateErfassInfo();

                NotifyPropertyChanged(nameof(Aufgabe));
                NotifyPropertyChanged(nameof(Taetigkeiten));
                NotifyPropertyChanged(nameof(TextExtension));

                IsLoading = false;
                NotifyPropertyChanged(nameof(FotosText));

                // The snapshot is taken last, after every field is set, so a freshly loaded task
                // compares equal to it.
                OriginalAufgabe = Aufgabe.Copy();

                return "";
            });
        }

        /// <summary>
        /// Off unless the AufgabeEmailSenden setting is "1". Otherwise on, except for a person
        /// assignee who is the current user while AufgabeKeineEigeneEmailSenden is "1", and for a
        /// team unless AufgabeTeamEmailSenden is "1".
        /// </summary>
        void UpdateEmailProperty()
        {
            if (Data.Einstellung.Lesen(Data.Einstellung.Keys.AufgabeEmailSenden) != "1")
            {
                Aufgabe.EmailSenden = false;
            }
            else
            {
                bool senden = true;

                if (Aufgabe.PersonalOrTeam is Data.Personal)
                {
                    // Uses CurrentPersonOrTeam's id, which the picker and the load keep in step
                    // with the task's assignee.
                    if (Data.Einstellung.Lesen(Data.Einstellung.Keys.AufgabeKeineEigeneEmailSenden) == "1" && CurrentPersonOrTeam.LabelId == Data.Personal.AktuelleMonteurIdentNr)
                    {
                        senden = false;
                    }
                }
                else if (Aufgabe.PersonalOrTeam is Data.Team)
                {
                    if (Data.Einstellung.Lesen(Data.Einstellung.Keys.AufgabeTeamEmailSenden) != "1")
                    {
                        senden = false;
                    }
                }

                Aufgabe.EmailSenden = senden;
            }
        }

        /// <summary>
        /// Builds an AufgabeSpeichern request: flat fields go through the content dictionary, then
        /// apiv, kalendereintrag, pers, adr and objadr elements are added directly to the request
        /// XML. Returns the error text or empty.
        /// </summary>
        private async Task<string> UploadAufgabeToSolrira(Interfaces.ILoader loader)
        {
            var content = new Dictionary<string, string>
            {
                { "id", Aufgabe.LabelId.ToString() },
                { "thema", Aufgabe.Thema }
            };
            string tdat = "";
            if (Aufgabe.FaelligDatum != null)
            {
                DateTime date = Aufgabe.FaelligDatum.GetValueOrDefault();
                // Builds dd.MM.yyyy by padding each part; day 5 and month 3 become "05" and "03".
                tdat = date.Day.ToString().PadLeft(2, '0') + "." + date.Month.ToString().PadLeft(2, '0') + "." + date.Year.ToString().PadLeft(4, '0');
            }
            string erledigt = "0";
            if (Aufgabe.Erledigt)
            {
                erledigt = "1";
            }
            // Mirrors the text overlay: a new task sends its full text, an existing task only the
            // extension.
            if (Aufgabe.LabelId == 0)
            {
                content.Add("text", Aufgabe.Text);
            }
            else
            {
                content.Add("text", TextExtension);
            }
            content.Add("ansprname", Aufgabe.Anrufer);
            content.Add("ansprtel", Aufgabe.Telefonnummer);
            // A missing activity sends an empty value and a missing color sends "0".
            content.Add("taetigkeit", Aufgabe.Taetigkeit?.LabelId.ToString() ?? "");
            content.Add("farbe", Aufgabe.Farbe?.LabelId.ToString() ?? "0");
            content.Add("tdatum", tdat);
            // TimeSpan.ToString gives hh:mm:ss, so 14:30 is sent as "14:30:00"; a null time sends
            // an empty value.
            content.Add("vzeit", Aufgabe.VonZeit?.ToString() ?? "");
            content.Add("bzeit", Aufgabe.BisZeit?.ToString() ?? "");
            content.Add("erledigt", erledigt);
            content.Add("emailSenden", Aufgabe.EmailSenden ? "1" : "0");

            Data.RequestHandler.Instance.PrepareRequestXml(Data.HttpHandler.Request.AufgabeSpeichern, content);

            var requestXml = Data.RequestHandler.Instance.RequestXml;

            // The apiv element with value 2 is appended to the labelmobile root, not to the data
            // node.
            requestXml.SelectSingleNode("labelmobile").AppendChild(requestXml.CreateElement("apiv")).InnerXml = "2";
            var dataNode = requestXml.SelectSingleNode("labelmobile/data");

            var persNode = requestXml.CreateElement("pers");
            // Mirrors the load's parsing: a person sends its id with teamid 0, a team sends id 0
            // with its own id as teamid.
            if (Aufgabe.PersonalOrTeam is Data.Personal)
            {
                persNode.Attributes.Append(requestXml.CreateAttribute("id")).Value = Aufgabe.PersonalOrTeam.LabelId.ToString();
                persNode.Attributes.Append(requestXml.CreateAttribute("teamid")).Value = "0";
            }
            else
            {
                persNode.Attributes.Append(requestXml.CreateAttribute("id")).Value = "0";
                persNode.Attributes.Append(requestXml.CreateAttribute("teamid")).Value = Aufgabe.PersonalOrTeam.LabelId.ToString();
            }

            var adrNode = requestXml.CreateElement("adr");
            // A task without an address sends id 0; the same holds for the object address.
            adrNode.Attributes.Append(requestXml.CreateAttribute("id")).Value = Aufgabe.Adresse?.LabelId.ToString() ?? "0";

            var objektAdrNode = requestXml.CreateElement("objadr");
            objektAdrNode.Attributes.Append(requestXml.CreateAttribute("id")).Value = Aufgabe.ObjektAdresse?.LabelId.ToString() ?? "0";

            XmlNode kalendereintragNode = requestXml.CreateElement("kalendereintrag");
            kalendereintragNode.InnerText = KalendereintragErstellen ? "1" : "0";
            dataNode.AppendChild(kalendereintragNode);

            dataNode.AppendChild(persNode);
            dataNode.AppendChild(adrNode);
            dataNode.AppendChild(objektAdrNode);

            System.Console.WriteLine("");
            System.Console.WriteLine(Data.RequestHandler.Instance.RequestXml.InnerXml);
            System.Console.WriteLine("");

            string response = await Data.RequestHandler.Instance.SendRequestAndValidateResponse();
            if (response != "")
            {
                return response;
            }

            // For a new task the number the server returns in header aufgabelfdnr becomes the
            // label id before local images are updated with the new-task flag; existing tasks pass
            // false.
            if (Aufgabe.LabelId == 0)
            {
                Aufgabe.LabelId = int.Parse(Data.RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/header/aufgabelfdnr").InnerText);
                response = await Data.FileSystem.LocalFile.UpdateNewlyCreatedAufgabeImages(Aufgabe.LabelId, true, loader);
            }
            else
            {
                response = await Data.FileSystem.LocalFile.UpdateNewlyCreatedAufgabeImages(Aufgabe.LabelId, false, loader);
            }
            // An error from the image update is returned after the task itself has already been
            // saved.
            if (response != string.Empty)
            {
                return response;
            }

            return "";
        }

        public void SelectFarbe(Farbe farbe)
        {
            // Replaces the color, then notifies on the whole task so bindings reading its color
            // refresh.
            Aufgabe.Farbe = farbe;

            NotifyPropertyChanged(nameof(Aufgabe));
        }

        /// <summary>
        /// Copies field by field into the existing address object instead of replacing it; with
        /// neither flag set the call changes nothing.
        /// </summary>
        public void SelectAdresse(Data.Adresse adresse)
        {
            if (SelectingAdresse)
            {
                Aufgabe.Adresse.LabelId = adresse.LabelId;
                Aufgabe.Adresse.Suchwort = adresse.Suchwort;
                Aufgabe.Adresse.Name = adresse.Name;
                Aufgabe.Adresse.Name2 = adresse.Name2;
                Aufgabe.Adresse.Strasse = adresse.Strasse;
                Aufgabe.Adresse.PLZ = adresse.PLZ;
                Aufgabe.Adresse.Ort = adresse.Ort;
                SelectingAdresse = false;

                NotifyPropertyChanged(nameof(Aufgabe));
            }
            else if (SelectingObjektAdresse)
            {
                Aufgabe.ObjektAdresse.LabelId = adresse.LabelId;
                Aufgabe.ObjektAdresse.Suchwort = adresse.Suchwort;
                Aufgabe.ObjektAdresse.Name = adresse.Name;
                Aufgabe.ObjektAdresse.Name2 = adresse.Name2;
                Aufgabe.ObjektAdresse.Strasse = adresse.Strasse;
                Aufgabe.ObjektAdresse.PLZ = adresse.PLZ;
                Aufgabe.ObjektAdresse.Ort = adresse.Ort;
                SelectingObjektAdresse = false;

                NotifyPropertyChanged(nameof(Aufgabe));
            }
        }

        /// <summary>
        /// Employees eligible for tasks first, then all teams, in the order the data sources return
        /// them.
        /// </summary>
        private List<IPersonalOrTeam> GetPersAndTeams()
        {
            var list = new List<IPersonalOrTeam>();

            foreach (var pers in Data.Personal.GetAufgabenPersonal())
            {
                list.Add(pers);
            }

            foreach (var team in Data.Team.GetAll())
            {
                list.Add(team);
            }

            return list;
        }
    }
}
