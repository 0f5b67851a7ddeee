/*
 * Defines status codes for customer service orders and keeps one static, lazily loaded list of the
 * status rows stored in the database. Main statuses are multiples of 100, and a sub-status is any
 * code between a main status and the next one, so 215 belongs to 200. Most lookups read the cached
 * Stati list, while Hauptstatus and GetFromDbByStatusnummer query the database directly.
 * SaveFromXml and EnsureKdStatiExist reconcile the stored rows with incoming XML and with four
 * required base statuses. Only SaveFromXml replaces the cached list.
 */
using PrisaRo.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Xml;

namespace PrisaRo.Data
{
    /// <summary>
    /// Main codes step by 100. Unknown (-1) is used only for in-memory placeholders, and SaveToDb
    /// skips it.
    /// </summary>
    [NotMapped]
    public class Statusnummern
    {
        public static readonly int Unknown = -1;
        public static readonly int Offen = 0;
        public static readonly int InArbeit = 100;
        public static readonly int WareBestellt = 200;
        public static readonly int Erledigt = 300;
        public static readonly int Berechnet = 400;
        public static readonly int Storniert = 500;
        public static readonly int OhneBerechnung = 600;
        public static readonly int Projektabrechnung = 700;
    }

    public class KDStatus : ILabelObject
    {
        /// <summary>
        /// Loaded from the database on first access, sorted by Statusnummer, and reused from then
        /// on. SaveToDb and EnsureKdStatiExist do not refresh it. SaveFromXml replaces it.
        /// </summary>
        public static List<KDStatus> Stati
        {
            get
            {
                if(_Stati == null)
                {
                    _Stati = GetStatiFromDb();
                }
                return _Stati;
            }
            private set
            {
                _Stati = value;
            }
        }
        private static List<KDStatus> _Stati;

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Statusnummer { get; set; }
        public int Reihenfolge { get; set; }
        public string Statustext { get; set; }
        public int MobilUnsichtbar { get; set; }
        /// <summary>
        /// Excluded from the mapping. It serves only as an in-memory marker inside SaveFromXml for
        /// rows that the XML no longer lists.
        /// </summary>
        [NotMapped]
        private int Inaktiv { get; set; }
        
        /// <summary>
        /// Compares against 300, so every higher code also counts as done, for example 400
        /// (Berechnet) or 500 (Storniert).
        /// </summary>
        [NotMapped]
        public bool IsErledigt
        {
            get
            {
                return this.Statusnummer >= Statusnummern.Erledigt;
            }
        }

        [NotMapped]
        private bool? _IsHauptstatus;
        /// <summary>
        /// Computed once and cached, so a later change to Statusnummer does not update it. In C#,
        /// -1 % 100 is -1, so Unknown is not a main status.
        /// </summary>
        [NotMapped]
        public bool IsHauptstatus {
            get
            {
                if (_IsHauptstatus == null)
                {
                    _IsHauptstatus = Statusnummer % 100 == 0;
                }
                return (bool)_IsHauptstatus;
            }
        }

        [NotMapped]
        private KDStatus _Hauptstatus;
        /// <summary>
        /// Cached after the first lookup. For a main status this returns the instance itself.
        /// Otherwise it comes from a fresh database query, not from Stati.
        /// </summary>
        [NotMapped]
        public KDStatus Hauptstatus
        {
            get
            {   
                if (_Hauptstatus == null)
                {
                    _Hauptstatus = GetHauptstatus();
                }
                return _Hauptstatus;
            }
        }

        [NotMapped]
        private List<KDStatus> _Unterstati;
        [NotMapped]
        public List<KDStatus> Unterstati
        {
            // Computed once from Stati. It is an empty list for any status that is not a main
            // status.
            get
            {
                if (_Unterstati == null)
                {
                    _Unterstati = GetUnterstati();
                }
                return _Unterstati;
            }
        }

        public KDStatus() {}
        public static KDStatus GetStatusOffen()
        {
            return Stati.FirstOrDefault(s => s.Statusnummer == Statusnummern.Offen);
        }
        public static KDStatus GetStatusInArbeit()
        {
            return Stati.FirstOrDefault(s => s.Statusnummer == Statusnummern.InArbeit);
        }
        public static KDStatus GetStatusWareBestellt()
        {
            return Stati.FirstOrDefault(s => s.Statusnummer == Statusnummern.WareBestellt);
        }
        public static KDStatus GetStatusErledigt()
        {
            return Stati.FirstOrDefault(s => s.Statusnummer == Statusnummern.Erledigt);
        }

