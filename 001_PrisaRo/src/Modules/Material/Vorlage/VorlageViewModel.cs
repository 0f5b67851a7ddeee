/*
 * The view model for a material template page. It shows the positions in
 * VorlageModel.Vorlagematerialien as an expandable list and keeps a separate selection list,
 * Auswahl, in step with the quantities the user enters. Tapping a row in LvItemSelected sets
 * currentItem. MengePlus, MengeMinus, FormelOverlay and FormelCommitted then change that item, and
 * updateAuswahl adds, updates or removes the matching selection entry depending on whether the
 * quantity is zero. AuswahlUebernehmen hands the selection to the model and closes the page.
 * AndereVorlage opens a document picker, and the chosen document is fetched from the server,
 * replaces the project's stored template and its positions in the local SQLite database, and the
 * template is then reloaded.
 */
using PrisaRo.Data;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.ModuleTemplate;
using System.Windows.Input;
using Xamarin.Forms;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Xml;
using static PrisaRo.Models.Feature;

namespace PrisaRo.Modules.Material.Vorlage
{
    public class VorlageViewModel : ModulePageViewModel
    {
        #region Variables
        /// <summary>
        /// The selection entry waiting for delete confirmation. PosLoeschenOverlay sets it, and
        /// both the IsDeleteDialogShown setter and PosLoeschen read it.
        /// </summary>
        private AuswahlItem loeschItem;
        private bool isAndereVorlageVisible;
        private bool isDeleteDialogShown;
        private bool isAuswahllisteShown;
        private bool isFormelOverlayShown;
        private string loeschfrageText;
        private string auswahltext;
        /// <summary>
        /// The row that was expanded last. LvItemSelected collapses it when a different row is
        /// tapped, so expanding one row closes the previous one.
        /// </summary>
        public VorlageLvItem lastAufgeklappt;
        #endregion

        #region public properties

        public ICommand ToggleAuswahllisteCommand { get; protected set; }
        public ICommand FormelOverlayCommand { get; protected set; }
        public ICommand FormelCommittedCommand { get; protected set; }
        public ICommand MengePlusCommand { get; protected set; }
        public ICommand MengeMinusCommand { get; protected set; }
        public ICommand AuswahlUebernehmenCommand { get; protected set; }
        public ICommand InAuswahlUebernehmenCommand { get; protected set; }
        public ICommand AllesAuswaehlenCommand { get; protected set; }
        public ICommand AndereVorlageCommand { get; protected set; }
        public ICommand PosLoeschenCommand { get; protected set; }
        public ICommand PosLoeschenOverlayCommand { get; protected set; }
        public ICommand LvItemSelectedCommand { get; protected set; }
        /// <summary>
        /// Entries are matched to template rows by Artikel.Id (see sucheAuswahl). Every method that
        /// changes this list raises notifications for Auswahl and Auswahltext itself.
        /// </summary>
        public ItemObservableCollection<AuswahlItem> Auswahl { get; set; }

        public bool IsAndereVorlageVisible
        {
            get { return isAndereVorlageVisible; }
            set
            {
                isAndereVorlageVisible = value;
                NotifyPropertyChanged("IsAndereVorlageVisible");
            }
        }

