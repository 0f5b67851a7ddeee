/*
 * Shows the details of one document and offers three actions: list its positions, show its notes,
 * or download and open the file. Opening a file stores it in PreviewFile along with a SHA-256
 * checksum taken before it is shown. When the preview closes, OnDocumentPreviewDisappear compares
 * that checksum with a fresh one. If they differ, AskForUploadOfChangedFile offers to upload the
 * edited copy as a new document or to delete it. Mail files (msg or eml) go to an in-app viewer
 * instead and never enter this change check.
 */
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.HttpHandling;
using PrisaRo.Data.RestClient;
using PrisaRo.Modules.Hinweise;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Positionen;
using PrisaRo.Modules.Viewers.MSGViewer;
using PrisaRo.Overlays;
using PrisaRo.Selectables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.DokumentDetails
{
    public class DokumentDetailsViewModel : ModulePageViewModel, IDocumentPreviewDelegate
    {
        /// <summary>
        /// IsHinweiseVisible is never assigned in this class; the notes button state is computed by
        /// IsHinweiseEnabled instead.
        /// </summary>
        public bool IsHinweiseVisible { get; protected set; }
        public ICommand ShowPositionenCommand { get; protected set; }
        public ICommand ShowHinweiseCommand { get; protected set; }
        public ICommand DownloadDocumentCommand { get; protected set; }
        public LocalFile PreviewFile { get; protected set; }
        /// <summary>
        /// Hash of PreviewFile taken just before it was shown; null means no open preview is being
        /// tracked for edits.
        /// </summary>
        public string PreviewFileChecksum { get; protected set; }

        /// <summary>
        /// Visible unless the file type is exactly the empty string; a null file type does not hide
        /// it.
        /// </summary>
        public bool IsAnzeigenVisible => ((DokumentDetailsModel)Model).Dokument.Dateityp != "";
        public bool IsPositionenVisible => DokumentDetailsModel.Dokument.AnzPositionen > 0;
        /// <summary>
        /// Enabled when at least one of the three note texts is non-empty; each text is compared
        /// against the empty string only.
        /// </summary>
        public bool IsHinweiseEnabled => DokumentDetailsModel.Dokument.Anmerkung != "" || DokumentDetailsModel.Dokument.Vorbemerkung != "" || DokumentDetailsModel.Dokument.Nachbemerkung != "";

        public DokumentDetailsModel DokumentDetailsModel { get; protected set; }

        public DokumentDetailsViewModel(DokumentDetailsModel dokumentDetailsModel)
            : base(dokumentDetailsModel)
        {
            ShowPositionenCommand = new Command(ShowPositionen);
            ShowHinweiseCommand = new Command(ShowHinweise);
            DownloadDocumentCommand = new Command(StartDownloadAndShowDocumentIntention);
            this.DokumentDetailsModel = dokumentDetailsModel;
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        #region Document Handling

        public void OnDocumentPreviewDisappear()
        {
            // File.Exists returns false for a null path, so this also resets the state when no
            // preview was recorded; a deleted file is simply forgotten without a prompt.
            if (!File.Exists(PreviewFile?.Path))
            {
                PreviewFile = null;
                PreviewFileChecksum = null;
            }

            if (!String.IsNullOrEmpty(PreviewFileChecksum))
            {
                // A changed hash means the file was edited while it was shown; clearing both
                // fields afterwards stops the same edit from prompting again on the next
                // disappear.
                if (PreviewFileChecksum != PreviewFile?.CalculateSHA256Checksum())
                {
                    AskForUploadOfChangedFile(PreviewFile);
                    PreviewFile = null;
                    PreviewFileChecksum = null;
                }
            }
        }

        public static void AskForUploadOfChangedFile(LocalFile previewFile)
        {
            string message = $@"Sie haben die Datei bearbeitet. Soll die bearbeitete Datei als neues Dokument an Solrira übertragen werden?";
            // The extra hint about having already shared the file is added on every platform
            // except UWP.
            if (Xamarin.Forms.Device.RuntimePlatform != Device.UWP)
            {
                message += Environment.NewLine + Environment.NewLine + "Hinweis: " + Environment.NewLine + "Wenn Sie die bearbeitete Datei bereits vorab über die Teilen-Funktion an Label Mobile geteilt haben, ist dieser Schritt nicht mehr notwendig.";
            }
            Popup.Show(
                message,
                "Datei an Solrira übertragen?", 
                false, 
                "Hochladen", 
                async () =>
                {
                    #region Hochladen
                    // A new LocalFile with a fresh Guid makes the upload count as a new document,
                    // while OriginalName keeps the preview's file name.
                    var file = new LocalFile(previewFile.Path)
                    {
                        Guid = Tools.GenerateGuid(),
                        OriginalName = previewFile.File
                    };
                    LoadingOverlay loadingOverlay = new LoadingOverlay("");
                    loadingOverlay.Message = "Die Datei wird an Solrira übertragen...";
                    await loadingOverlay.Show();
                    UploadHandling uploadHandling = new UploadHandling
                    {
                        Files = new List<LocalFile> { file }
                    };
                    // An empty or null error message counts as success; any other text is a
                    // failure.
                    string errorMessage = await uploadHandling.UploadFiles();
                    await loadingOverlay.FadeOutAndPop();

                    if (String.IsNullOrEmpty(errorMessage))
                    {
                        Popup.Show("Die Datei wurde erfolgreich an Solrira übertragen.", "");
                    }
                    else
                    {
                        // On failure the file is saved to the local database so it can be uploaded
                        // again later from the start screen, as the message tells the user.
                        file.SaveToDb();
                        Popup.Show("Die Datei konnte nicht an Solrira übertragen werden und wurde daher auf dem Gerät gespeichert. Sie können die Datei bei bestehender Internetverbindung über das Icon „Hochladen“ auf dem Startbildschirm erneut an Solrira übertragen.", "");
                    }
                    #endregion
                },
                null,
                "Verwerfen", 
                () =>
                {
                    // Discarding deletes the edited preview file from the device.
                    LocalFile.TryToDelete(previewFile.Path);
                },
                false
            );
        }

        /// <summary>
        /// async void because it is bound directly to DownloadDocumentCommand; both guards return
        /// after showing a popup, before any download starts.
        /// </summary>
        private async void StartDownloadAndShowDocumentIntention()
        {
            var dokument = DokumentDetailsModel.Dokument;
            if (dokument == null)
            {
                Popup.Show("Interner Fehler beim Bereitstellen des Dokumentes.", "");
                return;
            }

            if (String.IsNullOrEmpty(dokument.Dateityp))
            {
                Popup.Show("Fehler beim Anzeigen des Dokumentes: Der Dateityp ist unbekannt.", "");
                return;
            }

            // Android downloads without a storage permission check; on other platforms a denied
            // permission ends the action silently.
            if (Xamarin.Forms.Device.RuntimePlatform == Device.Android)
            {
                await DownloadAndShowDocument(dokument);
            }
            else //iOS or UWP
            {
                bool result = await Tools.CheckStoragePermissionAsync("Bitte bestätigen Sie die Speicher-Zugriffsberechtigung!");
                if (!result)
                {
                    return;
                }
                else
                {
                    await DownloadAndShowDocument(dokument);
                }
            }
        }

        private async Task DownloadAndShowDocument(Models.Dokument dokument)
        {
            #region Download document
            LoadingOverlay loadingOverlay = new LoadingOverlay(title: "");

            await loadingOverlay.Show();

            FileDownloadResult downloadResult;
            // The downloader receives the loading overlay, and the using block disposes it before
            // the overlay is faded out.
            using (FileDownloader fileDownloader = FileDownloader.CreateDocumentDownloader(dokument.LabelId, loadingOverlay))
            {
                downloadResult = await fileDownloader.Download();
            }

            await loadingOverlay.FadeOutAndPop();
            #endregion

            // After a failed download the file is never opened and PreviewFile keeps its earlier
            // value.
            if (!String.IsNullOrEmpty(downloadResult.ErrorMessage))
            {
                Popup.Show(downloadResult.ErrorMessage, "");
                return;
            }

            #region Open document
            var file = new LocalFile(downloadResult.OutputPath);
            if (file == null)
            {
                return;
            }

            // The extension is lowercased first, so "MSG" or "Eml" also match; these files open in
            // the mail viewer page and get no checksum, so no upload prompt follows.
            if (file.Extension.ToLower() == "msg" || file.Extension.ToLower() == "eml")
            {
                await ModulePage.PushAsync(new MSGViewerPage(DokumentDetailsModel.PageTitle, file));
                return;
            }

            // The hash must be taken before ShowFile, because OnDocumentPreviewDisappear treats
            // any later difference as a user edit.
            PreviewFile = file;
            PreviewFileChecksum = PreviewFile?.CalculateSHA256Checksum();
            await file.ShowFile();
            #endregion

            NotifyPropertyChanged(nameof(IsAnzeigenVisible));
            return;
        }

        #endregion

        /// <summary>
        /// Loads the positions for the document's LabelId through UpdateModel; the positions page
        /// is pushed only in the success callback, after the data has arrived.
        /// </summary>
        private async void ShowPositionen()
        {
            DokumentDetailsModel model = (DokumentDetailsModel)Model;
            var presentedModel = new PositionenModel(Model.PageTitle);
            var updateParameters = new PositionenModel.PositionenParameters()
            {
                LabelId = model.Dokument.LabelId
            };
            await UpdateModel(presentedModel, updateParameters, 
                onSuccessAsync: async () => 
                {
                    await ModulePage.PushAsync(new PositionenPage(presentedModel));
                    return true;
                });

            // Runs after UpdateModel has finished, whether or not loading succeeded, to refresh
            // the binding of the positions button.
            NotifyPropertyChanged(nameof(IsPositionenVisible));
        }

        private async void ShowHinweise()
        {
            DokumentDetailsModel model = (DokumentDetailsModel)Model;
            var presentedModel = new HinweiseModel(Model.PageTitle);
            // Passes the three note texts with fixed labels; the texts are copied as they are,
            // including empty ones.
            var updateParameters = new HinweiseModel.HinweiseParameters()
            {
                LabelText1 = "Anmerkung",
                Text1 = model.Dokument.Anmerkung,
                LabelText2 = "Vorbemerkung",
                Text2 = model.Dokument.Vorbemerkung,
                LabelText3 = "Nachbemerkung",
                Text3 = model.Dokument.Nachbemerkung
            };
            // As with positions, the notes page is pushed only once the model update succeeds.
            await UpdateModel(presentedModel, updateParameters, 
                onSuccessAsync: async () => 
                {
                    await ModulePage.PushAsync(new HinweisePage(presentedModel));
                    return true;
                });
        }
    }
}
