/*
 * Backs a page for searching a locally stored article catalog and building a selection with
 * quantities. DownloadDalveliaArtikel replaces the DalveliaArtikel and Kataloge tables from the
 * server's XML, and Suchen queries those tables into Treffer, limited to the chosen Katalog when
 * one is set. Selecting a hit makes it currentItem. The plus, minus and formula commands then
 * change its Menge, and updateAuswahl adds, updates or removes the matching AuswahlItem. Auswahl
 * is matched by article Id, is copied back onto new search hits, and is handed to
 * DalveliaAuswahlDelegate when the selection is taken over.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;

namespace PrisaRo.Modules.Material.DalveliaKatalog
{
    public class DalveliaViewModel : ModulePageViewModel
    {
        #region Data

        public ICommand DalveliaUpdateCommand { get; protected set; }

        public ICommand DownloadDalveliaArtikelCommand { get; protected set; }

        public ICommand SearchCommand { get; protected set; }
        public ICommand SearchArtNrCommand { get; protected set; }
        public ICommand MengePlusCommand { get; protected set; }

        public ICommand MengeMinusCommand { get; protected set; }

        public ICommand FormelOverlayCommand { get; protected set; }

        public ICommand FormelCommittedCommand { get; protected set; }

        public ICommand ToggleAuswahllisteCommand { get; protected set; }

        public ICommand AuswahlUebernehmenCommand { get; protected set; }

        public ICommand LvTrefferSelectedCommand { get; protected set; }

        public ICommand PosLoeschenCommand { get; protected set; }
        public ICommand PosLoeschenOverlayCommand { get; protected set; }

        public ICommand KatalogAuswaehlenCommand { get; protected set; }

        public ItemObservableCollection<DalveliaLvItem> Treffer { get; set; }

        public ItemObservableCollection<AuswahlItem> Auswahl { get; set; }

        /// <summary>
        /// The hit that is currently expanded. LvItemSelected collapses it when a different hit is
        /// opened, so opening one row closes the previous one.
        /// </summary>
        private DalveliaLvItem lastAufgeklappt;

        /// <summary>
        /// The hit last passed to LvItemSelected. MengePlus, MengeMinus, FormelOverlay and
        /// FormelCommitted all change this item, and use their command parameter only for a type
        /// check.
        /// </summary>
        private DalveliaLvItem currentItem { get; set; }

        /// <summary>
        /// Set by PosLoeschenOverlay, then read by the IsDeleteDialogShown setter for the question
        /// text and by PosLoeschen for the removal.
        /// </summary>
        private AuswahlItem loeschItem;

        /// <summary>
        /// Shows "Alle Kataloge" while Katalog is null, which matches Suchen: it filters by catalog
        /// only when Katalog is set.
        /// </summary>
        public string KatalogName { get { return Katalog?.Name ?? "Alle Kataloge"; } }
        private Katalog _Katalog;

        public Katalog Katalog
        {
            get { return _Katalog; }
            set
            {
                _Katalog = value;
                NotifyPropertyChanged();
                // KatalogName is derived from Katalog, so its change has to be announced here as
                // well.
                NotifyPropertyChanged("KatalogName");
            }
        }



        /// <summary>
        /// Each read opens a new database context and counts the rows. The download raises this
        /// property's change notice itself after it finishes or fails.
        /// </summary>
        public bool AreDalveliaArtikelVorhanden
        {
            get
            {
                using (SqliteDB db = new SqliteDB())
                {
                    return db.DalveliaArtikel.Count() > 0;
                }
            }
        }

        private bool isDeleteDialogShown;

        public bool IsDeleteDialogShown
        {
            get
            {
                return isDeleteDialogShown;
            }

            // Turning the dialog on builds the question from loeschItem, so loeschItem must be
            // assigned before this setter runs, as PosLoeschenOverlay does.
            set
            {
                isDeleteDialogShown = value;
                if(isDeleteDialogShown)
                {
                    // A text over 40 characters is cut to 37 plus "...": a 50-character Kurztext
                    // becomes 40 characters. Newlines are replaced afterwards.
                    string txt = loeschItem.Artikel.Kurztext.Length > 40 ? loeschItem.Artikel.Kurztext.Substring(0, 37) + "..." : loeschItem.Artikel.Kurztext;
                    txt = txt.Replace(System.Environment.NewLine, " ").Trim();
                    LoeschfrageText = "Möchten Sie den Artikel\n\"" + txt + "\"\nwirklich aus der Auswahl entfernen?";
                }
                NotifyPropertyChanged();
            }
        }

        private bool isDownloading;

        public bool IsDownloading
        {
            get { return isDownloading; }
            set
            {
                isDownloading = value;
                NotifyPropertyChanged();
            }
        }

        private string _suchbegriffe;

        public string Suchbegriffe
        {
            get
            {
                return _suchbegriffe;
            }
            set
            {
                // Null becomes "" and line breaks become spaces, so each line of a multi-line
                // entry is searched as separate words.
                if(value == null)
                {
                    value = "";
                }
                _suchbegriffe = value.Replace("\n", " ");
                NotifyPropertyChanged();
            }
        }

        private string _suchArtNr;

        public string SuchArtNr
        {
            get
            {
                return _suchArtNr;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                // Same normalisation as Suchbegriffe.
                _suchArtNr = value.Replace("\n", " ");
                NotifyPropertyChanged();
            }
        }

        private bool isUpdateDialogShown;

        public bool IsUpdateDialogShown
        {
            get { return isUpdateDialogShown; }
            set
            {
                isUpdateDialogShown = value;
                NotifyPropertyChanged();
            }
        }

        private bool isAuswahllisteShown;

        public bool IsAuswahllisteShown
        {
            get { return isAuswahllisteShown; }
            set
            {
                isAuswahllisteShown = value;
                NotifyPropertyChanged();
            }
        }

        private bool isFormelOverlayShown;

        public bool IsFormelOverlayShown
        {
            get { return isFormelOverlayShown; }
            set
            {
                isFormelOverlayShown = value;
                // Opening the formula overlay also closes the selection list.
                if (isFormelOverlayShown)
                {
                    IsAuswahllisteShown = false;
                }
                NotifyPropertyChanged();
            }
        }

        private string auswahltext;

        public string Auswahltext
        {
            get 
            {
                // The text is rebuilt from Auswahl.Count() on every read, so a value set through
                // the setter is replaced on the next read. Code that changes Auswahl raises
                // "Auswahltext" so the view reads it again.
                auswahltext = string.Format("Gewählte Artikel ({0})", Auswahl.Count());
                return auswahltext;
            }
            set
            {
                auswahltext = value;
            }
        }

        private string loeschfrageText;

        public string LoeschfrageText
        {
            get { return loeschfrageText; }
            set
            {
                loeschfrageText = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Neither Formel nor FormelErgebnis raises a change notice on set, so FormelOverlay
        /// announces "Formel" by hand.
        /// </summary>
        public string Formel { get; set; }

        /// <summary>
        /// The numeric value of Formel. FormelCommitted uses it as already computed and does not
        /// evaluate Formel itself.
        /// </summary>
        public double FormelErgebnis { get; set; }

        #endregion

        public DalveliaModel DalveliaModel { get; protected set; }
        public DalveliaViewModel(DalveliaModel dalveliaModel) : base(dalveliaModel)
        {
            DalveliaModel = dalveliaModel;
            DalveliaUpdateCommand = new Command(dalveliaUpdate);
            DownloadDalveliaArtikelCommand = new Command(DownloadDalveliaArtikelCommandHelper);
            // The search runs on a thread-pool task via Task.Run, so the database scan does not
            // run on the thread that invokes the command.
            SearchCommand = new Command(async () => await Task.Run(() => Suchen()));
            MengePlusCommand = new Command(MengePlus);
            MengeMinusCommand = new Command(MengeMinus);
            FormelOverlayCommand = new Command(FormelOverlay);
            FormelCommittedCommand = new Command(FormelCommitted);
            ToggleAuswahllisteCommand = new Command(() => IsAuswahllisteShown = !IsAuswahllisteShown);
            Auswahl = new ItemObservableCollection<AuswahlItem>();
            AuswahlUebernehmenCommand = new Command(AuswahlUebernehmen);
            LvTrefferSelectedCommand = new Command(LvTrefferSelected);
            PosLoeschenCommand = new Command(PosLoeschen);
            PosLoeschenOverlayCommand = new Command(PosLoeschenOverlay);
            KatalogAuswaehlenCommand = new Command(KatalogAuswaehlen);
        }

        /// <summary>
        /// With no catalogs stored, a popup explains how to obtain them, and a version check picks
        /// which wording to use. Otherwise a picker opens with the current Katalog's Id
        /// preselected, or 0 when none is chosen, and the picked entry becomes Katalog.
        /// </summary>
        private void KatalogAuswaehlen()
        {
            List<Katalog> dalveliaKataloge = Katalog.GetDalveliaKataloge();
            if (dalveliaKataloge == null || dalveliaKataloge.Count == 0)
            {
                if(LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 12, 10)))
                {
                    Overlays.Popup.Show(
                        "Es stehen derzeit keine Katalognamen auf dem Gerät zur Verfügung. Versuchen Sie durch Tippen auf \"Mobilen Katalog\" die Katalognamen abzuholen. Sollten die Katalognamen immer noch nicht vorhanden sein, muss der mobile Katalog im Büro in Solrira unter Einstellungen->Mobil->DalveLia-Katalog neu übertragen werden. Tippen Sie anschließend erneut auf \"Mobilen Katalog aktualisieren\".",
                        cancelOnBackgroundClick: true
                    );
                }
                else
                {
                    Overlays.Popup.Show(
                        "Es stehen derzeit keine Katalognamen auf dem Gerät zur Verfügung. Dazu ist es erforderlich, das Solrira im Büro zu aktualisieren und den mobilen Katalog unter Einstellungen->Mobil->DalveLia-Katalog neu zu übertragen. Tippen Sie anschließend in Label Mobile auf dieser Seite auf den Button \"Mobilen Katalog aktualisieren\".",
                        cancelOnBackgroundClick: true
                    );
                }
                 
            }
            else
            {
                Overlays.PickerPage.Show(dalveliaKataloge, Katalog?.Id ?? 0, (result) => 
                {
                    Katalog = (Katalog)result;
                });
            }
        }

        /// <summary>
        /// Stores the item before showing the dialog, because the IsDeleteDialogShown setter reads
        /// it.
        /// </summary>
        private void PosLoeschenOverlay(object obj)
        {
            loeschItem = (AuswahlItem)obj;
            IsDeleteDialogShown = true;
        }
        /// <summary>
        /// Removes the item remembered by PosLoeschenOverlay and closes the dialog.
        /// </summary>
        private void PosLoeschen()
        {
           RemoveFromAuswahl(loeschItem);
           IsDeleteDialogShown = false;
        }

        private void LvTrefferSelected(object obj)
        {
            DalveliaLvItem item = (DalveliaLvItem)obj;
            LvItemSelected(item);
        }

        /// <summary>
        /// Besides removing the entry, clears InAuswahl on every hit with the same article Id and
        /// refreshes those rows, so the list no longer marks them as chosen.
        /// </summary>
        public void RemoveFromAuswahl(AuswahlItem item)
        {
            Auswahl.Remove(item);
            foreach (DalveliaLvItem t in Treffer.Where(t => t.Artikel.Id == item.Artikel.Id).ToList())
            {
                t.InAuswahl = false;
                Treffer.ReportItemChange(t);
            }
            NotifyPropertyChanged("Auswahl");
            NotifyPropertyChanged("Treffer");
            NotifyPropertyChanged("Auswahltext");
        }

        /// <summary>
        /// Passes a copy of Auswahl to the delegate, if one is set, and then pops the page.
        /// </summary>
        private async void AuswahlUebernehmen()
        {
            DalveliaModel.DalveliaAuswahlDelegate?.OnArtikelAusgewaehlt(Auswahl.ToList());
            await ModulePage.PopAsync(true);
        }

        /// <summary>
        /// Prefills the editor with the stored formula, or with the plain quantity when there is
        /// none: Menge 3 with an empty Formel shows "3".
        /// </summary>
        private void FormelOverlay(object obj)
        {
            if (obj is DalveliaLvItem)
            {
                Formel = string.IsNullOrEmpty(currentItem.Formel) ? currentItem.Menge.ToString() : currentItem.Formel;
                NotifyPropertyChanged("Formel");
                IsFormelOverlayShown = true;
            }
        }

        /// <summary>
        /// Menge always takes FormelErgebnis. The text is kept as Formel only when it contains +,
        /// -, *, :, ( or ), so "2*3" is kept while "6" is cleared. Finally, updateAuswahl brings
        /// Auswahl in line.
        /// </summary>
        private void FormelCommitted()
        {
            currentItem.Menge = FormelErgebnis;
            if(string.IsNullOrEmpty(Formel))
            {
                currentItem.Formel = "";
            }
            else if (Formel.Contains("+") || Formel.Contains("-") || Formel.Contains("*") || Formel.Contains(":") || Formel.Contains("(")|| Formel.Contains(")"))
            {
                currentItem.Formel = Formel;
            }
            else
            {
                currentItem.Formel = "";
            }
            IsFormelOverlayShown = false;
            Treffer.ReportItemChange(currentItem);
            updateAuswahl();
        }

        /// <summary>
        /// Keeps Auswahl in step with currentItem by article Id. An absent article is added only
        /// with a nonzero Menge, a present one is removed when Menge is 0, and otherwise its Formel
        /// and Menge are copied over. For example, MengePlus from 0 to 1 adds an entry, and
        /// MengeMinus from 1 to 0 removes it.
        /// </summary>
        private void updateAuswahl()
        {
            AuswahlItem outArt = sucheAuswahl(currentItem.Artikel.Id);
            if (outArt == null)
            {
                if (currentItem.Menge != 0)
                {
                    Auswahl.Add(new AuswahlItem() { Artikel = currentItem.Artikel, Formel = currentItem.Formel, Menge = currentItem.Menge });
                    currentItem.InAuswahl = true;
                    NotifyPropertyChanged("Auswahltext");
                    NotifyPropertyChanged("Auswahl");
                }
            }
            else
            {
                if (currentItem.Menge == 0)
                {
                    Auswahl.Remove(outArt);
                    currentItem.InAuswahl = false;
                    NotifyPropertyChanged("Auswahltext");
                    NotifyPropertyChanged("Auswahl");
                }
                else
                {
                    outArt.Formel = currentItem.Formel;
                    outArt.Menge = currentItem.Menge;
                }
            }
        }

        /// <summary>
        /// Only Menge changes; a stored Formel is left as it is.
        /// </summary>
        private void MengePlus(object obj)
        {
            if (obj is DalveliaLvItem && currentItem != null)
            {
                currentItem.Menge++;
                updateAuswahl();
            }

        }

        private void MengeMinus(object obj)
        {
            // The >= 1 check keeps Menge from going below zero: a quantity of 0.5 cannot be
            // lowered, while 1 goes to 0 and leaves Auswahl.
            if (obj is DalveliaLvItem && currentItem.Menge >= 1)
            {
                currentItem.Menge--;
                updateAuswahl();
            }

        }
        /// <summary>
        /// A chosen article with its quantity and formula, kept apart from the search hits so it
        /// survives a new search.
        /// </summary>
        public class AuswahlItem : System.ComponentModel.INotifyPropertyChanged
        {
            public DalveliaArt Artikel { get; set; }
            public string Formel { get; set; }
            private double _Menge;
            public double Menge { get 
                {
                    return _Menge;
                } 
                set 
                {
                    if (_Menge != value)
                    {
                        _Menge = value;
                    }
                    // MengeFormatiert is computed from Menge, so both names are raised on each
                    // set.
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("MengeFormatiert");
                } }
            /// <summary>
            /// Two decimals in the current culture's format, so 2.5 is shown as "2.50" or "2,50".
            /// </summary>
            public string MengeFormatiert { get { return string.Format("{0:0.00}", Menge); } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public virtual void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Lets the Task-returning download be used by a Command, which takes a void delegate.
        /// </summary>
        private async void DownloadDalveliaArtikelCommandHelper()
        {
            await DownloadDalveliaArtikel();
        }
        /// <summary>
        /// Asks the server for the catalog export. On an error, the flags are reset, the error is
        /// shown and the database is left unchanged. On success, both tables are emptied and
        /// refilled from the "Material" and "katalog" elements, then the model is updated and a
        /// success message is shown if requested. The screen is kept on throughout.
        /// </summary>
        public async Task DownloadDalveliaArtikel(bool showPopupOnFinish = true)
        {
            IsLoadingSpinnerRunning = true;
            IsUpdateDialogShown = false;
            IsDownloading = true;
            DeviceDisplay.KeepScreenOn = true;
            string error = await RequestHandler.Instance.DownloadDalveliaKatalog();
            if (error != "")
            {
                IsDownloading = false;
                IsLoadingSpinnerRunning = false;
                MessageBoxText = error;
                ShowMessageBox = true;
                NotifyPropertyChanged("AreDalveliaArtikelVorhanden");
                DeviceDisplay.KeepScreenOn = false;
                return;
            }

            XmlNodeList MaterialNodes = RequestHandler.Instance.ResponseXml.GetElementsByTagName("Material");
            XmlNodeList katalogNodes = RequestHandler.Instance.ResponseXml.GetElementsByTagName("katalog");

            string artnr;
            int katnr, isDalvelia;
            DalveliaArt dalveliaArt;
            Katalog dalveliaKatalog;

            using(SqliteDB db = new SqliteDB())
            {
                // The DELETE and VACUUM statements run immediately through raw SQL, while the new
                // rows reach the database only at SaveChanges at the end.
                db.Database.ExecuteSqlRaw("DELETE FROM DalveliaArtikel;VACUUM;");
                db.Database.ExecuteSqlRaw("DELETE FROM Kataloge;VACUUM;");

                foreach (XmlElement node in MaterialNodes)
                {
                    katnr = Tools.Obj2Int(node.GetAttribute("katalognr"));
                    artnr = node.GetAttribute("artnr");
                    dalveliaArt = new DalveliaArt();
                    dalveliaArt.Artnr = artnr;
                    dalveliaArt.Katnr = katnr;
                    dalveliaArt.Kurztext = node["Kurztext"].InnerText;
                    dalveliaArt.Lme = node["LME"].InnerText;
                    dalveliaArt.Suchwort = node["SW"].InnerText;
                    dalveliaArt.Preis = Tools.Obj2Dbl(node["Preis"].InnerText);
                    dalveliaArt.Ean = node["EAN"].InnerText;
                    dalveliaArt.Preiseinheit = Tools.Obj2Dbl(node["PE"].InnerText);
                    // EK is filled only when the element has an <EK> child; otherwise it keeps its
                    // default.
                    if(node.InnerXml.Contains("<EK>"))
                    {
                        dalveliaArt.EK = Tools.Obj2Dbl(node["EK"].InnerText);
                    }
                    db.DalveliaArtikel.Add(dalveliaArt);
                }

                foreach (XmlElement node in katalogNodes)
                {
                    katnr = Tools.Obj2Int(node.GetAttribute("nummer"));
                    XmlNode attributeDalvelia = node.Attributes.GetNamedItem("dalvelia");
                    if (attributeDalvelia != null)
                    {
                        isDalvelia = Tools.Obj2Int(attributeDalvelia.Value);
                    }
                    else
                    {
                        isDalvelia = 1; // Wenn das dalvelia-Attribut nicht gesetzt ist, wurden vorher auch schon alle Kataloge mit Dalvelia-Artikeln exportiert
                    }
                    dalveliaKatalog = new Katalog();
                    dalveliaKatalog.Nummer = katnr;
                    dalveliaKatalog.Name = node.InnerText;
                    dalveliaKatalog.IsDalvelia = isDalvelia;
                    db.Kataloge.Add(dalveliaKatalog);
                }
                db.SaveChanges();
            }

            
            IsDownloading = false;
            // IsDownloading is cleared before the model update, while the spinner keeps running
            // until the update completes.
            await UpdateModel(new DalveliaModel.DalveliaParameters() { DalveliaUpdate = true });
            IsLoadingSpinnerRunning = false;
            if (showPopupOnFinish)
            {
                MessageBoxText = "Der mobile Katalog wurde erfolgreich aktualisiert";
                ShowMessageBox = true;
            }
            NotifyPropertyChanged("AreDalveliaArtikelVorhanden");
            DeviceDisplay.KeepScreenOn = false;
        }
        

        private void dalveliaUpdate()
        {
            IsUpdateDialogShown = true;
        }

        /// <summary>
        /// Removes quotes and percent signs and lowercases both inputs, then treats each
        /// space-separated word as a key. With search words, an article must contain every key
        /// somewhere in Artnr, Ean, Suchwort and Kurztext, and any article-number keys are then
        /// applied with the same match. With only an article number, matchArtNr checks Artnr and
        /// Ean alone. For example, "Rohr 20" keeps only articles containing both "rohr" and "20".
        /// </summary>
        private void Suchen()
        {
            IsLoadingSpinnerRunning = true;
            
            string suchBegriffeText = Suchbegriffe ?? "";
            string suchArtNrText = SuchArtNr ?? "";
            //Normalization
            suchBegriffeText = suchBegriffeText.Replace("'", "").Replace("\"", "").Replace("%", "").ToLower().Trim();
            suchArtNrText = suchArtNrText.Replace("'", "").Replace("\"", "").Replace("%", "").ToLower().Trim();

            if(suchBegriffeText != "" || suchArtNrText != "")
            {
                using (SqliteDB db = new SqliteDB())
                {
                    IEnumerable<string> begriffeKeys = suchBegriffeText.Split(' ').Where(s => s.Trim().Length > 0);
                    IEnumerable<string> artNrKeys = suchArtNrText.Split(' ').Where(s => s.Trim().Length > 0);
                    List<DalveliaArt> suchErgebnis;
                    if (suchBegriffeText != "")
                    {
                        // The whole table is loaded with ToList, and the filter runs in memory.
                        suchErgebnis = db.DalveliaArtikel.ToList().FindAll(a => match(a, begriffeKeys));
                        if (suchArtNrText != "")
                        {
                            suchErgebnis = suchErgebnis.FindAll(a => match(a, artNrKeys));
                        }
                    }
                    else
                    {
                        suchErgebnis = db.DalveliaArtikel.ToList().FindAll(a => matchArtNr(a, artNrKeys));
                    }

                    
                    if (suchErgebnis != null && Katalog != null)
                    {
                        suchErgebnis = suchErgebnis.Where(a => a.Katnr == Katalog.Nummer).ToList(); //Filterung nach Katalog
                    }
                    ItemObservableCollection<DalveliaLvItem> neueTreffer = new ItemObservableCollection<DalveliaLvItem>();

                    if (suchErgebnis != null)
                    {
                        DalveliaLvItem dArt;
                        List<Katalog> alleKataloge = db.Kataloge.ToList();
                        foreach (DalveliaArt t in suchErgebnis)
                        {
                            dArt = new DalveliaLvItem() { Artikel = t, Aufgeklappt = false };
                            // The label starts as the catalog number, and " - " plus the name is
                            // appended when a Kataloge row has that Nummer. Catalog 12 thus shows
                            // as "12 - " followed by its name.
                            dArt.Katalog = dArt.Artikel.Katnr.ToString(); //if no katalog-Entry exists
                            Katalog matchingKatalog = alleKataloge.FirstOrDefault(k => k.Nummer == dArt.Artikel.Katnr);
                            if (matchingKatalog != null)
                            {
                                dArt.Katalog += " - " + matchingKatalog.Name;
                            }
                            neueTreffer.Add(dArt);
                        }
                    }
                    
                    Treffer = neueTreffer;

                    // The hits are new objects, so quantities and formulas already in Auswahl are
                    // copied onto them. An article Id with more than one hit is skipped.
                    foreach (AuswahlItem item in Auswahl)
                    {
                        var matchingItems = Treffer.Where(t => t.Artikel.Id == item.Artikel.Id).ToList();
                        if (matchingItems.Count == 1)
                        {
                            matchingItems[0].Formel = item.Formel;
                            matchingItems[0].Menge = item.Menge;
                            Treffer.ReportItemChange(matchingItems[0]);
                        }
                    }
                }
            }
            else
            {
                Treffer = new ItemObservableCollection<DalveliaLvItem>();
            }
            NotifyPropertyChanged("Treffer");
            IsLoadingSpinnerRunning = false;
        }

        /// <summary>
        /// Every key must occur as a substring of the joined, lowercased fields. An empty key list
        /// matches every article.
        /// </summary>
        private bool match(DalveliaArt artikel, IEnumerable<string> keys)
        {
            foreach (string k in keys)
            {
                string compareValue = artikel.Artnr + " " + artikel.Ean + " " + artikel.Suchwort + " " + artikel.Kurztext;
                if (!compareValue.ToLower().Contains(k))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same rule as match, but only Artnr and Ean are searched.
        /// </summary>
        private bool matchArtNr(DalveliaArt artikel, IEnumerable<string> keys)
        {
            foreach (string k in keys)
            {
                string compareValue = artikel.Artnr + " " + artikel.Ean;
                if (!compareValue.ToLower().Contains(k))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null both when the Id is absent and when it occurs more than once.
        /// </summary>
        private AuswahlItem sucheAuswahl(int id)
        {
            List<AuswahlItem> temp = Auswahl.Where(a => a.Artikel.Id == id).ToList();
            if (temp.Count() == 1)
            {
                return temp[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the hit's quantity and formula from Auswahl, or resets them to 0 and "". It then
        /// toggles the hit's expansion and collapses the previously open hit if it is still in
        /// Treffer. Any exception is caught and ignored.
        /// </summary>
        private void LvItemSelected(DalveliaLvItem item)
        {
            try
            {
                currentItem = item;
                AuswahlItem outArt = sucheAuswahl(currentItem.Artikel.Id);
                if (outArt != null)
                {
                    currentItem.Formel = outArt.Formel;
                    currentItem.Menge = outArt.Menge;
                }
                else
                {
                    currentItem.Formel = "";
                    currentItem.Menge = 0;
                }
                if (lastAufgeklappt != null && !item.Equals(lastAufgeklappt) && Treffer.Contains(lastAufgeklappt))
                {
                    lastAufgeklappt.Aufgeklappt = false;
                    Treffer.ReportItemChange(lastAufgeklappt);
                }
                item.Aufgeklappt = !item.Aufgeklappt;
                Treffer.ReportItemChange(item);
                // Only an opened row is remembered. After the same row is closed, lastAufgeklappt
                // still points to it, and the Equals check skips it on the next selection.
                if (item.Aufgeklappt)
                {
                    lastAufgeklappt = item;
                }

            }
            catch (Exception)
            {
            }
        }
    }
}
