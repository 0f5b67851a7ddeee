using PrisaRo.Data.Database;
using System.Collections.Generic;
using System.Linq;

namespace PrisaRo.Models
{
    public class Arbeitsbereich
    {
        public int LabelId { get; set; }
        public int Mandant { get; set; }
        public int Aktiv { get; set; }
        public int Reihenfolge { get; set; }
        public Arbeitskategorie Arbeitskategorie { get; set; }
        public string Bereich { get; set; }
        public Stundenart Stundenart { get; set; }
        public string Kuerzel { get; set; }

        public static Arbeitsbereich FromDb(int labelId)
        {
            // falls ein Fehler auftritt, kommt das letzte Objekt aus der Datenbank zurueck
            var ret = new Arbeitsbereich();
            ret.LabelId = labelId;

            var db = Data.Database.Arbeitsbereich.GetFromDbByLabelId(labelId);
            if (db != null)
            {
                ret.Mandant = db.Mandant;
                ret.Aktiv = db.Aktiv;
                ret.Reihenfolge = db.Reihenfolge;
                ret.Arbeitskategorie = Arbeitskategorie.FromDb(db.ArbeitskategorieLabelId);
                ret.Bereich = db.Bereich;
                ret.Stundenart = Stundenart.FromDb(db.StundenartLabelId);
            }
            return ret;
        }

        public static Arbeitsbereich FromDb(Data.Database.Arbeitsbereich arbeitsbereichDb, List<Arbeitskategorie> arbeitskategorien = null)
        {
            var ret = new Arbeitsbereich
            {
                LabelId = arbeitsbereichDb.LabelId,
                Mandant = arbeitsbereichDb.Mandant,
                Aktiv = arbeitsbereichDb.Aktiv,
                Reihenfolge = arbeitsbereichDb.Reihenfolge,
                Bereich = arbeitsbereichDb.Bereich,
                Stundenart = Stundenart.FromDb(arbeitsbereichDb.StundenartLabelId),
            };

            if (arbeitskategorien != null)
            {
                ret.Arbeitskategorie = arbeitskategorien.FirstOrDefault(k => k.LabelId == arbeitsbereichDb.ArbeitskategorieLabelId);
                if (ret.Arbeitskategorie == null)
                {
                    ret.Arbeitskategorie = new Arbeitskategorie();
                }
            }
            else
            {
                ret.Arbeitskategorie = Arbeitskategorie.FromDb(arbeitsbereichDb.ArbeitskategorieLabelId);
            }

            return ret;
        }
    }
}