        /// <summary>
        /// Showing the dialog reads loeschItem, so loeschItem must be set before this is set to
        /// true.
        /// </summary>
        public bool IsDeleteDialogShown
        {
            get { return isDeleteDialogShown; }
            set
            {
                isDeleteDialogShown = value;
                if (isDeleteDialogShown)
                {
                    // Kurztext is shortened to at most 40 characters. A 50-character text becomes
                    // its first 37 characters plus "...", and a text of exactly 40 characters
                    // stays unchanged.
                    var artikeltext = loeschItem.Artikel.Kurztext.Length > 40 ? loeschItem.Artikel.Kurztext.Substring(0, 37) + "..." : loeschItem.Artikel.Kurztext;
                    // Line breaks are replaced after shortening, so they count toward the
                    // 40-character limit.
                    artikeltext = artikeltext.Replace(Environment.NewLine, " ").Trim();
                    LoeschfrageText = "Möchten Sie den Artikel\n\"" + artikeltext + "\"\nwirklich aus der Auswahl entfernen?";
                }
                NotifyPropertyChanged("IsDeleteDialogShown");
            }
        }
        public bool IsAuswahllisteShown
        {
            get { return isAuswahllisteShown; }
            set
            {
                isAuswahllisteShown = value;
                NotifyPropertyChanged("IsAuswahllisteShown");
            }
        }
        public bool IsFormelOverlayShown
        {
            get { return isFormelOverlayShown; }
            set
            {
                isFormelOverlayShown = value;
                if (isFormelOverlayShown)
                {
                    // Opening the formula overlay hides the selection list, so the two overlays
                    // never show at the same time.
                    IsAuswahllisteShown = false;
                }
                NotifyPropertyChanged("IsFormelOverlayShown");
            }
        }
        public string LoeschfrageText
        {
            get { return loeschfrageText; }
            set
            {
                loeschfrageText = value;
                NotifyPropertyChanged("LoeschfrageText");
            }
        }
        /// <summary>
        /// The getter rebuilds the text from Auswahl.Count on every read, for example "Gewählte
        /// Artikel (3)" for three entries, so a value passed to the setter is overwritten on the
        /// next read. It returns an empty string while Auswahl is null.
        /// </summary>
        public string Auswahltext
        {
            get
            {
                if (Auswahl == null)
                {
                    return "";
                }
                auswahltext = String.Format("Gewählte Artikel ({0})", Auswahl.Count);
                return auswahltext;
            }
            set { auswahltext = value; }
        }

        /// <summary>
        /// Formel and FormelErgebnis raise no change notification. FormelOverlay notifies Formel by
        /// hand, and FormelCommitted takes FormelErgebnis as the new quantity.
        /// </summary>
        public string Formel { get; set; }
        public double FormelErgebnis { get; set; }

        /// <summary>
        /// Die in der Liste gerade ausgewählte Position
        /// </summary>
        private VorlageLvItem currentItem { get; set; }

        /// <summary>
        /// Class for Properties used by all Menu-Items and VorlageViewModel. 
        /// </summary>
        public class VorlageLvItem
        {
            public MatArt Artikel { get; set; }
            public string Formel { get; set; }
            public double Menge { get; set; }
            public bool Aufgeklappt { get; set; }
            /// <summary>
            /// A row is tinted while it is expanded. This value is derived from Aufgeklappt, so
            /// callers report the item change after toggling Aufgeklappt.
            /// </summary>
            public Color Background
            {
                get
                {
                    if (Aufgeklappt)
                        return Color.FromHex("#faeffc");
                    else
                        return Color.White;
                }
            }
            public bool InAuswahl { get; set; }
            public bool Sichtbar { get; set; }
            /// <summary>
            /// Rows that are already in the selection show in bold. This value is derived from
            /// InAuswahl.
            /// </summary>
            public FontAttributes FontAttr
            {
                get
                {
                    if (InAuswahl)
                        return FontAttributes.Bold;
                    else
                        return FontAttributes.None;
                }
            }
        }
        #endregion

        /// <summary>
        /// Class for Properties used by all Auswahl-Items. 
        /// </summary>
        public class AuswahlItem
        {
            public MatArt Artikel { get; set; }
            public string Formel { get; set; }
            public double Menge { get; set; }

            /// <summary>
            /// Liefert die gegebene Menge gerundet auf 2 Nachkommastellen als String zurück.
            /// Rundet daher nicht ganz korrekt bzw. vermeidet die Überprüfung, ob Nachkommastellen vorhanden sind.
            /// </summary>
            /// <returns>String mit formatierten Zahlenwert auf 2 Nachkommastellen</returns>
            public string MengeFormatiert
            {
                // Always shows two decimals in the current culture, for example 2.5 becomes
                // "2.50", or "2,50" under German formatting.
                get { return string.Format("{0:0.00}", Menge); }
            }
        }

        #region Model
        /// <summary>
        /// Model of this Page.
        /// </summary>
        public VorlageModel VorlageModel { get; protected set; }
        #endregion

