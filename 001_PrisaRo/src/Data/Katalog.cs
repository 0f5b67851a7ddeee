/*
 * Maps Katalog rows and reads them from SqliteDB. Each query opens and disposes its own context
 * and returns results that are fully loaded before the context closes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Katalog
    {
        [Key]
        public int Id { get; set; }
        public int Nummer { get; set; }
        public string Name { get; set; }
        public int IsDalvelia { get; set; }

        public override string ToString() => Name;

        public static List<Katalog> GetKataloge()
        {
            using (var db = new SqliteDB())
            {
                // Sorted by Nummer, ascending; an empty table gives an empty list.
                return db.Kataloge.OrderBy(k => k.Nummer).ToList();
            }
        }

        public static List<Katalog> GetDalveliaKataloge()
        {
            using (var db = new SqliteDB())
            {
                // IsDalvelia is an int flag: only rows whose value is exactly 1 are returned,
                // still sorted by Nummer.
                return db.Kataloge.Where(k => k.IsDalvelia == 1).OrderBy(k => k.Nummer).ToList();
            }
        }

        public static Katalog GetFromDbByKatalognummer(int nummer)
        {
            using (var db = new SqliteDB())
            {
                // First row with that Nummer, or null when there is none.
                return db.Kataloge.FirstOrDefault(k => k.Nummer == nummer);
            }
        }
    }
}
