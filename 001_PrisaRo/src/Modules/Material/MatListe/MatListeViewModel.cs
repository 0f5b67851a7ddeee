/*
 * Drives the material-list page. It holds the article rows of one material document through
 * MatListeModel and handles the commands that change quantities, formulas, expansion and deletion.
 * Articles can be added from a catalog selection, a template, a scan or the single-article editor,
 * and every article is written to SQLite when the page is left. The fields currentItem,
 * lastAufgeklappt and loeschItem carry the row the user is working on between taps. Each quantity
 * change goes through RechnenUndSpeichern and then refreshes the visibility of the
 * verbaut-wie-geplant button. On KDMat documents, a quantity that first rises above Sollmenge can
 * be split into an extra surplus line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.Material.DalveliaKatalog;
using PrisaRo.Modules.Material.Vorlage;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;

namespace PrisaRo.Modules.Material
{
    /// <summary>
    /// Implements the catalog selection delegate, so the catalog page pushed by ShowDalvelia hands
    /// its selection back through OnArtikelAusgewaehlt.
    /// </summary>
    public class MatListeViewModel : ModulePageViewModel, IDalveliaAuswahlDelegate
    {
        #region Commands
        public ICommand ShowDalveliaCommand { get; set; }  // the icon on top right of page
        public ICommand SonderartikelErfassenCommand { get; set; }  // the icon on top right of page
        public ICommand FilternCommand { get; set; }  // the icon on top right of page
        public ICommand ScanCommand { get; set; }  // the icon on top right of page
        public ICommand ShowVorlageCommand { get; set; }  // the icon on top right of page
        public ICommand VerbautWieGeplantCommand { get; set; }  // the icon on bottom left of page
        public ICommand FertigCommand { get; set; }  // the icon on bottom right of page
        public ICommand FormelOverlayCommand { get; protected set; }
        public ICommand FormelCommittedCommand { get; protected set; }
        public ICommand MengePlusCommand { get; protected set; }
        public ICommand MengeMinusCommand { get; protected set; }
        public ICommand PosSelectedCommand { get; protected set; }
        public ICommand EditPosCommand { get; protected set; }
        public ICommand PosLoeschenCommand { get; protected set; }
        public ICommand PosLoeschenOverlayCommand { get; protected set; }
        public MatListeModel MatListeModel { get; protected set; }
        #endregion

        #region Konstruktoren
        /// <summary>
        /// Wires every command to its private handler and looks up the Lagerprojekt of the
        /// document's MonteurId, which the surplus check later needs.
        /// </summary>
        public MatListeViewModel(MatListeModel matListeModel) : base(matListeModel)
        {
            MatListeModel = matListeModel;
            ShowDalveliaCommand = new Command(ShowDalvelia);
            SonderartikelErfassenCommand = new Command(SonderartikelErfassen);
            // The filter command only opens the text overlay; the filtering of rows is not done in
            // this class.
            FilternCommand = new Command(() => { IsTextOverlayShown = true; });
            ScanCommand = new Command(ArtikelScannen);
            FertigCommand = new Command(Fertig);
            VerbautWieGeplantCommand = new Command(VerbautWieGeplant);
            ShowVorlageCommand = new Command(ShowVorlage);
            PosSelectedCommand = new Command(PosSelected);
            FormelOverlayCommand = new Command(FormelOverlay);
            FormelCommittedCommand = new Command(FormelCommitted);
            MengePlusCommand = new Command(MengePlus);
            MengeMinusCommand = new Command(MengeMinus);
            EditPosCommand = new Command(EditPos);
            PosLoeschenCommand = new Command(PosLoeschen);
            PosLoeschenOverlayCommand = new Command(PosLoeschenOverlay);
            // Replaces the base back command so that leaving the page saves all articles first and
            // then raises OnBackClicked.
            NavigateBackCommand = new Command(MaterialListeNavigateBack);

            // A MonteurId of 0 skips the lookup, so Lagerprojekt stays null;
            // IsUeberschussPopupNeeded treats null and empty alike and then never offers the
            // surplus popup.
            if (MatListeModel.MaterialDokument.MonteurId != 0)
            {
                var personalItem = Personal.GetPersonalByLabelId(MatListeModel.MaterialDokument.MonteurId);
                if (personalItem != null)
                {
                    // A null Lagerprojekt from the personal record is stored as an empty string.
                    Lagerprojekt = personalItem.Lagerprojekt ?? "";
                }
            }

            // Sets the initial button visibility from the quantities loaded with the model.
            MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
        }
        #endregion

        #region Properties
        public MatDokument MaterialDokument => MatListeModel.MaterialDokument;
        public ItemObservableCollection<MatListeModel.MatlisteItem> MatArtikelListe => MatListeModel.MatArtikelListe;
        /// <summary>
        /// Holds the one row that is currently expanded, so PosSelected can collapse it when a
        /// different row is opened; it is null when nothing is expanded.
        /// </summary>
        public MatListeModel.MatlisteItem lastAufgeklappt;  // last expanded item
        /// <summary>
        /// Set by PosSelected and kept even after that row collapses again. MengePlus, MengeMinus,
        /// FormelOverlay, FormelCommitted and EditPos act on this row rather than on the command
        /// parameter, so a row must have been selected first. It is cleared by Einklappen and by
        /// removal of that row.
        /// </summary>
        private MatListeModel.MatlisteItem currentItem { get; set; }  // selected Artikel from MatArtikelListe

        /// <summary>
        /// Surplus lines are offered only for documents of this type.
        /// </summary>
        public bool IsKdMat => MatListeModel.MaterialDokument.DokTyp == DokumentTyp.KDMat;

        public event Action OnFertigClicked;
        public event Action OnBackClicked;

        /// <summary>
        /// Empty or null means the surplus popup is never shown.
        /// </summary>
        private string Lagerprojekt { get; set; }
        #endregion



        #region EINGABE-FELDER
        // Müssen alle im selben Viewmodel (weil im selben Tag und selben Binding abspeicher-/ausleesbar) sein
        private string filter;
        /// <summary>
        /// The setter raises no change notification, so bound views pick up a new value only when
        /// the binding writes it.
        /// </summary>
        public string Filter
        {
            get { return filter; }
            set { filter = value; }
        }

        private string loeschfrageText;
        /// <summary>
        /// Filled by the IsDeleteDialogShown setter with the shortened text of the row to delete.
        /// </summary>
        public string LoeschfrageText
        {
            get { return loeschfrageText; }
            set { loeschfrageText = value; NotifyPropertyChanged(nameof(LoeschfrageText)); }
        }

        /// <summary>
        /// Text shown in the formula overlay. FormelErgebnis is expected to hold the computed
        /// quantity when FormelCommitted runs, because that method reads only this value.
        /// </summary>
        public string Formel { get; set; }
        public double FormelErgebnis { get; set; }
        #endregion



        #region Commands: MengePlus, MengeMinus, ChangeAmount, IsUeberschussPopupNeeded, ShowUeberschussPopup, RechnenUndSpeichern
        // public command handler methods
        private void MengePlus(object obj)
        {
            // Example with Sollmenge 5 on a KDMat document: 4 to 5 is applied directly. 5 to 6
            // opens the surplus popup. Choosing No runs the cancel action and writes 6 to the row.
            // Choosing Yes keeps 5 on the row and adds a surplus line of 1.
            if (obj is MatListeModel.MatlisteItem materialListItem)
            {
                var oldAmount = materialListItem.Artikel.Menge;
                var newAmount = oldAmount + 1;
                if (!IsUeberschussPopupNeeded(materialListItem.Artikel, oldAmount, newAmount))
                    ChangeAmount(currentItem.Artikel, newAmount);
                else
                    ShowUeberschussPopup(materialListItem, newAmount, () => ChangeAmount(currentItem.Artikel, newAmount));
            }
        }

        /// <summary>
        /// Lowers the selected row by one. The guard keeps the quantity at or above zero: 1 becomes
        /// 0, while 0 or 0.5 stay unchanged. No surplus check is needed when a quantity goes down.
        /// </summary>
        private void MengeMinus(object obj)
        {
            if (obj is MatListeModel.MatlisteItem)
            {
                if (currentItem.Artikel.Menge >= 1)
                {
                    currentItem.Artikel.Menge--;
                    RechnenUndSpeichern(currentItem.Artikel);
                    MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
                }
            }
        }

        // private methods
        private void ChangeAmount(MatArt artikel, double newAmount)
        {
            // The order matters. Total price and save come first, and the button visibility comes
            // last because it depends on the updated quantities.
            artikel.Menge = newAmount;
            RechnenUndSpeichern(artikel);
            MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
        }

        /// <summary>
        /// Returns true only when every check passes, which happens once, as the quantity first
        /// crosses Sollmenge. With Sollmenge 5, old 5 to new 6 gives true. Old 6 to new 7 gives
        /// false because the crossing has already happened. Old 3 to new 5 gives false because 5
        /// does not exceed the plan.
        /// </summary>
        private bool IsUeberschussPopupNeeded(MatArt artikel, double oldAmount, double newAmount)
        {
            if (!IsKdMat) return false; // not a KD-Mat
            if (artikel.Lagerkennzeichen == 0) return false; // not an original article, but an "Ueberschuss"
            if (string.IsNullOrEmpty(Lagerprojekt)) return false; // person has no Lagerprojekt
            if (artikel.Sollmenge == 0) return false; // no sollmenge means no need for shifting amounts to a new line
            if (oldAmount > artikel.Sollmenge) return false; // amount has already exceeded sollmenge and the shifting popup has been shown already
            if (newAmount <= artikel.Sollmenge) return false; // amount doesn't exceed sollmenge yet
            // A surplus line is matched by Lagerkennzeichen 0 together with the same Artnr and
            // Katnr, so no second surplus line is offered for the same article.
            if (MatArtikelListe.FirstOrDefault(i => i.Artikel.Lagerkennzeichen == 0 && i.Artikel.Artnr == artikel.Artnr && i.Artikel.Katnr == artikel.Katnr) != null) return false; // there is already an ueberschuss-artikel

            return true;
        }

        /// <summary>
        /// Picks between two variants based on a server version check. The newer variant inserts
        /// the surplus line directly below the original and renumbers the lines that follow. The
        /// older variant appends it at the end.
        /// </summary>
        private void ShowUeberschussPopup(MatListeModel.MatlisteItem materialListItem, double newAmount, Action cancelAction)
        {
            if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 98, new DateTime(2023, 3, 29)))
            {
                ShowUeberschussPopupNewSolrira(materialListItem, newAmount, cancelAction);
            }
            else
            {
                ShowUeberschussPopupOldSolrira(materialListItem, newAmount, cancelAction);
            }
        }

        private void ShowUeberschussPopupNewSolrira(MatListeModel.MatlisteItem materialListItem, double newAmount, Action cancelAction)
        {
            var artikel = materialListItem.Artikel;
            // The surplus is the amount above plan. Sollmenge 5 and newAmount 7 give zusatz 2; the
            // original row is set back to 5 and a new line takes 2.
            var zusatz = newAmount - artikel.Sollmenge;
            var message =
                $"Die verbrauchte Artikelmenge ({newAmount}) ist höher als geplant ({artikel.Sollmenge}). Stammt die zusätzliche Menge ({zusatz}) aus dem Autolager?";

            Popup.Show(message, "Lager", false, "Ja", null,
                       confirmAction: () =>
                       {
                           using var dbContext = new SqliteDB();
                           // The new line takes the position right after the original, so lines at
                           // that position and beyond may have to move down by one.
                           var positionsnr = artikel.Reihenfolge + 1;

                           // Collects lines of this document whose Reihenfolge is at or after the
                           // free slot.
                           var nachfolgendeArtikel = MatArtikelListe
                               .Where(a => a.Artikel.DokId == MatListeModel.MaterialDokument.Id && a.Artikel.Reihenfolge >= positionsnr)
                               .ToList();

                           if (nachfolgendeArtikel.Count > 0)
                           {
                               for (int i = 0; i < nachfolgendeArtikel.Count; i++)
                               {
                                   var nachfolgenderArtikelItem = nachfolgendeArtikel[i];
                                   if (nachfolgenderArtikelItem.Artikel.Reihenfolge != positionsnr + i)
                                   {
                                       break;
                                   }

                                   // Attaching makes the context track the article, so the
                                   // incremented Reihenfolge is written by the SaveChanges call
                                   // below.
                                   dbContext.MatArtikel.Attach(nachfolgenderArtikelItem.Artikel);
                                   nachfolgenderArtikelItem.Artikel.Reihenfolge++;
                               }
                           }

                           // Copies the original article's data. Lagerkennzeichen 0 marks the line
                           // as surplus, which is exactly what IsUeberschussPopupNeeded uses to
                           // skip surplus lines and to detect an existing one. Posnr gets an "A"
                           // suffix.
                           var ueberschussArtikel = new MatArt
                           {
                               Alternativ = artikel.Alternativ,
                               Artikelart = artikel.Artikelart,
                               Artnr = artikel.Artnr,
                               DokId = artikel.DokId,
                               Ean = artikel.Ean,
                               Einzelpreis = artikel.Einzelpreis,
                               EK = artikel.EK,
                               Formel = "",
                               Gesamtpreis = zusatz * artikel.Einzelpreis,
                               Katnr = artikel.Katnr,
                               Kurztext = artikel.Kurztext,
                               Lagerkennzeichen = 0,
                               Lme = artikel.Lme,
                               Menge = zusatz,
                               Posnr = artikel.Posnr + "A",
                               Preiseinheit = artikel.Preiseinheit,
                               Reihenfolge = positionsnr,
                               Setkopftext = artikel.Setkopftext
                           };

                           // Resets the original to its planned quantity and saves it through
                           // RechnenUndSpeichern before the new line is stored.
                           ChangeAmount(artikel, artikel.Sollmenge);

                           dbContext.MatArtikel.Add(ueberschussArtikel);
                           // A single save writes both the shifted followers and the new surplus
                           // line.
                           dbContext.SaveChanges();

                           var matlisteItem = new MatListeModel.MatlisteItem { Artikel = ueberschussArtikel };
                           // Places the new row directly below the original in the visible list,
                           // or at the end if the original is no longer in the list.
                           var index = MatArtikelListe.IndexOf(materialListItem);
                           if (index > -1)
                           {
                               MatArtikelListe.Insert(index + 1, matlisteItem);
                           }
                           else
                           {
                               MatArtikelListe.Add(matlisteItem);
                           }

                           // Selecting the new row makes it currentItem, expands it and collapses
                           // the row that was expanded before.
                           PosSelected(matlisteItem);

                           MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
                       }, "Nein", cancelAction);
        }

        private void ShowUeberschussPopupOldSolrira(MatListeModel.MatlisteItem materialListItem, double newAmount, Action cancelAction)
        {
            var artikel = materialListItem.Artikel;
            var zusatz = newAmount - artikel.Sollmenge;
            var message =
                $"Die verbrauchte Artikelmenge ({newAmount}) ist höher als geplant ({artikel.Sollmenge}). Stammt die zusätzliche Menge ({zusatz}) aus dem Autolager?";
            
            Popup.Show(message, "Lager", false, "Ja", null,
                       confirmAction: () =>
                       {
                           // Older variant: no renumbering takes place, and the surplus line gets
                           // a Reihenfolge one past the highest in the list. It is appended at the
                           // end of the visible list.
                           using (var dbContext = new SqliteDB())
                           {
                               var ueberschussArtikel = new MatArt
                               {
                                   Alternativ = artikel.Alternativ,
                                   Artikelart = artikel.Artikelart,
                                   Artnr = artikel.Artnr,
                                   DokId = artikel.DokId,
                                   Ean = artikel.Ean,
                                   Einzelpreis = artikel.Einzelpreis,
                                   EK = artikel.EK,
                                   Formel = "",
                                   Gesamtpreis = zusatz * artikel.Einzelpreis,
                                   Katnr = artikel.Katnr,
                                   Kurztext = artikel.Kurztext,
                                   Lagerkennzeichen = 0,
                                   Lme = artikel.Lme,
                                   Menge = zusatz,
                                   Posnr = artikel.Posnr + "A",
                                   Preiseinheit = artikel.Preiseinheit,
                                   Setkopftext = artikel.Setkopftext,
                                   Reihenfolge = MatArtikelListe.Max(a => a.Artikel.Reihenfolge) + 1
                               };

                               ChangeAmount(artikel, artikel.Sollmenge);

                               dbContext.MatArtikel.Add(ueberschussArtikel);
                               dbContext.SaveChanges();

                               var matlisteItem = new MatListeModel.MatlisteItem { Artikel = ueberschussArtikel };
                               MatArtikelListe.Add(matlisteItem);
                               PosSelected(matlisteItem);

                               MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
                           }
                       }, "Nein", cancelAction);
        }

        /// <summary>
        /// A Preiseinheit of 0 is written back as 1 so the division cannot fail. Example:
        /// Einzelpreis 12, Preiseinheit 100 and Menge 50 give Gesamtpreis 12 / 100 * 50 = 6.
        /// </summary>
        private void RechnenUndSpeichern(MatArt m)
        {
            m.Preiseinheit = (m.Preiseinheit == 0) ? 1 : m.Preiseinheit;
            m.Gesamtpreis = (m.Einzelpreis / m.Preiseinheit) * m.Menge;
            m.SaveToDb();
        }
        #endregion



        #region ARTIKEL EINKLAPPEN/BEARBEITEN
        // einklappen (der aufgeklappte Artikel darf nach einer dynamischen Ausführung zuvor nicht gleich auf false gesetzt werden.)
        // Es sind nämlich die Artikel nach einer nicht-per-Button dynamischen Aktion aufgeklappt, noch bevor eines anderes gerade aufklappende wieder einklappt.
        //  -> schaut am ersten unteren Bild von scroll.jpeg.
        // Daher ist es nötig zu schauen, ob eine Position mittels Button eingeklappt(currentItem) werden soll oder, ob ein anderer dynamisch aufgeklappt wird.
        // Das Zuturdeben von currentItem muss vor einer irgendwelche List-Aenderung stattfinden.
        // Danach hat die Aktion ihre Geltung.

        private void EditPos(object obj)
        {
            if (obj is MatListeModel.MatlisteItem materialListItem)
            {
                StartArtikelBearbeitung(currentItem.Artikel);
            }
        }
        #endregion



        #region EINGABE-OVERLAYS (IsFormelOverlayShown, IsTextOverlayShown)
        private bool isFormelOverlayShown;
        /// <summary>
        /// Visibility of the formula input overlay, opened by FormelOverlay and closed by
        /// FormelCommitted.
        /// </summary>
        public bool IsFormelOverlayShown
        {
            get { return isFormelOverlayShown; }
            set { isFormelOverlayShown = value; NotifyPropertyChanged(nameof(IsFormelOverlayShown)); }
        }

        private bool isDeleteDialogShown;
        /// <summary>
        /// loeschItem must be set before this becomes true, which PosLoeschenOverlay does. Texts
        /// over 40 characters are cut to 37 plus "...", giving 40. For example, a 50-character
        /// Kurztext becomes its first 37 characters followed by "...". Line breaks are then
        /// replaced by spaces.
        /// </summary>
        public bool IsDeleteDialogShown
        {
            get { return isDeleteDialogShown; }
            set
            {
                isDeleteDialogShown = value;
                if (isDeleteDialogShown == true)
                {
                    var kurztext = loeschItem.Artikel.Kurztext.Length > 40 ? loeschItem.Artikel.Kurztext.Substring(0, 37) + "..." : loeschItem.Artikel.Kurztext;
                    kurztext = kurztext.Replace(Environment.NewLine, " ").Trim();
                    LoeschfrageText = "Möchten Sie die Position\n\"" + kurztext + "\"\nwirklich löschen?";
                }
                NotifyPropertyChanged(nameof(IsDeleteDialogShown));
            }
        }

        /// <summary>
        /// Prefills the overlay with the stored formula of the selected row. If no formula is
        /// stored, the current quantity is shown as text so the user can edit it.
        /// </summary>
        private void FormelOverlay(object obj)
        {
            if (obj is MatListeModel.MatlisteItem materialListItem)
            {
                Formel = String.IsNullOrEmpty(currentItem.Artikel.Formel) ? currentItem.Artikel.Menge.ToString() : currentItem.Artikel.Formel;
                NotifyPropertyChanged(nameof(Formel));
                IsFormelOverlayShown = true;
            }
        }

        /// <summary>
        /// Applies FormelErgebnis as the new quantity, saves it, and then decides whether to keep
        /// the formula text. The formula is assigned after RechnenUndSpeichern has already saved
        /// the article; SaveDocument updates every listed article when the page is left.
        /// </summary>
        private void FormelCommitted()
        {
            currentItem.Artikel.Menge = FormelErgebnis;
            RechnenUndSpeichern(currentItem.Artikel);

            if (String.IsNullOrEmpty(Formel))  // wenn Feld leer
                currentItem.Artikel.Formel = "";
            else  // Matops in Formel und Feld nicht leer
            {
                // Only input containing an operator or a parenthesis counts as a formula, and ":"
                // is treated as an operator. Input such as "12" stores no formula, so the next
                // overlay shows the quantity instead.
                if (Formel.Contains("+") || Formel.Contains("-") || Formel.Contains("*") || Formel.Contains(":") || Formel.Contains("(") || Formel.Contains(")"))
                    currentItem.Artikel.Formel = Formel; // nur in die DB speichern, wenn es eine Formel ist
                else // wenn das Formelfeld nur eine Zahl enthält (ohne Matops), speichert es nix
                    currentItem.Artikel.Formel = "";
            }
            IsFormelOverlayShown = false;
        }

        private bool isTextOverlayShown;
        /// <summary>
        /// Opened by FilternCommand.
        /// </summary>
        public bool IsTextOverlayShown
        {
            get => isTextOverlayShown;
            set { isTextOverlayShown = value; NotifyPropertyChanged(nameof(IsTextOverlayShown)); }
        }
        #endregion



        #region TOP-ToolBar
        /// <summary>
        /// The template button is offered only when KdAuftragId is 0.
        /// </summary>
        public bool VorlageVisible => MatListeModel.MaterialDokument.KdAuftragId == 0;
        #endregion



        #region BOTTOM-ToolBar
        // HIER WERDEN NUR DIE NAECHSTEN SEITEN (NAEMLICH MATERIAL-, ODER UEBERSICHT-SEITE) ANGESTOßEN.
        // DIESE ERSTELLEN ES SELBST. (DELEGIERT ALSO VON MANAGER)

        private async void MaterialListeNavigateBack()
        {
            // Saves before popping, so whatever handles OnBackClicked runs after the articles are
            // written and the page is gone.
            SaveDocument();

            await ModulePage.PopAsync(true);
            OnBackClicked?.Invoke();
        }

        /// <summary>
        /// Same sequence as going back, but raises OnFertigClicked. The handlers run only after the
        /// pop has completed.
        /// </summary>
        private async void Fertig()
        {
            SaveDocument();

            await ModulePage.PopAsync(true);
            OnFertigClicked?.Invoke();
        }

        /// <summary>
        /// Marks every listed article as updated in a new context and writes all of them in one
        /// SaveChanges call. An empty list writes nothing.
        /// </summary>
        private void SaveDocument()
        {
            using var dbContext = new SqliteDB();
            foreach (var mlItem in MatArtikelListe)
            {
                dbContext.Update(mlItem.Artikel);
            }
            dbContext.SaveChanges();
        }
        #endregion



        #region BUTTONS IN POSITION
        /// <summary>
        /// Collapses currentItem if there is one, otherwise the last expanded row. It then clears
        /// both fields, so the next PosSelected starts with nothing expanded. Unlike PosSelected,
        /// it raises no item-change report.
        /// </summary>
        private void Einklappen()
        {
            if (currentItem != null)
            {
                currentItem.Aufgeklappt = false;
            }
            else
            {
                if (lastAufgeklappt != null)
                    lastAufgeklappt.Aufgeklappt = false;
            }

            currentItem = null;
            lastAufgeklappt = null;
        }

        /// <summary>
        /// Tapping the same row toggles it. Tapping a different row expands it and collapses the
        /// previous one. Example: with A expanded, tapping B sets B open, closes and reports A, and
        /// makes B the last expanded row. Tapping B again closes it and clears lastAufgeklappt,
        /// while currentItem stays B.
        /// </summary>
        private void PosSelected(object obj)
        {
            var selectedPosItem = (MatListeModel.MatlisteItem)obj;
            currentItem = selectedPosItem;
            currentItem.Aufgeklappt = !currentItem.Aufgeklappt;

            if (lastAufgeklappt != currentItem && lastAufgeklappt != null)
            {
                lastAufgeklappt.Aufgeklappt = false;
                MatArtikelListe.ReportItemChange(lastAufgeklappt);
            }

            lastAufgeklappt = currentItem.Aufgeklappt ? currentItem : null;

            // Reports the change so the bound list redraws the row with its new expanded state.
            MatArtikelListe.ReportItemChange(currentItem);
        }

        private void PosLoeschenOverlay(object obj)
        {
            // The row is stored before the dialog flag is set, because the IsDeleteDialogShown
            // setter reads loeschItem to build the question.
            if (obj is MatListeModel.MatlisteItem materialListItem)
            {
                loeschItem = (MatListeModel.MatlisteItem)obj;
                IsDeleteDialogShown = true;
            }
        }

        /// <summary>
        /// Drops references to the row first, so no handler acts on a removed item. Then it removes
        /// the row from the list and the article from the database. The method is async void, so
        /// callers continue before the delete has been saved.
        /// </summary>
        public async void RemoveFromAuswahl(MatListeModel.MatlisteItem item)
        {
            if (lastAufgeklappt == item)
            {
                // Einklappen would also collapse and clear currentItem, even when the current row
                // is a different one from the row being deleted.
                lastAufgeklappt = null; // nicht auf "Einklappen()" tauschen!
            }
            if (currentItem == item)
            {
                currentItem = null;
            }
            MatArtikelListe.Remove(item);

            using var dbContext = new SqliteDB();
            dbContext.MatArtikel.Remove(item.Artikel);
            await dbContext.SaveChangesAsync();

            MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
        }

        private MatListeModel.MatlisteItem loeschItem;
        /// <summary>
        /// Starts the removal and closes the dialog right away, without waiting for the database
        /// delete to finish.
        /// </summary>
        private void PosLoeschen()
        {
            RemoveFromAuswahl(loeschItem);
            IsDeleteDialogShown = false;
        }
        #endregion



        #region SONDERARTIKEL ERFASSEN
        /// <summary>
        /// Opens the article editor with no article, which creates a new entry. The result comes
        /// back through MatModel_ArtikelEditiert with NeuerArtikel set.
        /// </summary>
        private async void SonderartikelErfassen()
        {
            MaterialModel materialModel = MaterialModel.CreateMaterialModel(Model.PageTitle, (MatArt)null, MaterialDokument.Id, MaterialDokument.DokTyp);
            materialModel.ArtikelEditiert += MatModel_ArtikelEditiert;
            await ModulePage.PushAsync(new MaterialPage(materialModel), true);
        }
        #endregion



        #region ARTIKEL HINZUFUEGEN VON DALVELIA-KATALOG (MEHRFACHAUSWAHL) ODER VON VORLAGE
        /// <summary>
        /// The catalog page receives this view model as its delegate and returns its selection
        /// through OnArtikelAusgewaehlt.
        /// </summary>
        private async void ShowDalvelia()
        {
            var dalveliaModel = new DalveliaModel(Model.PageTitle) { DalveliaAuswahlDelegate = this };
            await ModulePage.PushAsync(new DalveliaPage(dalveliaModel), true);
        }

        /// <summary>
        /// Subscribes to the template selection before the page is pushed. It refreshes the
        /// template data from the server behind a loading overlay and shows any error message. It
        /// still opens the page with whatever UpdateVorlageFromDb loads from the local database.
        /// </summary>
        private async void ShowVorlage()
        {
            var vorlageModel = new VorlageModel(Model.PageTitle);
            vorlageModel.VorlageAuswahlUebernehmen += VorlageModel_VorlageAuswahlUebernehmen;

            var overlay = new LoadingOverlay("", "Vorlage wird geladen");
            await overlay.Show();

            var errorMessage = await MatDokument.UpdateTemplateDocumentFromSolrira(MaterialDokument.KdAuftragId,
                                                                                    MaterialDokument.ProjektId);

            await overlay.FadeOutAndPop();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Popup.Show(errorMessage, title: "", false, "Ok", null);
            }

            vorlageModel.UpdateVorlageFromDb(MaterialDokument.KdAuftragId, MaterialDokument.ProjektId);

            await ModulePage.PushAsync(new VorlagePage(vorlageModel), true);
        }

        private void VorlageModel_VorlageAuswahlUebernehmen(object sender, VorlageModel.VorlageAuswahlEventArgs e)
        {
            ArtikelHinzufuegen(e.Auswahl);
        }

        /// <summary>
        /// Both overloads wrap the selection in MatListeModel parameters and hand it to the base
        /// UpdateModel. This overload also serves the scanner and the catalog delegate.
        /// </summary>
        private async void ArtikelHinzufuegen(List<DalveliaViewModel.AuswahlItem> neu)
        {
            MatListeModel.MatListeParameters parameters = new()
            {
                Hinzufuegen = neu
            };

            await UpdateModel(parameters);
        }

        private async void ArtikelHinzufuegen(List<VorlageViewModel.AuswahlItem> neu)
        {
            MatListeModel.MatListeParameters parameters = new()
            {
                VorlageMaterialHinzufuegen = neu
            };

            await UpdateModel(parameters);
        }
        #endregion



        #region VERBAUT WIE GEPLANT ...
        /// <summary>
        /// Asks for confirmation only when some row already has a non-zero quantity that differs
        /// from its plan. With Sollmenge 5, Menge 0 is overwritten without a question, while Menge
        /// 3 triggers the prompt. Rows already equal to the plan do not count.
        /// </summary>
        private void VerbautWieGeplant()
        {
            var items = MatArtikelListe.Where(i => i.Artikel.Sollmenge > 0 && i.Artikel.Menge > 0 && i.Artikel.Menge != i.Artikel.Sollmenge);

            if (items.Any())
            {
                Popup.Show("Wollen Sie die geplanten Mengen übernehmen? Bereits erfasste Mengen werden überschrieben.", "Geplante Mengen übernehmen", false, "Ja", confirmAction: () => { GeplanteMengenUebernehmen(); }, cancelText: "Nein");
            }
            else
            {
                GeplanteMengenUebernehmen();
            }
        }

        /// <summary>
        /// Rows without a plan keep their quantities. Planned rows take Sollmenge, and their
        /// formula is cleared because it no longer produces that quantity. Each row is recalculated
        /// and saved.
        /// </summary>
        private void GeplanteMengenUebernehmen()
        {
            foreach (var item in MatArtikelListe)
            {
                if (item.Artikel.Sollmenge > 0)
                {
                    item.Artikel.Menge = item.Artikel.Sollmenge;
                    item.Artikel.Formel = "";
                    RechnenUndSpeichern(item.Artikel);
                }
            }

            // Notifies the whole collection so the bound list refreshes the changed quantities.
            NotifyPropertyChanged(nameof(MatArtikelListe));
            MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
        }
        #endregion



        #region ARTIKEL-BEARBEITUNG
        /// <summary>
        /// Opens the editor for an existing article; edits come back through
        /// MatModel_ArtikelEditiert.
        /// </summary>
        public async void StartArtikelBearbeitung(MatArt artikel)
        {
            MaterialModel materialModel = MaterialModel.CreateMaterialModel(Model.PageTitle, artikel, MaterialDokument.Id, MaterialDokument.DokTyp);
            materialModel.ArtikelEditiert += MatModel_ArtikelEditiert;
            await ModulePage.PushAsync(new MaterialPage(materialModel), true);
        }

        /// <summary>
        /// Opens the editor with an article number. The scanner uses this with the scanned text
        /// when no article was found.
        /// </summary>
        public async void StartArtikelBearbeitung(string artikelnr)
        {
            MaterialModel materialModel = MaterialModel.CreateMaterialModel(Model.PageTitle, artikelnr, MaterialDokument.Id, MaterialDokument.DokTyp);
            materialModel.ArtikelEditiert += MatModel_ArtikelEditiert;
            await ModulePage.PushAsync(new MaterialPage(materialModel), true);
        }

        /// <summary>
        /// A new article collapses any expanded row and is appended to the list. An edited article
        /// replaces the row's article with the same Id. The surplus check then runs with the
        /// quantity from before the edit. Choosing No only refreshes the button visibility, which
        /// leaves the edited quantity on the one line. An Id that is not in the list is ignored.
        /// </summary>
        private void MatModel_ArtikelEditiert(object sender, MaterialModel.ArtikelEditiertEventArgs e)
        {
            if (e.NeuerArtikel)
            {
                Einklappen();
                MatArtikelListe.Add(new MatListeModel.MatlisteItem { Artikel = e.MatArt });
            }
            else
            {
                var listItem = MatArtikelListe.FirstOrDefault(m => m.Artikel.Id == e.MatArt.Id);
                if (listItem != null)
                {
                    var oldAmount = e.OldAmount;
                    var newAmount = e.MatArt.Menge;
                    listItem.Artikel = e.MatArt;
                    if (!IsUeberschussPopupNeeded(listItem.Artikel, oldAmount, newAmount))
                        MatListeModel.UpdateIsVerbautWieGeplantButtonVisible();
                    else
                        ShowUeberschussPopup(listItem, newAmount, () => MatListeModel.UpdateIsVerbautWieGeplantButtonVisible());
                }
            }
        }
        #endregion



        #region SCANNEN
        /// <summary>
        /// Looks for the scanned code in three steps. First it checks the local catalog by Artnr or
        /// EAN, ignoring case. Next, for dotted codes, it checks by catalog and article number.
        /// Last, it asks the server. A found article is added with quantity 1; otherwise the editor
        /// opens with the scanned text.
        /// </summary>
        private async void ArtikelScannen()
        {
            Scanner scanner = new Scanner();
            ScanResult result = await scanner.ScanAsync("Richten Sie die Kamera auf den QR- oder Barcode");

            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                Popup.Show(result.ErrorMessage, title: "", false, "Ok", null);
                return;
            }
            var scannedText = result.Code;

            if (!string.IsNullOrEmpty(scannedText))
            {
                // The text is narrowed with Tools.TextBetween using the "QR:" and "KatNr:" markers
                // and then trimmed before any lookup.
                scannedText = Tools.TextBetween(scannedText, "QR:", "KatNr:").Trim();

                using var dbContext = new SqliteDB();
                var art = dbContext.DalveliaArtikel.FirstOrDefault(a => a.Artnr.ToLower() == scannedText.ToLower() || a.Ean.ToLower() == scannedText.ToLower());

                // A dotted code is read as catalog number and article number. For example,
                // "12.ABC" gives katnr 12 and artnr "ABC". Only the second segment is used, so
                // "12.AB.C" gives artnr "AB".
                if (art == null && scannedText.Contains("."))
                {
                    // Any exception in this block is caught and ignored, and execution continues
                    // with whatever art holds at that point.
                    try
                    {
                        string[] code = scannedText.Split('.');
                        var katnr = Tools.Obj2Int(code[0]);
                        var artnr = code[1];
                        art = dbContext.DalveliaArtikel.FirstOrDefault(a => a.Artnr.ToLower() == artnr.ToLower() && a.Katnr == katnr);
                        if (art == null)
                        {
                            IDictionary<string, string> attributes = new Dictionary<string, string>();
                            attributes.Add("Artikelnr", artnr);
                            attributes.Add("Katalognr", katnr.ToString());
                            // Sends an article request with Artikelnr and Katalognr. An empty
                            // error string from the response check is treated as success.
                            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Artikel, attributes);
                            String errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

                            if (errorMessage == "")
                            {
                                // Takes the first returned artikel node whose artnr matches,
                                // ignoring case.
                                var artNode = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/artikelliste/artikel").Cast<XmlNode>().Where(n => n.SelectSingleNode("artnr").InnerText.ToLower() == artnr.ToLower()).FirstOrDefault();
                                if (artNode != null)
                                {
                                    // The article is built in memory only; it is not added to
                                    // dbContext here.
                                    art = new DalveliaArt();
                                    art.Artnr = artnr;
                                    art.Katnr = katnr;
                                    art.Ean = artNode.SelectSingleNode("EAN").InnerText;
                                    art.Suchwort = artNode.SelectSingleNode("SW").InnerText;
                                    art.Kurztext = artNode.SelectSingleNode("Kurztext").InnerText;
                                    art.Lme = artNode.SelectSingleNode("LME").InnerText;
                                    art.EK = Tools.Obj2Dbl(artNode.SelectSingleNode("EK").InnerText);
                                    art.Preis = Tools.Obj2Dbl(artNode.SelectSingleNode("Preis").InnerText);
                                    art.Preiseinheit = Tools.Obj2Dbl(artNode.SelectSingleNode("PE").InnerText);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // A found article goes through the same add path as a catalog selection, as a
                // single item with quantity 1.
                if (art != null)
                {
                    var ArtikelAuswahl = new List<DalveliaViewModel.AuswahlItem>();
                    var einzelartikel = new DalveliaViewModel.AuswahlItem { Menge = 1, Artikel = art };
                    ArtikelAuswahl.Add(einzelartikel);
                    ArtikelHinzufuegen(ArtikelAuswahl);
                }
                else
                {
                    StartArtikelBearbeitung(scannedText);
                }
            }
        }
        #endregion

        /// <summary>
        /// Callback from the catalog page; it adds the selected articles through
        /// ArtikelHinzufuegen.
        /// </summary>
        public void OnArtikelAusgewaehlt(List<DalveliaViewModel.AuswahlItem> artikelauswahl)
        {
            ArtikelHinzufuegen(artikelauswahl);
        }
    }
}
