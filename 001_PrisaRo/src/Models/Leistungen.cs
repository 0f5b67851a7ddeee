/*
 * Holds work entries for display and keeps them in step with a local SQLite store and with
 * bookings fetched from the server. The static factory methods query the store through the shared
 * GetFromDb filter and store the filter values they used in private properties on the returned
 * collection. UpdateFromSolrira reads those stored values, so it only works on a collection built
 * by GetBuchungenFromDb with a person and both dates. It merges the response into the collection
 * and the store, then deletes anything the response no longer contains. Other methods purge old
 * server bookings, list unfinished local entries, and save the whole collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace PrisaRo.Models
{
    public class Leistungen : ObservableCollection<Data.Leistung>
    {
        /// <summary>
        /// True only on collections built by GetBuchungenFromDb; it lets UpdateFromSolrira run.
        /// </summary>
        private bool Buchungen { get; set; }
        private int PersonalLabelId { get; set; }
        private DateTime? VonDatum { get; set; }
        private DateTime? BisDatum { get; set; }
        private int KdLabelId { get; set; }
        private int ProjektLabelId { get; set; }

        public Leistungen() : base() { }

        public Leistungen(IEnumerable<Data.Leistung> leistungen) : base(leistungen) { }

        /// <summary>
        /// Returns "" when it succeeds or when the filters needed for a request are missing, and
        /// otherwise returns the server's error message. In both of those cases it changes nothing.
        /// Each booking is matched first in this collection, then in the store, and is created only
        /// if neither has it.
        /// </summary>
        public async Task<string> UpdateFromSolrira()
        {
            // Collections of local entries never sync, so they return quietly instead of sending a
            // request.
            if (!Buchungen)
            {
                return "";
            }

            if (PersonalLabelId == 0 || VonDatum == null || BisDatum == null)
            {
                return "";
            }

            // Dates go out as day.month.year, so a start of day 5 of month 3 is sent as
            // "05.03.yyyy".
            var args = new Dictionary<string, string>
            {
                { "vondatum", VonDatum?.ToString("dd.MM.yyyy") },
                { "bisdatum", BisDatum?.ToString("dd.MM.yyyy") },
                { "personal", PersonalLabelId.ToString() }
            };

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Buchungen, args);
            var responseErrorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (responseErrorMessage != "")
            {
                return responseErrorMessage;
            }

            // remove stored entries no longer in response
            var buchungNodes = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/buchungen/buchung");
            // Collects every id seen in the response. A repeated id is processed only the first
            // time, and the final removal pass also uses this list.
            var labelIds = new List<int>();
            using (var dbContext = new SqliteDB())
            {
                foreach (XmlNode buchung in buchungNodes)
                {
                    var buchungLabelId = int.Parse(buchung.Attributes.GetNamedItem("id").Value);
                    if (!labelIds.Contains(buchungLabelId))
                    {
                        labelIds.Add(buchungLabelId);
                        // Checks the in-memory collection first, so the object the UI already
                        // shows is the one that gets updated.
                        var leistung = this.FirstOrDefault(l => l.LabelId == buchungLabelId);
                        if (leistung == null)
                        {
                            leistung = dbContext.Leistungen.FirstOrDefault(l => l.LabelId == buchungLabelId);
                        }
                        if (leistung == null)
                        {
                            leistung = new Data.Leistung
                            {
                                LabelId = buchungLabelId
                            };
                            // Only new entries are added to the collection. One found in the store
                            // but missing from the collection stays out of it and is still updated
                            // in the store.
                            Add(leistung);
                        }

                        // Marks the entry as an uploaded, finished server booking assigned to the
                        // requested person.
                        leistung.MonteurId = PersonalLabelId;
                        leistung.UploadStatus = UploadStatus.Uploaded;
                        leistung.IsFertig = 1;

                        // Bauadresse
                        var bauadresse = new Data.Adresse();
                        var adrbauNode = buchung.SelectSingleNode("adrbau");
                        if (adrbauNode != null)
                        {
                            bauadresse.LabelId = int.Parse(adrbauNode.Attributes.GetNamedItem("id").Value);
                            bauadresse.Anrede = adrbauNode.SelectSingleNode("anrede").InnerText;
                            bauadresse.Name = adrbauNode.SelectSingleNode("name").InnerText;
                            bauadresse.Name2 = adrbauNode.SelectSingleNode("nam1").InnerText;
                            bauadresse.Strasse = adrbauNode.SelectSingleNode("strasse").InnerText;
                            bauadresse.PLZ = adrbauNode.SelectSingleNode("plz").InnerText;
                            bauadresse.Ort = adrbauNode.SelectSingleNode("ort").InnerText;
                            bauadresse.Suchwort = adrbauNode.SelectSingleNode("suchwort").InnerText;
                        }

                        // Projekt
                        var projekt = new Data.Projekt();
                        var projektNode = buchung.SelectSingleNode("projekt");
                        if (projektNode != null)
                        {
                            projekt.LabelId = int.Parse(projektNode.Attributes.GetNamedItem("id").Value);
                            projekt.Projektnr = projektNode.Attributes.GetNamedItem("projnr").Value;
                            projekt.Name = projektNode.InnerText;
                        }
                        leistung.Projekt = projekt;

                        // Kundenauftrag/Projekt
                        var kdNode = buchung.SelectSingleNode("kd");
                        if (kdNode != null)
                        {
                            var labelIdNode = kdNode.Attributes.GetNamedItem("id");
                            // The order is replaced only when the id parses as an integer.
                            // Otherwise any order the entry already had is kept.
                            if (labelIdNode != null && !string.IsNullOrEmpty(labelIdNode.Value) && int.TryParse(labelIdNode.Value, out int kdLabelId))
                            {
                                leistung.Auftrag = new Data.KDAuftr(kdLabelId)
                                {
                                    Auftrnr = kdNode.Attributes.GetNamedItem("auftrnr").Value
                                };
                            }
                        }

                        // Primäre Adresse
                        if (leistung.Auftrag != null)
                        {
                            leistung.Auftrag.AdrBau = bauadresse;
                        }
                        else
                        {
                            leistung.Projekt.ObjektAdresse = bauadresse;
                        }

                        // Datum
                        var datumNode = buchung.SelectSingleNode("datum");
                        // The date is parsed with German rules, such as "05.03.yyyy". An entry
                        // whose date is missing or cannot be parsed keeps its old date.
                        if (datumNode != null && DateTime.TryParse(datumNode.InnerText, new System.Globalization.CultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out DateTime bareDatum))
                        {
                            leistung.Datum = bareDatum;
                        }

                        // Gebuchte Zeit
                        var stundenNode = buchung.SelectSingleNode("stunden");
                        if (stundenNode != null)
                        {
                            // The hours are a decimal number of hours, so 1.5 becomes a booked
                            // time of 1:30.
                            var stunden = Tools.Obj2Dbl(stundenNode.InnerText);
                            leistung.GebuchteZeit = TimeSpan.FromHours(stunden);
                        }

                        // Arbeitswerte
                        var arbeitswerteNode = buchung.SelectSingleNode("arbeitswerte");
                        if (arbeitswerteNode != null && int.TryParse(arbeitswerteNode.InnerText, out int arbeitswerte))
                        {
                            // A value of zero or less means no work units, and is stored as null.
                            // A value that does not parse leaves the old value in place.
                            if (arbeitswerte > 0)
                            {
                                leistung.Arbeitswerte = arbeitswerte;
                            }
                            else
                            {
                                leistung.Arbeitswerte = null;
                            }
                        }

                        // Vonzeit
                        var vonzeitNode = buchung.SelectSingleNode("vonzeit");
                        if (vonzeitNode != null)
                        {
                            if (TimeSpan.TryParse(vonzeitNode.InnerText, out TimeSpan vonzeit))
                            {
                                // A time of 00:00 is treated as no start time and stored as null.
                                if (vonzeit != TimeSpan.Zero)
                                {
                                    leistung.VonZeit = vonzeit;
                                }
                                else
                                {
                                    leistung.VonZeit = null;
                                }
                            }
                        }

                        // Biszeit
                        var biszeitNode = buchung.SelectSingleNode("biszeit");
                        if (biszeitNode != null)
                        {
                            if (TimeSpan.TryParse(biszeitNode.InnerText, out TimeSpan biszeit))
                            {
                                // As with the start time, 00:00 clears the end time.
                                if (biszeit != TimeSpan.Zero)
                                {
                                    leistung.BisZeit = biszeit;
                                }
                                else
                                {
                                    leistung.BisZeit = null;
                                }
                            }
                        }

                        // Entries with no start time, no end time and no work units take the
                        // booked hours as their duration. Otherwise Dauer is left as it was.
                        if (leistung.VonZeit == null
                            && leistung.BisZeit == null
                            && leistung.Arbeitswerte == null)
                        {
                            leistung.Dauer = leistung.GebuchteZeit;
                        }

                        // Arbeit
                        var arbeitNode = buchung.SelectSingleNode("arbeit");
                        leistung.Arbeitstext = arbeitNode.InnerText;

                        // Zulagen
                        var zulagenNode = buchung.SelectSingleNode("zulagen");
                        if (zulagenNode != null)
                        {
                            // Bonuses are rebuilt only when a zulagen element exists. A bonus
                            // whose id or quantity does not parse, or that is not in the store, is
                            // left out.
                            leistung.ZulagenCollection.Clear();
                            var zulageNodes = zulagenNode.SelectNodes("zulage");
                            foreach (XmlNode zu in zulageNodes)
                            {
                                if (int.TryParse(zu.Attributes.GetNamedItem("id").InnerText, out int zId)
                                    && double.TryParse(zu.Attributes.GetNamedItem("menge").InnerText, out double zMenge))
                                {
                                    var zulage = Data.Zulage.GetFromDb(zId);
                                    if (zulage != null)
                                    {
                                        leistung.ZulagenCollection.Add(new ZulageMitMenge()
                                        {
                                            Menge = zMenge,
                                            Zulage = zulage
                                        });
                                    }
                                }
                            }
                        }

                        var anmerkungNode = buchung.SelectSingleNode("anmerkung");
                        // A missing anmerkung node clears the note by setting it to null.
                        leistung.Buchungshinweis = anmerkungNode?.InnerText;

                        // Update makes the context track the entry whether it came from the store
                        // or was just created, so the single SaveChanges below persists it.
                        dbContext.Update(leistung);
                    }
                }

                // remove non-existent entries
                for (var index = this.Count - 1; index >= 0; index--)
                {
                    var leistung = this.ElementAt(index);
                    if (!labelIds.Contains(leistung.LabelId))
                    {
                        dbContext.Remove(leistung);
                        RemoveAt(index);
                    }
                }
                // A single SaveChanges writes all updates and deletions together.
                dbContext.SaveChanges();
            }

            return "";
        }

        /// <summary>
        /// Deletes only server bookings (LabelId &gt; 0) dated before now minus olderThan. With 30
        /// days, anything older than 30 days from this moment goes. Entries with no date are kept,
        /// because comparing a null date gives false.
        /// </summary>
        public static void RemoveOldBuchungen(TimeSpan olderThan)
        {
            DateTime compareTime = DateTime.Now;
            compareTime = new DateTime(compareTime.Ticks, DateTimeKind.Local);
            compareTime = compareTime.Add(-olderThan);

            using (var dbContext = new SqliteDB())
            {
                dbContext.Leistungen.RemoveRange(dbContext.Leistungen.Where(
                    l => l.LabelId > 0 && l.Datum < compareTime));
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Local entries (LabelId 0) matching the filters, newest id first. The collection is built
        /// while the context is still open, because ObservableCollection copies the query results
        /// in its constructor.
        /// </summary>
        public static Leistungen GetLeistungenFromDb(
            int personalLabelId = 0, DateTime? vonDatum = null, DateTime? bisDatum = null,
            int kdLabelId = 0, int projektLabelId = 0, List<UploadStatus> uploadStati = null)
        {
            using (var dbContext = new SqliteDB())
            {
                var leistungen = GetFromDb(dbContext, false, personalLabelId, vonDatum, bisDatum,
                    kdLabelId, projektLabelId, uploadStati);
                return new Leistungen(leistungen.OrderByDescending(l => l.Id))
                {
                    Buchungen = false,
                    PersonalLabelId = personalLabelId,
                    VonDatum = vonDatum,
                    BisDatum = bisDatum,
                    KdLabelId = kdLabelId,
                    ProjektLabelId = projektLabelId
                };
            }
        }

        /// <summary>
        /// Same filter as GetLeistungenFromDb, sorted by date, then start time, then id.
        /// </summary>
        public static Leistungen GetLeistungenFromDbOrderByDatum(
            int personalLabelId = 0, DateTime? vonDatum = null, DateTime? bisDatum = null,
            int kdLabelId = 0, int projektLabelId = 0, List<UploadStatus> uploadStati = null)
        {
            using (var dbContext = new SqliteDB())
            {
                var leistungen = GetFromDb(dbContext, false, personalLabelId, vonDatum, bisDatum,
                    kdLabelId, projektLabelId, uploadStati);
                return new Leistungen(leistungen.OrderBy(l => l.Datum).ThenBy(l => l.VonZeit).ThenBy(l => l.Id))
                {
                    Buchungen = false,
                    PersonalLabelId = personalLabelId,
                    VonDatum = vonDatum,
                    BisDatum = bisDatum,
                    KdLabelId = kdLabelId,
                    ProjektLabelId = projektLabelId
                };
            }
        }

        /// <summary>
        /// Server bookings matching the filters. Only collections from this method can be refreshed
        /// with UpdateFromSolrira.
        /// </summary>
        public static Leistungen GetBuchungenFromDb(
            int personalLabelId = 0, DateTime? vonDatum = null, DateTime? bisDatum = null,
            int kdLabelId = 0, int projektLabelId = 0)
        {
            using (var dbContext = new SqliteDB())
            {
                var buchungen = GetFromDb(dbContext, true, personalLabelId, vonDatum, bisDatum,
                    kdLabelId, projektLabelId);
                return new Leistungen(buchungen.OrderByDescending(l => l.Id))
                {
                    Buchungen = true,
                    PersonalLabelId = personalLabelId,
                    VonDatum = vonDatum,
                    BisDatum = bisDatum,
                    KdLabelId = kdLabelId,
                    ProjektLabelId = projektLabelId
                };
            }
        }

        /// <summary>
        /// Local project entries that belong to no customer order. Entries dated today or later are
        /// kept whatever their upload status; older ones are kept only if they are not marked
        /// Uploaded.
        /// </summary>
        public static Leistungen GetProjektLeistungenWithoutPriorToTodayUploaded(int projektLabelId)
        {
            var today = DateTime.Today;
            using (var dbContext = new SqliteDB())
            {
                var buchungen = dbContext.Leistungen.Where(l =>
                    l.ProjektLabelId == projektLabelId
                    && l.KdLfdnr == 0
                    && l.LabelId == 0
                    && (l.Datum >= today || l.UploadStatus != UploadStatus.Uploaded))
                    .OrderByDescending(l => l.Id);
                return new Leistungen(buchungen)
                {
                    Buchungen = false,
                    PersonalLabelId = 0,
                    VonDatum = null,
                    BisDatum = null,
                    KdLabelId = 0,
                    ProjektLabelId = projektLabelId
                };
            }
        }

        /// <summary>
        /// The first Where runs in the database. Because result is typed as IEnumerable, every
        /// later Where runs in memory over the rows already loaded.
        /// </summary>
        private static IEnumerable<Data.Leistung> GetFromDb(
            SqliteDB dbContext, bool buchungen = false,
            int personalLabelId = 0, DateTime? vonDatum = null, DateTime? bisDatum = null,
            int kdLabelId = 0, int projektLabelId = 0, List<UploadStatus> uploadStati = null)
        {
            IEnumerable<Data.Leistung> result;
            if (buchungen)
            {
                result = dbContext.Leistungen.Where(l => l.LabelId > 0);
            }
            else
            {
                result = dbContext.Leistungen.Where(l => l.LabelId == 0);
            }

            if (uploadStati != null)
            {
                // A null list means any status. An empty list matches nothing.
                result = result.Where(l => uploadStati.Contains(l.UploadStatus));
            }

            // PersonalLabelId
            if (personalLabelId > 0)
            {
                // Matches the person either as a team member or as the assigned fitter.
                result = result.Where(l => l.TeamLabelIds.Contains(personalLabelId) || l.MonteurId == personalLabelId);
            }

            // Datum
            if (vonDatum != null && bisDatum != null)
            {
                var _vonDatum = vonDatum.GetValueOrDefault();
                var _bisDatum = bisDatum.GetValueOrDefault();
                result = result.Where(l => l.Datum >= _vonDatum && l.Datum < _bisDatum.AddDays(1));
            }

            // Exactly one of the customer-order id and the project id must be set to filter. If
            // both are set, or neither is, no filter is applied.
            if (kdLabelId != 0 && projektLabelId == 0)
            {
                result = result.Where(l => l.KdLfdnr == kdLabelId);
            }
            else if (kdLabelId == 0 && projektLabelId != 0)
            {
                // Project filtering leaves out entries tied to a customer order.
                result = result.Where(l => l.ProjektLabelId == projektLabelId && l.KdLfdnr == 0);
            }

            return result;
        }

        /// <summary>
        /// Unfinished local entries whose upload was never tried and which have no
        /// BuchungArbeitszeitLabelId.
        /// </summary>
        public static List<Data.Leistung> GetUnfertigeLeistungenFromDb()
        {
            using (var dbContext = new SqliteDB())
            {
                return dbContext.Leistungen.Where(
                    l => l.IsFertig == 0 && l.LabelId == 0 && l.UploadStatus == UploadStatus.NotTried && l.BuchungArbeitszeitLabelId == 0).ToList();
            }
        }

        public static List<Data.Leistung> GetUnfertigeLeistungenFromDb(DateTime abLeistungsdatum)
        {
            using (var dbContext = new SqliteDB())
            {
                // A null date counts as DateTime.MinValue, so entries without a date are left out
                // unless the cutoff is MinValue itself.
                return dbContext.Leistungen.Where(
                    l => l.IsFertig == 0 && l.LabelId == 0 && l.UploadStatus == UploadStatus.NotTried && l.BuchungArbeitszeitLabelId == 0 && (l.Datum ?? DateTime.MinValue) >= abLeistungsdatum).ToList();
            }
        }

        /// <summary>
        /// Returns "" when nothing is unfinished. Otherwise it returns one line per entry, joined
        /// by newlines, for entries dated from midnight numberOfDaysBack days ago; with 7, that is
        /// the last 7 days plus today.
        /// </summary>
        public static string GetUnfinishedServicesMessage(uint numberOfDaysBack)
        {
            var unfertigeLeistungen = GetUnfertigeLeistungenFromDb(DateTime.Today.AddDays(-numberOfDaysBack));
            if (unfertigeLeistungen.Count == 0)
            {
                return "";
            }

            var unfertigeLeistungenText = unfertigeLeistungen.Select(leistung =>
            {
                string strasse;
                // An order takes priority over a project for the label. The street is appended
                // only when it is not empty, and entries with neither an order nor a project show
                // their date.
                if (leistung.Auftrag != null)
                {
                    strasse = leistung.Auftrag?.AdrBau?.Strasse;
                    return "Auftrag " + leistung.Auftrag.Auftrnr
                        + (!string.IsNullOrEmpty(strasse) ? " (" + strasse + ")" : "");
                }
                else if (leistung.Projekt != null)
                {
                    return "Projekt " + leistung.Projekt.Projektnr + " (" + leistung.Projekt.Name + ")";
                }
                else
                {
                    return "Leistung von " + leistung.Datum?.ToString("dd.MM.yyyy HH:mm");
                }
            }).ToList().Aggregate("", (result, entry) =>
            {
                return result + (result != "" ? Environment.NewLine + entry : entry);
            });

            return unfertigeLeistungenText;
        }

        /// <summary>
        /// Every entry is given the same context. Whether and when each one writes is decided by
        /// Leistung.SaveToDb.
        /// </summary>
        public void SaveToDb()
        {
            using (var dbContext = new SqliteDB())
            {
                foreach (var leistung in this)
                {
                    leistung.SaveToDb(dbContext);
                }
            }
        }
    }
}
