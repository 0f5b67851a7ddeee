/*
 * View model for a project's detail page, built around a ProjektDetailsModel that every property
 * and command reads through. Most commands build another module's model or page from the current
 * project and push it onto ModulePage. Some first load data behind a LoadingOverlay and show a
 * popup instead when loading returns an error. Favourite toggling and photo upload go through
 * UpdateModel with ProjektDetailsParameters. Photo indicators combine the model's uploaded photo
 * count with counts of local files in SQLite. The constructor assigns ProjektDetailsModel before
 * InitializeImageCount, because the local-count queries read the project's LabelId from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.AbholIdent;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.KDEdit;
using PrisaRo.Modules.Kundendienst.LeistungListe;
using PrisaRo.Modules.Logbuch;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Projekte;
using PrisaRo.Modules.ProjektAdressen;
using PrisaRo.Modules.QrCode;
using PrisaRo.Modules.Stempeluhr;
using PrisaRo.Overlays;
using Xamarin.Forms;

namespace PrisaRo.Modules.ProjektDetails
{
    public class ProjektDetailsViewModel : ModulePageViewModel, IAbholIdentDelegate
    {
        #region Commands
        public ICommand ToggleFavoritenCommand { get; protected set; }
        public ICommand OpenAdresseDetailsCommand { get; protected set; }
        public ICommand OpenProjektAdressenCommand { get; protected set; }
        public ICommand OpenDokumenteForProjekteCommand { get; protected set; }
        public ICommand ShowExistingFotosCommand { get; protected set; }
        public ICommand ShowLeistungenCommand { get; protected set; }
        public ICommand UploadFotosCommand { get; protected set; }
        public ICommand ShowLocalFotosCommand { get; protected set; }
        #endregion Commands

        #region Properties
        #region Favoriten

        /// <summary>
        /// Backing field for FavoritenIcon; it holds either the selected or the plain star image
        /// chosen by UpdateFavoritenIcon.
        /// </summary>
        ImageSource _FavoritenIcon;
        /// <summary>
        /// Parent list view model, which is null when this page was not opened from a project list;
        /// ToggleFavoriten checks for null before refreshing it.
        /// </summary>
        ProjekteViewModel ProjekteViewModel { get; set; }
        public ImageSource FavoritenIcon
        {
            get { return _FavoritenIcon; }
            set { _FavoritenIcon = value; NotifyPropertyChanged("FavoritenIcon"); }
        }

        #endregion Favoriten

        bool _IsUploadFotosDialogShown;
        public bool IsUploadFotosDialogShown
        {
            get { return _IsUploadFotosDialogShown; }
            set { _IsUploadFotosDialogShown = value; NotifyPropertyChanged("IsUploadFotosDialogShown"); }
        }

        public bool IsFavorited
        {
            get
            {
                // Only a Favorit value of exactly 1 counts as favourited; 0 or any other value
                // gives false.
                return ((ProjektDetailsModel)Model).Projekt.Favorit == 1;
            }
        }

        public bool IsEntireDatenblattVisible
        {
            get
            {
                return ProjekteFeatures.ShowEntireDatenblatt.IsSet();
            }
        }

        public bool AreAdressenEnabled
        {
            get
            {
                return ProjekteFeatures.ShowAdressen.IsSet();
            }
        }
        
        public bool IsAddOrderVisible
        {
            get
            {
                // Visible only when both the version requirement check and the AddAuftrag feature
                // flag pass.
                return LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 12, 13))
                       && KundendienstFeatures.AddAuftrag.IsSet();
            }
        }
        
        public bool IsAuftraggeber
        {
            get
            {
                // Also depends on the ShowAdressen flag, so a known Auftraggeber stays hidden when
                // addresses are not permitted.
                return AreAdressenEnabled && ProjektDetailsModel.Projekt.Auftraggeber != null;
            }
        }

        public bool IsVerantwortlicherVisible
        {
            get
            {
                return LabelVersion.IsSolriraVersionRequirementFulfilled(5, 98, new DateTime(2023, 3, 13));
            }
        }

        public bool IsObjektAdresseVisible
        {
            get
            {
                // Requires the full Datenblatt feature as well as an ObjektAdresse being present.
                return IsEntireDatenblattVisible && ProjektDetailsModel.Projekt.ObjektAdresse != null;
            }
        }

        bool _IsDropMenuVisible;
        public bool IsDropMenuVisible
        {
            get { return _IsDropMenuVisible; }
            set { _IsDropMenuVisible = value; NotifyPropertyChanged("IsDropMenuVisible"); }
        }

        string _FotoText;
        public string FotoText
        {
            get { return _FotoText; }
            set { _FotoText = value; NotifyPropertyChanged("FotoText"); }
        }

        /// <summary>
        /// Each read of this getter builds a new Command instance; the same holds for the other
        /// getter-built commands below.
        /// </summary>
        public ICommand ShowDropMenuCommand
        {
            get
            {
                return new Command(() =>
                {
                    IsDropMenuVisible = true;
                });
            }
        }

        public ICommand ShowStempeluhrCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The final true argument is passed as it stands to StempeluhrPage together
                    // with the current project.
                    await ModulePage.PushAsync(new StempeluhrPage(ProjektDetailsModel.PageTitle, ProjektDetailsModel.Projekt, true));
                });
            }
        }

        public ICommand OpenKDEditPageCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Starts a new order pre-bound to this project, passing null for the two
                    // values before the flag.
                    await ModulePage.PushAsync(KDEditPage.CreateEditPageFromNewOrder(PageTitle, null,null,true, ProjektDetailsModel.Projekt));
                });
            }
        }

        public ProjektDetailsModel ProjektDetailsModel { get; protected set; }

        /// <summary>
        /// The initializer runs once per instance, so a change to Feature.Paket after construction
        /// does not update this value.
        /// </summary>
        public bool IsNurFoto { get; } = Feature.Paket == Feature.Pakete.Foto; 
        #endregion Properties

        #region Initialization

        public ProjektDetailsViewModel(ProjektDetailsModel projektDetailsModel, ProjekteViewModel projekteViewModel = null) : base(projektDetailsModel)
        {
            ProjektDetailsModel = projektDetailsModel;
            ProjekteViewModel = projekteViewModel;

            ToggleFavoritenCommand = new Command(ToggleFavoriten);
            OpenAdresseDetailsCommand = new Command(OpenAdresseDetails);
            OpenProjektAdressenCommand = new Command(OpenProjektAdressen);
            OpenDokumenteForProjekteCommand = new Command(OpenDokumenteForProjekte);
            ShowExistingFotosCommand = new Command(ShowExistingFotos);
            ShowLeistungenCommand = new Command(ShowLeistungen);
            UploadFotosCommand = new Command(UploadFotos);
            ShowLocalFotosCommand = new Command(ShowLocalFotos);
            
            // Sets the initial star from the model's Favorit value; after that, ToggleFavoriten
            // refreshes it only when an update succeeds.
            UpdateFavoritenIcon(IsFavorited);

            // Replaces the base back command with ProjektNavigateBackCommand.
            NavigateBackCommand = ProjektNavigateBackCommand;
            IsSidebarButtonIndicatorVisible = true;
            
            InitializeImageCount(projektDetailsModel.NumberFotos);
        }

        /// <summary>
        /// Sets FotoText to "!" when any photos exist, or to an empty string otherwise. With the
        /// new gallery, local unfinished project files are added: uploaded 0 and local 2 gives "!",
        /// while 0 and 0 gives "". With the legacy gallery, only uploaded photos count, so uploaded
        /// 0 gives "" whatever exists locally.
        /// </summary>
        public void InitializeImageCount(int uploadedNumberOfPhotos)
        {
            if (IsNewGalleryFeatureSupported)
            {
                FotoText = (uploadedNumberOfPhotos + CountLocalImagesForProjekt() > 0 ? "!" : string.Empty);
            }
            else
            {
                FotoText = (uploadedNumberOfPhotos > 0 ? "!" : string.Empty);
            }
        }
        
        #endregion Initialization
        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        public override object GetNachrichtObjekt()
        {
            return ProjektDetailsModel.Projekt;
        }

        /// <summary>
        /// Builds one "Projekt" group. The Favorit entry is left out for the photo-only package,
        /// and the Abhol-Ident entry appears only when supported; the QR code entry is always
        /// added. FavoritenIcon is read at build time, so a sidebar built before a toggle carries
        /// the icon from that moment.
        /// </summary>
        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            var sidebarContentGroups = new List<SidebarContentGroup>();
            var sidebarContentGroup = new SidebarContentGroup("Projekt");
            if (!IsNurFoto)
            {
                sidebarContentGroup.Add(new SidebarContent{Text="Favorit", Command= ToggleFavoritenCommand, Source= FavoritenIcon}); 
            }
            if (AbholIdentData.IsAbholIdentSupportedBySolrira)
            {
                sidebarContentGroup.Add(new SidebarContent{Text="Abhol-Ident", Command= AbholIdentCommand, Source= "material.png" });
            }
            sidebarContentGroup.Add(new SidebarContent{Text="Projektnummer als QR-Code", Command= ProjektnrQrCodeCommand, Source= "qrcode.png" });
            sidebarContentGroups.Add(sidebarContentGroup);
            
            return sidebarContentGroups;
        }

        /// <summary>
        /// Callback from AbholIdentCreator, which reaches this object because AbholIdentCommand
        /// sets it as the delegate. A BestellNr above zero raises the Solrira document count by
        /// one, for example from 3 to 4; zero or below leaves the count alone.
        /// </summary>
        public void OnDataChangedBySolrira(AbholIdentData abholidentData)
        {
            if (abholidentData.BestellNr > 0)
            {
                ProjektDetailsModel.ProjectDocumentCollector.UpdateNumberDocuments(ProjektDetailsModel.ProjectDocumentCollector.NumberSolriraDocuments + 1);
            }
        }

        public ICommand LogbookCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var logbuchModel = new LogbuchModel(Model.PageTitle);
                    var logbuchParameters = new LogbuchModel.LogbuchParameters
                    {
                        LogbuchHolen = true,
                        Projektnummer = ProjektDetailsModel.Projekt.Projektnr
                    };
                    // The overlay is faded out before either branch below, so neither the error
                    // popup nor the pushed page sits under it.
                    var loadingOverlay = new LoadingOverlay("", "Logbuch wird geladen");
                    await loadingOverlay.Show();
                    var error = await logbuchModel.Update(logbuchParameters);
                    await loadingOverlay.FadeOutAndPop();
                    // A null or empty error string means the load succeeded.
                    if (!string.IsNullOrEmpty(error))
                    {
                        Popup.Show(error);
                    }
                    else
                    {
                        await ModulePage.PushAsync(new LogbuchPage(logbuchModel));
                    }
                });
            }
        }

        public ICommand AbholIdentCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Without the AbholIdentErzeugen flag, only a message is shown and no creator
                    // is built.
                    if (!CustomFeatures.AbholIdentErzeugen.IsSet())
                    {
                        Popup.Show("Sie sind für Abhol-Ident nicht berechtigt.");
                    }
                    else
                    {
                        var creator = AbholIdentCreator.CreateForProject(ProjektDetailsModel.Projekt.Projektnr, ProjektDetailsModel.PageTitle);
                        // The delegate must be set before CreateAbholIdent so that data-change
                        // notifications reach OnDataChangedBySolrira.
                        creator.AbholIdentDelegate = this;
                        creator.CreateAbholIdent();
                    }
                });
            }
        }

        public ICommand ProjektnrQrCodeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // A single labelled row with the project number is shown beneath the QR code,
                    // which encodes that same number.
                    var qrTextRows = new List<QrTextRow>
                    {
                        new QrTextRow("Projektnummer", ProjektDetailsModel.Projekt.Projektnr)
                    };
                    await ModulePage.PushAsync(new QrCodePage(PageTitle, "Projektnummer QR-Code", ProjektDetailsModel.Projekt.Projektnr, qrTextRows));
                });
            }
        }

        ICommand ProjektNavigateBackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PopAsync(true, 1);
                });
            }
        }

        async void UploadFotos()
        {
            // The upload prompt is hidden before the upload starts, so it is not shown again while
            // UpdateModel runs.
            IsUploadFotosDialogShown = false;

            var parameters = new ProjektDetailsModel.ProjektDetailsParameters
            {
                UploadFotos = true
            };
            
            await UpdateModel(parameters);
        }

        /// <summary>
        /// Counts services of this project with KdLfdnr 0 that are not yet uploaded. It opens a new
        /// SQLite connection on every read, so each binding read queries the database again.
        /// </summary>
        public int LeistungCircleNumber
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    return db.Leistungen.Count(l =>
                        l.ProjektLabelId == ProjektDetailsModel.Projekt.LabelId &&
                        l.KdLfdnr == 0 &&
                        l.UploadStatus != UploadStatus.Uploaded);
                }
            }
        }

        async void ShowLeistungen()
        {
            var proj = ProjektDetailsModel.Projekt;
            await ModulePage.PushAsync(new LeistungListePage(Model.PageTitle, proj));
        }

        /// <summary>
        /// Event handler that recomputes the project's pending photo uploads. It shows the upload
        /// prompt only when at least one is pending; when none are pending it leaves
        /// IsUploadFotosDialogShown unchanged.
        /// </summary>
        void OnFotosClosed(object sender, EventArgs e)
        {
            ProjektDetailsModel.FotosToUpload = Models.Uploader.GetProjektFotosToUpload(ProjektDetailsModel.Projekt.LabelId);
            if (ProjektDetailsModel.FotosToUpload.Count > 0)
                IsUploadFotosDialogShown = true;
        }

        public async void ShowExistingFotos()
        {
            var projectGallerySettings = new ProjectGallerySettings(ProjektDetailsModel.Projekt);
            // Chooses the combined gallery when the new gallery feature is supported, and the
            // legacy Solrira image page otherwise.
            if (IsNewGalleryFeatureSupported)
            {
                await CombinedGalleryViewModel.PushGalleryPage(projectGallerySettings, Model.PageTitle, true);
            }
            else
            {
                await FotosLegacyViewModel.PushFotosLegacyPageForSolriraImages(Model.PageTitle, projectGallerySettings);
            }
        }

        public async void ShowLocalFotos()
        {
            var projectGallerySettings = new ProjectGallerySettings(ProjektDetailsModel.Projekt);
            // Built as an expression tree rather than a delegate, so the receiving page gets the
            // filter itself. It matches this project's images whose upload is not Done, the same
            // criteria CalculateLocalNoPhotos counts.
            System.Linq.Expressions.Expression<Func<LocalFile, bool>> expression =
                x => x.ProjektLabelId == ProjektDetailsModel.Projekt.LabelId
                     && x.UploadStatus != FileUploadStatus.Done
                     && x.Type == MediaFileType.Image;
            await FotosLegacyViewModel.PushFotosLegacyPageForLocalImages(Model.PageTitle, expression, projectGallerySettings);
        }


        int? _NumberOfFotos;
        public int? NumberOfFotos
        {
            get { return _NumberOfFotos; }
            set { _NumberOfFotos = value; NotifyPropertyChanged("NumberOfFotos"); }
        }

        /// <summary>
        /// Uses the same filter as ShowLocalFotos, so NumberOfFotos matches the number of images
        /// that page lists.
        /// </summary>
        public void CalculateLocalNoPhotos()
        {
            using (var db = new SqliteDB())
            {
                NumberOfFotos =
                    db.LocalFiles.Count(x =>
                        x.ProjektLabelId == ProjektDetailsModel.Projekt.LabelId &&
                        x.UploadStatus != FileUploadStatus.Done &&
                        x.Type == MediaFileType.Image);
            }
        }

        public async void OpenAdresseDetails(object parameter)
        {
            // A null parameter does nothing. Any other value must be a boxed Int32 label id, or
            // the cast throws InvalidCastException.
            if (parameter != null)
            {
                var labelid = (Int32)parameter;

                var adresseDetailsModel = new AdresseDetailsModel(Model.PageTitle);
                var parameters = new AdresseDetailsModel.AdresseDetailsParameters { LabelId = labelid };
                
                // The address page is pushed from inside the callback handed to UpdateModel, and
                // the callback returns true.
                await UpdateModel(adresseDetailsModel, parameters, async () =>
                {
                    await ModulePage.PushAsync(new AdresseDetailsPage(adresseDetailsModel));

                    return true;
                });
            }
        }

        public async void ToggleFavoriten()
        {
            var parameters = new ProjektDetailsModel.ProjektDetailsParameters { ToggleFavorit = true };

            // The icon and parent list are refreshed only when UpdateModel reports success.
            if (await UpdateModel(parameters))
            {
                UpdateFavoritenIcon(IsFavorited);
                // The parent list reloads only while it shows favourites, so the toggled project
                // appears in or leaves that list.
                if (ProjekteViewModel != null && ProjekteViewModel.ProjekteModel.AreFavoritenShown)
                {
                    await ProjekteViewModel.ProjekteModel.Update(new ProjekteModel.ProjekteParameters {Favoriten = true});
                }
            }
        }

        void UpdateFavoritenIcon(bool isFavorited)
        {
            if (isFavorited)
            {
                FavoritenIcon = "favoriten_selected.png";
            }
            else
            {
                FavoritenIcon = "toolbar_star.png";
            }
        }

        public async void OpenProjektAdressen(object parameter)
        {
            // The drop menu is closed first on both the denied and the allowed path.
            IsDropMenuVisible = false;
            if (!AreAdressenEnabled)
            {
                MessageBoxText = "Sie haben keine Berechtigung auf die Adressen des Projektes zuzugreifen!";
                ShowMessageBox = true;
            }
            else
            {
                var model = (ProjektDetailsModel)Model;

                // The project's own Adressen list is handed to the new model as is.
                var adressenList = model.Projekt.Adressen;
                var projektAdressenModel = new ProjektAdressenModel(Model.PageTitle, adressenList);

                await ModulePage.PushAsync(new ProjektAdressenPage(projektAdressenModel));
            }
        }

        async void OpenDokumenteForProjekte()
        {
            var model = (ProjektDetailsModel)Model;

            var projektLabelId = model.Projekt.LabelId;
            DokumenteModel dokumenteModel;

            // A positive LabelId uses the constructor that takes the project's document collector;
            // otherwise the model is built without one. The parameters below carry the label id in
            // both cases.
            if (projektLabelId > 0)
            {
                dokumenteModel = new DokumenteModel(Model.PageTitle, ProjektDetailsModel.ProjectDocumentCollector, "Dokumente zum Projekt:", model.Projekt.Name);
            }
            else
            {
                dokumenteModel = new DokumenteModel(Model.PageTitle, "Dokumente zum Projekt:", model.Projekt.Name);
            }

            var parameters = new DokumenteModel.DokumenteParameters { ProjektLabelId = projektLabelId };

            var loadingOverlay = new LoadingOverlay("", "Dokumente werden geladen");
            await loadingOverlay.Show();

            var error = await dokumenteModel.Update(parameters);
            await loadingOverlay.FadeOutAndPop();

            if (!string.IsNullOrEmpty(error))
            {
                Popup.Show(error);
            }
            else
            {
                await ModulePage.PushAsync(new DokumentePage(dokumenteModel));
            }
        }

        /// <summary>
        /// Counts local files attached to this project with EntityTypeSource Projekt and an upload
        /// not Done, of any media type. InitializeImageCount adds this count to the uploaded photo
        /// count.
        /// </summary>
        public int CountLocalImagesForProjekt()
        {
            using (var db = new SqliteDB())
            {
                return db.LocalFiles.Count(x =>
                    ProjektDetailsModel.Projekt.LabelId == x.ProjektLabelId &&
                    x.EntityTypeSource == FileEntityType.Projekt &&
                    x.UploadStatus != FileUploadStatus.Done);
            }
        }

        public void CalculateImageCount()
        {
            bool images;
            using (var db = new SqliteDB())
            {
                // True when any local file carries this project's LabelId, whatever its status or
                // type, or when the model reports uploaded photos. For example, a single
                // uploaded-Done local file with NumberFotos 0 still gives "!".
                images = db.LocalFiles.Any(x =>
                    ProjektDetailsModel.Projekt.LabelId == x.ProjektLabelId) ||
                    ProjektDetailsModel.NumberFotos > 0;
            }
            FotoText = (images ? "!" : string.Empty);
        }
    }
}
