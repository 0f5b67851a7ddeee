/*
 * Backs the screen that shows and edits a single task. Nearly every bindable property reads and
 * writes straight through to `LegacyAufgabeDetailsModel.Aufgabe` and then raises a change
 * notification, so that model is the one shared state. Overlay commands (date, time, colour,
 * staff, phone, text) write their picked result back through those same setters. Other commands
 * push the address, calendar, document and gallery pages. Editing starts in `SwitchToEditMode` and
 * ends in `FinishEditMode`, which validates the fields, saves through `UpdateModel`, pops the page
 * and reloads the caller's `BaseModel`.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
    public class LegacyAufgabeDetailsViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Backing field for `IsFaelligDatum`. The `FaelligDatum` setter keeps it equal to "a due
        /// date is set".
        /// </summary>
        private bool _IsFaelligDatum;

        public bool ColorPickerVisible { get; set; }

        /// <summary>
        /// A new `Command` is built on each read. The constructor reads it once and stores the
        /// result in `NavigateBackCommand`, so back navigation pops this page with animation.
        /// </summary>
        private ICommand AufgabeNavigateBackCommand
        {
            get { return new Command(async () => { await ModulePage.PopAsync(true); }); }
        }

        /// <summary>
        /// This is the model of the page that opened this one. After a successful save,
        /// `FinishEditMode` checks its runtime type to decide how to reload it.
        /// </summary>
        private BaseModel _BaseModel;

        public ICommand SwitchToEditModeCommand { get; protected set; }
        public ICommand FinishEditModeCommand { get; protected set; }
        public ICommand OpenAdresseAuswahlCommand { get; protected set; }

        private bool _TaetigkeitPickerShown;

        public ICommand ShowTelefonOverlayCommand { get; protected set; }
        public ICommand ShowColorPickerCommand { get; protected set; }
        public ICommand ShowPersonalPickerCommand { get; set; }
        public ICommand ShowTaetigkeitPickerCommand { get; set; }
        public ICommand ShowDokumenteCommand { get; set; }
        public ICommand ShowTextergaenzungOverlayCommand { get; protected set; }

        public bool IsFaelligDatum
        {
            get { return _IsFaelligDatum; }
            set
            {
                _IsFaelligDatum = value;
                NotifyPropertyChanged(nameof(IsFaelligDatum));
            }
        }

        /// <summary>
        /// The switch is shown only if three things hold: the stored setting parses as a
        /// German-culture date-time, that date is not earlier than the fixed cutoff, and the task
        /// has no calendar entry yet (`KalendereintragLabelID == 0`) while edit mode is on. Because
        /// the getter depends on `EditMode`, `SwitchToEditMode` has to raise a notification for it.
        /// </summary>
        public bool IsKalendereintragSwitchVisible
        {
            get
            {
                DateTime actualKalenderLoadDatetime;
                bool success = DateTime.TryParse(Einstellung.Lesen(Einstellung.Keys.LabelCompileDatetime), new CultureInfo("de-DE"), DateTimeStyles.None, out actualKalenderLoadDatetime);

                return success && actualKalenderLoadDatetime >= new DateTime(2021, 04, 01) &&
                  (LegacyAufgabeDetailsModel.Aufgabe.KalendereintragLabelID == 0 && LegacyAufgabeDetailsModel.EditMode);
            }
        }

        /// <summary>
        /// Enabled only when the switch is visible, a due date exists and a staff member is
        /// assigned who belongs to no team. For example, `LabelTeamId` 0 enables the switch and 3
        /// disables it. `ShowPersonalPicker` applies the same team rule to the checkbox itself.
        /// </summary>
        public bool IsKalenderSwitchEnabled
        {
            get
            {
                if (IsKalendereintragSwitchVisible)
                {
                    if (this.FaelligDatum != null && LegacyAufgabeDetailsModel.Aufgabe.Personal != null)
                    {
                        return LegacyAufgabeDetailsModel.Aufgabe.Personal?.LabelTeamId <= 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Clearing the date also clears both times and the calendar-entry request, so
        /// `FinishEditMode` finds no stale times. Setting a date while both times are empty sets
        /// both to a zero `TimeSpan` (00:00), which passes the time checks in `FinishEditMode`. If
        /// either time already holds a value, both are left as they are.
        /// </summary>
        public DateTime? FaelligDatum
        {
            get { return this.LegacyAufgabeDetailsModel.Aufgabe.FaelligDatum; }
            set
            {
                this.LegacyAufgabeDetailsModel.Aufgabe.FaelligDatum = value;
                this.IsFaelligDatum = value != null;

                if (value == null)
                {
                    this.VonZeit = null;
                    this.BisZeit = null;
                    this.LegacyAufgabeDetailsModel.KalendereintragErstellen = false;
                }
                else
                {
                    if (VonZeit == null && BisZeit == null)
                    {
                        this.VonZeit = new TimeSpan();
                        this.BisZeit = new TimeSpan();
                    }
                }

                NotifyPropertyChanged(nameof(FaelligDatum));
                // The switch's enabled state depends on `FaelligDatum`, so it is notified together
                // with it.
                NotifyPropertyChanged(nameof(IsKalenderSwitchEnabled));
            }
        }

        public ICommand ShowDatepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The overlay is seeded with the current date. Its result goes back through
                    // the `FaelligDatum` setter, so a null result triggers the clearing logic
                    // above.
                    Overlays.DatePicker.Show(this.FaelligDatum, result => { this.FaelligDatum = result; });
                });
            }
        }

        public LegacyAufgabeDetailsModel LegacyAufgabeDetailsModel { get; set; }

        public PrisaRo.Data.Personal Personal
        {
            get { return this.LegacyAufgabeDetailsModel.Aufgabe.Personal; }
            set
            {
                this.LegacyAufgabeDetailsModel.Aufgabe.Personal = value;
                NotifyPropertyChanged("Personal");
            }
        }

        public Taetigkeit Taetigkeit
        {
            get { return this.LegacyAufgabeDetailsModel.Aufgabe.Taetigkeit; }
            set
            {
                this.LegacyAufgabeDetailsModel.Aufgabe.Taetigkeit = value;
                NotifyPropertyChanged(nameof(Taetigkeit));
            }
        }

        public List<PrisaRo.Data.Personal> Personalliste
        {
            get { return this.LegacyAufgabeDetailsModel.Personalliste; }
            set
            {
                this.LegacyAufgabeDetailsModel.Personalliste = value;
                NotifyPropertyChanged(nameof(Personalliste));
            }
        }

        public List<Taetigkeit> Taetigkeitliste
        {
            get { return this.LegacyAufgabeDetailsModel.Taetigkeiten; }
            set
            {
                this.LegacyAufgabeDetailsModel.Taetigkeiten = value;
                NotifyPropertyChanged(nameof(Taetigkeitliste));
            }
        }

        public bool TaetigkeitPickerShown
        {
            get { return _TaetigkeitPickerShown; }
            set
            {
                _TaetigkeitPickerShown = value;
                NotifyPropertyChanged(nameof(TaetigkeitPickerShown));
            }
        }

        public TimeSpan? VonZeit
        {
            get { return this.LegacyAufgabeDetailsModel.Aufgabe.VonZeit; }
            set
            {
                this.LegacyAufgabeDetailsModel.Aufgabe.VonZeit = value;
                NotifyPropertyChanged(nameof(VonZeit));
            }
        }

        public TimeSpan? BisZeit
        {
            get { return this.LegacyAufgabeDetailsModel.Aufgabe.BisZeit; }
            set
            {
                this.LegacyAufgabeDetailsModel.Aufgabe.BisZeit = value;
                NotifyPropertyChanged(nameof(BisZeit));
            }
        }

        /// <summary>
        /// After a start time is picked, an empty end time, or one now earlier than the start, is
        /// moved to the start. For example, with end 09:00 and a new start of 10:00, the end
        /// becomes 10:00. This keeps the range valid for the last check in `FinishEditMode`.
        /// </summary>
        public ICommand ShowVonZeitTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.TimePicker.Show(this.VonZeit, result =>
                    {
                        this.VonZeit = result;

                        if (this.BisZeit == null || this.BisZeit < this.VonZeit)
                        {
                            this.BisZeit = result;
                        }
                    });
                });
            }
        }

        /// <summary>
        /// This mirrors the start-time picker. If the start time is empty, or the new end time is
        /// before the start, the start is set to the picked end. For example, with start 14:00 and
        /// end 13:00, the start becomes 13:00.
        /// </summary>
        public ICommand ShowBisZeitTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.TimePicker.Show(this.BisZeit, result =>
                    {
                        this.BisZeit = result;

                        if (this.VonZeit == null || this.BisZeit < this.VonZeit)
                        {
                            this.VonZeit = result;
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Both fields cache lazily computed values, and null means "not yet computed". Only
        /// `SetLocalImageCountValueToDefault` resets the count. `FotosText` is recomputed only
        /// after it has been set to null through its setter.
        /// </summary>
        private string _FotosText = null;
        private int? _LocalImagesCount = null;

        /// <summary>
        /// On first read this yields "!" when there is at least one photo and an empty string
        /// otherwise. With the new gallery it adds the local, not-yet-uploaded images to
        /// `AnzahlFotos`: for example, 2 local plus 0 remote gives "!", and 0 plus 0 gives "".
        /// Without the new gallery only `AnzahlFotos` counts.
        /// </summary>
        public string FotosText
        {
            get
            {
                if (_FotosText == null)
                {
                    if (IsNewGalleryFeatureSupported)
                    {
                        _FotosText = LocalImagesCount + this.LegacyAufgabeDetailsModel.AnzahlFotos > 0 ? "!" : string.Empty;
                    }
                    else
                    {
                        _FotosText = this.LegacyAufgabeDetailsModel.AnzahlFotos > 0 ? "!" : string.Empty;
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

        /// <summary>
        /// Counts this task's local image files whose upload is not `Done`. The query runs only
        /// while the cache is null, and the result is kept until `SetLocalImageCountValueToDefault`
        /// is called.
        /// </summary>
        public int LocalImagesCount
        {
            get
            {
                if (_LocalImagesCount == null)
                {
                    using (SqliteDB db = new SqliteDB())
                    {
                        _LocalImagesCount = db.LocalFiles.Where(x => x.AufgabeLabelId == LegacyAufgabeDetailsModel.Aufgabe.LabelId && x.Type == MediaFileType.Image && x.UploadStatus != FileUploadStatus.Done
                            && x.EntityTypeSource == FileEntityType.Aufgabe).Count();
                    }
                }

                // The cast is safe because the branch above has just filled the cache whenever it
                // was null.
                return (int)_LocalImagesCount;
            }
        }

        /// <summary>
        /// `aufgabeDetailsModel` is passed to the base class as `Model` and is also kept in its
        /// typed property, so both names point to the same object.
        /// </summary>
        public LegacyAufgabeDetailsViewModel(LegacyAufgabeDetailsModel aufgabeDetailsModel, BaseModel baseModel)
            : base(aufgabeDetailsModel)
        {
            this.LegacyAufgabeDetailsModel = aufgabeDetailsModel;
            this._BaseModel = baseModel;

            this.SwitchToEditModeCommand = new Command(this.SwitchToEditMode);
            this.FinishEditModeCommand = new Command(this.FinishEditMode);
            this.OpenAdresseAuswahlCommand = new Command((param) => { OpenAdresseAuswahl(param); });
            this.ShowColorPickerCommand = new Command(this.ShowColorPicker);
            this.ShowPersonalPickerCommand = new Command(this.ShowPersonalPicker);
            this.ShowTaetigkeitPickerCommand = new Command(this.ShowTaetigkeitPicker);
            this.ShowDokumenteCommand = new Command(this.ShowDokumente);
            this.ShowTelefonOverlayCommand = new Command(ShowTelefonOverlay);
            this.ShowTextergaenzungOverlayCommand = new Command(ShowTextergaenzungOverlay);

            this.NavigateBackCommand = AufgabeNavigateBackCommand;
        }

        public override bool IsHomebuttonVisible()
        {
            // The home button is hidden while editing, so the user has to save or go back.
            return !this.LegacyAufgabeDetailsModel.EditMode;
        }

        public override object GetNachrichtObjekt()
        {
            return this.LegacyAufgabeDetailsModel.Aufgabe;
        }

        /// <summary>
        /// The loading and the model update run on a worker thread through `Task.Run`. The
        /// parameter must be a boxed `int` address label id, or the cast throws. An empty string
        /// from `Update` means success. Any other string is shown as a message, and the page is
        /// then pushed on the main thread.
        /// </summary>
        public ICommand ShowAdresseCommand
        {
            get
            {
                return new Command((obj) =>
                {
                    Task.Run(async () =>
                    {
                        int labelId = (int)obj;

                        AdresseDetailsModel model = new AdresseDetailsModel(this.LegacyAufgabeDetailsModel.PageTitle);
                        AdresseDetailsModel.AdresseDetailsParameters adresseDetailsModel = new
                            AdresseDetailsModel.AdresseDetailsParameters { LabelId = labelId };
                        await Popup.UpdateLoadingOnMainThread();
                        string result = await model.Update(adresseDetailsModel);
                        if (result != "")
                        {
                            Popup.EndLoadingAndShowMessage(result);
                        }
                        else
                        {
                            Popup.EndLoadingOnMainThread();

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await ModulePage.PushAsync(new AdresseDetailsPage(model), true);
                            });
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Opens a text-input popup seeded with the current `TextExtension`. When the user
        /// confirms, the callback replaces `TextExtension` with the entered text.
        /// </summary>
        private void ShowTextergaenzungOverlay()
        {
            Popup.Show(
                    String.Empty,
                    "Texterweiterung",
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
                    LegacyAufgabeDetailsModel.TextExtension,
                    200,
                    "",
                    -1,
                    result =>
                    {
                        LegacyAufgabeDetailsModel.TextExtension = result;
                    },
                    false);
        }

        /// <summary>
        /// With the new gallery feature, the combined gallery page is pushed, and it is read-only
        /// when not in edit mode. Otherwise the legacy photo page is pushed while `IsLoading` is
        /// raised. The gallery settings carry the task's `LabelId` and `EditMode`.
        /// </summary>
        public ICommand ShowExistingFotosCommand
        {
            get
            {
                return new Command(async () =>
                {
                    TaskGallerySettings settings = new TaskGallerySettings(this.LegacyAufgabeDetailsModel.Aufgabe.LabelId, this.LegacyAufgabeDetailsModel.EditMode);
                    
                    if (IsNewGalleryFeatureSupported)
                    {
                        await CombinedGalleryViewModel.PushGalleryPage(settings, Model.PageTitle, !this.LegacyAufgabeDetailsModel.EditMode);
                    }
                    else 
                    {
                        IsLoading = true;
                        await FotosLegacyViewModel.PushFotosLegacyPageForSolriraImages(this.Model.PageTitle, settings);
                        IsLoading = false;
                    }                    
                });
            }
        }

        /// <summary>
        /// The calendar opens for the assigned staff member, or label id 0 when none is set. It
        /// shows the due date, or today's date and time when no due date exists. The page is pushed
        /// only through the callback handed to `UpdateModel`.
        /// </summary>
        public ICommand ShowKalender
        {
            get
            {
                return new Command(async () =>
                {
                    var kalenderModel = new KalenderModel(this.LegacyAufgabeDetailsModel.PageTitle);
                    var kalenderParameters = new KalenderModel.KalenderUpdateParameters { PersonalLabelId = LegacyAufgabeDetailsModel.Aufgabe.Personal?.LabelId ?? 0,
                        UpdateDatum = true, Datum = FaelligDatum ?? DateTime.Now };

                    await this.UpdateModel(kalenderModel, kalenderParameters,
                        new Func<Task<bool>>(async () =>
                        {
                            await ModulePage.PushAsync(new KalenderPage(kalenderModel, false), true);
                            return true;
                        }));
                });
            }
        }

        public bool IsKalenderButtonVisible => KalenderFeatures.AccessKalender.IsSet();

        public ICommand ShowFotosCommand
        {
            get
            {
                return new Command(async () =>
                {
                    TaskGallerySettings settings = new TaskGallerySettings(this.LegacyAufgabeDetailsModel.Aufgabe.LabelId , this.LegacyAufgabeDetailsModel.EditMode);

                    // The predicate picks this task's local images whose upload status is still
                    // `Outstanding`. It is an expression tree, so the legacy photo page can use it
                    // as a query.
                    System.Linq.Expressions.Expression<Func<LocalFile, bool>> predicate = 
                        (x => x.AufgabeLabelId == this.LegacyAufgabeDetailsModel.Aufgabe.LabelId && x.UploadStatus == FileUploadStatus.Outstanding
                        && x.EntityTypeSource == FileEntityType.Aufgabe && x.Type == MediaFileType.Image);

                    await FotosLegacyViewModel.PushFotosLegacyPageForLocalImages(Model.PageTitle, predicate, settings);
                });
            }
        }

        private void ShowColorPicker()
        {
            AufgabenColorPicker.Show(result => { this.LegacyAufgabeDetailsModel.Aufgabe.Farbe = result; });
        }

        private void SwitchToEditMode()
        {
            // Entering edit mode empties the task's `Text` field.
            this.LegacyAufgabeDetailsModel.Aufgabe.Text = "";
            this.LegacyAufgabeDetailsModel.EditMode = true;
            // Both calendar properties depend on `EditMode`, so they must be notified again after
            // the switch.
            NotifyPropertyChanged(nameof(IsKalendereintragSwitchVisible));
            NotifyPropertyChanged(nameof(IsKalenderSwitchEnabled));
            
        }

        private async void OpenAdresseAuswahl(Object parameter)
        {
            // A null or any other string selects the regular address. Only "Objektadresse" sets
            // the object-address flag. The address selection page gets this model, so the pick can
            // be written back into it.
            if ((String)parameter == "Objektadresse")
            {
                LegacyAufgabeDetailsModel.SelectingObjektAdresse = true;   
            }
            else
            {
                LegacyAufgabeDetailsModel.SelectingAdresse = true;
            }
            await ModulePage.PushAsync(new AdresseAuswahlPage(this.LegacyAufgabeDetailsModel, this.Model.PageTitle), true);
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, showing one message. They are: a
        /// topic is required; a due date needs both times; the end time must not be before the
        /// start time; a calendar entry needs a date and both times.
        /// </summary>
        private async void FinishEditMode()
        {
            LegacyAufgabeDetailsModel model = (LegacyAufgabeDetailsModel)this.Model;

            //check if taks is valid
            if (String.IsNullOrEmpty(this.LegacyAufgabeDetailsModel.Aufgabe.Thema))
            {
                Popup.Show("Bitte erfassen Sie ein Thema.", "", false, "Ok", null, null);
                return;
            }

            if (FaelligDatum != null && (this.VonZeit == null || this.BisZeit == null))
            {
                Popup.Show("Bitte erfassen Sie die Uhrzeiten oder entfernen das Fälligkeitsdatum.", "", false, "Ok", null, null);
                return;
            }

            if (FaelligDatum != null && this.BisZeit != null && this.VonZeit != null && this.BisZeit < this.VonZeit)
            {
                Popup.Show("Die erfassten Uhrzeiten ergeben keine gültige Zeitspanne.", "", false, "Ok", null, null);
                return;
            }

            if (this.LegacyAufgabeDetailsModel.KalendereintragErstellen && (this.FaelligDatum == null || this.VonZeit == null || this.BisZeit == null))
            {
                Popup.Show("Für die Erstellung eines Kalendereintrages ist ein Fälligkeitsdatum und Uhrzeiten erforderlich.", "", false, "Ok", null, null);
                return;
            }

            //validation is successful continue to finish edit
            LegacyAufgabeDetailsModel.AufgabeDetailsParameters param = new LegacyAufgabeDetailsModel.AufgabeDetailsParameters { Save = true };
            // `Save = true` makes the model update persist the task. The callback then pops this
            // page and reloads the parent model, with document parameters when it is a
            // `DokumenteModel`, or without parameters when it is a `LegacyAufgabenModel`.
            await this.UpdateModel(param, new Func<Task<bool>>(async () =>
            {
                await ModulePage.PopAsync(true);
                
                if (_BaseModel is DokumenteModel)
                {
                    DokumenteModel.DokumenteParameters dokumenteParameters = new DokumenteModel.DokumenteParameters();
                    await this.UpdateModel(_BaseModel, dokumenteParameters, null, null, true);
                    return true;
                }
                else if (_BaseModel is LegacyAufgabenModel)
                {
                    await this.UpdateModel(_BaseModel, null, null, null, true);
                    return true;
                }
                return true;
            }));
        }

        private async void ShowDokumente()
        {
            LegacyAufgabeDetailsModel model = (LegacyAufgabeDetailsModel)this.Model;

            var dokumenteModel = new DokumenteModel(this.Model.PageTitle, "Dokumente zur Aufgabe", "");
            DokumenteModel.DokumenteParameters dokumenteParameters = new DokumenteModel.DokumenteParameters
            {
                AufgabeLabelId = model.Aufgabe.LabelId
            };

            await this.UpdateModel(dokumenteModel, dokumenteParameters,
                new Func<Task<bool>>(async () =>
                {
                    // The documents may be changed if the assigned staff member is the current
                    // user, or if the feature for changing other people's tasks is set. If no
                    // staff member is assigned, only the feature grants it.
                    bool aenderungErlaubt = this.Personal?.LabelId == PrisaRo.Data.Personal.AktuelleMonteurIdentNr || AufgabenFeatures.ChangeAufgabenOfOthers.IsSet();
                    await ModulePage.PushAsync(new DokumentePage(dokumenteModel, aenderungErlaubt), true);
                    return true;
                }));
        }

        private void ShowPersonalPicker()
        {
            // The picker preselects the current staff member's label id, or 0 when none is set.
            // Choosing someone who belongs to a team (`LabelTeamId > 0`) turns off a pending
            // calendar entry, which matches the rule in `IsKalenderSwitchEnabled`.
            PickerPage.Show(new List<ILabelObject>(Personalliste), Personal?.LabelId ?? 0, result =>
            {
                this.Personal = (PrisaRo.Data.Personal)result;

                if (this.LegacyAufgabeDetailsModel.KalendereintragErstellen && this.Personal.LabelTeamId > 0)
                {
                    this.LegacyAufgabeDetailsModel.KalendereintragErstellen = false;
                }

                NotifyPropertyChanged(nameof(IsKalenderSwitchEnabled));
            }, null, "Mitarbeiter wählen", false);
        }

        private void ShowTaetigkeitPicker()
        {
            // This only raises the bound flag; no picker is opened here.
            this.TaetigkeitPickerShown = true;
        }

        private void ShowTelefonOverlay()
        {
            PhonePicker.Show("Telefonnummer zur Aufgabe", "", new List<string> { this.LegacyAufgabeDetailsModel.Aufgabe.Telefonnummer });
        }

        /// <summary>
        /// Sets "!" when any local file exists for this task with source type `Aufgabe`, whatever
        /// its media type or upload status. Otherwise the text is empty. The result overwrites the
        /// cached `FotosText` and raises a notification.
        /// </summary>
        public void SetFotosTextAfterPopup()
        {
            bool streamSource;

            using (var db = new SqliteDB())
            {
                streamSource = db.LocalFiles.Any(x => x.AufgabeLabelId == this.LegacyAufgabeDetailsModel.Aufgabe.LabelId && x.EntityTypeSource == FileEntityType.Aufgabe);
            }

            this.FotosText = streamSource ? "!" : string.Empty;
        }


        /// <summary>
        /// Clears the cached count so that the next read of `LocalImagesCount` queries the database
        /// again.
        /// </summary>
        public void SetLocalImageCountValueToDefault()
        {
            _LocalImagesCount = null;
        }
    }
}
