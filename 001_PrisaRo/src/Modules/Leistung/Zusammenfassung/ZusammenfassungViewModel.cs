/*
 * A summary page view model, built either for a customer order (KDAuftr) or for a project; each
 * constructor sets the matching mode flag and then loads positions from SQLite. UpdatePositionen
 * reads the articles of the first source-1 material document for that order or project. For an
 * order it also turns selected checklist rows into extra MatArt lines. The text properties Zeit,
 * GesamtText and Anfahrt build display strings from the order's services. The signature command
 * opens the customer signature page and hands the finished result to the callback passed to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using System.Globalization;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Unterschrift;
using static PrisaRo.Modules.Unterschrift.UnterschriftModel;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    public class ZusammenfassungViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Set only by the order constructor and null in project mode, which is why several getters
        /// check it before use.
        /// </summary>
        public KDAuftr Auftrag { get; protected set; } = null; 
        public Projekt Projekt { get; protected set; } = null;
        public List<MatArt> Positionen { get; protected set; } = new List<MatArt>();

        /// <summary>
        /// Only one of these two flags is set, by whichever constructor ran; UpdatePositionen uses
        /// them to choose the document filter.
        /// </summary>
        public bool IsAuftragZusammenfassung { get; protected set; } = false;
        public bool IsProjektZusammenfassung { get; protected set; } = false;

        public Models.Leistungen Leistungen { get; set; } = null;

        /// <summary>
        /// Filled only by the order constructor and still null in project mode; GesamtText and
        /// IsAnfahrtTextInLeistungVisible count and iterate it.
        /// </summary>
        public List<Data.Leistung> BerechneteLeistungen { get; set; } = null;

        public double MaterialienListViewHeightRequest
        {
            get
            {
                // Sizes the list to 48 units per row, so 5 positions request 240; UpdatePositionen
                // raises a change for this property whenever it rebuilds the list.
                return 48 * this.Positionen.Count;
            }
        }
        /// <summary>
        /// Caller-supplied callback that receives the signature result once the customer has
        /// signed.
        /// </summary>
        private Action<object, Unterschrift.UnterschriftModel.UnterschriftEventArgs> UnterschriftFertigAction { get; set; }
        public ZusammenfassungViewModel(string previousPageTitle, KDAuftr auftrag, Action<object, Unterschrift.UnterschriftModel.UnterschriftEventArgs> unterschriftFertigAction)
        {
            IsAuftragZusammenfassung = true;
            Auftrag = auftrag;
            IsSidebarVisible = false;
            PreviousPageTitle = previousPageTitle;
            this.Positionen = new List<MatArt>();
            this.UnterschriftFertigAction = unterschriftFertigAction;

            // Keeps services whose OhneBerechnung is below 1; with values 0, 1 and -1, two
            // services remain.
            this.BerechneteLeistungen = Auftrag.Leistungen.Where(l => l.OhneBerechnung < 1).ToList();

            int monteurLabelId = 0;
            int auftragLabelId = Auftrag.LabelId;

            // The query uses the order's LabelId, with 0 as the first argument and null for the
            // two middle ones.
            this.Leistungen = PrisaRo.Models.Leistungen.GetLeistungenFromDbOrderByDatum(monteurLabelId, null, null, auftragLabelId);

            HideStampBar = true;

            UpdatePositionen();
        }
        public ZusammenfassungViewModel(string previousPageTitle, Projekt projekt, Action<object, Unterschrift.UnterschriftModel.UnterschriftEventArgs> unterschriftFertigAction)
        {
            IsProjektZusammenfassung = true;
            Projekt = projekt;
            IsSidebarVisible = false;
            PreviousPageTitle = previousPageTitle;
            this.Positionen = new List<MatArt>();
            this.UnterschriftFertigAction = unterschriftFertigAction;

            HideStampBar = true;

            UpdatePositionen();
        }
        private async void UnterschriftKundeModel_UnterschriftFertig(object sender, UnterschriftEventArgs e)
        {
            // Forwards sender and event args unchanged to the constructor's callback.
            this.UnterschriftFertigAction.Invoke(sender, e);
        }

        public ICommand UnterschriftKundeCommand
        {
            get
            {
                // Each read of the property builds a new Command, and each execution creates a
                // fresh UnterschriftModel with its own handler subscription.
                return new Command(async () =>
                {
                    UnterschriftModel unterschriftKundeModel = new UnterschriftModel(this.PageTitle);
                    unterschriftKundeModel.PopCount = 2;
                    unterschriftKundeModel.UnterschriftFertig += UnterschriftKundeModel_UnterschriftFertig;

                    UnterschriftParameters unterschriftParameters = new UnterschriftParameters()
                    {
                        PageTitle = "Unterschrift Kunde",
                        Kontext = "Kunde",
                        Unterschrift = this.Auftrag?.UnterschriftKunde?.Bytes
                    };

                    // The lambda given to UpdateModel pushes the signature page with the
                    // "ForceLandscape" argument and reports true.
                    await this.UpdateModel(unterschriftKundeModel, unterschriftParameters, async () =>
                    {
                        await ModulePage.PushAsync(new Modules.Unterschrift.UnterschriftPage(unterschriftKundeModel, "ForceLandscape"), true);
                        
                        return true;
                    });
                });
            }
        }

        /// <summary>
        /// Rebuilds Positionen from scratch: document articles come first, then any
        /// checklist-derived lines for an order.
        /// </summary>
        private void UpdatePositionen()
        {
            MatDokument positionenDokument = null;

            using (SqliteDB db = new SqliteDB())
            {
                if (IsAuftragZusammenfassung)
                {
                    // FirstOrDefault means that if several Quelle 1 documents match, only one of
                    // them supplies articles.
                    positionenDokument = db.MatDokumente.FirstOrDefault(d => d.KdAuftragId == Auftrag.LabelId && d.Quelle == 1);
                }
                else if (IsProjektZusammenfassung)
                {
                    positionenDokument = db.MatDokumente.FirstOrDefault(d => d.ProjektId == this.Projekt.LabelId && d.Quelle == 1);
                }

                this.Positionen = new List<MatArt>();
                if (positionenDokument != null)
                {
                    // Only the exact setting value "1" drops zero-quantity articles; any other
                    // value, including an unset one, keeps them all.
                    if (Einstellung.Lesen(Einstellung.Keys.KeinMaterialMitMenge0) == "1")
                    {
                        // Sorting by Posnr and then Id gives a stable order when position numbers
                        // repeat.
                        this.Positionen.AddRange(db.MatArtikel.Where(m => m.DokId == positionenDokument.Id && m.Menge != 0).OrderBy(m => m.Posnr).ThenBy(m => m.Id));
                    }
                    else
                    {
                        this.Positionen.AddRange(db.MatArtikel.Where(m => m.DokId == positionenDokument.Id).OrderBy(m => m.Posnr).ThenBy(m => m.Id));
                    }

                    foreach (MatArt matArt in this.Positionen)
                    {
                        // A non-empty set header text replaces the short text on the loaded object
                        // itself, so the list shows the set name.
                        if (!string.IsNullOrEmpty(matArt.Setkopftext))
                        {
                            matArt.Kurztext = matArt.Setkopftext;
                        }
                    }
                }

                var checklistenZeilen = new List<KDCheck>();
                if (Auftrag != null)
                {
                    // Adds KD checklist rows that carry an article number, ordered by Reihenfolge.
                    checklistenZeilen.AddRange(db.Checklisten.Where(c => c.KdAuftragId == Auftrag.LabelId && c.Art == KDCheck.ChecklisteArt.KD && !string.IsNullOrEmpty(c.Artikelnr)).OrderBy(c => c.Reihenfolge).ToList());
                    // Adds visible KDABSCHLUSS rows that are ticked, have entered text, or carry
                    // an article with a positive count. This second query is concatenated after
                    // the first, so every KD row precedes every KDABSCHLUSS row whatever their
                    // Reihenfolge.
                    checklistenZeilen.AddRange(db.Checklisten.Where(c => c.KdAuftragId == Auftrag.LabelId && c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS && c.Unsichtbar == false && (c.OK == true || !string.IsNullOrEmpty(c.Eingabetext) || (!string.IsNullOrEmpty(c.Artikelnr) && c.Anzahl>0))).OrderBy(c => c.Reihenfolge).ToList());
                }
                foreach (var item in checklistenZeilen)
                {
                    // Quantity is the checklist count when an article number exists, otherwise 1;
                    // the text is the trimmed entered text, else the trimmed service text. A row
                    // with an article and Anzahl 3 becomes a line with Menge 3.
                    this.Positionen.Add(new MatArt() { Menge = !string.IsNullOrEmpty(item.Artikelnr) ? item.Anzahl : 1, Kurztext = !string.IsNullOrEmpty(item.Eingabetext) ? item.Eingabetext.Trim() : item.Leistungstext.Trim() });
                }

                

                // A new list was assigned rather than mutated, so bindings must be told to re-read
                // both the list and the height derived from its count.
                NotifyPropertyChanged("Positionen");
                NotifyPropertyChanged("MaterialienListViewHeightRequest");
            }
        }

        /// <summary>
        /// Prefers the team names string and falls back to the single fitter's name; returns the
        /// empty or null value when neither exists.
        /// </summary>
        private string GetMonteurInfo(Data.Leistung leistung)
        {
            string monteurInfo = leistung.TeamNamenString;
            if (string.IsNullOrEmpty(monteurInfo))
            {
                if (leistung.Monteur != null)
                {
                    monteurInfo = leistung.Monteur.Name;
                }
            }

            return monteurInfo;
        }

        /// <summary>
        /// Builds one line per service according to its time mode, such as a duration followed by
        /// ": " and the fitter info; an empty string tells Zeit to skip the service.
        /// </summary>
        private string GetLeistungString(Data.Leistung leistung)
        {
            var monteurInfo = this.GetMonteurInfo(leistung);

            Data.Leistung.ZeitModus modus = leistung.GetZeiterfassungModus();
            if (modus == Data.Leistung.ZeitModus.Normal || modus == Data.Leistung.ZeitModus.Fahrzeit)
            {
                var dauer = leistung.GetCalculatedDauer();
                if (dauer != null)
                {
                    // The null check above means the default is never used here; it only unwraps
                    // the nullable.
                    TimeSpan timeSpan = dauer ?? default;
                    return Tools.ToStundenMinutenString(timeSpan) + ": " + monteurInfo;
                }
                return "";
            }
            else if (modus == Data.Leistung.ZeitModus.Arbeitswerte)
            {
                // Zero or negative work values give no line; 1 yields "1 Arbeitswert: name", while
                // 2 yields "2 Arbeitswerte: name".
                if (leistung.Arbeitswerte <= 0) { return ""; }

                string arbeitswerteInfo = leistung.Arbeitswerte + " Arbeitswert";
                if (leistung.Arbeitswerte > 1) { arbeitswerteInfo += "e"; }
                arbeitswerteInfo += ": " + monteurInfo;

                return arbeitswerteInfo;
            }
            return "";
        }

        public bool IsAnfahrtTextInLeistungVisible
        {
            get
            {
                if(this.Auftrag == null) { return false; }

                // Matches the condition under which GesamtText prints totals, and that text adds
                // the preset travel text itself when no kilometres are recorded.
                if (this.BerechneteLeistungen.Count > 0 && this.Auftrag.Leistungen.Count >= 2) { return false; }

                return this.Auftrag.AnfahrtVorgabeAnzeigen;
            }
        }
        public string Anfahrt
        {
            get
            {
                if (Auftrag != null && Auftrag.AnfahrtVorgabeAnzeigen)
                {
                    return Auftrag.Anfahrt;
                }
                else
                {
                    return "";
                }
            }
        }
        public string UnterschriftHinweis
        {
            get
            {
                return Einstellung.Lesen(Einstellung.Keys.UnterschriftHinweis);
            }
        }
        public string Zeit
        {
            get
            {
                string inhalt = "";
                if (Auftrag.Leistungen.Count > 0)
                {
                    foreach (var leistung in Auftrag.Leistungen)
                    {
                        // Includes the same billed services that BerechneteLeistungen holds, and
                        // skips those whose formatted line comes out empty.
                        if (leistung.OhneBerechnung <= 0)
                        {
                            string leistungString = GetLeistungString(leistung);

                            if (!string.IsNullOrEmpty(leistungString))
                            {
                                inhalt += leistungString + Environment.NewLine;
                            }
                        }
                    }
                    if (inhalt.Length > 1)
                    {
                        // Removes the final trailing newline left by the loop.
                        inhalt = inhalt.TrimEnd();
                    }
                }

                return inhalt;
            }
        }
        public string GesamtText
        {
            get
            {
                // Totals appear only for an order whose option enables work times.
                if(Auftrag == null || Auftrag.LMOption.ShowArbeitszeiten== false) { return ""; }

                // One service needs no total, so totals also require at least two services, at
                // least one of them billed.
                if (this.BerechneteLeistungen.Count == 0 || Auftrag.Leistungen.Count < 2)
                    return "";

                TimeSpan arbeitszeit = TimeSpan.Zero;
                double arbeitswerteGesamt = 0;
                double anfahrt = 0;

                foreach (var leistung in this.BerechneteLeistungen)
                {
                    // This first pass sums the values that are printed as "Arbeitszeit"; the
                    // second pass below uses a different flag combination and is printed as travel
                    // and setup time.
                    var (zeit, awGesamt) = leistung.GetEffektiveLeistungszeiten(true, false, true, false);

                    arbeitszeit += zeit;
                    arbeitswerteGesamt += awGesamt;
                }

                TimeSpan zeitGesamt = TimeSpan.Zero;
                double arbeitswerteGesamtFahrt = 0;
                // Travel times and kilometres are collected only when the order shows travel
                // times, otherwise they stay zero and their lines are omitted.
                if (Auftrag == null || (Auftrag != null && Auftrag.FahrtzeitenAnzeigen))
                {
                    foreach (var leistung in this.BerechneteLeistungen)
                    {
                        var (zeit, awGesamt) = leistung.GetEffektiveLeistungszeiten(true, true, false, false);

                        zeitGesamt += zeit;
                        arbeitswerteGesamtFahrt += awGesamt;

                        anfahrt += leistung.AnfahrtKm;
                    }
                }

                // Allowances are merged by LabelId across services. Each amount is multiplied by
                // the team size, so 2 units on a three-person service plus 1 unit on a
                // single-fitter service total 7.
                Dictionary<int, (string text, double anzahlGesamt, string einheit)> zulagen = new Dictionary<int, (string text, double anzahlGesamt, string einheit)>();

                foreach (var leistung in this.BerechneteLeistungen)
                {
                    int anzahlMonteure = 1;
                    // An empty team list counts as one fitter.
                    if (leistung.TeamListe.Count > 0) anzahlMonteure = leistung.TeamListe.Count;

                    var list = leistung.GetZulagenMitMengen(true);
                    for (int i = 0; i < list.Count; i++)
                    {
                        (Zulage zulage, double menge) = list[i];

                        int id = zulage.LabelId;
                        if (!zulagen.ContainsKey(id))
                        {
                            zulagen[id] = (zulage.AnzeigeText, menge * anzahlMonteure, list[i].Item1.LME);
                        }
                        else
                        {
                            // Text and unit are overwritten with the latest entry's values while
                            // the amount accumulates.
                            zulagen[id] = (zulage.AnzeigeText, zulagen[id].anzahlGesamt + (menge * anzahlMonteure), list[i].Item1.LME);
                        }
                    }
                }

                string zulagenString = "";
                foreach (var id in zulagen.Keys)
                {
                    zulagenString += zulagen[id].anzahlGesamt + " " + zulagen[id].einheit + " " + zulagen[id].text + Environment.NewLine;
                }
                if (!string.IsNullOrEmpty(zulagenString))
                {
                    zulagenString = zulagenString.TrimEnd();
                }

                string text = "";
                if (arbeitszeit > TimeSpan.Zero || arbeitswerteGesamt > 0)
                {
                    text += PrisaRo.Tools.ZeitToString(arbeitszeit, arbeitswerteGesamt, Models.Feature.GlobalFeatures.ArbeitswerteAnzeigen.IsSet()) + " Arbeitszeit" + Environment.NewLine;
                }
                if (zeitGesamt > TimeSpan.Zero || arbeitswerteGesamtFahrt > 0)
                {
                    text += PrisaRo.Tools.ZeitToString(zeitGesamt, arbeitswerteGesamtFahrt, false) + " Fahrt-/Rüstzeit" + Environment.NewLine;
                }
                if (anfahrt > 0)
                {
                    // Formats kilometres in German style, so 12.5 appears as "12,5 km Anfahrt".
                    text += anfahrt.ToString("G", CultureInfo.CreateSpecificCulture("de-DE")) + " km Anfahrt" + Environment.NewLine;
                }
                else
                    if(this.Auftrag!=null)
                {
                    // With no kilometres recorded, the order's preset travel text is shown instead
                    // when enabled.
                    if (this.Auftrag.AnfahrtVorgabeAnzeigen && !string.IsNullOrEmpty(this.Auftrag.Anfahrt))
                    {
                        text += this.Auftrag.Anfahrt + Environment.NewLine;
                    }
                } 

                if (!string.IsNullOrEmpty(zulagenString))
                {
                    text += zulagenString + Environment.NewLine;
                }

                // Strips the trailing newline left by whichever line was added last.
                return text.TrimEnd();
            }
        }
    }
}
