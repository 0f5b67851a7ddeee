/*
 * Database entity whose lookups each open a short-lived SqliteDB context, and which resolves its
 * related category and hour type from label ids rather than from navigation properties.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace PrisaRo.Data.Database
{
    public class Arbeitsbereich
    {
        [NotMapped]
        private Arbeitskategorie _ArbeitskategorieObject;

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Mandant { get; set; }
        public int Aktiv { get; set; }
        public int Reihenfolge { get; set; }
        public int ArbeitskategorieLabelId { get; set; }
        public string Bereich { get; set; }
        public int StundenartLabelId { get; set; }
        public int ZulageLabelId { get; set; }
        public string Kuerzel { get; set; }

        [NotMapped]
        public Arbeitskategorie ArbeitskategorieObject
        {
            get
            {
                // The cached category is reused only while its LabelId still matches
                // ArbeitskategorieLabelId, so changing that id makes the next read query again;
                // when no row matches, the cache stays null and every read queries again.
                if (_ArbeitskategorieObject == null || _ArbeitskategorieObject.LabelId != ArbeitskategorieLabelId)
                    _ArbeitskategorieObject = Arbeitskategorie.GetFromDb(ArbeitskategorieLabelId);
                return _ArbeitskategorieObject;
            }
        }

        [NotMapped]
        public Stundenart Stundenart => Stundenart.GetFromDbByLabelId(StundenartLabelId);

        public static Arbeitsbereich GetFromDbByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.Arbeitsbereiche.FirstOrDefault(a => a.LabelId == labelId);
            }
        }
    }
}
