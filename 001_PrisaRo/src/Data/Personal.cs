/*
 * Personal entries live in the Monteure set, and this class queries them in several ways. Each
 * static helper opens its own SqliteDB context and materializes the result with ToList before the
 * context is disposed, so callers get detached lists. The int flags Gewerblich, InKundendienst,
 * InZeiterfassung and InAufgaben count as set only when they equal 1. The GetQueryable methods
 * return queries that have not run yet, so they must be enumerated while the caller's context is
 * still open. AktuelleMonteurIdentNr keeps a static copy of the Identnr setting and writes each
 * new value back to it.
 */
using PrisaRo.Interfaces;
using static PrisaRo.Models.Feature;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace PrisaRo.Data
{
    public class Personal : IPersonalOrTeam, ILabelObject
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Name { get; set; }
        public int Mandant { get; set; }
        public string Personalnummer { get; set; }
        public int Verwaltung { get; set; }
        public int Gewerblich { get; set; }
        public int InKundendienst { get; set; }
        public int InZeiterfassung { get; set; }
        public int InAufgaben { get; set; }
        /// <summary>
        /// Nur für die Aufgaben Legacy Version
        /// </summary>
        [System.Obsolete("Nur für die Aufgaben Legacy Version")]
        public int LabelTeamId { get; set; }
        public int MarkedAsDeleted { get; set; }
        public string Lagerprojekt { get; set; }

        /// <summary>
        /// Gibt alle Personaleinträge der Zeiterfassung sortiert nach Namen zurück
        /// </summary>
        [NotMapped]
        public static List<Personal> ZeiterfassungPersonal
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    // The sort is on Name as stored, without lowercasing, so it can differ from
                    // the case-insensitive order of KalenderPersonal and GewerblichPersonal.
                    return db.Monteure.Where(p => p.InZeiterfassung == 1).OrderBy(p => p.Name).ToList();
                }
            }
        }

        /// <summary>
        /// Liefert alle Personaleinträge sortiert nach Namen
        /// </summary>
        public static List<Personal> GetPersonalliste()
        {
            using (var db = new SqliteDB())
            {
                return db.Monteure.OrderBy(p => p.Name).ToList();
            }
        }

        /// <summary>
        /// Liefert alle Personaleinträge der Zeiterfassung.
        /// </summary>
        public static List<Personal> GetZeiterfassungPersonal()
        {
            using (var db = new SqliteDB())
            {
                // Same filter as ZeiterfassungPersonal but without sorting, so the order is
                // whatever the database returns.
                return db.Monteure.Where(p => p.InZeiterfassung == 1).ToList();
            }
        }

        /// <summary>
        /// Gibt alle Personaleinträge für den Kalender sortiert als List<Personal> zurück
        /// </summary>
        public static List<Personal> KalenderPersonal
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    // Lowercasing the sort key makes the order ignore case, so "albert" and
                    // "Bauer" sort as a, b.
                    return GetQueryableKalenderPersonal(db).OrderBy(p => p.Name.ToLower()).ToList();
                }
            }
        }

        private static IQueryable<Personal> GetQueryableKalenderPersonal(SqliteDB dbContext)
        {
            // No filter is applied, so KalenderPersonal and GetKalenderPersonal both return every
            // entry in Monteure.
            return dbContext.Monteure;
        }

        /// <summary>
        /// Gibt alle PersonalEinträge für den Kalender als List<Personal> zurück
        /// </summary>
        public static List<Personal> GetKalenderPersonal()
        {
            using (var db = new SqliteDB())
            {
                return db.Monteure.ToList();
            }
        }

        /// <summary>
        /// Gibt alle Personaleinträge für den Kundendienst als List<Personal> zurück
        /// </summary>
        public static List<Personal> GetKundendienstPersonal()
        {
            using (var db = new SqliteDB())
            {
                return db.Monteure.Where(p => p.InKundendienst == 1).ToList();
            }
        }

        /// <summary>
        /// -1 means nothing has been loaded yet. Any value of 0 or below makes the getter read the
        /// setting again.
        /// </summary>
        private static int _AktuelleMonteurIdentNr = -1;
        public static int AktuelleMonteurIdentNr
        {
            get
            {
                if (_AktuelleMonteurIdentNr <= 0)
                {
                    // TryParse writes 0 into the field when the setting is missing or not numeric.
                    // Because 0 fails the guard above, the setting is read again on every access
                    // until a positive number is found.
                    int.TryParse(Einstellung.Lesen(Einstellung.Keys.Identnr, null), out _AktuelleMonteurIdentNr);
                }

                return _AktuelleMonteurIdentNr;
            }
            set
            {
                _AktuelleMonteurIdentNr = value;
                // The setter persists the new value immediately, so the setting and the cached
                // field stay equal.
                Einstellung.Schreiben(Einstellung.Keys.Identnr, _AktuelleMonteurIdentNr.ToString());
            }
        }

        public static IQueryable<Personal> GetQueryableKundendienstPersonal(SqliteDB dbContext)
        {
            // This filter matches GetKundendienstPersonal, but it stays composable so callers can
            // add conditions in their own context.
            return dbContext.Monteure.Where(p => p.InKundendienst == 1);
        }

        public static IQueryable<Personal> GetQueryableGewerblichPersonal(SqliteDB dbContext)
        {
            // With the feature set, gewerbliche staff from all Mandanten are returned. Otherwise
            // only those whose Mandant equals the current request's Mandant, parsed as an integer,
            // are returned.
            if (GlobalFeatures.GewerblichMandantenUebergreifend.IsSet())
            {
                return dbContext.Monteure.Where(p => p.Gewerblich == 1);
            }
            else
            {
                return dbContext.Monteure.Where(p => p.Gewerblich == 1 && p.Mandant == int.Parse(RequestHandler.Instance.Mandant));
            }
        }

        /// <summary>
        /// Gibt alle gewerblichen Personaleinträge sortiert als List<Personal> zurück
        /// </summary>
        [NotMapped]
        public static List<Personal> GewerblichPersonal
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    // This is the sorted variant. GetGewerblichPersonal below uses the same query
                    // unsorted.
                    return GetQueryableGewerblichPersonal(db).OrderBy(p => p.Name.ToLower()).ToList();
                }
            }
        }

        /// <summary>
        /// Liefert alle gewerblichen Personaleinträge als List<Personal> zurück
        /// </summary>
        public static List<Personal> GetGewerblichPersonal()
        {
            using (var db = new SqliteDB())
            {
                return GetQueryableGewerblichPersonal(db).ToList();
            }
        }

        /// <summary>
        /// Gibt alle Personaleinträge für die Aufgaben sortiert als List<Personal> zurück
        /// </summary>
        public static List<Personal> GetAufgabenPersonal()
        {
            using (var db = new SqliteDB())
            {
                return db.Monteure.Where(p => p.InAufgaben == 1).OrderBy(p => p.Name.ToLower()).ToList();
            }
        }

        /// <summary>
        /// Liefert den Personaleintrag mit der LabelId labelId
        /// </summary>
        public static Personal GetPersonalByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                // Returns null when no entry has that LabelId. If several match, the first the
                // database returns is used.
                return db.Monteure.FirstOrDefault(p => p.LabelId == labelId);
            }
        }

        public override string ToString()
        {
            // Returns Name unchanged, so an entry without a name yields null.
            return Name;
        }
    }
}