        /// <summary>
        /// Includes sub-statuses as well, for example 250, but not 300 itself.
        /// </summary>
        public static List<KDStatus> GetStatiBelowErledigt()
        {
            return Stati.Where(s => s.Statusnummer < Statusnummern.Erledigt).ToList();
        }

        private static List<KDStatus> GetStatiFromDb()
        {
            using (var dbContext = new SqliteDB())
            {
                return dbContext.KDStati.OrderBy(s => s.Statusnummer).ToList();
            }
        }
        /// <summary>
        /// Multiplies by 100, so 3 becomes 300.
        /// </summary>
        public static int OldStatusnummerToStatusnummer(int oldStatusnummer)
        {
            return oldStatusnummer * 100;
        }
        /// <summary>
        /// Integer division drops the sub-status part, so 315 becomes 3.
        /// </summary>
        public static int StatusnummerToOldStatusnummer(int statusnummer)
        {
            return statusnummer / 100;
        }
        public static KDStatus GetFromDbByStatusnummer(int statusnummer)
        {
            // Returns an unsaved placeholder with Id 0 instead of querying the database. Any other
            // code that has no row returns null.
            if (statusnummer == Statusnummern.Unknown)
            {
                return new KDStatus() { Id = 0, Statusnummer = Statusnummern.Unknown, Statustext = "Unbekannt" };
            }
            using (var dbContext = new SqliteDB())
            {
                return dbContext.KDStati.FirstOrDefault(s => s.Statusnummer == statusnummer);
            }
        }
        private KDStatus GetHauptstatus()
        {
            if (Statusnummer == Statusnummern.Unknown)
            {
                return new KDStatus() { Id = 0, Statusnummer = Statusnummern.Unknown, Statustext = "Unbekannt" };
            }
            // For 215, rest is 15 and the query looks for 200. For 200, rest is 0 and the instance
            // is its own main status.
            var rest = Statusnummer % 100;
            if (rest == 0)
            {
                return this;
            }
            var statusnummerHauptstatus = Statusnummer - rest;
            using (var dbContext = new SqliteDB())
            {
                return dbContext.KDStati.FirstOrDefault(s => s.Statusnummer == statusnummerHauptstatus);
            }
        }

        private List<KDStatus> GetUnterstati()
        {
            if (!IsHauptstatus)
            {
                return new List<KDStatus>();
            }
            // For 200, this selects codes 201 to 299 from Stati, ordered by Reihenfolge rather
            // than by code.
            return Stati.Where(s => s.Statusnummer > Statusnummer && s.Statusnummer < (Statusnummer + 100)).OrderBy(s => s.Reihenfolge).ToList();
        }

        public static List<KDStatus> GetHauptstatusliste()
        {
            return Stati.Where(s => s.Statusnummer % 100 == 0).OrderBy(s => s.Reihenfolge).ToList();
        }

        public static List<KDStatus> GetHauptstatiBelowErledigt()
        {
            return Stati.Where(s => s.Statusnummer < Statusnummern.Erledigt && s.Statusnummer % 100 == 0).OrderBy(s => s.Reihenfolge).ToList();
        }

