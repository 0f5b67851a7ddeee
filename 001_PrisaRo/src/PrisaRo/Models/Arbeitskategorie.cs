using PrisaRo.Data.Database;

namespace PrisaRo.Models
{
    public class Arbeitskategorie
    {
        public int LabelId { get; set; }
        public int Aktiv { get; set; }
        public int HauptkategorieId { get; set; }
        public int Reihenfolge { get; set; }
        public string Name { get; set; }

        public static Arbeitskategorie FromDb(int labelId)
        {
            // falls ein Fehler auftritt, kommt das letzte Objekt aus der Datenbank zurueck
            var ret = new Arbeitskategorie();
            ret.LabelId = labelId;

            var db = Data.Database.Arbeitskategorie.GetFromDb(labelId);
            if (db != null)
            {
                ret.Name = db.Name;
                ret.Reihenfolge = db.Reihenfolge;
                ret.HauptkategorieId = db.HauptkategorieLabelId;
                ret.Aktiv = db.Aktiv;
            }
            return ret;
        }

        public static Arbeitskategorie FromDb(Data.Database.Arbeitskategorie arbeitskategorieDb)
        {
            var ret = new Arbeitskategorie();
            ret.LabelId = arbeitskategorieDb.LabelId;
            ret.Name = arbeitskategorieDb.Name;
            ret.Reihenfolge = arbeitskategorieDb.Reihenfolge;
            ret.HauptkategorieId = arbeitskategorieDb.HauptkategorieLabelId;
            ret.Aktiv = arbeitskategorieDb.Aktiv;
            return ret;
        }
    }
}
