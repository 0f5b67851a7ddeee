/*
 * Maps Mandant rows and reads them from SqliteDB by Nummer or as a list sorted by Nummer. Each
 * query uses its own context, and ToString shows the Name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Mandant
    {
        [Key]
        public int Id { get; set; }
        public int Nummer { get; set; }
        public string Name { get; set; }
        public string Farbe { get; set; }

        public static Mandant GetFromDbByNummer(int nummer)
        {
            using (var db = new SqliteDB())
            {
                // First row with that Nummer, or null.
                return db.Mandanten.FirstOrDefault(m => m.Nummer == nummer);
            }
        }

        public static List<Mandant> GetMandanten()
        {
            using (var db = new SqliteDB())
            {
                return db.Mandanten.OrderBy(m => m.Nummer).ToList();
            }
        }

        public override string ToString()
        {
            // Used wherever the object is turned into text; a null Name gives null.
            return Name;
        }
    }
}