        public VorlageViewModel(VorlageModel vorlageModel) : base(vorlageModel)
        {
            VorlageModel = vorlageModel;
            // Other templates can only be chosen when the model belongs to a project with an id
            // greater than zero.
            IsAndereVorlageVisible = VorlageModel.ProjektId > 0;
            Auswahl = new ItemObservableCollection<AuswahlItem>();
            ToggleAuswahllisteCommand = new Command(() => { IsAuswahllisteShown = !IsAuswahllisteShown; });
            FormelOverlayCommand = new Command(FormelOverlay);
            FormelCommittedCommand = new Command(FormelCommitted);
            MengePlusCommand = new Command(MengePlus);
            MengeMinusCommand = new Command(MengeMinus);
            AuswahlUebernehmenCommand = new Command(AuswahlUebernehmen);
            InAuswahlUebernehmenCommand = new Command(InAuswahlUebernehmen);
            AllesAuswaehlenCommand = new Command(AllesAuswaehlen);
            AndereVorlageCommand = new Command(AndereVorlage);
            PosLoeschenCommand = new Command(PosLoeschen);
            PosLoeschenOverlayCommand = new Command(PosLoeschenOverlay);
            LvItemSelectedCommand = new Command(LvItemSelected);
        }

        /// <summary>
        /// loeschItem is stored before the dialog flag is set, because the flag's setter builds the
        /// confirmation text from it.
        /// </summary>
        private void PosLoeschenOverlay(object obj)
        {
            loeschItem = (AuswahlItem)obj;
            IsDeleteDialogShown = true;
        }

        private void PosLoeschen()
        {
            // Removes the confirmed entry and clears InAuswahl on every template row with the same
            // article, then closes the dialog.
            RemoveFromAuswahl(loeschItem);

            IsDeleteDialogShown = false;
        }
        /// <summary>
        /// zur aktuellen List alle Artikel in die Auswahl übernehmen
        /// </summary>
        private void AllesAuswaehlen()
        {
            // Only rows not yet in the selection are added, so running this twice creates no
            // duplicates. Each new entry copies the row's current Formel and Menge. Unlike
            // updateAuswahl, rows with a quantity of 0 are added as well.
            foreach (var item in VorlageModel.Vorlagematerialien)
            {
                if (!item.InAuswahl)
                {
                    Auswahl.Add(new AuswahlItem()
                    {
                        Artikel = item.Artikel,
                        Formel = item.Formel,
                        Menge = item.Menge
                    });
                    item.InAuswahl = true;
                    VorlageModel.Vorlagematerialien.ReportItemChange(item);
                }
            }
            NotifyPropertyChanged(nameof(Auswahl));
            NotifyPropertyChanged(nameof(Auswahltext));
        }
        /// <summary>
        /// Anzeigen anderer Vorlagen,/ zurzeit nur Projektvorlagen.
        /// </summary>
        private async void AndereVorlage()
        {
            // Without the feature flag for released documents, a message box is shown and no
            // picker opens.
            if (!CustomFeatures.ShowFreigegebeneDokumente.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung auf die Dokumente des Projektes zuzugreifen!";
                ShowMessageBox = true;
                return;
            }
            // The picker is limited to article documents of this project. The selection handler is
            // attached before the page is pushed so that a choice reaches
            // DokumenteModel_DokumentGewaehlt.
            var model = DokumenteModel.CreateDokumenteAuswahlModel(Model.PageTitle, "", "");
            var p = new DokumenteModel.DokumenteParameters() { ProjektLabelId = VorlageModel.ProjektId, NurArtikeldokumente = true };
            model.DokumentGewaehlt += DokumenteModel_DokumentGewaehlt;
            await UpdateModel(model, p, async () =>
            {
                await ModulePage.PushAsync(new DokumentePage(model, true));
                return true;
            });
        }

