/*
 * Drives an article-capture page for one material document: it searches the locally stored article
 * table, lets the user build a selection with quantities, and then uploads the document. A search
 * starts either from the typed text or from a camera scan. ConvertAndSearch first splits a label
 * code into article number and catalog number, sets SuchEntryText and the Katalog filter, and then
 * calls Suchen. Suchen fills Treffer from the database, reusing the Auswahl item for each article
 * already chosen so quantities stay in step, and raises SearchFinished. DownloadDalveliaArtikel
 * replaces the local article and catalog tables from the server response, and Fertig marks the
 * document uploadable and uploads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Microsoft.EntityFrameworkCore;
using Xamarin.Essentials;
using Xamarin.Forms;
using static PrisaRo.Overlays.Popup;

namespace PrisaRo.Modules.Lager.Scan
{
    public class ScanViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Display name for the pseudo-catalog with Id 0 that KatalogAuswaehlen puts in the picker
        /// list; KatalogName also falls back to it whenever Katalog is null.
        /// </summary>
        private static readonly string alleKatalogeString = "Alle Kataloge";

        /// <summary>
        /// The document being edited; its Id ties the loaded MatArtikel rows and new ScanItems to
        /// it, and Fertig attaches and saves it.
        /// </summary>
        private MatDokument MatDokument { get; }

        private Katalog _Katalog;

        private bool isDownloading;
        private bool _IsNurArtikelNrChecked;
        private bool _IsEindeutigChecked;

        private bool isAuswahllisteShown;
        private string auswahltext;

        public ICommand DalveliaUpdateCommand { get; protected set; }
        public ICommand SearchCommand { get; protected set; }
        public ICommand MengePlusCommand { get; protected set; }
        public ICommand MengeMinusCommand { get; protected set; }
        public ICommand ShowFormelPopupCommand { get; protected set; }
        public ICommand ToggleAuswahllisteCommand { get; protected set; }
        public ICommand ShowPosLoeschenPopupCommand { get; protected set; }
        public ICommand KatalogAuswaehlenCommand { get; protected set; }
        public ICommand GewaehltesItemTappedCommand { get; protected set; }
        public ICommand ShowCameraScannerCommand { get; protected set; }
        public ICommand FertigCommand { get; protected set; }

        /// <summary>
        /// Current search hits shown to the user; Suchen and GewaehltesItemTapped replace the whole
        /// collection rather than editing it, so they raise NotifyPropertyChanged("Treffer")
        /// themselves.
        /// </summary>
        public ItemObservableCollection<ScanItem> Treffer { get; set; } = new ItemObservableCollection<ScanItem>();
        /// <summary>
        /// Articles already chosen for the document; the constructor loads it from MatArtikel rows
        /// whose DokId matches the document.
        /// </summary>
        public ItemObservableCollection<ScanItem> Auswahl { get; set; }

        /// <summary>
        /// A null Katalog means no catalog filter, so the name shown then is the all-catalogs text.
        /// </summary>
        public string KatalogName => Katalog?.Name ?? alleKatalogeString;
        public Katalog Katalog
        {
            get => _Katalog;
            set
            {
                // KatalogName is derived from Katalog, so both notifications are raised to keep
                // the bound label current.
                _Katalog = value;
                NotifyPropertyChanged("Katalog");
                NotifyPropertyChanged("KatalogName");
            }
        }

        /// <summary>
        /// Raised at the end of every Suchen call; the argument is true when Eindeutig mode is on
        /// or nothing was found.
        /// </summary>
        public event Action<bool> SearchFinished;

        public bool AreDalveliaArtikelVorhanden
        {
            // Opens a new database context on each read and counts the rows, so each binding
            // refresh queries the database; DownloadDalveliaArtikel notifies this property after
            // each run, including a failed one.
            get
            {
                using (var db = new SqliteDB())
                {
                    return db.DalveliaArtikel.Count() > 0;
                }
            }
        }
        /// <summary>
        /// True only when a search term exists but produced no hits; an empty search box hides the
        /// label even though Treffer is then empty.
        /// </summary>
        public bool IsNoResultLabelVisible => !string.IsNullOrEmpty(SuchEntryText) && Treffer.Count == 0;

        public bool IsDownloading
        {
            get { return isDownloading; }
            set
            {
                isDownloading = value;
                NotifyPropertyChanged("IsDownloading");
            }
        }

        public bool IsNurArtikelNrChecked
        {
            get => _IsNurArtikelNrChecked;
            set
            {
                // The guard skips both the settings write and the notifications when the value
                // does not change.
                if (_IsNurArtikelNrChecked != value)
                {
                    _IsNurArtikelNrChecked = value;
                    // The choice is persisted as "1" or "0" under its settings key.
                    Einstellung.Schreiben(Einstellung.Keys.MobilerKatalogNurArtikelNr, _IsNurArtikelNrChecked ? "1" : "0");

                    // Exact-match mode depends on article-number-only mode, so turning this off
                    // also clears IsEindeutigChecked, which persists its own setting.
                    if (!_IsNurArtikelNrChecked) IsEindeutigChecked = false;

                    NotifyPropertyChanged("IsNurArtikelNrChecked");
                    // The placeholder text depends on this flag and has to be refreshed with it.
                    NotifyPropertyChanged("SuchEntryPlaceholder");
                }
            }
        }

        public bool IsEindeutigChecked
        {
            get => _IsEindeutigChecked;
            set
            {
                if (_IsEindeutigChecked != value)
                {
                    _IsEindeutigChecked = value;
                    Einstellung.Schreiben(Einstellung.Keys.MobilerKatalogEindeutig, _IsEindeutigChecked ? "1" : "0");

                    NotifyPropertyChanged("IsEindeutigChecked");
                }
            }
        }

        public string SuchEntryPlaceholder => IsNurArtikelNrChecked ? "Artikelnummer" : "Suchbegriff(e)";
        public string SuchEntryText { get; set; }

        /// <summary>
        /// Each read of this property creates a new Command; running it clears the catalog filter.
        /// </summary>
        public ICommand ResetKatalogCommand => new Command(
            () =>
            {
                Katalog = null;
            });

        /// <summary>
        /// Parses a label QR text into article number and catalog number. For example "QR: 4711
        /// KatNr: 12" gives ("4711", "12"). Text after the catalog digits is ignored because the
        /// pattern is not anchored at the end.
        /// </summary>
        private Tuple<string, string> GetArtNrFromLabelQRString(string input)
        {
            var match = Regex.Match(input, @"^QR: (.+) KatNr: (\d+)");

            if (match.Success)
            {
                string artnr = match.Groups[1].Value;
                string katnr = match.Groups[2].Value;

                return new Tuple<string, string>(artnr, katnr);
            }
            else
            {
                // Fallback for a QR text without a catalog part: "QR: 4711" gives ("4711", "").
                // That empty catalog number later makes ConvertAndSearch clear the catalog filter.
                // Null means the input is not a QR label text.
                match = Regex.Match(input, @"^QR: (.+)");

                if (match.Success)
                {
                    return new Tuple<string, string>(match.Groups[1].Value, "");
                }
                else return null;
            }
        }

        /// <summary>
        /// Parses a barcode of two digits, a dot and the article number, for example "12.AB-7" into
        /// ("AB-7", "12"); any other shape returns null.
        /// </summary>
        private Tuple<string, string> GetArtNrFromLabelBarcodeString(string input)
        {
            var match = Regex.Match(input, @"^(\d{2})\.(.+)$");

            if (!match.Success) return null;

            string katnr = match.Groups[1].Value;

            return new Tuple<string, string>(match.Groups[2].Value, katnr);
        }

        public bool IsAuswahllisteShown
        {
            get => isAuswahllisteShown;
            set
            {
                isAuswahllisteShown = value;
                NotifyPropertyChanged("IsAuswahllisteShown");
            }
        }

        public string Auswahltext
        {
            get
            {
                // The text is rebuilt from Auswahl.Count on every read, so the setter's value is
                // overwritten; callers raise NotifyPropertyChanged("Auswahltext") to refresh the
                // count.
                auswahltext = $"Gewählte Artikel ({Auswahl.Count()})";
                return auswahltext;
            }
            set
            {
                auswahltext = value;
            }
        }

        /// <summary>
        /// The camera button is only offered when the device reports that it can capture media.
        /// </summary>
        public bool IsCameraScannerButtonVisible => MediaPicker.IsCaptureSupported;

        public ScanViewModel(MatDokument matDokument)
        {
            MatDokument = matDokument;

            PageTitle = "Erfassung";

            //////////////////////////////////////////////////////
            // Artikelsuche
            //////////////////////////////////////////////////////
            DalveliaUpdateCommand = new Command(DalveliaUpdate);
            // Typed text goes through the same label parsing as a scanned code, so a typed QR or
            // barcode text also sets the catalog filter.
            SearchCommand = new Command(async () => await ConvertAndSearch(SuchEntryText));
            MengePlusCommand = new Command(MengePlus);
            MengeMinusCommand = new Command(MengeMinus);
            ShowFormelPopupCommand = new Command(ShowFormelPopup);
            ToggleAuswahllisteCommand = new Command(() => IsAuswahllisteShown = !IsAuswahllisteShown);
            Auswahl = new ItemObservableCollection<ScanItem>();

            //////////////////////////////////////////////////////
            // Gewaehlte Artikel
            //////////////////////////////////////////////////////
            ShowPosLoeschenPopupCommand = new Command(ShowPosLoeschenPopup);
            KatalogAuswaehlenCommand = new Command(KatalogAuswaehlen);
            GewaehltesItemTappedCommand = new Command(GewaehltesItemTapped);
            ShowCameraScannerCommand = new Command(ShowCameraScanner);
            FertigCommand = new Command(Fertig);

            //////////////////////////////////////////////////////
            // Gewaehlte Artikel
            //////////////////////////////////////////////////////
            using (var sqliteDB = new SqliteDB())
            {
                // Rebuilds Auswahl from the stored MatArtikel rows of this document, wrapping each
                // in a ScanItem bound to this view model; AsEnumerable moves the ScanItem
                // construction out of the database query into memory.
                Auswahl = new ItemObservableCollection<ScanItem>(sqliteDB.MatArtikel.Where(artikel => artikel.DokId == MatDokument.Id).AsEnumerable().Select(artikel => new ScanItem(this, artikel)));
            }
        }

        private void KatalogAuswaehlen()
        {
            List<Katalog> kataloge = Katalog.GetDalveliaKataloge();

            // With no catalogs stored there is nothing to pick, so a hint is shown and no picker
            // opens; which hint text is shown depends on the version check.
            if (kataloge == null || kataloge.Count == 0)
            {
                if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 12, 10)))
                    Popup.Show("Es stehen derzeit keine Katalognamen auf dem Gerät zur Verfügung. Versuchen Sie durch Tippen auf \"Mobilen Katalog\" die Katalognamen abzuholen. Sollten die Katalognamen immer noch nicht vorhanden sein, muss der mobile Katalog im Büro in Solrira unter Einstellungen->Mobil->DalveLia-Katalog neu übertragen werden. Tippen Sie anschließend erneut auf \"Mobilen Katalog aktualisieren\".");
                else
                    Popup.Show("Es stehen derzeit keine Katalognamen auf dem Gerät zur Verfügung. Dazu ist es erforderlich, das Solrira im Büro zu aktualisieren und den mobilen Katalog unter Einstellungen->Mobil->DalveLia-Katalog neu zu übertragen. Tippen Sie anschließend in Label Mobile auf dieser Seite auf den Button \"Mobilen Katalog aktualisieren\".");

                return;
            }

            // Adds the all-catalogs choice at the top with Id 0; the picker preselects the current
            // catalog's Id, or 0 when no filter is set.
            kataloge.Insert(0, new Katalog { Id = 0, Name = alleKatalogeString });

            PickerPage.Show(kataloge, Katalog?.Id ?? 0, (result) =>
            {
                var selectedKatalog = (Katalog)result;
                // Picking the Id 0 entry maps back to null, which means no catalog filter.
                Katalog = selectedKatalog.Id == 0 ? null : selectedKatalog;
            });
        }

        private void ShowPosLoeschenPopup(object obj)
        {
            var loeschItem = (ScanItem)obj;

            // Kurztext longer than 40 characters is cut to 37 plus "...", so the shown text is at
            // most 40 characters; line breaks become spaces so the quote stays on one line.
            string shortenedKurztext = loeschItem.Artikel.Kurztext.Length > 40 ? loeschItem.Artikel.Kurztext.Substring(0, 37) + "..." : loeschItem.Artikel.Kurztext;
            shortenedKurztext = shortenedKurztext.Replace(Environment.NewLine, " ").Trim();

            var popupText = "Möchten Sie den Artikel\n\"" + shortenedKurztext + "\"\nwirklich aus der Auswahl entfernen?";

            // The item is only removed when the user confirms with Ja; a tap on the background
            // does not close the popup.
            Popup.Show(popupText, "Artikelauswahl",
                cancelOnBackgroundClick: false,
                confirmText: "Ja",
                confirmAction: () => RemoveFromAuswahl(loeschItem),
                cancelText: "Nein");
        }

        /// <summary>
        /// Removes the item from the selection and resets to 0 the quantity of every current hit
        /// with the same article Id, and of the removed item itself, so a later search starts that
        /// article at zero.
        /// </summary>
        public void RemoveFromAuswahl(ScanItem item)
        {
            Auswahl.Remove(item);
            
            foreach (var artikel in Treffer.Where(t => t.Artikel.Id == item.Artikel.Id).ToList())
            {
                artikel.Menge = 0;
            }
            item.Menge = 0;

            // Raises change notifications for Auswahl, Treffer and the count text so the bound
            // lists and counter refresh.
            NotifyPropertyChanged("Auswahl");
            NotifyPropertyChanged("Treffer");
            NotifyPropertyChanged("Auswahltext");
        }

        private void ShowFormelPopup(object obj)
        {
            var item = (ScanItem)obj;
            // The popup opens with the item's stored formula and calls back with the formula and
            // its computed result.
            FormelPopup.Show((formel, ergebnis) =>
            {
                if (string.IsNullOrEmpty(formel))
                {
                    item.Artikel.Formel = "";
                }
                else
                {
                    // Only text with an operator or bracket is kept as a formula; a plain number
                    // such as "12" clears the stored formula, while "3*4" is kept. In both cases
                    // the quantity becomes the result.
                    if (formel.Contains("+") || formel.Contains("-") || formel.Contains("*") ||
                        formel.Contains(":") || formel.Contains("(") || formel.Contains(")"))
                    {
                        item.Artikel.Formel = formel;
                    }
                    else
                    {
                        item.Artikel.Formel = "";
                    }
                }

                item.Menge = ergebnis;
            }, item.Artikel.Formel);
        }

        private void MengePlus(object obj)
        {
            var item = (ScanItem)obj;
            // Quantity changes go through ScanItem.Menge; any limits, such as going below zero,
            // are left to that setter.
            item.Menge++;
        }

        private void MengeMinus(object obj)
        {
            var item = (ScanItem)obj;
            item.Menge--;
        }

        public async Task DownloadDalveliaArtikel(bool showPopupOnFinish = true)
        {
            var loadingOverlay = new LoadingOverlay("", "Artikel werden heruntergeladen");
            // The overlay is shown and the screen kept on before the request so a long download is
            // not interrupted by the display sleeping.
            await loadingOverlay.Show();

            IsDownloading = true;
            DeviceDisplay.KeepScreenOn = true;

            var downloadFehler = await RequestHandler.Instance.DownloadDalveliaKatalog();
            // An empty string means success; any other value is the error text. On error the
            // stored tables are left untouched and the overlay, download flag and screen lock are
            // reset before the message is shown.
            if (downloadFehler != "")
            {
                IsDownloading = false;
                await loadingOverlay.FadeOutAndPop();
                Show(downloadFehler);
                NotifyPropertyChanged("AreDalveliaArtikelVorhanden");
                DeviceDisplay.KeepScreenOn = false;
                return;
            }

            XmlNodeList nodes = RequestHandler.Instance.ResponseXml.GetElementsByTagName("Material");
            XmlNodeList katalogNodes = RequestHandler.Instance.ResponseXml.GetElementsByTagName("katalog");

            using (var db = new SqliteDB())
            {
                // Both tables are cleared first so the stored data matches the response exactly;
                // rows that the response no longer lists are removed.
                db.Database.ExecuteSqlRaw("DELETE FROM DalveliaArtikel;VACUUM;");
                db.Database.ExecuteSqlRaw("DELETE FROM Kataloge;VACUUM;");

                foreach (XmlElement node in nodes)
                {
                    int katnr = Tools.Obj2Int(node.GetAttribute("katalognr"));
                    string artnr = node.GetAttribute("artnr");

                    var artikel = new DalveliaArt
                    {
                        Artnr = artnr,
                        Katnr = katnr,
                        Kurztext = node["Kurztext"].InnerText,
                        Lme = node["LME"].InnerText,
                        Suchwort = node["SW"].InnerText,
                        Preis = Tools.Obj2Dbl(node["Preis"].InnerText),
                        Ean = node["EAN"].InnerText,
                        Preiseinheit = Tools.Obj2Dbl(node["PE"].InnerText)
                    };

                    // The EK element is optional, so it is read only when the node's inner XML
                    // contains it; otherwise EK keeps its default.
                    if (node.InnerXml.Contains("<EK>"))
                    {
                        artikel.EK = Tools.Obj2Dbl(node["EK"].InnerText);
                    }

                    db.DalveliaArtikel.Add(artikel);
                }

                foreach (XmlElement katalogNode in katalogNodes)
                {
                    int nummer = Tools.Obj2Int(katalogNode.GetAttribute("nummer"));

                    XmlNode dalveliaAttribut = katalogNode.Attributes.GetNamedItem("dalvelia");
                    // A catalog element without a dalvelia attribute counts as a Dalvelia catalog
                    // (1); ConvertAndSearch only looks up catalogs where this is 1.
                    int isDalvelia = (dalveliaAttribut != null) ? Tools.Obj2Int(dalveliaAttribut.Value) : 1;

                    var katalog = new Katalog
                    {
                        Nummer = nummer,
                        Name = katalogNode.InnerText,
                        IsDalvelia = isDalvelia
                    };

                    db.Kataloge.Add(katalog);
                }

                // All inserted rows are saved in one SaveChanges call after both loops.
                db.SaveChanges();
            }

            IsDownloading = false;
            await loadingOverlay.FadeOutAndPop();

            // The success message can be suppressed by passing false.
            if (showPopupOnFinish) Show("Der mobile Katalog wurde erfolgreich aktualisiert");

            NotifyPropertyChanged("AreDalveliaArtikelVorhanden");
            DeviceDisplay.KeepScreenOn = false;
        }

        private void DalveliaUpdate()
        {
            Popup.Show(
                "Die Aktualisierung kann je nach Verbindungsqualität und Größe der Artikeldatenbank zeitaufwendig sein. Möchten Sie den Vorgang fortsetzen",
                "Artikel aktualisieren",
                cancelOnBackgroundClick: false,
                confirmText: "Ja",
                confirmTask: async () => await DownloadDalveliaArtikel(),
                cancelText: "Nein");
        }

        /// <summary>
        /// Runs as async void, called from the worker task in ConvertAndSearch; the overlay is
        /// created and shown on the main thread because this method itself does not run there.
        /// </summary>
        private async void Suchen()
        {
            LoadingOverlay loadingOverlay = null;

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                loadingOverlay = new LoadingOverlay("", "Katalog wird durchsucht");

                await loadingOverlay.Show();
            });

            // Quotes and percent signs are removed and the term is lowercased and trimmed; a term
            // that ends up empty skips the database and yields no hits.
            string sw = SuchEntryText ?? "";
            sw = sw.Replace("'", "")
                   .Replace("\"", "")
                   .Replace("%", "")
                   .ToLower()
                   .Trim();

            var trefferLokal = new List<ScanItem>();

            if (sw != "")
            {
                using (var db = new SqliteDB())
                {
                    // AsEnumerable loads all article rows and filters them in memory, so the
                    // lowercase comparisons below run in C#.
                    var eintraege = db.DalveliaArtikel.AsEnumerable();

                    if (IsEindeutigChecked)
                    {
                        // Exact mode: article number or EAN must equal the term, ignoring case.
                        eintraege = eintraege.Where(a => (a.Artnr.ToLower() == sw) || (a.Ean.ToLower() == sw));
                    }
                    else if (IsNurArtikelNrChecked)
                    {
                        // Article-number mode: article number starts with the term, or EAN
                        // contains it; for example "47" matches article "4711".
                        eintraege = eintraege.Where(a => a.Artnr.ToLower().StartsWith(sw) || a.Ean.ToLower().Contains(sw));
                    }
                    else
                    {
                        // Free search adds matches anywhere in the search word or the short text.
                        eintraege = eintraege.Where(a => a.Artnr.ToLower().StartsWith(sw) || a.Ean.ToLower().Contains(sw) || a.Suchwort.ToLower().Contains(sw) || a.Kurztext.ToLower().Contains(sw));
                    }

                    if (Katalog != null)
                    {
                        // The catalog filter is applied after the text filter and compares article
                        // catalog numbers with Katalog.Nummer.
                        eintraege = eintraege.Where(a => a.Katnr == Katalog.Nummer);
                    }

                    foreach (var treffer in eintraege)
                    {
                        // An article already in Auswahl (same catalog and article number) is
                        // reused, so the hit shows its current quantity and changes affect the
                        // selection directly.
                        var existing = Auswahl.Where(a => a.Artikel.Katnr == treffer.Katnr && a.Artikel.Artnr == treffer.Artnr).FirstOrDefault();

                        var item = existing ?? ScanItem.FromDalveliaArt(this, treffer, MatDokument.Id);
                        // Fills in the item's fields from the article row and the catalog table
                        // before it is shown.
                        item.FelderErgaenzen(treffer, db.Kataloge);

                        trefferLokal.Add(item);
                    }
                }
            }

            //Wenn Eindeutigkeitssuche und 1 Treffer und dieser eine hotte wurde
            if (IsEindeutigChecked && trefferLokal.Count() == 1 &&
                (trefferLokal[0].Artikel.Artnr.ToLower() == sw || trefferLokal[0].Artikel.Ean.ToLower() == sw)
            )
            {
                // With exactly one exact hit the quantity is raised by one and the item is flagged
                // for animation, so each repeated scan of the same code adds one piece.
                var first = trefferLokal[0];
                first.Menge++;
                first.ShouldAnimate = true;
            }

            Treffer = new ItemObservableCollection<ScanItem>(trefferLokal);

            // Treffer was replaced by a new collection, so the binding must be notified, along
            // with the no-result label that depends on its count.
            NotifyPropertyChanged("Treffer");
            NotifyPropertyChanged("IsNoResultLabelVisible");

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await loadingOverlay.FadeOutAndPop();
            });

            // The argument tells the page whether the search ended in Eindeutig mode or with no
            // hits at all.
            bool isOneOrNoHit = IsEindeutigChecked || (trefferLokal.Count() == 0);
            SearchFinished.Invoke(isOneOrNoHit);
        }

        private void GewaehltesItemTapped(object item)
        {
            var auswahlItem = (ScanItem)item;
            // Clears the search box so the list only shows the tapped selection item.
            SuchEntryText = "";
            NotifyPropertyChanged("SuchEntryText");

            using (var sqliteDB = new SqliteDB())
            {
                // The matching article row is looked up so the item's display fields can be filled
                // in; if none is found the item is shown as it is.
                var matchingItem = sqliteDB.DalveliaArtikel.FirstOrDefault(da => da.Katnr == auswahlItem.Artikel.Katnr && da.Artnr == auswahlItem.Artikel.Artnr);
                if (matchingItem != null)
                {
                    auswahlItem.FelderErgaenzen(matchingItem, sqliteDB.Kataloge);
                }
                // The hit list becomes just the tapped item, so its quantity can be edited there.
                Treffer = new ItemObservableCollection<ScanItem> { auswahlItem };
                NotifyPropertyChanged("Treffer");
                NotifyPropertyChanged("IsNoResultLabelVisible");
            }
        }

        public void ShowCameraScanner()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                var scanner = new Scanner();
                // The scan runs on the main thread; on error the message is shown and no search
                // starts, otherwise the code goes through the same parsing as typed text.
                var result = await scanner.ScanAsync("Richten Sie die Kamera auf den QR- oder Barcode");

                if (!String.IsNullOrEmpty(result.ErrorMessage))
                {
                    Popup.Show(result.ErrorMessage);
                    return;
                }

                await ConvertAndSearch(result.Code);
            });
        }

        private async Task ConvertAndSearch(string input)
        {
            if (String.IsNullOrEmpty(input))
            {
                // Empty input clears the current hits without starting a search or changing the
                // catalog filter.
                Treffer.Clear();
                return;
            }

            await Task.Run(() =>
            {
                input = input ?? "";

                // Tries the QR format, then the barcode format; other text becomes the article
                // number with a null catalog number.
                var resultOfQR = GetArtNrFromLabelQRString(input) ?? GetArtNrFromLabelBarcodeString(input) ?? new Tuple<string, string>(input, null);
                var (artnr, katnr) = resultOfQR;

                // Line breaks in scanned codes are turned into spaces before trimming, so
                // multi-line labels become a single-line search term.
                artnr = artnr.Replace("\r\n", " ")
                             .Replace("\n", " ")
                             .Replace("\r", " ")
                             .Trim();

                if (!String.IsNullOrEmpty(katnr))
                {
                    katnr = katnr.Replace("\r\n", " ")
                                 .Replace("\n", " ")
                                 .Replace("\r", " ")
                                 .Trim();
                }

                SuchEntryText = artnr;
                NotifyPropertyChanged("SuchEntryText");

                // Only the QR form without a catalog part gives "" here, which clears the filter.
                // For plain text katnr is null, the TryParse below fails, and the current Katalog
                // filter stays in place.
                if (katnr == "")
                {
                    Katalog = null;
                }
                else
                {
                    if (Int32.TryParse(katnr, out var intKatnr))
                    {
                        using (var sqliteDb = new SqliteDB())
                        {
                            // The catalog number must match a stored catalog flagged as Dalvelia;
                            // a barcode "05" parses to 5.
                            var katalogItem = sqliteDb.Kataloge.FirstOrDefault(k => k.IsDalvelia == 1 && k.Nummer == intKatnr);
                            if (katalogItem == null)
                            {
                                Device.BeginInvokeOnMainThread(() => { PrisaRo.Overlays.Popup.Show("Es wurde kein Katalog mit der Katalognummer " + katnr + " gefunden"); });
                                // When no catalog matches, a message is shown on the main thread
                                // and the search does not run.
                                return;
                            }
                            Katalog = katalogItem;
                        }
                    }
                }

                Suchen();
            });
        }

        public async void Fertig()
        {
            // Stops here when nothing has been captured.
            if (Auswahl.Count == 0)
            {
                Show("Sie haben noch keine Artikel erfasst.");
                return;
            }

            // An unconfirmed document needs a connection to be confirmed, so without one the
            // method stops before any overlay is shown.
            if (!MatDokument.IsLabelReferenceConfirmed && !DependencyService.Get<Data.RestClient.ConnectionStatus>().IsConnected())
            {
                Show("Das Dokument kann ohne Internetverbindung dem Projekt oder Auftrag nicht zugeordnet werden.");
                return;
            }

            var loadingOverlay = new LoadingOverlay("", "");

            if (!MatDokument.IsLabelReferenceConfirmed)
            {
                loadingOverlay.Title = "Dokument wird zugeordnet";
                await loadingOverlay.Show();

                string fehler;
                // A non-empty return value is an error text; the overlay is closed and the
                // document is not marked for upload.
                fehler = await MatDokument.ConfirmLabelReferenceBySolrira();
                if (!String.IsNullOrEmpty(fehler))
                {
                    await loadingOverlay.FadeOutAndPop();
                    Show(fehler);
                    return;
                }
                loadingOverlay.Title = "Dokument wird hochgeladen";
            }
            else
            {
                loadingOverlay.Title = "Dokument wird hochgeladen";
                await loadingOverlay.Show();
            }

            using (var db = new SqliteDB())
            {
                // The document is attached to the new context so the property changes below are
                // saved to its existing row.
                db.Attach(MatDokument);

                //Lager nur sinnvoll bei Lagerentnahme
                if (MatDokument.DokTyp != DokumentTyp.Lagerentnahme)
                {
                    // A stock location only applies to a Lagerentnahme document; for any other
                    // type it is cleared before saving.
                    MatDokument.Lager = null;
                }

                // The flag is saved before uploading, so the document is stored as uploadable even
                // if the upload call then fails.
                MatDokument.IsUploadable = true;
                db.SaveChanges();
            }

            using (var uploader = new Uploader(null))
            {
                // An upload error is shown with a confirm action that also pops the page, so the
                // page closes after both success and failure.
                var errorMessage = await uploader.UploadMaterial(MatDokument.Id);

                await loadingOverlay.FadeOutAndPop();

                if (!String.IsNullOrEmpty(errorMessage))
                {
                    Show(errorMessage, confirmTask: async () =>
                    {
                        await ModulePage.PopAsync();
                    });
                }
                else await ModulePage.PopAsync();
            }
        }
    }
}
