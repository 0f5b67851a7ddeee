/*
 * Backs the storage scanner's start page. It keeps one material document (MatDokument), which is
 * either a stored open draft or a new withdrawal. The user can choose the document type and
 * storage, and the scanned or typed label reference is normalized. The constructor loads the
 * fitter's storage projects before InitializeDokument, because the default storage choice and the
 * picker properties read that list. ShowScanPage validates the document, confirms its reference
 * online if needed, saves it and opens the scan page on the same instance. Deleting removes the
 * document with its articles and starts over through InitializeDokument.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Enums;
using PrisaRo.Models;
using PrisaRo.Modules.Lager.Scan;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Xml;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.Lager
{
    public class LagerViewModel : ModulePageViewModel
    {
        #region Properties
        public MatDokument MatDokument { get; set; }

        /// <summary>
        /// Rebuilt on every access from GetDokumentArten and limited to orders (Bestellung) and
        /// withdrawals (Lagerentnahme). The type picker offers only these.
        /// </summary>
        private List<DokumentArt> DokumentArten => DokumentArt.GetDokumentArten()
            .Where(d => d.Typ == DokumentTyp.Bestellung || d.Typ == DokumentTyp.Lagerentnahme)
            .ToList();

        /// <summary>
        /// Null when DokTyp is neither of the two listed types.
        /// </summary>
        public string Dokumentart => DokumentArten.FirstOrDefault(d => d.Typ == MatDokument.DokTyp)?.Bezeichnung;

        private List<Projekt> StorageProjects { get; set; }

        public bool IsLagerentnahme => MatDokument.DokTyp == DokumentTyp.Lagerentnahme;

        /// <summary>
        /// The storage can be changed only while the document has Id 0 and at least one storage
        /// project exists.
        /// </summary>
        public bool IsLagerPickerEnabled => MatDokument.Id == 0 && StorageProjects.Count > 0;

        /// <summary>
        /// With no storage projects a fixed text is shown instead, and Lager stays null in that
        /// case.
        /// </summary>
        public string LagerPickerString => StorageProjects.Count > 0
            ? MatDokument.Lager?.ToString()
            : "Kein Lager vorhanden";

        /// <summary>
        /// The type field spans 1 column for withdrawals and 2 otherwise.
        /// </summary>
        public int DokumentartColumnSpan => IsLagerentnahme
            ? 1
            : 2;

        /// <summary>
        /// Camera scanning is offered only where MediaPicker reports capture support.
        /// </summary>
        public bool IsCameraScannerButtonVisible => MediaPicker.IsCaptureSupported;

        public ICommand ShowCameraScannerCommand { get; protected set; }

        public ICommand ShowDokumentartPickerCommand { get; protected set; }

        public ICommand ShowLagerPickerCommand { get; protected set; }

        public ICommand ShowScanPageCommand { get; protected set; }

        public ICommand ShowDeletePopupCommand { get; protected set; }

        public ICommand FormatReferenceCodesCommand { get; protected set; }
        #endregion

        public LagerViewModel(string previousPageTitle) : base(previousPageTitle, "Lagerscanner")
        {
            ShowCameraScannerCommand = new Command(ShowCameraScanner);
            ShowDokumentartPickerCommand = new Command(ShowDokumentartPicker);
            ShowLagerPickerCommand = new Command(ShowLagerPicker);
            ShowScanPageCommand = new Command(ShowScanPage);
            ShowDeletePopupCommand = new Command(ShowDeletePopup);
            FormatReferenceCodesCommand = new Command(FormatReferenceCodes);

            // Storage projects are those returned for the personnel record of
            // AktuelleMonteurIdentNr.
            var personal = Personal.GetPersonalByLabelId(Personal.AktuelleMonteurIdentNr);
            StorageProjects = Projekt.GetStorageProjectsFromDb(personal);
            InitializeDokument();
        }

        public void InitializeDokument()
        {
            using (var db = new SqliteDB())
            {
                // Resumes an open draft: the first stored document with Quelle 1, a label
                // reference set and IsUploadable false. Only one such draft is picked up, with no
                // ordering applied.
                MatDokument = db.MatDokumente
                    .FirstOrDefault(dok => dok.Quelle == 1
                    && dok.FreeTextLabelReference != null
                    && !dok.IsUploadable);
            }

            if (MatDokument == null)
            {
                // No draft was found, so a new withdrawal is started for the current fitter, dated
                // now.
                MatDokument = new MatDokument()
                {
                    MonteurId = Personal.AktuelleMonteurIdentNr,
                    DokTyp = DokumentTyp.Lagerentnahme,
                    Quelle = 1,
                    Datum = DateTime.Now,
                    InKDMat = true,
                };

                // The default storage is the person's own storage project if its number is set and
                // found in StorageProjects; if the number is set but not found, Lager stays null.
                // Otherwise the main storage (Hauptlager) is used, else the first project, else
                // null when the list is empty.
                string mobileStorageProjektNr = Personal.GetPersonalByLabelId(MatDokument.MonteurId).Lagerprojekt;
                if (!string.IsNullOrEmpty(mobileStorageProjektNr))
                {
                    var storageProject = StorageProjects
                        .FirstOrDefault(p => p.Projektnr == mobileStorageProjektNr);
                    if (storageProject != null)
                    {
                        MatDokument.Lager = storageProject;
                    }
                }
                else
                {
                    var mainStorageProject = StorageProjects.FirstOrDefault(p => p.Lagerart == Lagerart.Hauptlager);
                    if (mainStorageProject != null)
                    {
                        MatDokument.Lager = mainStorageProject;
                    }
                    else
                    {
                        MatDokument.Lager = StorageProjects.FirstOrDefault();
                    }
                }
            }

            // Every bound property derives from MatDokument, so each one is raised again after the
            // instance is replaced.
            NotifyPropertyChanged(nameof(Dokumentart));
            NotifyPropertyChanged(nameof(DokumentartColumnSpan));
            NotifyPropertyChanged(nameof(IsLagerentnahme));
            NotifyPropertyChanged(nameof(IsLagerPickerEnabled));
            NotifyPropertyChanged(nameof(LagerPickerString));
            NotifyPropertyChanged(nameof(MatDokument));
        }

        #region Events
        private async void ShowCameraScanner()
        {
            var scanner = new Models.Scanner();
            // A non-empty ErrorMessage is shown and leaves the reference unchanged. Otherwise the
            // scanned code replaces the reference and is normalized at once.
            var result = await scanner.ScanAsync("Richten Sie die Kamera auf den QR- oder Barcode");
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                Popup.Show(result.ErrorMessage, "", false, "Ok");
            }
            else
            {
                MatDokument.FreeTextLabelReference = result.Code;
                FormatReferenceCodes();
            }
        }

        private void ShowDokumentartPicker()
        {
            PickerPage.Show(DokumentArten,
                MatDokument.DokTyp,
                result =>
                {
                    // The picker returns a DokumentArt and only its type is kept. The
                    // type-dependent properties are raised so the storage field and column span
                    // update.
                    MatDokument.DokTyp = ((DokumentArt)result).Typ;
                    NotifyPropertyChanged(nameof(Dokumentart));
                    NotifyPropertyChanged(nameof(IsLagerentnahme));
                    NotifyPropertyChanged(nameof(DokumentartColumnSpan));
                }
            );
        }

        private void ShowLagerPicker()
        {
            // The current storage is preselected by LagerLabelId, and the chosen Projekt replaces
            // Lager.
            PickerPage.Show(StorageProjects,
                MatDokument.LagerLabelId,
                "Lager wählen",
                (storageProject) =>
                {
                    MatDokument.Lager = (Projekt)storageProject;
                    NotifyPropertyChanged(nameof(LagerPickerString));
                }
            );
        }

        private async void ShowScanPage()
        {
            // A reference is required unless the document's reference was already confirmed.
            if (!MatDokument.IsLabelReferenceConfirmed && string.IsNullOrEmpty(MatDokument.FreeTextLabelReference))
            {
                Popup.Show("Geben Sie eine Projektnummer oder Auftragsnummer an.", "", false, "Ok");
                return;
            }

            // Normalized before confirmation, so the confirmation uses the stripped code; for
            // example, "00001234" is sent as "1234".
            FormatReferenceCodes();

            // A storage is required only for withdrawals; orders go on without one.
            if (MatDokument.DokTyp == DokumentTyp.Lagerentnahme && MatDokument.Lager == null)
            {
                Popup.Show("Wählen Sie ein Lager.", "", false, "Ok");
                return;
            }

            // Unconfirmed references need a connection. The overlay covers the confirmation call
            // and is faded out before its result is checked.
            if (!MatDokument.IsLabelReferenceConfirmed)
            {
                if (!DependencyService.Get<ConnectionStatus>().IsConnected())
                {
                    Popup.Show("Das Dokument kann ohne Internetverbindung dem Projekt oder Auftrag nicht zugeordnet werden.", "", false, "Ok");
                    return;
                }

                var loadingOverlay = new LoadingOverlay("", "Dokument wird zugeordnet", false);
                await loadingOverlay.Show();
                string errorMessage = await MatDokument.ConfirmLabelReferenceBySolrira();
                await loadingOverlay.FadeOutAndPop();
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Popup.Show(errorMessage, "", false, "Ok");
                    return;
                }
            }

            // Saved only after all checks pass. The same MatDokument instance is then handed to
            // the scan page, so changes made there act on this document.
            MatDokument.SaveToDb();

            NotifyPropertyChanged(nameof(MatDokument));
            NotifyPropertyChanged(nameof(IsLagerPickerEnabled));

            await ModulePage.PushAsync(new Scan.ScanPage(new ScanViewModel(MatDokument)), true);
        }

        private void ShowDeletePopup()
        {
            // On "Ja", the document's articles (matched by DokId) and the document itself are
            // removed in one SaveChanges. InitializeDokument then picks up the next open draft or
            // creates a new document.
            Popup.Show("Soll dieses Dokument wirklich gelöscht werden?", "", false, "Ja", null, () =>
            {
                using (var db = new SqliteDB())
                {
                    var matArtikelList = db.MatArtikel.Where(artikel => artikel.DokId == MatDokument.Id);
                    foreach (var matArt in matArtikelList)
                    {
                        db.Remove(matArt);
                    }
                    db.Remove(MatDokument);
                    db.SaveChanges();
                }

                InitializeDokument();
            }, "Nein");
        }

        /// <summary>
        /// Normalizes FreeTextLabelReference by trying these formats in order: IDENT XML, a 0000
        /// prefix, a $-delimited code, and JSON with a KDA field; anything else is left as it is.
        /// Afterwards a leading '-' is stripped and marks the document as a return (Ruecknahme).
        /// </summary>
        private void FormatReferenceCodes()
        {
            if (MatDokument.FreeTextLabelReference == null)
            {
                return;
            }

            if (MatDokument.FreeTextLabelReference.StartsWith("<IDENT>"))
            {
                var xmlDocument = new XmlDocument();
                // A null resolver keeps the parser from loading external resources referenced by
                // the text.
                xmlDocument.XmlResolver = null;
                try
                {
                    xmlDocument.LoadXml(MatDokument.FreeTextLabelReference);
                }
                catch (XmlException)
                {
                    // plain text
                }
                // If parsing failed, the node is null and the raw text is used. Example: a
                // BUYER_REFERENCE of " 4711AID" yields "4711" after AID is removed and the text
                // trimmed.
                var buyerReferenceNode = xmlDocument.SelectSingleNode("IDENT/PROJECT/BUYER_REFERENCE");
                string kda = buyerReferenceNode?.InnerText ?? MatDokument.FreeTextLabelReference;

                string suffix = "AID";
                if (kda.EndsWith(suffix))
                {
                    kda = kda.Substring(0, kda.Length - suffix.Length);
                }
                kda = kda.Trim();

                MatDokument.FreeTextLabelReference = kda;
            }
            else if (MatDokument.FreeTextLabelReference.StartsWith("0000"))
            {
                // Example: "00001234" becomes "1234"; only the first four characters are removed.
                MatDokument.FreeTextLabelReference = MatDokument.FreeTextLabelReference.Substring(4);
            }
            else if (MatDokument.FreeTextLabelReference.StartsWith("$") && !MatDokument.FreeTextLabelReference.EndsWith("$")
                && MatDokument.FreeTextLabelReference.Count(c => c == '$') == 2)
            {
                // Needs a leading $, no trailing $ and exactly two $ in total. "$12$3" becomes
                // "12-3", while "$$5" becomes "-5" and then "5" as a return below.
                MatDokument.FreeTextLabelReference = MatDokument.FreeTextLabelReference.Substring(1).Replace("$", "-");
            }
            else
            {
                try
                {
                    // Text that is not a JSON object throws and is kept unchanged, and text
                    // without a KDA token is also kept. {"KDA":"4711"} becomes "4711".
                    var json = JObject.Parse(MatDokument.FreeTextLabelReference);
                    var kda = json.SelectToken("KDA");
                    MatDokument.FreeTextLabelReference = kda?.ToString() ?? MatDokument.FreeTextLabelReference;
                }
                catch
                {
                    // plain text
                }
            }

            // Runs after every format branch, so a minus produced by the $ rule also counts as a
            // return.
            if (MatDokument.FreeTextLabelReference.StartsWith("-"))
            {
                MatDokument.FreeTextLabelReference = MatDokument.FreeTextLabelReference.Substring(1);
                MatDokument.Ruecknahme = true;
                MatDokument.NotifyPropertyChanged(nameof(MatDokument.Ruecknahme));
            }

            // MatDokument is raised so bindings to the reference text refresh.
            NotifyPropertyChanged(nameof(MatDokument));
        }
        #endregion
    }
}