        private async void DokumenteModel_DokumentGewaehlt(object sender, DokumenteModel.DokumentGewaehltEventArgs e)
        {
            MatDokument vorlageDok;
            using (var dbContext = new SqliteDB())
            {
                // The project's stored template is the document with this project id, KdAuftragId
                // 0 and Quelle 2. The new document below gets the same three values, so the next
                // run finds it again.
                vorlageDok = dbContext.MatDokumente.FirstOrDefault(d => d.ProjektId == VorlageModel.ProjektId && d.KdAuftragId == 0 && d.Quelle == 2);
                IDictionary<string, string> posParameters = new Dictionary<string, string>();
                // The chosen document id is sent as "textzaehler", and processing continues only
                // when the request call returns an empty string.
                posParameters.Add("textzaehler", e.DokId.ToString());
                RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Materialvorlage, posParameters);
                if (await RequestHandler.Instance.SendRequestAndValidateResponse(true) == "")
                {
                    XmlNodeList xmlDoks = RequestHandler.Instance.ResponseXml.GetElementsByTagName("dokument");
                    // The local data is replaced only when the response holds exactly one dokument
                    // element. Otherwise the stored template stays as it was.
                    if (xmlDoks.Count == 1)
                    {
                        XmlElement xmlDok = (XmlElement)xmlDoks[0];
                        if (vorlageDok != null)
                        {
                            // The old positions are removed together with their document before
                            // the replacement is built.
                            var altePosListe = dbContext.MatArtikel.Where(a => a.DokId == vorlageDok.Id);
                            if (altePosListe.Count() > 0)
                            {
                                dbContext.RemoveRange(altePosListe);
                            }
                            dbContext.Remove(vorlageDok);
                        }
                        vorlageDok = new MatDokument();
                        vorlageDok.Quelle = 2;
                        vorlageDok.KdAuftragId = 0;
                        vorlageDok.ProjektId = VorlageModel.ProjektId;
                        vorlageDok.DokTyp = (DokumentTyp)Tools.Obj2Int(xmlDok["doktyp"].InnerText);
                        vorlageDok.ArtText = xmlDok["arttext"].InnerText;
                        vorlageDok.AdRgSw = xmlDok["adrgsw"].InnerText;
                        // The date is parsed with German culture rules, whatever culture the
                        // device uses.
                        vorlageDok.Datum = DateTime.Parse(xmlDok["datum"].InnerText, new CultureInfo("de-DE"));
                        vorlageDok.Bemerkung = xmlDok["bemerkung"].InnerText;
                        vorlageDok.Vorbemerkung = xmlDok["vorbem"].InnerText;
                        vorlageDok.LabelId = Tools.Obj2Int(xmlDok.GetAttribute("labelID"));
                        dbContext.MatDokumente.Add(vorlageDok);
                        // The document is saved before its positions are created, so each position
                        // can take vorlageDok.Id as its DokId.
                        await dbContext.SaveChangesAsync();

                        foreach (XmlElement pos in xmlDok.GetElementsByTagName("position"))
                        {
                            MatArt xmlDokpos = new MatArt();
                            xmlDokpos.DokId = vorlageDok.Id;
                            xmlDokpos.Reihenfolge = Tools.Obj2Int(pos.GetAttribute("r"));
                            xmlDokpos.Alternativ = Tools.Obj2Int(pos["alternativ"].InnerText);
                            xmlDokpos.Posnr = pos["pos"].InnerText;
                            xmlDokpos.Artikel1LabelId = Tools.Obj2Int(pos["artikel1lfdnr"].InnerText);
                            xmlDokpos.VorlageLabelId = vorlageDok.LabelId;
                            xmlDokpos.Kurztext = pos["kurztext"].InnerText;
                            xmlDokpos.Artnr = pos["artnr"].InnerText;
                            // Only artikelart may be missing, through the null-conditional access.
                            // The other child elements are read directly.
                            xmlDokpos.Artikelart = (Artikelart)Tools.Obj2Int(pos["artikelart"]?.InnerText);
                            // Only positions whose art is 1 get quantity, unit, catalogue, EAN and
                            // price values. Other positions keep their defaults for these fields.
                            if (Tools.Obj2Int(pos["art"].InnerText) == 1)
                            {
                                xmlDokpos.Menge = Tools.Obj2Dbl(pos["menge"].InnerText);
                                xmlDokpos.Lme = pos["lme"].InnerText;
                                xmlDokpos.Katnr = Tools.Obj2Int(pos["katnr"].InnerText);
                                xmlDokpos.Ean = pos["ean"].InnerText;
                                xmlDokpos.Einzelpreis = Tools.Obj2Dbl(pos["ep"].InnerText);
                                xmlDokpos.Preiseinheit = Tools.Obj2Dbl(pos["pe"].InnerText);
                                xmlDokpos.Gesamtpreis = Tools.Obj2Dbl(pos["gp"].InnerText);
                                // The purchase price is read only when the position's inner XML
                                // contains an ek element.
                                if (pos.InnerXml.Contains("<ek>"))
                                {
                                    xmlDokpos.EK = Tools.Obj2Dbl(pos["ek"].InnerText);
                                }
                            }
                            dbContext.MatArtikel.Add(xmlDokpos);
                        }
                        await dbContext.SaveChangesAsync();
                        // After both saves the template is reloaded from the project, so the list
                        // shows the new positions.
                        ReloadVorlage();
                    }
                }
            }
        }
        private async void ReloadVorlage()
        {
            // Reloads the model using only the project id. As an async void method, it does not
            // let the caller wait for it.
            VorlageModel.VorlageModelParameters p = new VorlageModel.VorlageModelParameters() { ProjektId = VorlageModel.ProjektId };
            await UpdateModel(p);
        }

