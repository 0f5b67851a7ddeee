/*
 * Database entity for a work category, with a lookup that opens its own SqliteDB context and
 * returns the first row whose LabelId matches, or null when none does.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data.Database
{
    public class Arbeitskategorie
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Aktiv { get; set; }
        public int HauptkategorieLabelId { get; set; }
        public int Reihenfolge { get; set; }
        public string Name { get; set; }

        public static Arbeitskategorie GetFromDb(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.Arbeitskategorien.FirstOrDefault(k => k.LabelId == labelId);
            }
        }
    }
}
