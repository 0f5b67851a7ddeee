/*
 * Maps Logbucheintrag rows and reads single rows from SqliteDB, either by local Id or by
 * KdAuftrId. Each lookup opens and disposes its own context and returns the first match, or null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Logbucheintrag
    {
        [Key]
        public int Id { get; set; }
        public int KdAuftrId { get; set; }
        public string KdAuftrnr { get; set; }
        public int MonteurId { get; set; }
        public int Statusnummer { get; set; }
        public int AdrId { get; set; }
        public int AnlageId { get; set; }
        public DateTime Datum { get; set; }
        public string Auftragtext { get; set; }
        public string AusgefArbeiten { get; set; }
        public string Scann { get; set; }

        public static Logbucheintrag GetFromDbById(int id)
        {
            using (var db = new SqliteDB())
            {
                // Null when no row has that Id.
                return db.Logbucheintraege.FirstOrDefault(l => l.Id == id);
            }
        }

        public static Logbucheintrag GetFromDbByKdLabelId(int kdLabelId)
        {
            using (var db = new SqliteDB())
            {
                // The parameter is matched against KdAuftrId. If several rows share it, only the
                // first row the query yields is returned.
                return db.Logbucheintraege.FirstOrDefault(l => l.KdAuftrId == kdLabelId);
            }
        }
    }
}
