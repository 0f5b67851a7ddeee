/*
 * Keeps a bindable list of service orders (KDAuftr) with a count, a server-reported maximum and a
 * text filter, raising PropertyChanged so a bound view can refresh. Static factories fill an
 * instance from the local SQLite database, either by technician, status and calendar window or by
 * picking orders still waiting for upload, which UploadNewOrders then sends one at a time. The
 * UpdateFromSolrira overloads build a parameter dictionary and funnel into one private method that
 * sends it through the RequestHandler singleton and merges every returned kd element into a local
 * record, saving each one. At the end the instance's Auftraege list is replaced by the merged set,
 * and the KDAuftraegeDelegate is told about changed, additional and vanished orders and finally
 * about completion.
 */
using PrisaRo.Data;
using PrisaRo.Overlays;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Models
{
    /// <summary>
    /// Observable container; all list changes go through property setters or NotifyAuftraege so
    /// bound views see them.
    /// </summary>
    public class KDAuftraege : INotifyPropertyChanged
    {
        /// <summary>
        /// Set explicitly rather than derived from Auftraege: the factories use the list size, Add
        /// increments it, and the server merge uses the number of merged entries before Distinct
        /// runs.
        /// </summary>
        private int _Count;
        /// <summary>
        /// Stays null for locally loaded lists; after a server merge it holds the count attribute
        /// of the kds element, or 0 when that element or attribute is absent.
        /// </summary>
        private int? _MaxCount;
        private List<KDAuftr> _Auftraege;
        private string _Filtertext;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters pass the property name explicitly, so the CallerMemberName default only applies
        /// to callers that omit it.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Optional receiver for the callbacks raised during UpdateFromSolrira; every call uses ?.
        /// so a null delegate simply receives nothing.
        /// </summary>
        public KDAuftraegeDelegate KDAuftraegeDelegate { get; set; }



        public int Count
        {
            get { return _Count; }
            set { this._Count = value; NotifyPropertyChanged("Count"); }
        }

        public int? MaxCount
        {
            get { return _MaxCount; }
            set { _MaxCount = value; NotifyPropertyChanged("MaxCount"); }
        }

        public List<KDAuftr> Auftraege
        {
            get { return _Auftraege; }
            set { _Auftraege = value; NotifyPropertyChanged("Auftraege"); }
        }

        /// <summary>
        /// Changing the filter also raises FilteredAuftraege, because that property is computed on
        /// each read and has no setter of its own to notify.
        /// </summary>
        public string Filtertext
        {
            get { return _Filtertext; }
            set
            {
                _Filtertext = value;
                NotifyPropertyChanged("Filtertext");
                NotifyPropertyChanged("FilteredAuftraege");
            }
        }

        /// <summary>
        /// Recomputed on every read. With a null or empty filter it hands back the Auftraege
        /// instance itself, not a copy; otherwise it returns a new list of orders where any listed
        /// text field, trimmed and lower-cased, contains the lower-cased filter. Anlage name and
        /// DeviceId only count when ShowAnlageInKdListe is set. Example: filter "Mü" matches an
        /// Einsatzort of " München " because "münchen" contains "mü". The filter itself is not
        /// trimmed, so a trailing space in it must also appear in the field.
        /// </summary>
        public List<KDAuftr> FilteredAuftraege
        {
            get
            {
                if (String.IsNullOrEmpty(this.Filtertext))
                {
                    return this.Auftraege;
                }

                // The result is a fresh list, so callers may change it without affecting
                // Auftraege.
                return new List<KDAuftr>(this.Auftraege).Where(a =>
                    (!String.IsNullOrEmpty(a.Auftrnr) && a.Auftrnr.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (a.Prioritaet != null && a.Prioritaet.Text.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (!String.IsNullOrEmpty(a.Terminanzeige) && a.Terminanzeige.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (!String.IsNullOrEmpty(a.Einsatzort) && a.Einsatzort.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (!String.IsNullOrEmpty(a.Anmerkung) && a.Anmerkung.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (!String.IsNullOrEmpty(a.Auftragtext) && a.Auftragtext.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (a.ShowAnlageInKdListe && a.Anlage != null && a.Anlage.Anzeigename.Trim().ToLower().Contains(this.Filtertext.ToLower())) ||
                    (a.ShowAnlageInKdListe && a.Anlage != null && a.Anlage.DeviceId.Trim().ToLower().Contains(this.Filtertext.ToLower()))
                ).ToList();
            }
        }

        /// <summary>
        /// Guarantees a non-null list so Add and FilteredAuftraege work on a new instance.
        /// </summary>
        public KDAuftraege()
        {
            this.Auftraege = new List<KDAuftr>();
        }

        /// <summary>
        /// For changes made inside the existing list, where no setter runs; raises both the raw and
        /// the filtered list.
        /// </summary>
        public void NotifyAuftraege()
        {
            NotifyPropertyChanged("Auftraege");
            NotifyPropertyChanged("FilteredAuftraege");
        }

        /// <summary>
        /// Appends, removes duplicates via Distinct (using KDAuftr's equality), and re-sorts by
        /// TerminVon, TerminBis, then LabelId; null dates sort first under LINQ's default comparer.
        /// Assigning the new list goes through the setter and raises Auftraege. Count is
        /// incremented by one rather than recomputed from the list.
        /// </summary>
        public void Add(KDAuftr auftrag)
        {
            this.Auftraege.Add(auftrag);
            this.Auftraege = this.Auftraege.Distinct().OrderBy(a => a.TerminVon).ThenBy(a => a.TerminBis).ThenBy(a => a.LabelId).ToList();
            this.Count++;
        }

        /// <summary>
        /// Reads the whole KDAuftraege table into memory, then keeps orders with LabelId above 0,
        /// assigned to the technician either as main Monteur or via the comma-separated
        /// WeitereMonteureLabelIdsString, and whose Statusnummer is in statusNumbers. Example:
        /// "12,37" with personalLabelId 37 splits into "12" and "37" and matches; the match is an
        /// exact string comparison, so an entry like " 37" would not. A null string becomes "",
        /// which never matches.
        /// </summary>
        public static KDAuftraege GetFromDb(int personalLabelId, CalendarInterval termineingrenzung, List<int> statusNumbers)
        {
            using (SqliteDB db = new SqliteDB())
            {
                IEnumerable<KDAuftr> useableOrders = db.KDAuftraege.ToList().Where(a => a.LabelId > 0 && (a.MonteurLabelId == personalLabelId || (a.WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString())) && statusNumbers.Contains(a.Statusnummer));
                List<KDAuftr> auftraege;

                // No interval means no date restriction; the result is ordered only by LabelId.
                if (termineingrenzung == null)
                {
                    auftraege = useableOrders.OrderBy(a => a.LabelId).ToList();
                }
                else if (termineingrenzung.IsDatumtermin)
                {
                    DatetimeInterval termindaten = termineingrenzung.DatetimeInterval.Value;
                    DateTime vonDatum = termindaten.Start;
                    DateTime bisDatum = termindaten.Ende;
                    // Overlap test between the order's span and the selected days: the later of
                    // the two starts must not be after the earlier of the two ends. The interval
                    // end is the last tick before Ende plus one day, which is the end of that day
                    // when Ende is at midnight. Example: selection day 3 to day 5, order from day
                    // 5 at 14:00 to day 6 at 09:00; the later start is day 5 at 14:00 and the
                    // earlier end is the end of day 5, so the order is included. Orders without
                    // both TerminVon and TerminBis are never included.
                    auftraege = useableOrders.Where(a => a.TerminVon.HasValue && a.TerminBis.HasValue && Math.Max(a.TerminVon.Value.Ticks, vonDatum.Ticks) <= Math.Min(a.TerminBis.Value.Ticks, bisDatum.AddDays(1).Ticks - 1))
                        .OrderBy(a => a.TerminVon)
                        .ThenBy(a => a.TerminBis)
                        .ThenBy(a => a.LabelId)
                        .ToList();
                }
                else if (termineingrenzung.IsMonatstermin)
                {

                    // Requires exact year and month. Because all results share both values, the
                    // ordering is effectively by LabelId.
                    auftraege = useableOrders.Where(a => a.TerminJahr == termineingrenzung.Jahr && a.TerminMonat == termineingrenzung.Monatszahl)
                        .OrderBy(a => a.TerminJahr)
                        .ThenBy(a => a.TerminMonat)
                        .ThenBy(a => a.LabelId)
                        .ToList();
                }
                else if (termineingrenzung.IsWochentermin)
                {
                    // Same as the month case but keyed on calendar week; an order with only a
                    // month set has TerminWoche 0 and is not matched.
                    auftraege = useableOrders.Where(a => a.TerminJahr == termineingrenzung.Jahr && a.TerminWoche == termineingrenzung.Woche)
                        .OrderBy(a => a.TerminJahr)
                        .ThenBy(a => a.TerminWoche)
                        .ThenBy(a => a.LabelId)
                        .ToList();
                }
                else
                {
                    // An interval of none of the three kinds yields an empty list, not every
                    // order.
                    auftraege = new List<KDAuftr>();
                }

                // MaxCount is null because no server limit applies to local loads.
                return new KDAuftraege()
                {
                    Auftraege = auftraege,
                    Count = auftraege.Count,
                    MaxCount = null
                };
            }
        }

        /// <summary>
        /// Selects orders whose UploadStatus is not Done and whose entry is not flagged as
        /// incomplete; these are the candidates for UploadNewOrders.
        /// </summary>
        public static KDAuftraege GetNewUploadableOrdersFromDb()
        {
            using (SqliteDB db = new SqliteDB())
            {
                List<KDAuftr> auftraege = db.KDAuftraege.Where(order => order.UploadStatus != OrderUploadStatus.Done && !order.IsOrderEntryIncomplete).ToList();

                return new KDAuftraege()
                {
                    Auftraege = auftraege,
                    Count = auftraege.Count,
                    MaxCount = null
                };
            }
        }

        /// <summary>
        /// Uploads pending orders and returns the error texts of those that failed. An empty list
        /// means either nothing was pending or every upload succeeded. The optional overlay shows
        /// which order is being sent, using the site address search word when one exists, else the
        /// local Id.
        /// </summary>
        public static async Task<List<string>> UploadNewOrders(LoadingOverlay loadingOverlay = null)
        {
            KDAuftraege orders = GetNewUploadableOrdersFromDb();
            if (orders.Count == 0)
            {
                // Returning here also skips clearing the overlay message, which nothing in this
                // method has set yet.
                return new List<string>();
            }

            List<string> errorMessages = new List<string>();

            foreach (KDAuftr order in orders.Auftraege)
            {

                if (loadingOverlay != null)
                {
                    if (order.AdrBau != null)
                    {
                        loadingOverlay.SetMessage("Neuer Auftrag zur Adresse " + order.AdrBau.Suchwort);
                    }
                    else
                    {
                        loadingOverlay.SetMessage("Neuer Auftrag " + order.Id.ToString());
                    }
                }

                // Each upload is awaited before the next starts, so orders go out one after
                // another in list order. An empty string from UploadAsNewOrder counts as success.
                string errorMessage = await order.UploadAsNewOrder();
                if (errorMessage != "")
                {
                    errorMessages.Add(errorMessage);
                }
            }

            if (loadingOverlay != null)
            {
                // Clears the progress text once all uploads have finished.
                loadingOverlay.SetMessage("");
            }

            return errorMessages;
        }

        /// <summary>
        /// Local load by explicit date range, delegating all filtering and ordering to the Search
        /// query with the same arguments.
        /// </summary>
        public static KDAuftraege GetFromDb(int personalLabelId, DateTime vonDatum, DateTime bisDatum, bool nurOffene = false)
        {
            using (SqliteDB db = new SqliteDB())
            {
                List<KDAuftr> auftraege = db.KDAuftraege.Search(personalLabelId, vonDatum, bisDatum, nurOffene).ToList();

                return new KDAuftraege()
                {
                    Auftraege = auftraege,
                    Count = auftraege.Count,
                    MaxCount = null
                };
            }
        }

        /// <summary>
        /// Builds the request parameters for the interval variant: technician, comma-joined status
        /// filter, a fixed limit of 9999, and then either a date range, year and month, or year and
        /// week. termineingrenzung must not be null here, unlike in the matching GetFromDb. An
        /// interval of none of the three kinds sends only the base keys.
        /// </summary>
        public async Task<string> UpdateFromSolrira(int personalLabelId, CalendarInterval termineingrenzung, List<int> statusnumbers)
        {
            IDictionary<string, string> dataDict = new Dictionary<string, string>();
            dataDict.Add("personal", personalLabelId.ToString());

            // Joins the numbers with commas and no trailing separator: 2, 5 and 7 give "2,5,7"; an
            // empty list gives "".
            string status = statusnumbers.Aggregate("", (result, statusnumber) => result + (result != "" ? "," : "") + statusnumber.ToString());
            dataDict.Add("statuseingrenzung", status);

            dataDict.Add("limit", "9999");
            if (termineingrenzung.IsDatumtermin)
            {
                //Vondatum und Bisdatum in der jeweils eingestellten Range.
                DatetimeInterval termindaten = termineingrenzung.DatetimeInterval.Value;
                // Dates are sent as two-digit day, two-digit month and four-digit year separated
                // by dots.
                dataDict.Add("vondatum", termindaten.Start.ToString("dd.MM.yyyy"));
                dataDict.Add("bisdatum", termindaten.Ende.ToString("dd.MM.yyyy"));

            }
            else if (termineingrenzung.IsMonatstermin)
            {
                //Eingrenzung nach Monat.
                dataDict.Add("jahr", termineingrenzung.Jahr.ToString());
                dataDict.Add("monat", termineingrenzung.Monatszahl.ToString());
            }
            else if (termineingrenzung.IsWochentermin)
            {
                //Eingrenzung nach Woche.
                dataDict.Add("jahr", termineingrenzung.Jahr.ToString());
                dataDict.Add("woche", termineingrenzung.Woche.ToString());
            }

            return await UpdateFromSolrira(dataDict);
        }

        /// <summary>
        /// Range variant: sends the open-only flag as "1" or "0" plus the date range, with no
        /// status filter.
        /// </summary>
        public async Task<string> UpdateFromSolrira(int personalLabelId, DateTime vonDatum, DateTime bisDatum, bool nurOffene)
        {
            IDictionary<string, string> dataDict = new Dictionary<string, string>();
            dataDict.Add("personal", personalLabelId.ToString());
            dataDict.Add("nuroffen", nurOffene ? "1" : "0");
            dataDict.Add("limit", "9999");

            dataDict.Add("vondatum", vonDatum.ToString("dd.MM.yyyy"));
            dataDict.Add("bisdatum", bisDatum.ToString("dd.MM.yyyy"));

            return await UpdateFromSolrira(dataDict);
        }

        /// <summary>
        /// Reset first, so MaxCount is null while the request runs and stays null if it fails.
        /// </summary>
        private async Task<string> UpdateFromSolrira(IDictionary<string, string> dataDict)
        {
            this.MaxCount = null;

            // Request and response both live on the shared RequestHandler instance, so the order
            // prepare, send, then read ResponseXml must be kept.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Kds, dataDict);

            string errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            // On failure the method returns before touching Auftraege, Count or the delegate, so
            // UpdateFinished is not raised.
            if (errorMessage != "")
            {
                return errorMessage;
            }

            List<KDAuftr> abgleichKDs = new List<KDAuftr>();

            // Without a kds element the merge loop and the timestamp write are skipped, but
            // weitere_kds is still processed below.
            XmlNode kdsNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/kds");
            if (kdsNode != null)
            {
                foreach (XmlNode kdNode in kdsNode.SelectNodes("kd"))
                {
                    // A kd element without an id attribute or with a non-numeric id throws here
                    // and aborts the whole merge.
                    int labelId = Convert.ToInt32(kdNode.Attributes.GetNamedItem("id").InnerText);
                    Personal monteur = new Personal();

                    monteur.LabelId = Convert.ToInt32(kdNode.SelectSingleNode("personal").InnerText);
                    monteur.Name = kdNode.SelectSingleNode("personal").Attributes.GetNamedItem("name").InnerText;

                    bool shouldNotify = false;
                    // Known orders are flagged for notification only when the server's
                    // aenderungsdatum parses with German formatting and is later than the local
                    // Zeitstempel; unknown orders are always flagged.
                    KDAuftr auftrag = KDAuftrProperties.GetFromDb(labelId);
                    if (auftrag != null)
                    {
                        //Update, nur wenn neuer
                        XmlNode aenderungsdatum_node = kdNode.SelectSingleNode("aenderungsdatum");
                        if (aenderungsdatum_node != null)
                        {
                            DateTime aenderungsdatum;
                            if (DateTime.TryParse(aenderungsdatum_node.InnerText, new CultureInfo("de-DE"), DateTimeStyles.None, out aenderungsdatum) && aenderungsdatum > auftrag.Zeitstempel)
                            {
                                shouldNotify = true;
                            }
                        }
                    }
                    else
                    {
                        auftrag = new KDAuftr(labelId);
                        shouldNotify = true;
                    }
                    // Server values are applied only when IsHochladbar is 0; otherwise the local
                    // record is left as it is but is still saved and listed below.
                    if (auftrag.IsHochladbar == 0)
                    {
                        // auftrnr, termin, endedatum, personal and adrbau are read without null
                        // checks, so a kd element lacking any of them throws; datum is optional
                        // because TryParse on null returns false.
                        auftrag.Auftrnr = kdNode.SelectSingleNode("auftrnr").InnerText;
                        auftrag.Termin = kdNode.SelectSingleNode("termin").InnerText;
                        // The bool returned by ChangePropertySolriraSide is used further down to
                        // decide whether related objects need to be looked up again.
                        auftrag.ChangePropertySolriraSide("Auftragtext", kdNode.SelectSingleNode("auftragstext").InnerText);
                        auftrag.ChangePropertySolriraSide("Anmerkung", kdNode.SelectSingleNode("anmerkung").InnerText);
                        DateTime auftragsdatumDatetimeWrapper;
                        if (DateTime.TryParse(kdNode.SelectSingleNode("datum")?.InnerText, new CultureInfo("de-DE"), DateTimeStyles.None, out auftragsdatumDatetimeWrapper))
                        {
                            auftrag.Auftragsdatum = auftragsdatumDatetimeWrapper;
                        }
                        DateTime endedatum;
                        if (DateTime.TryParse(kdNode.SelectSingleNode("endedatum").InnerText, new CultureInfo("de-DE"), DateTimeStyles.None, out endedatum))
                        {
                            auftrag.Endedatum = endedatum;
                        }

                        // Only one kind of appointment is applied, with month taking precedence
                        // over week and week over the from-to range.
                        XmlNode kdJahrmonat = kdNode.SelectSingleNode("terminjahrmonat");
                        XmlNode kdJahrwoche = kdNode.SelectSingleNode("terminjahrwoche");

                        //In Antwort Jahrmonat, Jahrwoche oder von - bis
                        if (kdJahrmonat != null)
                        {
                            // Expects "Jahr.Monat", two integers separated by a dot. The exact
                            // range is cleared, the week is set to 0, and Termineingrenzung is
                            // derived again from the new fields. Malformed text leaves every date
                            // field unchanged.
                            string[] jahrMonat = kdJahrmonat.InnerText.Split('.');

                            if (jahrMonat.Length == 2 && int.TryParse(jahrMonat[0], out int Jahr) && int.TryParse(jahrMonat[1], out int Monat))
                            {
                                auftrag.ChangePropertySolriraSide("TerminVon", null);
                                auftrag.ChangePropertySolriraSide("TerminBis", null);
                                auftrag.ChangePropertySolriraSide("TerminJahr", Jahr);
                                auftrag.ChangePropertySolriraSide("TerminMonat", Monat);
                                auftrag.ChangePropertySolriraSide("TerminWoche", 0);

                                auftrag.Termineingrenzung = auftrag.GetTermineingrenzung();
                            }
                        }
                        else if (kdJahrwoche != null)
                        {
                            // Same scheme as the month case, with "Jahr.Woche" and the month set
                            // to 0.
                            string[] jahrWoche = kdJahrwoche.InnerText.Split('.');

                            if (jahrWoche.Length == 2 && int.TryParse(jahrWoche[0], out int Jahr) && int.TryParse(jahrWoche[1], out int Woche))
                            {
                                auftrag.ChangePropertySolriraSide("TerminVon", null);
                                auftrag.ChangePropertySolriraSide("TerminBis", null);
                                auftrag.ChangePropertySolriraSide("TerminJahr", Jahr);
                                auftrag.ChangePropertySolriraSide("TerminMonat", 0);
                                auftrag.ChangePropertySolriraSide("TerminWoche", Woche);

                                auftrag.Termineingrenzung = auftrag.GetTermineingrenzung();
                            }
                        }
                        else
                        {
                            DateTime terminVon;
                            DateTime terminBis;
                            // Both terminvon and terminbis must parse with German formatting;
                            // otherwise the existing dates stay. Both elements must exist in this
                            // branch because InnerText is read directly.
                            if (DateTime.TryParse(kdNode.SelectSingleNode("terminvon").InnerText, new CultureInfo("de-DE"), DateTimeStyles.None, out terminVon)
                             && DateTime.TryParse(kdNode.SelectSingleNode("terminbis").InnerText, new CultureInfo("de-DE"), DateTimeStyles.None, out terminBis))
                            {
                                auftrag.ChangePropertySolriraSide("TerminVon", terminVon);
                                auftrag.ChangePropertySolriraSide("TerminBis", terminBis);
                                auftrag.ChangePropertySolriraSide("TerminJahr", 0);
                                auftrag.ChangePropertySolriraSide("TerminMonat", 0);
                                auftrag.ChangePropertySolriraSide("TerminWoche", 0);

                                auftrag.Termineingrenzung = auftrag.GetTermineingrenzung();
                            }
                        }


                        // The id attributes of the monteur children are joined with commas in the
                        // same format that GetFromDb splits: ids 12 and 37 build "12,37," and the
                        // trailing comma is cut to give "12,37". Without the element or its
                        // children an empty string is written, which clears any previous value.
                        string weitereMonteureLabelIdsString = "";

                        XmlNode weitereMonteureKdNode = kdNode.SelectSingleNode("weiteremonteure");
                        if (weitereMonteureKdNode != null)
                        {
                            XmlNodeList weitereMonteureKdNodeList = weitereMonteureKdNode.SelectNodes("monteur");

                            if (weitereMonteureKdNodeList.Count > 0)
                            {
                                foreach (XmlNode monteurNode in weitereMonteureKdNodeList)
                                {
                                    // A monteur element without an id attribute throws here.
                                    weitereMonteureLabelIdsString += monteurNode.Attributes.GetNamedItem("id").Value + ",";
                                }
                                weitereMonteureLabelIdsString = weitereMonteureLabelIdsString.Substring(0, weitereMonteureLabelIdsString.Length - 1);
                            }
                        }
                        auftrag.ChangePropertySolriraSide("WeitereMonteureLabelIdsString", weitereMonteureLabelIdsString);

                        XmlNode statusKdNode;
                        // statusneu is used when it exists and holds an integer; in every other
                        // case the older status element is tried instead.
                        bool shouldUseStatusKdNode = true;
                        if ((statusKdNode = kdNode.SelectSingleNode("statusneu")) != null)
                        {
                            int statusnummer;
                            if (int.TryParse(statusKdNode.InnerText, out statusnummer))
                            {
                                shouldUseStatusKdNode = false;
                                // The Status object is replaced only when the number actually
                                // changed. A locally known status is preferred; otherwise one is
                                // built from the element's text attribute, which must then be
                                // present.
                                if (auftrag.ChangePropertySolriraSide("Statusnummer", statusnummer))
                                {
                                    KDStatus status = KDStatus.GetFromDbByStatusnummer(statusnummer);
                                    if (status != null)
                                    {
                                        auftrag.Status = status;
                                    }
                                    else
                                    {
                                        string statustext = statusKdNode.Attributes.GetNamedItem("text").InnerText;
                                        auftrag.Status = new KDStatus() { Statusnummer = statusnummer, Statustext = statustext };
                                    }
                                }
                            }
                        }

                        //Altes Statusnummer-Format.
                        if (shouldUseStatusKdNode)
                        {
                            if ((statusKdNode = kdNode.SelectSingleNode("status")) != null)
                            {
                                // The old numbering is mapped to the current one before comparing.
                                // Non-numeric content throws in Convert.ToInt32.
                                int statusnummer = KDStatus.OldStatusnummerToStatusnummer(Convert.ToInt32(statusKdNode.InnerText));
                                if (auftrag.ChangePropertySolriraSide("Statusnummer", statusnummer))
                                {
                                    KDStatus status = KDStatus.GetFromDbByStatusnummer(statusnummer);
                                    if (status != null)
                                    {
                                        auftrag.Status = status;
                                    }
                                    else
                                    {
                                        string statustext = statusKdNode.Attributes.GetNamedItem("text").InnerText;
                                        auftrag.Status = new KDStatus() { Statusnummer = statusnummer, Statustext = statustext };
                                    }
                                }
                            }
                        }


                        XmlNode prioritaetenKdNode;
                        if ((prioritaetenKdNode = kdNode.SelectSingleNode("prioritaet")) != null)
                        {
                            // A prioritaet element with non-numeric content throws here.
                            int prioritaetnummer = Convert.ToInt32(prioritaetenKdNode.InnerText);
                            // On a changed number, a locally known Prioritaet is preferred;
                            // otherwise one is built from the text attribute.
                            if (auftrag.ChangePropertySolriraSide("PrioritaetNummer", prioritaetnummer))
                            {
                                Prioritaet prioritaet = Prioritaet.GetFromDbByNummer(prioritaetnummer);
                                if (prioritaet == null)
                                {
                                    string kdText = prioritaetenKdNode.Attributes.GetNamedItem("text").InnerText;
                                    prioritaet = new Prioritaet() { Nummer = prioritaetnummer, Text = kdText };
                                }

                                XmlNode kdFarbenAttribute = prioritaetenKdNode.Attributes.GetNamedItem("farbe");
                                if (kdFarbenAttribute != null)
                                {
                                    string kdFarbe = kdFarbenAttribute.InnerText;
                                    // The colour is compared case-insensitively, so "#FF0000" and
                                    // "#ff0000" count as equal and SetColorData is not called.
                                    if (kdFarbe.ToLower() != prioritaet.Color.ToLower())
                                    {
                                        prioritaet.SetColorData(Tools.ConvertHexColorToWinColor(kdFarbe));
                                    }
                                }
                                auftrag.Prioritaet = prioritaet;
                            }
                        }

                        // Reads the same personal element again. On a change, the local Personal
                        // record is used, or one is built from the name attribute when none
                        // exists.
                        int monteurLabelId = Convert.ToInt32(kdNode.SelectSingleNode("personal").InnerText);
                        if (auftrag.ChangePropertySolriraSide("MonteurLabelId", monteurLabelId))
                        {
                            auftrag.Monteur = Personal.GetPersonalByLabelId(monteurLabelId);
                            if (auftrag.Monteur == null)
                            {
                                auftrag.Monteur = new Personal() { LabelId = monteurLabelId, Name = kdNode.SelectSingleNode("personal").Attributes.GetNamedItem("name").InnerText };
                            }
                        }

                        XmlNode adrBau = kdNode.SelectSingleNode("adrbau");
                        int adrBauLabelId = Convert.ToInt32(kdNode.SelectSingleNode("adrbau").InnerText);
                        // Address details are copied only when the site address id changes; with
                        // the same id the existing address object keeps its values. An id of 0 or
                        // below removes the address.
                        if (auftrag.ChangePropertySolriraSide("AdrBauLabelId", adrBauLabelId))
                        {
                            if (adrBauLabelId > 0)
                            {

                                auftrag.AdrBau = Adresse.GetFromDb(adrBauLabelId);
                                if (auftrag.AdrBau == null)
                                {
                                    auftrag.AdrBau = new Adresse() { LabelId = adrBauLabelId };
                                }
                                // Attributes missing from the element become null through ?.
                                // instead of throwing.
                                auftrag.AdrBau.Anrede = adrBau.Attributes.GetNamedItem("anrede")?.InnerText;
                                auftrag.AdrBau.Name = adrBau.Attributes.GetNamedItem("name")?.InnerText;
                                auftrag.AdrBau.Name2 = adrBau.Attributes.GetNamedItem("name1")?.InnerText;
                                auftrag.AdrBau.Strasse = adrBau.Attributes.GetNamedItem("strasse")?.InnerText;
                                auftrag.AdrBau.PLZ = adrBau.Attributes.GetNamedItem("plz")?.InnerText;
                                auftrag.AdrBau.Ort = adrBau.Attributes.GetNamedItem("ort")?.InnerText;
                                auftrag.AdrBau.Suchwort = adrBau.Attributes.GetNamedItem("sw")?.InnerText;
                                auftrag.AdrBau.Anmerkung = adrBau.Attributes.GetNamedItem("anmerk")?.InnerText;
                                auftrag.AdrBau.KdAnmerkung = adrBau.Attributes.GetNamedItem("kdanmerk")?.InnerText;

                            }
                            else
                            {
                                auftrag.AdrBau = null;
                            }
                        }

                        XmlNode adrRg = kdNode.SelectSingleNode("adrrg");
                        // adrrg is optional: a missing element gives a null string, which
                        // Convert.ToInt32 turns into 0, so the billing address is cleared when the
                        // id changes. Unlike the site address, no Anmerkung or KdAnmerkung fields
                        // are copied here.
                        int adrRgLabelId = Convert.ToInt32(adrRg?.InnerText);
                        if (auftrag.ChangePropertySolriraSide("AdrRgLabelId", adrRgLabelId))
                        {
                            if (adrRgLabelId > 0)
                            {

                                auftrag.AdrRg = Adresse.GetFromDb(adrRgLabelId);
                                if (auftrag.AdrRg == null)
                                {
                                    auftrag.AdrRg = new Adresse() { LabelId = adrRgLabelId };
                                }
                                auftrag.AdrRg.Anrede = adrRg.Attributes.GetNamedItem("anrede")?.InnerText;
                                auftrag.AdrRg.Name = adrRg.Attributes.GetNamedItem("name")?.InnerText;
                                auftrag.AdrRg.Name2 = adrRg.Attributes.GetNamedItem("name1")?.InnerText;
                                auftrag.AdrRg.Strasse = adrRg.Attributes.GetNamedItem("strasse")?.InnerText;
                                auftrag.AdrRg.PLZ = adrRg.Attributes.GetNamedItem("plz")?.InnerText;
                                auftrag.AdrRg.Ort = adrRg.Attributes.GetNamedItem("ort")?.InnerText;
                                auftrag.AdrRg.Suchwort = adrRg.Attributes.GetNamedItem("sw")?.InnerText;

                            }
                            else
                            {
                                auftrag.AdrRg = null;
                            }
                        }

                        //Anlagen-LabelId 0: Auftrag ist keiner Anlage zugeordnet.
                        XmlNode kdAnlagenNode = kdNode.SelectSingleNode("anlagennr");
                        // The element is optional and non-numeric text is ignored. Because &&
                        // short-circuits, ChangePropertySolriraSide is only called once a number
                        // has been parsed.
                        if (kdAnlagenNode != null && int.TryParse(kdAnlagenNode.InnerText, out int anlagenId) && auftrag.ChangePropertySolriraSide("AnlageLabelId", anlagenId))
                        {
                            if (anlagenId == 0)
                            {
                                auftrag.Anlage = null;
                            }
                            else
                            {
                                auftrag.Anlage = Anlage.GetFromDb(anlagenId);
                                if (auftrag.Anlage == null)
                                {
                                    auftrag.Anlage = new Anlage() { LabelId = anlagenId };
                                }
                                // Name and key number are overwritten only when the server sends
                                // them.
                                if (kdNode.SelectSingleNode("anlagenname") != null)
                                {
                                    auftrag.Anlage.Anlagename = kdNode.SelectSingleNode("anlagenname").InnerText;
                                }
                                if (kdNode.SelectSingleNode("schluesselnr") != null)
                                {
                                    auftrag.Anlage.SchluesselNr = kdNode.SelectSingleNode("schluesselnr").InnerText;
                                }
                            }
                        }

                    }

                    // Every order from kds is saved and put into the result list, whether or not
                    // server values were applied. The delegate is notified only after the save.
                    auftrag.SaveToDb();
                    abgleichKDs.Add(auftrag);

                    if (shouldNotify)
                    {
                        KDAuftraegeDelegate?.FoundAuftragToUpdate(auftrag);
                    }
                }

                // The sync time is stored as "dd.MM.yyyy, HH:mm" and is only written when a kds
                // element was present.
                DateTime zeitstempelUpdate = DateTime.Now;
                string zeitstempel = zeitstempelUpdate.ToString("dd.MM.yyyy, HH:mm");
                Einstellung.Schreiben(Einstellung.Keys.KdsAbgleichDatetime, zeitstempel);
            }


            // weitere_kds entries carry only id, aenderungsdatum and auftrnr attributes. Known
            // ones join the result and are reported when newer than the local copy. Unknown ones
            // are passed to FoundWeiterenAuftrag as bare objects and are neither saved nor added
            // to the list.
            XmlNode weitereKdsNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/weitere_kds");
            if (weitereKdsNode != null)
            {
                foreach (XmlNode kdNode in weitereKdsNode.SelectNodes("kd"))
                {
                    // int.Parse throws on a missing or non-numeric id, and known orders also need
                    // the aenderungsdatum attribute.
                    int labelId = int.Parse(kdNode.Attributes.GetNamedItem("id").Value);
                    KDAuftr auftrag = KDAuftrProperties.GetFromDb(labelId);

                    if (auftrag != null)
                    {
                        abgleichKDs.Add(auftrag);
                        if (DateTime.TryParse(kdNode.Attributes.GetNamedItem("aenderungsdatum").Value, new CultureInfo("de-DE"), DateTimeStyles.None, out DateTime aenderungsdatum) && aenderungsdatum > auftrag.Zeitstempel)
                        {
                            KDAuftraegeDelegate?.FoundAuftragToUpdate(auftrag);
                        }
                    }
                    else
                    {
                        auftrag = new KDAuftr(labelId)
                        {
                            Auftrnr = kdNode.Attributes.GetNamedItem("auftrnr").Value
                        };
                        KDAuftraegeDelegate?.FoundWeiterenAuftrag(auftrag);
                    }
                }
            }

            // Counted before Distinct, so it includes entries that the deduplication below may
            // merge.
            Count = abgleichKDs.Count;
            MaxCount = int.Parse(kdsNode?.Attributes?.GetNamedItem("count")?.InnerText ?? "0");

            //Ersetze mit neuen Objekten
            abgleichKDs = abgleichKDs.Distinct().OrderBy(a => a.TerminVon).ThenBy(a => a.TerminBis).ThenBy(a => a.LabelId).ToList();

            // The old list is copied before the setter replaces it, so it can be compared with the
            // merged result.
            List<KDAuftr> potentiellZuLoeschendeAuftraege = new List<KDAuftr>(Auftraege);
            Auftraege = new List<KDAuftr>(abgleichKDs);

            //Aufträge ermitteln, die nicht mehr in der Antwort enthalten sind.
            foreach (KDAuftr auftrag in abgleichKDs)
            {
                // Old entries are matched by LabelId rather than by reference, because the merged
                // objects are new instances. ToList takes a copy so removing items does not change
                // the sequence being iterated. Example: old ids 1, 2, 3 and merged ids 2, 3, 4
                // leave only 1, which is then reported as missing.
                foreach (KDAuftr m in potentiellZuLoeschendeAuftraege.Where(m => m.LabelId == auftrag.LabelId).ToList())
                {
                    potentiellZuLoeschendeAuftraege.Remove(m);
                }
            }

            //Fehlende Aufträge melden
            foreach (KDAuftr auftrag in potentiellZuLoeschendeAuftraege)
            {
                KDAuftraegeDelegate?.FoundMissingAuftrag(auftrag);
            }

            // Raised only on the success path; the early error return skips it.
            KDAuftraegeDelegate?.UpdateFinished();

            // An empty string signals success to callers, matching the error check on the response
            // above.
            return "";
        }
    }
}
