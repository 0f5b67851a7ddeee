/*
 * Backs the details page of a customer-service order. It takes the order either as an object or by
 * loading it from the local database by label id, falling back to a bare temporary order. From the
 * order it derives flags that control what the page allows, and it exposes commands that push
 * sub-pages for address, plant, logbook, photos, scanned report, documents, material positions and
 * a QR code. Several values are cached lazily: the sealed-order hint, the photo badge text and the
 * local image count. They are recomputed only after their backing fields are reset, which
 * NotifyAll does for the hint and editability. Both constructors set Auftrag before the document
 * collector and commands are initialised, because those read the order.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.AbholIdent;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.Logbuch;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Positionen;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;
using PrisaRo.Overlays;
using PrisaRo.Data.RestClient;
using PrisaRo.Modules.QrCode;
using PrisaRo.Modules.AnlageDetails;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using System.Linq.Expressions;
using System.Linq;

namespace PrisaRo.Modules.Kundendienst.Details
{
    /// <summary>
    /// Relies on inherited members such as ModulePage, PageTitle, UpdateModel, IsLoading,
    /// NavigateBackCommand and IsNewGalleryFeatureSupported.
    /// </summary>
    public class KDDetailsViewModel : ModulePageViewModel
    {
        public ICommand ShowAdresseDetailsCommand { get; protected set; }
        public ICommand ShowAnlageCommand { get; protected set; }
        public ICommand ShowLogbuchCommand { get; protected set; }
        public ICommand ShowExistingFotosCommand { get; protected set; }
        public ICommand ShowBerichtCommand { get; protected set; }
        public ICommand ShowDokumenteCommand { get; protected set; }
        public ICommand ShowMaterialArtikelCommand { get; protected set; }
        public ICommand KopiereAuftragsnummerCommand { get; protected set; }
        public ICommand ShowLocalImagesCommand { get; protected set; }
        public ICommand TranslateCommand { get; protected set; }

        protected KDAuftraegeDelegate KdAuftraegeDelegate { get; set; }
        private KDAuftr _Auftrag;
        /// <summary>
        /// The setter only raises a notification for Auftrag itself; derived flags, the hint text
        /// and the document count are refreshed through NotifyAll.
        /// </summary>
        public KDAuftr Auftrag { get => _Auftrag; set { _Auftrag = value; NotifyPropertyChanged(nameof(Auftrag)); } }
        public bool IsLogbookOrder { get; set; } = false;

        /// <summary>
        /// Set in each constructor and again in NotifyAll, so it reflects the order's state at
        /// those points only.
        /// </summary>
        protected bool IsCustomerOrderEditable { get; private set; } = false;
        /// <summary>
        /// True only when the order has a fitter whose label id equals the Identnr read from the
        /// settings; an order without a fitter yields false.
        /// </summary>
        public bool IsAuftragMine => Auftrag.Monteur != null ? Auftrag.Monteur.LabelId == Identnr : false;

        private bool HinweiseAlreadyShown = false;
        protected string _IsSealedHinweisText = null;
        /// <summary>
        /// Computed on first read and then cached, including an empty result; it is computed again
        /// only after NotifyAll resets the field to null.
        /// </summary>
        public string IsSealedHinweisText => _IsSealedHinweisText ?? (_IsSealedHinweisText = ComputeIsSealedHinweisText());

        public KdDocumentCollector DocumentCollector { get; set; }

        private string ComputeIsSealedHinweisText()
        {
            // The checks run in order and the first match wins, so an order that is both marked
            // uploadable (IsHochladbar == 1) and signed by the customer shows the "already
            // completed" text.
            if (Auftrag.IsHochladbar == 1)
                return "Sie haben den Auftrag bereits abgeschlossen. Änderungen sind nicht mehr möglich.";
            else if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                return "Der Auftrag wurde bereits erledigt. Änderungen sind nicht mehr möglich.";
            else if (Auftrag.UnterschriftKunde != null)
                return "Der Auftrag wurde bereits vom Kunden unterschrieben. Sollten noch Änderungen erforderlich sein, muss zunächst die Kundenunterschrift entfernt werden.";
            else if (Auftrag.Projekt == null)
                return "";
            // Any project status check result other than the default value is treated as blocking,
            // and its message is returned as the hint.
            var (result, message) = Auftrag.Projekt.StatusPruefen();
            if (result != default(Projekt.StatusPruefergebnis))
                return message;
            return "";
        }

        /// <summary>
        /// Every condition must pass: a loaded order with a known status, an assigned fitter id,
        /// not the photo package, the feature enabled, and status below Erledigt.
        /// </summary>
        public bool IsChangeMitarbeiterButtonEnabled
        {
            get
            {
                if (Auftrag == null)
                    return false;
                if (Auftrag.Status == null || Auftrag.Statusnummer == Statusnummern.Unknown)
                    return false;
                if (Auftrag.MonteurLabelId == 0)
                    return false;
                if (IsFotoApp)
                    return false;
                if (!KundendienstFeatures.ChangeMitarbeiter.IsSet())
                    return false;
                if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                    return false;

                return true;
            }
        }

        public bool IsLogbuchEnabled => !IsLogbookOrder;

        private bool _IsDropMenuVisible = false;
        public bool IsDropMenuVisible { get => _IsDropMenuVisible; set { _IsDropMenuVisible = value; NotifyPropertyChanged(nameof(IsDropMenuVisible)); } }
        /// <summary>
        /// Builds a new Command on each read; it only opens the menu, and hiding it is left to
        /// whoever sets IsDropMenuVisible to false.
        /// </summary>
        public ICommand ShowDropMenuCommand => new Command(() =>
        {
            IsDropMenuVisible = true;
        });
        public List<Personal> MonteurListe { get; protected set; }

        /// <summary>
        /// Field initialisers run before either constructor body, so Identnr is available to
        /// IsAuftragMine from the start; int.Parse throws if the stored setting is not an integer.
        /// </summary>
        private readonly int Identnr = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));

        /// <summary>
        /// Fixed at construction from the active package and never re-evaluated.
        /// </summary>
        public bool IsFotoApp { get; } = Feature.Paket == Pakete.Foto;

        public KDDetailsViewModel(int labelId, string orderNumber, bool isLogbookOrder = false, KdDocumentCollector documentCollector = null, KDAuftraegeDelegate kdAuftraegeDelegate = null) : base()
        {
            IsLogbookOrder = isLogbookOrder;
            KdAuftraegeDelegate = kdAuftraegeDelegate;

            // Loads the stored order by label id; orderNumber is used only when nothing is found.
            Auftrag = KDAuftrProperties.GetFromDb(labelId);

            if (Auftrag == null)
            {
                // temporaerer Auftrag ohne Details
                Auftrag = new KDAuftr(labelId) { Auftrnr = orderNumber };
            }

            // Must follow the Auftrag assignment, since editability is derived from the order's
            // status.
            IsCustomerOrderEditable = GetIsCustomerOrderEditable();

            // The collector is created after Auftrag because a new one needs the order's label id
            // and document count.
            InitializeDocumentCollector(documentCollector);
            InitializeViewModel();
        }

        public KDDetailsViewModel(KDAuftr auftrag, bool isLogbookOrder = false, KdDocumentCollector documentCollector = null, KDAuftraegeDelegate kdAuftraegeDelegate = null) : base()
        {
            // The given order is used as is, without a database lookup.
            Auftrag = auftrag;
            IsLogbookOrder = isLogbookOrder;
            KdAuftraegeDelegate = kdAuftraegeDelegate;
            IsCustomerOrderEditable = GetIsCustomerOrderEditable();
            InitializeDocumentCollector(documentCollector);

            InitializeViewModel();
        }

        private void InitializeViewModel()
        {
            ShowAdresseDetailsCommand = new Command(ShowAdresseDetails);
            ShowAnlageCommand = new Command(ShowAnlage);
            ShowLogbuchCommand = new Command(ShowLogbuch);
            ShowExistingFotosCommand = new Command(ShowExistingFotos);
            ShowBerichtCommand = new Command(ShowBericht);
            ShowDokumenteCommand = new Command(ShowDokumente);
            ShowMaterialArtikelCommand = new Command(ShowMaterialArtikel);
            KopiereAuftragsnummerCommand = new Command(KopiereAuftragsnummer);
            ShowLocalImagesCommand = new Command(ShowLocalImages);
            TranslateCommand = new Command(Translate);

            // Replaces the inherited back navigation with a plain pop of the module page.
            NavigateBackCommand = KDDetailsNavigateBackCommand;

            // Uses the same condition as GetAdditionalSidebarContent, so the indicator appears
            // exactly when the extra sidebar group exists.
            IsSidebarButtonIndicatorVisible = AbholIdentData.IsAbholIdentSupportedBySolrira;
        }

        private void InitializeDocumentCollector(KdDocumentCollector documentCollector)
        {
            if (documentCollector != null)
            {
                // A supplied collector is kept unchanged; its document count is not overwritten
                // from the order here.
                DocumentCollector = documentCollector;
            }
            else
            {
                DocumentCollector = new KdDocumentCollector(Auftrag.LabelId);

                // Only a positive count is pushed into a newly created collector; zero leaves the
                // collector's initial state.
                if (Auftrag.AnzDoks > 0)
                {
                    DocumentCollector.UpdateNumberDocuments(Auftrag.AnzDoks);
                }
            }
        }

        /// <summary>
        /// The order object itself serves as the message context for this page.
        /// </summary>
        public override object GetNachrichtObjekt()
        {
            return Auftrag;

        }


        #region Sidebar
        /// <summary>
        /// Returns an empty list when Abhol-Ident is not supported, so no Kundendienst group is
        /// shown.
        /// </summary>
        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            var result = new List<SidebarContentGroup>();
            if (AbholIdentData.IsAbholIdentSupportedBySolrira)
            {
                result.Add(new SidebarContentGroup("Kundendienst")
                {
                    new SidebarContent
                    {
                        Text = "Abhol-Ident",
                        Command = AbholIdentCommand,
                        Source = "material.png"
                    },
                    new SidebarContent
                    {
                        Text = "Auftragsnummer als QR-Code",
                        Command = AuftragsnrQrCodeCommand,
                        Source = "qrcode.png"
                    }
                });
            }
            return result;
        }
        #endregion Sidebar

        private bool GetIsCustomerOrderEditable()
        {
            if (Auftrag == null)
                return false;
            // Orders with unknown status or status Erledigt or higher are never editable,
            // regardless of package or label version.
            if (Auftrag.Statusnummer == Statusnummern.Unknown || Auftrag.Statusnummer >= Statusnummern.Erledigt)
                return false;
            // The basic package and label versions that do not allow it also block editing, even
            // for open orders.
            if (Feature.IsGrundPaket || !LabelVersion.IsCustomerOrderEditable)
                return false;
            return true;
        }

        public ICommand AbholIdentCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Permission is checked when the command runs, not when the sidebar entry is
                    // built, so the entry is visible even without the right.
                    if (!CustomFeatures.AbholIdentErzeugen.IsSet())
                    {
                        Popup.Show("Sie sind für Abhol-Ident nicht berechtigt.", confirmText: "Ok");
                    }
                    else
                    {
                        AbholIdentCreator
                            .CreateForCustomerOrder(Auftrag.LabelId, PageTitle)
                            .CreateAbholIdent();
                    }
                });
            }
        }

        public ICommand AuftragsnrQrCodeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The QR page encodes the order number and lists it as a single labelled text
                    // row.
                    var info = new List<QrTextRow>
                    {
                        new QrTextRow("Auftragsnummer", Auftrag.Auftrnr)
                    };
                    await ModulePage.PushAsync(new QrCodePage(PageTitle, "Auftragsnummer QR-Code", Auftrag.Auftrnr, info));
                });
            }
        }

        private async void KopiereAuftragsnummer()
        {
            // The toast appears only after the clipboard write completes.
            await Clipboard.SetTextAsync(Auftrag.Auftrnr);
            Toast.Show("Auftragsnummer kopiert");
        }

        /// <summary>
        /// Call this after the order's data has changed so that the bound flags and the document
        /// badge are brought up to date.
        /// </summary>
        protected void NotifyAll()
        {
            IsCustomerOrderEditable = GetIsCustomerOrderEditable();
            NotifyPropertyChanged(nameof(IsLogbuchEnabled));
            NotifyPropertyChanged(nameof(IsChangeMitarbeiterButtonEnabled));
            NotifyPropertyChanged(nameof(IsAuftragMine));
            NotifyPropertyChanged(nameof(IsMaterialEnabled));

            // The cache is cleared before the notification so the binding's re-read computes a
            // fresh hint.
            _IsSealedHinweisText = null;
            NotifyPropertyChanged(nameof(IsSealedHinweisText));

            // Copies the order's current document count into the collector, whether it was
            // supplied or created.
            if (Auftrag != null)
                DocumentCollector.UpdateNumberDocuments(Auftrag.AnzDoks);
        }

        /// <summary>
        /// Creates a new Command on each read; it is read once in InitializeViewModel.
        /// </summary>
        private ICommand KDDetailsNavigateBackCommand => new Command(async () =>
        {
            await ModulePage.PopAsync();
        });

        public bool IsMaterialEnabled
        {
            get
            {
                // Mattext carries the label id of the material positions as text; null, empty and
                // "0" all mean there is none.
                if ((Auftrag.Mattext == null) || (Auftrag.Mattext == "") || (Auftrag.Mattext == "0"))
                {
                    return false;
                }

                return true;
            }
        }

        private async void ShowMaterialArtikel()
        {
            var model = new PositionenModel(PageTitle);
            var parameters = new PositionenModel.PositionenParameters
            {
                LabelId = int.Parse(Auftrag.Mattext)
            };
            // UpdateModel receives the positions parameters and a callback that pushes the page.
            await UpdateModel(model, parameters, async () =>
            {
                await ModulePage.PushAsync(new PositionenPage(model));
            });
        }

        private async void ShowDokumente()
        {
            // The shared collector is passed on so the documents page and this page work with the
            // same document state.
            var model = new DokumenteModel(PageTitle, DocumentCollector, "Dokumente zum Auftrag:", Auftrag.Auftrnr);
            var parameters = new DokumenteModel.DokumenteParameters
            {
                AuftragLabelId = Auftrag.LabelId
            };

            await UpdateModel(model, parameters, async () =>
            {
                await ModulePage.PushAsync(new DokumentePage(model));
                return true;
            });
        }

        private async void ShowExistingFotos()
        {
            CustomerOrderGallerySettings settings = new CustomerOrderGallerySettings(this.Auftrag);
            // The new gallery pushes directly; the legacy path sets IsLoading around its push.
            if (IsNewGalleryFeatureSupported)
            {
                await CombinedGalleryViewModel.PushGalleryPage(settings, this.PageTitle);
            }
            else
            {
                IsLoading = true;
                await FotosLegacyViewModel.PushFotosLegacyPageForSolriraImages(this.PageTitle, settings);
                IsLoading = false;
            }
        }

        public async void ShowLocalImages()
        {
            CustomerOrderGallerySettings settings = new CustomerOrderGallerySettings(this.Auftrag);
            // Selects only images of this order that are not yet uploaded and whose source entity
            // type is KD.
            Expression<Func<LocalFile, bool>> localImagesForOrderQuery = (LocalFile x) => x.KdAuftragLabelId == Auftrag.LabelId && x.UploadStatus != FileUploadStatus.Done && x.Type == MediaFileType.Image && FileEntityType.KD == x.EntityTypeSource;
            await FotosLegacyViewModel.PushFotosLegacyPageForLocalImages(this.PageTitle, localImagesForOrderQuery, settings);
        }

        public async void Translate()
        {
            // Sends the order text to the AI service as a translation request. An error message is
            // shown to the user, while an empty response ends silently.
            OpenAI.AiResult aiResult = await OpenAI.SendKi(Auftrag.Auftragtext, OpenAI.BausteinTyp.Uebersetzen);

            if (!String.IsNullOrEmpty(aiResult.ErrorMessage))
            {
                Popup.Show(aiResult.ErrorMessage, confirmText: "Ok");
                return;
            }

            if (String.IsNullOrEmpty(aiResult.Response))
            {
                return;
            }

            // The translation is displayed in a popup titled "Übersetzung".
            Popup.Show(aiResult.Response, "Übersetzung", false, "Ok");
        }

        private string _FotosText;
        public string FotosText
        {
            get
            {
                // The badge text is cached after the first read; assigning null through the setter
                // makes the next read recompute it.
                if (_FotosText == null)
                {
                    if (IsNewGalleryFeatureSupported)
                    {
                        // Shows "!" when any image exists, counting pending local files plus
                        // server images; for example, 0 local and 2 server images gives "!", and 0
                        // and 0 gives an empty string.
                        _FotosText = (LocalImagesCount + Auftrag.AnzBilder) > 0 ? "!" : String.Empty;
                    }
                    else
                    {
                        // Without the new gallery, only the order's own image count decides the
                        // badge.
                        _FotosText = Auftrag.AnzBilder > 0 ? "!" : String.Empty;
                    }
                }

                return _FotosText;
            }
            set
            {
                _FotosText = value;
                NotifyPropertyChanged("FotosText");
            }
        }

        private int? _LocalImagesCount = null;
        public int LocalImagesCount
        {
            get
            {
                if (_LocalImagesCount == null)
                {
                    using (SqliteDB sqliteDb = new SqliteDB())
                    {
                        // Counts every pending local file of this order, regardless of type or
                        // source. This is broader than the query used by ShowLocalImages.
                        _LocalImagesCount = sqliteDb.LocalFiles.Count((x) => x.KdAuftragLabelId == Auftrag.LabelId && x.UploadStatus != FileUploadStatus.Done);
                    }
                }

                return _LocalImagesCount.Value;
            }
        }

        /// <summary>
        /// Re-queries the count and notifies bindings right away, unlike the lazy getter.
        /// </summary>
        public void CalculateLocalImageCountForLegacyPage()
        {
            using (SqliteDB sqliteDb = new SqliteDB())
            {
                _LocalImagesCount = sqliteDb.LocalFiles.Count((x) => x.KdAuftragLabelId == Auftrag.LabelId && x.UploadStatus != FileUploadStatus.Done);
                NotifyPropertyChanged("LocalImagesCount");
            }
        }

        public void SetLocalImagesCountToDefault()
        {
            // Resets to null so the next read queries the database again; no notification is
            // raised here.
            _LocalImagesCount = default;
        }

        private async void ShowBericht()
        {
            LoadingOverlay loadingOverlay = new LoadingOverlay("", String.Empty, false);
            // The overlay is shown before the download and passed to the downloader.
            await loadingOverlay.Show();

            FileDownloadResult downloadResult;
            using (FileDownloader fileDownloader = FileDownloader.CreateCustomerOrderScanDownloader(Auftrag.LabelId, loadingOverlay))
            {
                // The downloader is disposed before the overlay fades out, and any error is shown
                // only after the overlay has been removed.
                downloadResult = await fileDownloader.Download();
            }

            await loadingOverlay.FadeOutAndPop();

            if (!string.IsNullOrEmpty(downloadResult.ErrorMessage))
            {
                Popup.Show(downloadResult.ErrorMessage, confirmText: "Ok");
                return;
            }

            // The file is opened from the path returned by the download.
            var localFile = new LocalFile(downloadResult.OutputPath);
            await localFile.ShowFile();
        }

        private async void ShowAdresseDetails(object obj)
        {
            // The command parameter must be an int label id; any other value makes the command do
            // nothing.
            if (!(obj is int labelId))
                return;
            // Zero or negative ids show an error popup instead of navigating.
            if (labelId <= 0)
            {
                Popup.Show("Beim Öffnen der Adresse ist ein Fehler aufgetreten.", confirmText: "Ok");
                return;
            }

            var model = new AdresseDetailsModel(PageTitle);
            AdresseDetailsModel.AdresseDetailsParameters parameters = new AdresseDetailsModel.AdresseDetailsParameters
            {
                LabelId = labelId,
            };
            await UpdateModel(model, parameters, async () =>
            {
                await ModulePage.PushAsync(new AdresseDetailsPage(model));
                return true;
            });
        }

        public async void ShowLogbuch()
        {
            // The logbook is fetched by the construction address, so an order without one, or with
            // a non-positive address id, shows an error.
            if ((Auftrag.AdrBau == null) || (Auftrag.AdrBau.LabelId <= 0))
            {
                Popup.Show("Beim Anzeigen des Logbuches ist ein Fehler aufgetreten.", confirmText: "Ok");
                return;
            }

            LogbuchModel model = new LogbuchModel(this.PageTitle);
            // The order number is handed to the logbook model separately from the fetch
            // parameters.
            model.AuftragsnummerFromCurrentLogbuchauftrag = Auftrag.Auftrnr;

            LogbuchModel.LogbuchParameters parameters = new LogbuchModel.LogbuchParameters
            {
                LogbuchHolen = true,
                AdresseId = Auftrag.AdrBau.LabelId,
            };

            await UpdateModel(model, parameters, async () =>
            {
                await ModulePage.PushAsync(new LogbuchPage(model));
                return true;
            });
        }

        private async void ShowAnlage(object obj)
        {
            // Unlike ShowAdresseDetails, a parameter that is not an int shows an error popup
            // rather than being ignored.
            if (!(obj is int anlageId))
            {
                Popup.Show("Beim Anzeigen der Anlage ist ein Fehler aufgetreten.", confirmText: "Ok");
                return;
            }

            await AnlageDetailsPage.Show(anlageId, PageTitle, true);
        }
    }
}
