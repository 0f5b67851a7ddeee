/*
 * Drives the edit screen for one material article (`Artikel`) of a material document, held in
 * `MaterialModel` and tracked by its `DbContext`. The constructor wires the commands, restores the
 * last chosen catalog from the settings and reads the fitter's `Lagerprojekt` from the document.
 * Quantity, unit and text are edited through overlays and pickers that write straight into the
 * tracked entity. Picking an item in `LabelKatalogPage` comes back through `OnArtikelSelected`.
 * Leaving the screen works in one of three ways: it saves through `UpdateModel`, it discards by
 * reloading the entity, or it pops at once when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Windows.Input;
using static PrisaRo.Modules.ModuleTemplate.ModulePageViewModel;
using System.Linq.Expressions;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Models;
using PrisaRo.Modules.Material.LabelKatalog;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Material
{

    /// <summary>
    /// Implements `ILabelKatalogDelegate` so that `LabelKatalogPage`, opened by
    /// `ArtikelSuchenCommand`, can hand the chosen catalog item back through `OnArtikelSelected`.
    /// </summary>
    public class MaterialViewModel : ModulePageViewModel
        , ILabelKatalogDelegate
    {
        public MaterialModel MaterialModel { get; set; }
        public Data.MatArt Artikel
        {
            get
            {
                // Read live from `MaterialModel` on every access, so all edits go to the entity
                // tracked by `MaterialModel.DbContext`.
                return MaterialModel.Artikel;
            }
        }
        /// <summary>
        /// `Lagerkennzeichen` 0 means automatic storage. True writes 0 and false writes 1, and any
        /// nonzero stored value reads as false.
        /// </summary>
        public bool Autolager
        {
            get
            {
                return Artikel.Lagerkennzeichen == 0;
            }
            set
            {
                Artikel.Lagerkennzeichen = value ? 0 : 1;
                NotifyPropertyChanged("Autolager");
                NotifyPropertyChanged("SollmengeAnzeigen");
            }
        }

        /// <summary>
        /// An empty string means no storage project, and `IsAutolagerCheckboxVisible` tests for
        /// exactly that.
        /// </summary>
        private string Lagerprojekt = "";

        public MaterialViewModel(MaterialModel materialModel) : base(materialModel)
        {
            MaterialModel = materialModel;


            StepMengeCommand = new Command<object>(StepMenge);
            ShowMengeOverlayCommand = new Command(ShowMengeOverlay);
            ShowLmeOverlayCommand = new Command(ShowLmeOverlay);
            FormelCommittedCommand = new Command(FormelCommitted);
            ArtikelSpeichernCommand = new AsyncCommand(ArtikelSpeichern);
            DiscardAndLeaveCommand = new Command(DiscardAndLeave);
            // The getter builds a new `Command` on each access; this captures one instance for the
            // view.
            NavigateBackCommand = MatNavigateBackCommand;
            KatalogAuswaehlenCommand = new Command(KatalogAuswaehlen);

            ShowArtikeltextOverlayCommand = new Command(ShowArtikeltextOverlay);

            // The stored id is matched against the loaded list, and the first catalog is the
            // fallback. For example, if the setting holds 7 and no catalog has `Id` 7, the first
            // catalog is chosen, and the `Katalog` setter then stores its id.
            _Kataloge = Data.Katalog.GetKataloge();
            if (_Kataloge?.Count > 0)
            {
                var lk = Data.Einstellung.Lesen(Data.Einstellung.Keys.ZuletztGewaehlterKatalog);
                var katalog = _Kataloge.Find(k => k.Id == Tools.Obj2Int(lk));
                Katalog = (katalog != null) ? katalog : _Kataloge[0];
            }

            var md = Data.MatDokument.GetFromDbById(MaterialModel.MDokId);
            // A `MonteurId` of 0 means no fitter is assigned, so `Lagerprojekt` stays empty and
            // the storage checkbox stays hidden.
            if (md.MonteurId != 0)
            {
                var p = Data.Personal.GetPersonalByLabelId(md.MonteurId);
                if (p != null)
                    Lagerprojekt = p.Lagerprojekt ?? "";
            }
        }

        public ICommand StepMengeCommand { get; protected set; }
        public ICommand ShowMengeOverlayCommand { get; protected set; }
        public ICommand ShowLmeOverlayCommand { get; protected set; }
        public ICommand FormelCommittedCommand { get; protected set; }
        public IAsyncCommand ArtikelSpeichernCommand { get; protected set; }
        public ICommand SaveAndLeaveCommand { get; protected set; }
        public ICommand DiscardAndLeaveCommand { get; protected set; }
        public ICommand ShowArtikeltextOverlayCommand { get; protected set; }

        public ICommand ArtikelSuchenCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The current `Artnr` is passed as the search start and this view model as the
                    // delegate that receives the selection.
                    await Modules.ModuleTemplate.ModulePage.PushAsync(new Material.LabelKatalog.LabelKatalogPage(Model.PageTitle, Artikel.Artnr, this));
                });
            }
        }

        public ICommand ShowExistingFotosCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var gallerySettings = new ArticleGallerySettings(MaterialModel.Artikel);
                    // The legacy gallery is given its own filter: images of this article whose
                    // upload is not yet done.
                    if (IsNewGalleryFeatureSupported)
                    {
                        await CombinedGalleryViewModel.PushGalleryPage(gallerySettings, Model.PageTitle);
                        return;
                    }

                    Expression<Func<LocalFile, bool>> expression = x =>
                        x.ArtikelId == MaterialModel.Artikel.Id &&
                        x.UploadStatus != Data.FileUploadStatus.Done &&
                        x.Type == MediaFileType.Image;

                    await FotosLegacyViewModel.PushFotosLegacyPageForLocalImages(Model.PageTitle, expression, gallerySettings);
                });
            }
        }

        public string FotosText
        {
            get
            {
                // "!" marks that files for this article are still waiting to upload.
                if (MaterialFotosCount <= 0)
                    return "";

                return "!";
            }
        }

        private int? _MaterialFotosCount;
        public int MaterialFotosCount
        {
            get
            {
                // Counted once per cache reset. This count takes every material file of the
                // article that is not uploaded, not only images.
                if (!_MaterialFotosCount.HasValue)
                    using (var db = new Data.SqliteDB())
                        _MaterialFotosCount = db.LocalFiles.Count(x => x.EntityTypeSource == FileEntityType.Material
                                                                       && x.ArtikelId == MaterialModel.Artikel.Id
                                                                       && x.UploadStatus != Data.FileUploadStatus.Done);

                return _MaterialFotosCount.Value;
            }
        }

        public void SetCountToDefault()
        {
            // Clearing the cache makes the next read of `MaterialFotosCount` query the database
            // again.
            _MaterialFotosCount = null;
        }

        public ICommand KatalogAuswaehlenCommand { get; protected set; }

        public bool IsRequirementForExistingFotosFulfilled
        {
            get
            {
                var requirement = LabelVersion.IsSolriraVersionRequirementFulfilled(5, 98, new DateTime(2022, 10, 24));
                return requirement;
            }
        }

        /// <summary>
        /// When true, back navigation shows the abort dialog even if the article itself is
        /// unchanged.
        /// </summary>
        private bool IsFotoCollectorChanged { get; set; }

        public bool IsAutolagerCheckboxVisible
        {
            get
            {
                return IsKdMat && Lagerprojekt != "";
            }
        }

        public bool IsKdMat
        {
            get
            {
                return MaterialModel.MDokTyp == Data.DokumentTyp.KDMat;
            }
        }

        public bool SollmengeAnzeigen
        {
            get
            {
                // Shown only for KDMat documents whose article carries a nonzero
                // `Artikel1LabelId`.
                return IsKdMat && Artikel.Artikel1LabelId != 0;
            }
        }

        private void ShowArtikeltextOverlay()
        {
            // The popup opens with the current `Kurztext`, and its callback writes the returned
            // text into the tracked entity, which later counts as a change when navigating back.
            Popup.Show("", "Artikeltext", false, "Übernehmen", null, null, "Abbrechen", null, false, false, "", false, "", null, true, Artikel.Kurztext, 200, "", -1, (string text) => {
                Artikel.Kurztext = text;
            });
        }

        private List<Data.Katalog> _Kataloge;
        private Data.Katalog _Katalog;
        public Data.Katalog Katalog
        {
            get
            {
                return _Katalog;
            }
            set
            {
                // Each assignment persists the catalog id as the last choice. Null skips the
                // write, but the notifications still fire.
                _Katalog = value;
                if (_Katalog != null)
                    Data.Einstellung.Schreiben(Data.Einstellung.Keys.ZuletztGewaehlterKatalog, _Katalog.Id.ToString());
                NotifyPropertyChanged("Katalog");
                NotifyPropertyChanged("KatalogName");
            }
        }

        public string KatalogName
        {
            get
            {
                // The name comes from the article's `Katnr`, matched by `Nummer`, not from the
                // selected catalog. An unknown number yields "".
                if (Artikel?.Katnr == null || _Katalog == null)
                {
                    return "";
                }
                var katalog = _Kataloge.Find(k => k.Nummer == Artikel.Katnr);
                return katalog?.Name ?? "";
            }
        }

        void KatalogAuswaehlen()
        {
            // The picker preselects the current catalog's id, or 0 when none is selected.
            PickerPage.Show(_Kataloge, Katalog?.Id ?? 0, (object result) => {
                Katalog = (Data.Katalog)result;
            }, null, true);
        }

        public bool AreKatalogeVorhanden
        {
            get
            {
                // Opens a fresh database connection and counts on every read, so the value is
                // never cached.
                using (var db = new Data.SqliteDB())
                    return db.Kataloge.Count() > 0;
            }
        }


        private ICommand MatNavigateBackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    try
                    {
                        // The screen leaves without asking only when the entity is unchanged or
                        // has no text, and no photo change was recorded. Every other case raises
                        // the abort dialog.
                        if (MaterialModel.DbContext.Entry(Artikel).State == Microsoft.EntityFrameworkCore.EntityState.Unchanged ||
                            string.IsNullOrEmpty(Artikel.Kurztext))
                        {
                            if (!IsFotoCollectorChanged)
                            {
                                MaterialModel.DbContext.Dispose();
                                await ModulePage.PopAsync();
                                return;
                            }
                        }
                        IsAbbruchDialogShown = true;
                    }
                    catch (ObjectDisposedException) { }
                });
            }
        }

        private async void DiscardAndLeave()
        {
            if (MaterialModel.DbContext != null)
            {
                // Reload overwrites the unsaved edits with database values, so the shared
                // `Artikel` object keeps none of them after leaving.
                MaterialModel.DbContext.Entry(Artikel).Reload();

                MaterialModel.DbContext.Dispose();
                // Setting the context to null makes a repeated call do nothing, because of the
                // null check above.
                MaterialModel.DbContext = null;

                await LocalFile.DeleteOrphanedArtikelImages();
                await ModulePage.PopAsync();
            }
        }


        private bool isMengeOverlayShown;
        public bool IsMengeOverlayShown
        {
            get
            {
                return isMengeOverlayShown;
            }
            set
            {
                isMengeOverlayShown = value;
                NotifyPropertyChanged("IsMengeOverlayShown");
                // The overlay flags also raise "Artikel" so that fields bound to the article
                // refresh when an overlay closes.
                NotifyPropertyChanged("Artikel");
            }
        }

        private bool isPosnrTextOverlayShown;
        public bool IsPosnrTextOverlayShown
        {
            get
            {
                return isPosnrTextOverlayShown;
            }
            set
            {
                isPosnrTextOverlayShown = value;
                NotifyPropertyChanged("IsPosnrTextOverlayShown");
                NotifyPropertyChanged("Artikel");
            }
        }

        private bool isAbbruchDialogShown;
        public bool IsAbbruchDialogShown
        {
            get
            {
                return isAbbruchDialogShown;
            }
            set
            {
                isAbbruchDialogShown = value;
                NotifyPropertyChanged("IsAbbruchDialogShown");
            }
        }

        private bool isKurztextTextOverlayShown;
        public bool IsKurztextTextOverlayShown
        {
            get
            {
                return isKurztextTextOverlayShown;
            }
            set
            {
                isKurztextTextOverlayShown = value;
                NotifyPropertyChanged("IsKurztextTextOverlayShown");
                NotifyPropertyChanged("Artikel");
            }
        }

        public string Formel { get; set; }
        public Double FormelErgebnis { get; set; }
        /// <summary>
        /// `Menge` always takes `FormelErgebnis`. The formula text is kept only if it has an
        /// operator or a parenthesis: "3*4" is stored with `Menge` 12, while a plain "12" stores ""
        /// as the formula.
        /// </summary>
        private void FormelCommitted()
        {
            Artikel.Menge = FormelErgebnis;
            if (string.IsNullOrEmpty(Formel))
            {
                Artikel.Formel = "";
            }
            else
            {
                if (Formel.Contains("+") || Formel.Contains("-") || Formel.Contains("*") || Formel.Contains(":") || Formel.Contains("(") || Formel.Contains(")"))
                {
                    Artikel.Formel = Formel;
                }
                else
                {
                    Artikel.Formel = "";
                }
            }
            IsMengeOverlayShown = false;
            NotifyPropertyChanged("Artikel");
        }
        private void ShowMengeOverlay()
        {
            // The overlay is prefilled with the stored formula if there is one, or else the
            // formatted quantity, shown as "0" when that parses to zero.
            var s = (Tools.Obj2Dbl(Artikel.MengeFormatiert) == 0.0) ? "0" : Artikel.MengeFormatiert;
            Formel = String.IsNullOrEmpty(Artikel.Formel) ? s : Artikel.Formel;
            NotifyPropertyChanged("Formel");
            IsMengeOverlayShown = true;
        }

        private List<String> _LmeListe;
        private List<String> LmeListe
        {
            get
            {
                if (_LmeListe == null)
                {
                    var ls = Data.Einstellung.Lesen(Data.Einstellung.Keys.Liefermengeneinheiten);

                    if (String.IsNullOrEmpty(ls))
                        ls = "Stück Pack. Liter Paar gr kg cm cm² m m² m³";

                    _LmeListe = ls.Split(' ').ToList();
                }
                return _LmeListe;
            }
        }

        private void ShowLmeOverlay()
        {
            PickerPage.Show(LmeListe, Artikel.Lme, result =>
            {
                // A non-string result shows an error popup and leaves `Lme` unchanged.
                if (!(result is string))
                {
                    Popup.Show("Fehler beim Auswählen der Liefermengeneinheit.", "", false, "Ok", null, null, "", null, true, false, "", false, "", null, false, "", 200, "", -1, null);
                    return;
                }

                var lme = (string)result;

                // "(keine)" clears the unit. Longer names are cut to 4 characters, so "Liter"
                // becomes "Lite".
                if (lme == "(keine)")
                {
                    Artikel.Lme = "";
                    return;
                }
                if (lme.Length > 4)
                {
                    lme = lme.Substring(0, 4);
                }

                Artikel.Lme = lme;
            }, null, "");
        }

        private void StepMenge(object obj)
        {
            // The step comes from the command parameter. A result below zero is rejected, so
            // `Menge` 0.5 with step -1 stays at 0.5, but "Artikel" is still raised.
            var step = Tools.Obj2Int(obj);
            var menge = Artikel.Menge + step;
            if (menge >= 0.0)
            {
                Artikel.Menge = menge;
            }
            NotifyPropertyChanged("Artikel");
        }

        private async Task ArtikelSpeichern()
        {
            // The abort dialog is hidden first, so saving from inside it closes it even when
            // validation fails.
            IsAbbruchDialogShown = false;
            if (string.IsNullOrEmpty(Artikel.Kurztext))
            {
                MessageBoxText = "Der Artikel kann ohne Artikeltext nicht gespeichert werden";
                ShowMessageBox = true;
                return;
            }

            var p = new MaterialModel.MatModelParameters()
            {
                Speichern = true
            };

            // `Speichern` asks `UpdateModel` to persist. The callback then disposes the context
            // and leaves the page, returning true.
            await UpdateModel(p, async () =>
            {
                MaterialModel.DbContext.Dispose();

                await ModulePage.PopAsync();
                return true;
            });
        }

        public void OnArtikelSelected(LabelKatalogItem artikel)
        {
            Artikel.Artnr = artikel.Artnr;
            Artikel.Artikelart = artikel.Artikelart;
            Artikel.Ean = artikel.EAN;
            Artikel.Einzelpreis = artikel.Preis;
            Artikel.EK = artikel.EK;
            // The total uses the current quantity and the new unit price, so 3 × 2.5 gives 7.5.
            Artikel.Gesamtpreis = Artikel.Menge * Artikel.Einzelpreis;
            Artikel.Kurztext = artikel.Kurztext;
            Artikel.Lme = artikel.Lme;
            Artikel.Preiseinheit = artikel.Preiseinheit;

            try
            {
                // The first space-separated token of the item's catalog text is read as the
                // catalog number. Any exception sets `Katalog` to null, and `Katnr` is then left
                // unchanged.
                Katalog = Data.Katalog.GetFromDbByKatalognummer(Tools.Obj2Int(artikel.Katalog.Split(' ')[0]));
            }
            catch
            {
                Katalog = null;
            }
            if (Katalog != null)
                Artikel.Katnr = Katalog.Nummer;

            NotifyPropertyChanged("KatalogName");
            NotifyPropertyChanged("Artikel");
        }
    }
}
