/*
 * Drives the documents module page by exposing commands for searching, opening details, setting
 * addresses, downloading, and adding and uploading documents. Every data refresh goes through
 * UpdateModel, which skips overlapping loads by using IsLoading and shows a non-empty error string
 * in a message box. Downloaded files that are not msg or eml are opened with ShowFile, and their
 * path and SHA-256 checksum are kept so that OnDocumentPreviewDisappear can detect edits and offer
 * an upload. Local material documents are edited on a MatDokPage, whose edit-finished event
 * refreshes the local list. Uploads send file documents through FiledocumentsUploader and position
 * documents one at a time, then reload the model.
 */
using PrisaRo.Selectables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Modules.Aufgaben;
using PrisaRo.Modules.DokumentDetails;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Material.Dokument;
using PrisaRo.Modules.Viewers.MSGViewer;
using PrisaRo.Overlays;
using Xamarin.Forms;
using static PrisaRo.Modules.Dokumente.DokumenteModel;
using static PrisaRo.Modules.DokumentDetails.DokumentDetailsModel;
using static PrisaRo.Modules.ModuleTemplate.BaseModel;

namespace PrisaRo.Modules.Dokumente
{
    public class DokumenteViewModel : ModulePageViewModel, IDocumentPreviewDelegate
    {
        /// <summary>
        /// Backing field for IsLoadingMore, whose setter raises the change notification.
        /// </summary>
        private bool _IsLoadingMore;

        #region Commands
        public ICommand SendRequestDokumenteCommand { get; protected set; }
        public ICommand ShowDetailsCommand { get; protected set; }
        public ICommand DownloadDocumentCommand { get; protected set; }
        #endregion

        /******************************************************** Properties ********************************************************/
        #region Properties
        public string Suchwort { get; set; }

        public DokumenteModel DokumenteModel { get; protected set; }

        public ICommand SetObjektadresseCommand { get; protected set; }

        public ICommand SetAnschreibeadresseCommand { get; protected set; }

        public ICommand ShowLokalesDokumentCommand { get; protected set; }

        public ICommand AddLokalesDokumentCommand { get; protected set; }
        public ICommand UploadDokumenteCommand { get; protected set; }

        public LocalFile PreviewFile { get; protected set; }

        public string PreviewFileChecksum { get; protected set; }

        public bool IsAddAllowed { get; protected set; }

        /// <summary>
        /// Flag, das signalisiert, dass weitere Dokumente geladen werden.
        /// </summary>
        /// <value>Hiermit wird die Actitity für den Lademechanismus aktiviert, sobald die Werte auf true gesetzt werden, und d
        /// eaktiviert, wenn die Werte auf false gesetzt werden.</value>
        public bool IsLoadingMore
        {
            get
            {
                return _IsLoadingMore;
            }
            set
            {
                _IsLoadingMore = value;
                NotifyPropertyChanged();
            }
        }
        #endregion

