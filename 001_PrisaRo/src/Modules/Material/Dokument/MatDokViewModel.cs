/*
 * Edits one material document. The constructor loads the document by id from SQLite, or creates a
 * new one for the given project, order and task ids. Its commands open pickers, text popups, the
 * article list page and a file picker. Nearly every edit ends in SaveDocument, which recomputes
 * IsUploadable before writing. UpdateStorageProperties has to run whenever DokTyp is set, because
 * it clears or picks the storage project. Going back, finishing in the article list, or deleting
 * the document pops this page and then raises OnDocumentEditFinished.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.Material.Dokument
{
    public class MatDokViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Mirrors whether DokTyp is AnderesDokument; it is set in the constructor and again after
        /// the type picker.
        /// </summary>
        private bool _sonstigesDokument;
        private bool _IsStoragePickerShown;

        public MatDokument MatDokument { get; set; }
        public ICommand ShowDokumentartPickerCommand { get; protected set; }
        public ICommand ShowArtikelCommand { get; protected set; }
        public ICommand DokumentLoeschenCommand { get; protected set; }
        public ICommand SelectFileCommand { get; protected set; }
        public ICommand OpenFileCommand { get; protected set; }


        public bool SonstigesDokument
        {
            get { return _sonstigesDokument; }
            // PositionenOderDatei is derived from this flag, so its change is announced here as
            // well.
            set
            {
                _sonstigesDokument = value;
                NotifyPropertyChanged(nameof(SonstigesDokument));
                NotifyPropertyChanged(nameof(PositionenOderDatei));
            }
        }

        public string PositionenOderDatei
        {
            // A document that carries positions shows "Positionen"; a file document shows
            // "Fertig".
            get { return SonstigesDokument == false ? "Positionen" : "Fertig"; }
        }

        public bool IsDeleteAllowed
        {
            get
            {
                // With a null MatDokument the lifted comparison yields false, and an unsaved
                // document with Id 0 cannot be deleted either.
                return MatDokument?.Id > 0;
            }
        }
        public string Dokumentart
        {
            get
            {
                // Only the two special types have fixed texts; every other type takes its
                // Bezeichnung from DokumentArten, with a placeholder when no entry matches.
                switch (MatDokument.DokTyp)
                {
                    case DokumentTyp.Undefiniert:
                        return "[Bitte Dokumentenart wählen]";
                    case DokumentTyp.AnderesDokument:
                        return "Sonst. Dokument (Datei)";
                    default:
                        DokumentArt dokumentart = DokumentArten.FirstOrDefault(d => d.Typ == MatDokument.DokTyp);
                        return dokumentart?.Bezeichnung ?? "[Dokumentenart nicht gefunden]";
                }
            }
        }

        public bool DokartGewaehlt
        {
            get { return MatDokument.DokTyp != DokumentTyp.Undefiniert; }
        }

        /// <summary>
        /// True only for types that hold article positions, that is neither undefined nor a file
        /// document.
        /// </summary>
        public bool IsPositiondocumentSelected
        {
            get { return MatDokument.DokTyp != DokumentTyp.Undefiniert && MatDokument.DokTyp != DokumentTyp.AnderesDokument; }
        }

        public bool IsStoragePickerShown
        {
            get { return _IsStoragePickerShown; }
            private set
            {
                _IsStoragePickerShown = value;
                NotifyPropertyChanged(nameof(IsStoragePickerShown));
            }
        }

        /// <summary>
        /// Loaded lazily by UpdateStorageProperties on the first Lagerentnahme and reused after
        /// that.
        /// </summary>
        private List<Projekt> StorageProjects { get; set; }

        public event Action OnDocumentEditFinished;
        private List<DokumentArt> DokumentArten { get; } = DokumentArt.GetDokumentArten();

        public MatDokViewModel(string previousPageTitle, int projektLabelId, int kdLabelId, int aufgabeId, int dokumentId) : base(previousPageTitle, "Dokument")
        {
            // An id of zero or less means a new document, and an id not found in the database also
            // falls through to creating one.
            if (dokumentId > 0)
            {
                using (SqliteDB db = new SqliteDB())
                {
                    MatDokument = db.MatDokumente.FirstOrDefault(d => d.Id == dokumentId);
                }
            }
            if (MatDokument == null)
            {
                MatDokument = new MatDokument()
                {
                    Datum = DateTime.Now,
                    Quelle = 1,
                    ProjektId = projektLabelId,
                    KdAuftragId = kdLabelId,
                    AufgabeLabelId = aufgabeId,
                    MonteurId = Personal.AktuelleMonteurIdentNr
                };
            }
            // For position types ArtText stores the display name; for file documents SelectFile
            // stores the file extension there instead.
            SonstigesDokument = MatDokument.DokTyp == DokumentTyp.AnderesDokument;
            if (!SonstigesDokument)
                MatDokument.ArtText = Dokumentart;
            // Replaces the default back navigation so that OnDocumentEditFinished fires after the
            // page is popped.
            NavigateBackCommand = MatDokNavigateBackCommand;
            ShowDokumentartPickerCommand = new Command(ShowDokumentartPicker);
            ShowArtikelCommand = new Command(ShowArtikel);
            DokumentLoeschenCommand = new Command(DokumentLoeschen);
            SelectFileCommand = new Command(SelectFile);
            OpenFileCommand = new Command(OpenFile);
            // Runs last because it needs DokTyp and MonteurId of the loaded or new document.
            UpdateStorageProperties();
        }

        /// <summary>
        /// Each read builds a new command; the entered text replaces Vorbemerkung and is saved
        /// immediately.
        /// </summary>
        public ICommand ShowVorbemerkungPopupCommand => new Command(() => Popup.Show("",
            "Vorbemerkung",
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
            MatDokument.Vorbemerkung,
            200d,
            "",
            -1,
            (result) =>
            {
                MatDokument.Vorbemerkung = result;
                SaveDocument();
            }));

        /// <summary>
        /// Works like the Vorbemerkung popup but edits the internal Bemerkung.
        /// </summary>
        public ICommand ShowBemerkungPopupCommand => new Command(() => Popup.Show("",
            "Bemerkung (interne Beschreibung)",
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
            MatDokument.Bemerkung,
            200d,
            "",
            -1,
            (result) =>
            {
                MatDokument.Bemerkung = result;
                SaveDocument();
            }));

        private ICommand MatDokNavigateBackCommand => new Command(async () =>
        {
            await ModulePage.PopAsync(true);
            OnDocumentEditFinished?.Invoke();
        });

        public ICommand ShowLagerPickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The current LagerLabelId is preselected, and the chosen item is cast back to
                    // Projekt.
                    PickerPage.Show(StorageProjects, MatDokument.LagerLabelId, "Lager wählen", storageProject =>
                    {
                        MatDokument.Lager = (Projekt)storageProject;
                        SaveDocument();
                    });
                });
            }
        }

        private void ShowDokumentartPicker()
        {
            // A file document is locked to its type once a file is attached.
            if (!IsDocumentTypeChangeable)
            {
                Popup.Show("Die Dokumentart ist nicht mehr änderbar.", "", false, "Ok");
                return;
            }

            List<DokumentArt> artenToDisplay;

            // A position document that already has articles is not offered the file-document type,
            // because file documents cannot hold positions.
            if (IsPositiondocumentSelected && MatDokument.GetArtikel().Count > 0)
            {
                artenToDisplay = DokumentArten.Where(a => a.Typ != DokumentTyp.AnderesDokument).ToList();
            }
            else
            {
                artenToDisplay = DokumentArten;
            }

            PickerPage.Show(artenToDisplay, MatDokument.DokTyp, result =>
            {
                // The order matters: the flag drives ArtText, and the storage update comes before
                // the save so that a cleared or defaulted Lager is stored together with the new
                // type.
                MatDokument.DokTyp = ((DokumentArt)result).Typ;
                SonstigesDokument = MatDokument.DokTyp == DokumentTyp.AnderesDokument;
                if (!SonstigesDokument)
                    MatDokument.ArtText = Dokumentart;

                UpdateStorageProperties();
                SaveDocument();
                NotifyPropertyChanged(nameof(DokartGewaehlt));
                NotifyPropertyChanged(nameof(IsPositiondocumentSelected));
                NotifyPropertyChanged(nameof(Dokumentart));
            });
        }

        public bool IsDocumentTypeChangeable
        {
            // The type can be changed for any non-file document, and for a file document only
            // while no file is attached.
            get { return (SonstigesDokument == false || MatDokument.DocumentFile == null); }
        }

        private void DokumentLoeschen() => Popup.Show("Möchten Sie dieses noch nicht übertragene Dokument wirklich löschen?", "Dokument löschen", false, "Ja", null, async () =>
        {
            MatDokument.Delete();
            await ModulePage.PopAsync(true);
            OnDocumentEditFinished?.Invoke();
        }, "Nein", null);

        private void UpdateStorageProperties()
        {
            // Only Lagerentnahme uses a storage project; for every other type Lager is cleared and
            // the picker is hidden.
            if (MatDokument.DokTyp != DokumentTyp.Lagerentnahme)
            {
                MatDokument.Lager = null;
                IsStoragePickerShown = false;
                return;
            }

            if (StorageProjects == null)
            {
                StorageProjects = Projekt.GetStorageProjectsFromDb(Personal.GetPersonalByLabelId(MatDokument.MonteurId));
            }

            // With no storage projects, the method returns without showing the picker or choosing
            // a Lager.
            if (StorageProjects.Count == 0)
            {
                return;
            }

            IsStoragePickerShown = true;

            // An existing choice, such as one loaded from the database, is kept.
            if (MatDokument.Lager != null)
            {
                return;
            }

            // The default comes from the first match in this order: the current technician's
            // mobile storage by Projektnr, then the first Hauptlager, then the first project in
            // the list, which the count check guarantees is not empty.
            string mobileStorageProjektNr = Personal.GetPersonalByLabelId(Personal.AktuelleMonteurIdentNr).Lagerprojekt;
            if (string.IsNullOrEmpty(mobileStorageProjektNr) == false)
            {
                Projekt mobileStorageProject = StorageProjects.FirstOrDefault(p => p.Projektnr == mobileStorageProjektNr);
                if (mobileStorageProject != null)
                {
                    MatDokument.Lager = mobileStorageProject;
                    return;
                }
            }

            Projekt mainStorage = StorageProjects.FirstOrDefault(p => p.Lagerart == Lagerart.Hauptlager);
            if (mainStorage != null)
            {
                MatDokument.Lager = mainStorage;
                return;
            }

            MatDokument.Lager = StorageProjects.First();
        }

        private async void ShowArtikel()
        {
            if (MatDokument.DokTyp == DokumentTyp.Undefiniert)
            {
                Popup.Show("Wählen Sie eine Dokumentart.", "", false, "Ok");
                return;
            }
            if (MatDokument.DokTyp == DokumentTyp.AnderesDokument)
            {
                Popup.Show("Sonstige Dokumente können keine Positionen beinhalten.", "", false, "Ok");
                return;
            }

            // The document is saved before the list model is built from it.
            SaveDocument();
            MatListeModel matListeModel = new MatListeModel(PageTitle)
            {
                MaterialDokument = MatDokument,
            };
            matListeModel.ListeAktualisieren();
            MatListePage matListePage = new MatListePage(matListeModel);
            // Back only re-evaluates IsUploadable, while Fertig also leaves this page and raises
            // OnDocumentEditFinished.
            matListePage.ViewModel.OnFertigClicked += OnMaterialFertigClicked;
            matListePage.ViewModel.OnBackClicked += OnMaterialBackClicked;
            await ModulePage.PushAsync(matListePage);
        }

        private void OnMaterialBackClicked() => UpdateDocumentAfterArticlesChanged();

        private async void OnMaterialFertigClicked()
        {
            UpdateDocumentAfterArticlesChanged();
            await ModulePage.PopAsync(true);
            OnDocumentEditFinished?.Invoke();
        }

        private async void SelectFile()
        {
            FileResult result;
            try
            {
                // Picker exceptions are shown in a popup, and a null result leaves the document
                // unchanged.
                result = await FilePicker.PickAsync(null);
            }
            catch (Exception e)
            {
                Popup.Show(e.Message, "", false, "Ok");
                return;
            }

            if (result == null)
            {
                return;
            }

            LocalDirectory documentsDirectory = LocalDirectory.GetCreatedFileDocumentsDirectory();
            string newFileGuid = Guid.NewGuid().ToString();
            // The extension is stored without its dot, so "plan.pdf" gives "pdf" and is copied to
            // "<guid>.pdf" in the documents directory.
            string extension = Path.GetExtension(result.FileName);
            if (extension.StartsWith("."))
            {
                extension = extension.Substring(1);
            }
            string newFilePath = Path.Combine(documentsDirectory.DirectoryPath, newFileGuid + "." + extension);

            using (Stream oldFileStream = await result.OpenReadAsync())
            using (FileStream newFileStream = new FileStream(newFilePath, FileMode.Create))
            {
                oldFileStream.CopyTo(newFileStream);
            }

            // The file's existence is checked after the copy; if it is missing, no DocumentFile is
            // recorded.
            if (File.Exists(newFilePath) == false)
            {
                Popup.Show("Die Datei konnte nicht gespeichert werden.", "", false, "Ok");
                return;
            }

            MatDokument.ArtText = extension;
            // An unsaved document has Id 0, so it is saved before its Id is passed to the
            // DocumentFile.
            if (MatDokument.Id == 0)
            {
                MatDokument.SaveToDb();
            }

            DocumentFile documentFile = new DocumentFile(MatDokument.Id, newFilePath);
            documentFile.Guid = newFileGuid;
            documentFile.OriginalName = result.FileName;
            MatDokument.UpdateDocumentFile(documentFile);
            documentFile.SaveToDb();
            SaveDocument();
            // An attached file locks the document type, so the view is told to re-read
            // IsDocumentTypeChangeable.
            NotifyPropertyChanged(nameof(IsDocumentTypeChangeable));
        }

        private void SaveDocument()
        {
            // A file document can be uploaded once it has a file, and every other type once it has
            // at least one article.
            if (MatDokument.DokTyp == DokumentTyp.AnderesDokument)
            {
                MatDokument.IsUploadable = MatDokument.DocumentFile != null;
            }
            else
            {
                MatDokument.IsUploadable = MatDokument.GetArtikel().Count > 0;
            }
            MatDokument.SaveToDb();
            // The save may turn a new document into a stored one, which changes IsDeleteAllowed.
            NotifyPropertyChanged(nameof(IsDeleteAllowed));
        }

        private async void OpenFile()
        {
            // The file record is looked up in the database by document id; if none exists, nothing
            // is opened.
            DocumentFile documentFile = DocumentFile.GetByDocumentIdFromDb(MatDokument.Id);
            if (documentFile != null)
            {
                await Launcher.OpenAsync(new OpenFileRequest()
                {
                    File = new ReadOnlyFile(documentFile.Path)
                });
            }
        }

        public void UpdateDocumentAfterArticlesChanged()
        {
            // The flag is written only when it flips, e.g. the first article is added while
            // IsUploadable is false, or the last one is removed while it is true.
            if (MatDokument.GetArtikel().Count > 0 && MatDokument.IsUploadable == false)
            {
                UpdateIsUploadable(true);
                NotifyPropertyChanged(nameof(IsDeleteAllowed));
            }
            else if (MatDokument.GetArtikel().Count == 0 && MatDokument.IsUploadable == true)
            {
                UpdateIsUploadable(false);
                NotifyPropertyChanged(nameof(IsDeleteAllowed));
            }
        }

        /// <summary>
        /// Writes only the flag through a new context. Because the flag is set after Attach, the
        /// context sees it as a change and stores it on SaveChanges.
        /// </summary>
        private void UpdateIsUploadable(bool isUploadable)
        {
            using (SqliteDB db = new SqliteDB())
            {
                db.Attach(MatDokument);
                MatDokument.IsUploadable = isUploadable;
                db.SaveChanges();
            }
        }
    }
}