        /// <summary>
        /// Placeholders are never stored. Whether to add or update is decided by looking up the
        /// Statusnummer, not the Id.
        /// </summary>
        public void SaveToDb()
        {
            if (Statusnummer == Statusnummern.Unknown)
            {
                return;
            }
            using (var dbContext = new SqliteDB())
            {
                if(KDStatus.GetFromDbByStatusnummer(Statusnummer) == null)
                {
                    dbContext.Add(this);
                }
                else
                {
                    dbContext.Update(this);
                }
                dbContext.SaveChanges();
            }
        }
        /// <summary>
        /// A null node leaves the database and the cache untouched. A node with no statusart
        /// children removes every stored row and empties Stati.
        /// </summary>
        public static void SaveFromXml(XmlNode kdstatusartenNode)
        {
            if (kdstatusartenNode == null)
            {
                return;
            }
            using (var dbContext = new SqliteDB())
            {
                var kdstatiFromDb = dbContext.KDStati.ToList();
                // Zunächst alle Inaktiv markieren
                kdstatiFromDb.ForEach(status => status.Inaktiv = 1);
                
                var statiFromXml = new List<KDStatus>();
                // Gemeldete Status einfügen bzw updaten
                var nodelist = kdstatusartenNode.SelectNodes("statusart");
                if (nodelist != null && nodelist.Count > 0)
                {
                    foreach (XmlNode node in nodelist)
                    {
                        int statusnummer;
                        // Each statusart node needs status, reihenfolge, mobilunsichtbar and
                        // statustext child elements and a labelid attribute. A missing one throws
                        // a NullReferenceException before SaveChanges runs. An unparseable status
                        // skips the node, so any stored row with that code stays marked and is
                        // deleted.
                        if (Int32.TryParse(node.SelectSingleNode("status").InnerText, out statusnummer))
                        {
                            var kdstatus = kdstatiFromDb.FirstOrDefault(s => s.Statusnummer == statusnummer);
                            if (kdstatus == null)
                            {
                                kdstatus = new KDStatus
                                {
                                    Statusnummer = statusnummer
                                };
                            }
                            else
                            {
                                kdstatus.Inaktiv = 0;
                            }
                            // Rows loaded above are already tracked by this context. New instances
                            // are attached with Id 0, so EF Core handles them as additions when
                            // changes are saved.
                            dbContext.Attach(kdstatus);
                            int intValue;
                            // A value that does not parse keeps the previous value on an existing
                            // row, or 0 on a new one.
                            if (Int32.TryParse(node.Attributes.GetNamedItem("labelid").InnerText, out intValue))
                            {
                                kdstatus.LabelId = intValue;
                            }
                            if (Int32.TryParse(node.SelectSingleNode("reihenfolge").InnerText, out intValue))
                            {
                                kdstatus.Reihenfolge = intValue;
                            }
                            if (Int32.TryParse(node.SelectSingleNode("mobilunsichtbar").InnerText, out intValue))
                            {
                                kdstatus.MobilUnsichtbar = intValue;
                            }
                            kdstatus.Statustext = node.SelectSingleNode("statustext").InnerText;

                            statiFromXml.Add(kdstatus);
                        }
                    }
                }
                // Deletions and the XML-driven inserts and updates are committed together in one
                // SaveChanges.
                dbContext.KDStati.RemoveRange(kdstatiFromDb.Where(p => p.Inaktiv == 1));
                dbContext.SaveChanges();
                // The new cache follows XML order, not Statusnummer order. A code that appears
                // twice in the XML appears twice here.
                KDStatus.Stati = statiFromXml;
            }
        }
        /// <summary>
        /// Guarantees the four base statuses that the GetStatus helpers look up, and forces their
        /// texts back to the values listed here. Stati is not reloaded afterwards.
        /// </summary>
        public static void EnsureKdStatiExist()
        {
            var missingStati = new List<ValueTuple<int, string>>
            {
                new ValueTuple<int, string>(Statusnummern.Offen, "offen"),
                new ValueTuple<int, string>(Statusnummern.InArbeit, "in Arbeit"),
                new ValueTuple<int, string>(Statusnummern.WareBestellt, "Ware bestellt"),
                new ValueTuple<int, string>(Statusnummern.Erledigt, "erledigt")
            };

            using (var dbContext = new SqliteDB())
            {
                foreach (var statusTuple in missingStati)
                {
                    // Existing rows are tracked by this context, so changing Statustext is enough
                    // for SaveChanges to update them.
                    var status = dbContext.KDStati.FirstOrDefault(s => s.Statusnummer == statusTuple.Item1);
                    if (status == null)
                    {
                        status = new KDStatus
                        {
                            Statusnummer = statusTuple.Item1,
                            Statustext = statusTuple.Item2
                        };
                        dbContext.KDStati.Add(status);
                    }
                    else if (status.Statustext != statusTuple.Item2)
                    {
                        status.Statustext = statusTuple.Item2;
                    }
                }
                // One save commits all additions and text corrections at once.
                dbContext.SaveChanges();
            }
        }
    }
}