        /******************************************************** Constructor ********************************************************/
        #region Constructor
        public DokumenteViewModel(DokumenteModel dokumenteModel, bool isAddAllowed) : base(dokumenteModel)
        {
            // Adding is allowed only if both the caller and the model allow it. For example,
            // isAddAllowed true with model.AddAllowed false gives false. The result is then
            // written back to the model so both agree.
            IsAddAllowed = isAddAllowed && dokumenteModel.AddAllowed;
            // überall auf das richtige setzen
            dokumenteModel.AddAllowed = IsAddAllowed;
            DokumenteModel = dokumenteModel;
            PageTitle = dokumenteModel.PageTitle;
            PreviousPageTitle = dokumenteModel.PreviousPageTitle;
            SendRequestDokumenteCommand = new Command(SendRequestDokumente);
            ShowDetailsCommand = new Command(ShowDetails);
            DownloadDocumentCommand = new Command(StartDownloadAndShowDocumentIntention);
            SetObjektadresseCommand = new Command(SetObjektadresse);
            SetAnschreibeadresseCommand = new Command(SetAnschreibeadresse);
            ShowLokalesDokumentCommand = new Command(ShowLokalesDokument);
            AddLokalesDokumentCommand = new Command(AddLokalesDokument);
            // Uses the parameterless overload, which collects every uploadable document from the
            // DocumentCollector.
            UploadDokumenteCommand = new AsyncCommand(UploadDocuments);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns false without any work while another load is running, unless forceUpdate is set.
        /// An empty result string means success. On success, onSuccess runs first and then
        /// onSuccessAsync, and IsLoading stays true until the async callback completes.
        /// </summary>
        protected override async Task<bool> UpdateModel(BaseModel model, UpdateParameters updateParameter,
            Func<Task<bool>> onSuccessAsync = null, Action onSuccess = null, bool forceUpdate = false)
        {
            if(IsLoading && !forceUpdate)
            {
                return false;
            }
            IsLoading = true;
            string result;
            if(model is DokumenteModel)
            {
                // A DokumenteModel is updated on a thread-pool task; other models are awaited
                // directly.
                result = await Task.Run(async () => { return await model.Update(updateParameter); });
            }
            else
            {
                // A null model yields an empty string, so it counts as success and the callbacks
                // still run.
                result = await (model?.Update(updateParameter) ?? Task.FromResult(""));
            }
            if (result != "")
            {
                MessageBoxText = result;
                ShowMessageBox = true;
                IsLoading = false;
                return false;
            }
            onSuccess?.Invoke();
            if (onSuccessAsync != null)
            {
                await onSuccessAsync();
            }
            IsLoading = false;
            return true;
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// Called when the preview disappears. It checks whether the previewed file can be opened
        /// before comparing checksums.
        /// </summary>
        public void OnDocumentPreviewDisappear()
        {
            bool fileExists = System.IO.File.Exists(PreviewFile?.Path);
            if (fileExists)
            {
                try
                {
                    // Opening the file tests that it is accessible. If opening fails or the stream
                    // is unreadable, the method returns and leaves PreviewFile and its checksum
                    // untouched.
                    using (var stream = System.IO.File.Open(PreviewFile.Path, System.IO.FileMode.Open))
                    {
                        if (!stream.CanRead)
                        {
                            return;
                        }
                    }
                }
                catch
                {
                    return;
                }
            }
            if(!fileExists)
            {
                // A missing file, including a null PreviewFile, since File.Exists(null) is false,
                // clears the preview state, so the comparison below is skipped.
                PreviewFile = null;
                PreviewFileChecksum = null;
            }
            if(!string.IsNullOrEmpty(PreviewFileChecksum))
            {
                // A different checksum means the content changed after download, so the user is
                // asked about uploading it. Clearing the state afterwards makes the next call skip
                // this check.
                if(PreviewFileChecksum != PreviewFile?.CalculateSHA256Checksum())
                {
                    DokumentDetailsViewModel.AskForUploadOfChangedFile(PreviewFile);
                    PreviewFile = null;
                    PreviewFileChecksum = null;
                }
            }
        }

        /// <summary>
        /// Event-Handler für das Ereignis, das ausgeführt wird, wenn das Kommando zum Setzten der Objektadresse ausgeführt wird.
        /// </summary>
        private async void SetObjektadresse()
        {
            // Passes the model's current AdresseLabelId as the object address.
            // SetAnschreibeadresse does the same for the cover-letter address.
            var parameters = new DokumenteParameters { ObjektAdresseLabelId = DokumenteModel.AdresseLabelId };
            await UpdateModel(parameters);
        }

        /// <summary>
        /// Event-Handler für das Ereignis, das ausgeführt wird, wenn das Kommando zum Setzten der Anschreibeadresse ausgeführt wird.
        /// </summary>
        private async void SetAnschreibeadresse()
        {
            var parameters = new DokumenteParameters { AnschreibeAdresseLabelId = DokumenteModel.AdresseLabelId };
            await UpdateModel(parameters);
        }

        /// <summary>
        /// Lädt weitere Dokumente, indem der letzte Eintrag als Referenzwert für die Ladeanforderung verwendet wird.
        /// </summary>
        public async Task LoadMore()
        {
            IsLoadingMore = true;

            // Requires at least one loaded entry, and the last one must be a Dokument. For
            // example, with Anzahl 20 the entry at index 19 supplies the LabelId that the next
            // request continues from.
            var modelDocument = (Dokument)DokumenteModel.LabelDokumente[DokumenteModel.LabelDokumente.Anzahl - 1];
            var parameters = new DokumenteParameters { AbDokumentLabelId = modelDocument.LabelId };
            // If a load is already running, UpdateModel returns false and nothing is fetched, but
            // the flag below is still reset.
            await UpdateModel(parameters);

            IsLoadingMore = false;
        }

        /// <summary>
        /// obj must be a MatDokument. Its project, order, task and document ids open the editor,
        /// and the subscription refreshes the local list when editing finishes.
        /// </summary>
        private async void ShowLokalesDokument(object obj)
        {
            MatDokument d = (MatDokument)obj;

            MatDokPage page = new MatDokPage(Model.PageTitle, d.ProjektId, d.KdAuftragId, d.AufgabeLabelId, d.Id);
            page.ViewModel.OnDocumentEditFinished += OnDocumentEditFinished;
            await ModulePage.PushAsync(page);
        }

        private async void AddLokalesDokument()
        {
            // Passes -1 where ShowLokalesDokument passes an existing document's Id, with the ids
            // taken from the model's current context.
            var kdProjektAufgabeId = DokumenteModel.GetKdProjektAufgabeId();
            MatDokPage page = new MatDokPage(Model.PageTitle, kdProjektAufgabeId.projektId,
                kdProjektAufgabeId.kdAuftragId, kdProjektAufgabeId.aufgabeId, -1);
            page.ViewModel.OnDocumentEditFinished += OnDocumentEditFinished;
            await ModulePage.PushAsync(page);
        }

        private void OnDocumentEditFinished()
        {
            DokumenteModel.LokaleDokumenteAktualisieren();
        }

        #region Upload
        /// <summary>
        /// Builds a new Command on each read. The command uploads a single tapped document after
        /// checking its type and IsUploadable.
        /// </summary>
        public ICommand UploadDocumentCommand
        {
            get
            {
                return new Command(async (obj) =>
                {
                    if(!(obj is MatDokument))
                    {
                        Popup.Show("Datentyp-Fehler beim Hochladen des Dokumentes.");
                        return;
                    }
                    MatDokument document = (MatDokument)obj;
                    if(!document.IsUploadable)
                    {
                        Popup.Show("Das Dokument ist nicht hochladbar.");
                        return;
                    }
                    var fileDocuments = new List<MatDokument>();
                    var positionsdokumente = new List<MatDokument>();
                    // Type AnderesDokument goes to the file uploader; every other type is uploaded
                    // as a position document.
                    if(document.DokTyp == DokumentTyp.AnderesDokument)
                    {
                        fileDocuments.Add(document);
                    }
                    else
                    {
                        positionsdokumente.Add(document);
                    }
                    await UploadDocuments(fileDocuments, positionsdokumente);
                }
                );
            }
        }

        private async Task UploadDocuments()
        {
            // Collects all uploadable documents of both kinds.
            var fileDocuments = DokumenteModel.DocumentCollector.GetUploadableFileDocuments();
            var positionsdokumente = DokumenteModel.DocumentCollector.GetUploadablePositionDocuments();
            await UploadDocuments(fileDocuments, positionsdokumente);
        }

        private async Task UploadDocuments(List<MatDokument> fileDocuments, List<MatDokument> positionsdokumente)
        {
            // Returns before any overlay appears when there is nothing to upload.
            if (fileDocuments.Count == 0 && positionsdokumente.Count == 0)
            {
                return;
            }

            using (Uploader uploader = new Uploader())
            {
                await uploader.LoadingOverlay.Show();

                List<string> errorMessages = new List<string>();

                if (fileDocuments.Count > 0)
                {
                    FiledocumentsUploader fileUploader = new FiledocumentsUploader(fileDocuments, uploader.LoadingOverlay, DokumenteModel.DocumentCollector);
                    // The file uploader's error list replaces the empty list, and
                    // position-document errors are appended to it afterwards.
                    errorMessages = await fileUploader.Upload();
                }
                if (positionsdokumente.Count > 0)
                {
                    uploader.LoadingOverlay.SetMessage("Positionsdokumente werden hochgeladen");
                    uploader.LoadingOverlay.SetProgress(0);
                    for (int i = 0; i < positionsdokumente.Count; i++)
                    {
                        var dokument = positionsdokumente[i];
                        var error = await uploader.UploadMaterial(dokument.Id);
                        if (error != "")
                        {
                            errorMessages.Add(error);
                        }
                        else
                        {
                            // Hochgeladene Dokumente zählen
                            DokumenteModel.DocumentCollector.UpdateNumberDocuments(DokumenteModel.DocumentCollector.NumberSolriraDocuments + 1);
                        }
                        // Progress is the fraction done. For example, after the second of 4
                        // documents it is 2/4 = 0.5.
                        uploader.LoadingOverlay.SetProgress((float)(i + 1) / positionsdokumente.Count);
                    }
                }
                // Clears the progress value and reloads the documents with empty parameters while
                // the overlay is still shown. This reload happens whether or not errors occurred.
                uploader.LoadingOverlay.SetProgress(null);
                uploader.LoadingOverlay.SetMessage("Dokumente werden geladen");
                await DokumenteModel.Update(new DokumenteParameters());
                await uploader.LoadingOverlay.FadeOutAndPop();
                if (errorMessages.Count == 0)
                {
                    Popup.Show("Die Dokumente wurden erfolgreich hochgeladen.");
                }
                else
                {
                    // Joins all errors, each followed by a blank line. For example, "A" and "B"
                    // give "A", a blank line, "B", and a blank line.
                    Popup.Show(errorMessages.Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine));
                }
                // The local list is refreshed after the result popup, so uploaded documents are
                // reflected there.
                DokumenteModel.LokaleDokumenteAktualisieren();
            }
        }

        #endregion

        /// <summary>
        /// Zeigt einen Hinweis und startet den Dokument-Download. Es wird dabei zwischen der Zugriffsberechtigung für 
        /// Speicher-Zugriffsrechte unterschieden: Ist der Dienst auf Android betrieben, wird kein Hinweis wegen der 
        /// Speicherzugriffsberechtigung angezeigt, sondern gleich der Download gestartet.
        /// </summary>
        /// <param name="obj">Enthält die Information über das ausgewählter Dokument und wird zum Download verwendet.</param>
        private async void StartDownloadAndShowDocumentIntention(object obj)
        {
            if (!(obj is Dokument))
            {
                Popup.Show("Interner Fehler beim Bereitstellen des Dokumentes.");
                return;
            }
            var dokument = obj as Dokument;
            // A document with no file type is rejected before any download starts.
            if(string.IsNullOrEmpty(dokument.Dateityp))
            {
                Popup.Show("Fehler beim Anzeigen des Dokumentes: Der Dateityp ist unbekannt.");
                return;
            }
            // On Android the download starts immediately. Other platforms first ask for storage
            // permission and return silently if it is refused.
            if (Device.RuntimePlatform == Device.Android)
            {
                await DownloadAndShowDocument(dokument);
            }
            else
            {
                bool permission = await Tools.CheckStoragePermissionAsync("Bitte bestätigen Sie die Speicher-Zugriffsberechtigung!");
                if (!permission)
                {
                    return;
                }
                await DownloadAndShowDocument(dokument);
            }
        }

        /// <summary>
        /// Lädt das Dokument und zeigt die Datei-Ansicht, wobei der Ladefortschritt angezeigt wird.
        /// </summary>
        /// <param name="dokument">Enthält die Information über das Dokument.</param>
        /// <returns>Der asynchron laufende Task mit den ausgeführten Schritten zu obigem Zweck.</returns>
        private async Task DownloadAndShowDocument(Dokument dokument)
        {
            var loadingOverlay = new Overlays.LoadingOverlay("", string.Empty, false);
            await loadingOverlay.Show();

            FileDownloadResult fileDownloadResult;
            // The downloader is disposed before the overlay fades. A non-empty ErrorMessage marks
            // a failed download, and no file is shown.
            using (var downloader = FileDownloader.CreateDocumentDownloader(dokument.LabelId, loadingOverlay))
            {
                fileDownloadResult = await downloader.Download();
            }
            await loadingOverlay.FadeOutAndPop();

            if (!string.IsNullOrEmpty(fileDownloadResult.ErrorMessage))
            {
                Popup.Show(fileDownloadResult.ErrorMessage);
                return;
            }
            LocalFile localFile = new LocalFile(fileDownloadResult.OutputPath);
            // msg and eml files, compared case-insensitively, open in the in-app MSGViewerPage and
            // record no checksum, so they never trigger an upload prompt.
            if (localFile.Extension.ToLower() == "msg" || localFile.Extension.ToLower() == "eml")
            {
                await ModulePage.PushAsync(new MSGViewerPage(DokumenteModel.PageTitle, localFile));
            }
            else
            {
                PreviewFile = localFile;
                // The checksum is taken before ShowFile and becomes the baseline that
                // OnDocumentPreviewDisappear compares against.
                PreviewFileChecksum = PreviewFile?.CalculateSHA256Checksum();
                await localFile.ShowFile();
            }
        }

        /// <summary>
        /// Command, das beim Keyboard-Send-Button aufgerufen wird und zur Dokumenten- bzw. Dokumentengruppensuche verwendet wird.
        /// </summary>
        public async void SendRequestDokumente()
        {
            // Searches with the current Suchwort as the only parameter.
            var parameters = new DokumenteParameters { Suchwort = Suchwort };
            await UpdateModel(parameters);
        }

        /// <summary>
        /// Command, das beim Anzeigen der Details zu einem Dokument bzw. einer Dokumentengruppe aufgerufen wird.
        /// </summary>
        /// <param name="obj">Detail-Informationen zu dem ausgewählten Dokument bzw. der ausgewählten Dokumentengruppierung.</param>
        public async void ShowDetails(object obj)
        {
            DokumenteModel model = (DokumenteModel)Model;
            if (obj is Dokument selectedItem)
            {
                // In selection-only mode, a tap selects the document and pops the page instead of
                // opening details.
                if(model.NurAuswaehlen)
                {
                    DokumenteModel.SelectDocument(selectedItem.LabelId);
                    await ModulePage.PopAsync(true, 1);
                    return;
                }
                // Entries whose Art is 26 open AufgabeDetailsPage with their Aufglfdnr. All other
                // entries first load a DokumentDetailsModel.
                if (selectedItem.Art != 26)
                {
                    var documentModel = new DokumentDetailsModel(Model.PageTitle);
                    var parameter = new DokumentDetailsParameters { LabelId = selectedItem.LabelId };
                    // The detail page is pushed inside the success callback, so a failed load
                    // shows the message box and no page. IsLoading stays true until the push
                    // completes.
                    await UpdateModel(documentModel, parameter, async () =>
                    {
                        await ModulePage.PushAsync(new DokumentDetailsPage(documentModel));
                        return true;
                    });
                }
                else
                {
                    await ModulePage.PushAsync(new AufgabeDetailsPage(selectedItem.Aufglfdnr, model));
                }
            }
        }
        #endregion
    }
}