        /// <summary>
        /// Position aus der Auswahl entfernen.
        /// </summary>
        /// <param name="item">zu entfernender Auswahlartikel</param>
        public void RemoveFromAuswahl(AuswahlItem item)
        {
            // Position aus der Auswahl-Liste entfernen
            Auswahl.Remove(item);

            // Position in der Vorlageliste als nicht ausgewählt markieren
            foreach (var v in VorlageModel.Vorlagematerialien.Where(v => v.Artikel.Id == item.Artikel.Id).ToList())
            {
                // Every template row with this article id is reset, not just one, and each change
                // is reported so its bold font is cleared.
                v.InAuswahl = false;
                VorlageModel.Vorlagematerialien.ReportItemChange(v);
            }

            // Anzeige aktualisieren
            NotifyPropertyChanged(nameof(Auswahl));
            NotifyPropertyChanged(nameof(Auswahltext));
        }

        /// <summary>
        /// Übergibt die Auswahl an das Model und schließt die Seite.
        /// </summary>
        private async void AuswahlUebernehmen()
        {
            // The model receives a snapshot list of the selection. The page is closed from inside
            // the update callback.
            VorlageModel.VorlageModelParameters vorlageParams = new VorlageModel.VorlageModelParameters() { Auswahl = Auswahl.ToList() };
            await UpdateModel(vorlageParams, async () =>
            {
                await ModulePage.PopAsync();
                return true;
            });
        }

        /// <summary>
        /// The tapped object only decides whether the overlay opens. The values come from
        /// currentItem, so a row must have been selected through LvItemSelected first.
        /// </summary>
        private void FormelOverlay(object obj)
        {
            // Entweder Mengenlabel oder Mengen-Entry im ViewCell tappen
            if (obj is VorlageLvItem)
            {
                // The overlay is prefilled with the stored formula, or with the quantity when no
                // formula exists. For example, a quantity of 3 with no formula shows "3".
                Formel = string.IsNullOrEmpty(currentItem.Formel) ? currentItem.Menge.ToString() : currentItem.Formel;
                NotifyPropertyChanged(nameof(Formel));
                IsFormelOverlayShown = true;
            }
        }

        private void FormelCommitted()
        {
            // The quantity always becomes FormelErgebnis. The formula text is kept only when it
            // contains one of + - * : ( ), so a plain entry like "5" sets the quantity and clears
            // the formula, while "2*3" is kept.
            currentItem.Menge = FormelErgebnis;
            if (String.IsNullOrEmpty(Formel))
            {
                currentItem.Formel = "";
            }
            else if (Formel.Contains("+") || Formel.Contains("-") || Formel.Contains("*") || Formel.Contains(":") || Formel.Contains("(") || Formel.Contains(")"))
            {
                currentItem.Formel = Formel;
            }
            else
            {
                currentItem.Formel = "";
            }
            IsFormelOverlayShown = false;
            // After the row is refreshed, the selection entry is added, updated or removed to
            // match the new quantity.
            VorlageModel.Vorlagematerialien.ReportItemChange(currentItem);
            updateAuswahl();
        }


        /// <summary>
        /// currentItem is set here before anything else. Any exception in the block is caught and
        /// ignored, and state stays as far as it got.
        /// </summary>
        public void LvItemSelected(object obj)
        {
            var vorlageLvItem = (VorlageLvItem)obj;

            try
            {
                // Nach Aufrufen des Overlays muss noch die Variable currentItem gefüllt werden, da sonst weitere
                // Funktionen wie MengePlus oder MengenMinus diesen verwenden würden.
                currentItem = vorlageLvItem;
                // Passenden Eintrag in der Auswahl suchen
                AuswahlItem item = sucheAuswahl(currentItem.Artikel.Id);
                if (item != null)
                {
                    // Alte Formel und Menge von Auswahl-Item wiederherstellen
                    currentItem.Formel = item.Formel;
                    // When the article is already selected, the row takes back the formula and
                    // quantity stored in the selection.
                    currentItem.Menge = item.Menge;
                }

                // Zuletzt aufgeklapptes Element wieder zuklappen
                if (lastAufgeklappt != null && !vorlageLvItem.Equals(lastAufgeklappt) &&
                    VorlageModel.Vorlagematerialien.Contains(lastAufgeklappt))
                {
                    // The previous row is collapsed only when it is another row that is still in
                    // the template list.
                    lastAufgeklappt.Aufgeklappt = false;
                    VorlageModel.Vorlagematerialien.ReportItemChange(lastAufgeklappt);
                }
                // Tapping the same row again toggles it closed, and in that case lastAufgeklappt
                // keeps pointing at it.
                vorlageLvItem.Aufgeklappt = !vorlageLvItem.Aufgeklappt;
                VorlageModel.Vorlagematerialien.ReportItemChange(vorlageLvItem);
                // lastAufgeklappt nur setzen, wenn der gerade ausgewählte Artikel aufgeklappt ist
                if (vorlageLvItem.Aufgeklappt)
                {
                    lastAufgeklappt = vorlageLvItem;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Update Auswahl
        /// </summary>
        private void updateAuswahl()
        {
            // There are three cases. If the article is not selected and its quantity is not zero,
            // an entry is added. If it is selected and the quantity is zero, the entry is removed.
            // Otherwise the entry takes the row's formula and quantity.
            AuswahlItem itemInAuswahl = sucheAuswahl(currentItem.Artikel.Id);
            if (itemInAuswahl == null)
            {
                if (currentItem.Menge != 0)
                {
                    // Falls nicht in Auswahl > einfügen
                    Auswahl.Add(new AuswahlItem
                    {
                        Artikel = currentItem.Artikel,
                        Formel = currentItem.Formel,
                        Menge = currentItem.Menge
                    });
                    currentItem.InAuswahl = true;
                    NotifyPropertyChanged(nameof(Auswahltext));
                    NotifyPropertyChanged(nameof(Auswahl));
                    VorlageModel.Vorlagematerialien.ReportItemChange(currentItem);
                }
            }
            else if (currentItem.Menge == 0)
            {
                // Menge == 0; falls in Auswahl > entfernen
                Auswahl.Remove(itemInAuswahl);
                currentItem.InAuswahl = false;
                NotifyPropertyChanged(nameof(Auswahltext));
                NotifyPropertyChanged(nameof(Auswahl));
                VorlageModel.Vorlagematerialien.ReportItemChange(currentItem);
            }
            else
            {// Falls in Auswahl > aktualisieren
                itemInAuswahl.Formel = currentItem.Formel;
                itemInAuswahl.Menge = currentItem.Menge;
                Auswahl.ReportItemChange(itemInAuswahl);
            }
        }

        private void MengePlus(object obj) //Mengenveränderung der Artikelliste Vorlage
        {
            // Entweder Mengenlabel oder Mengen-Entry im ViewCell tappen
            if (obj is VorlageLvItem)
            {
                // Raises currentItem's quantity by one, for example 2.5 becomes 3.5, and then
                // syncs the selection.
                currentItem.Menge++;
                VorlageModel.Vorlagematerialien.ReportItemChange(currentItem);
                updateAuswahl();
            }
        }

        private void InAuswahlUebernehmen(object obj)
        {
            // The passed row is collapsed, but updateAuswahl works on currentItem. If its quantity
            // is 0, nothing is added.
            if (obj is VorlageLvItem)
            {
                var vorlageLvItem = (VorlageLvItem)obj;
                vorlageLvItem.Aufgeklappt = false;
                if (!vorlageLvItem.InAuswahl)
                {
                    updateAuswahl();
                }
                VorlageModel.Vorlagematerialien.ReportItemChange(vorlageLvItem);
            }
        }

        private void MengeMinus(object obj)//Mengenveränderung der Artikelliste Vorlage
        {
            // Entweder Mengenlabel oder Mengen-Entry im ViewCell tappen
            if (obj is VorlageLvItem && currentItem.Menge >= 1)
            {
                currentItem.Menge--;
                VorlageModel.Vorlagematerialien.ReportItemChange(currentItem);
                updateAuswahl();
            }
        }

        private AuswahlItem sucheAuswahl(int id)
        {
            var items = Auswahl.Where(a => a.Artikel.Id == id).ToList();
            // Returns an entry only when exactly one entry has this article id. With no match or
            // several matches it returns null.
            return items.Count == 1 ? items[0] : null;
        }
    }
}
