/*
 * Stores measurement values from server XML responses. Each messwert child is inserted or updated
 * in the local database, keyed by its server id attribute.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace PrisaRo.Data
{
    public class Messwert
    {
        [Key]
        public int Id { get; set; }

        public int LabelId { get; set; }

        public int Erwnr { get; set; }  //Messergebnisnummer

        public DateTime Datum { get; set; }

        public string Wert { get; set; }

        public static Messwert GetFromDbByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.Messwerte.FirstOrDefault(m => m.LabelId == labelId);
            }
        }

        public static void SaveToDbFromXmlResponse(XmlNode messwerteNode)
        {
            if (messwerteNode == null)
            {
                return;
            }

            var messwertNodes = messwerteNode.SelectNodes("messwert");
            if (messwertNodes.Count == 0)
            {
                return;
            }
            
            using (var db = new SqliteDB())
            {
                foreach(XmlNode messwertNode in messwertNodes)
                {
                    // Nodes whose id reads as 0 are skipped and never stored.
                    int labelId = Tools.Obj2Int(messwertNode.Attributes.GetNamedItem("id").InnerText);
                    if (labelId == 0)
                    {
                        continue;
                    }

                    // The lookup runs in its own context, so the row it returns is detached;
                    // Update below attaches it and marks it modified.
                    Messwert messwert = GetFromDbByLabelId(labelId);
                    if (messwert == null)
                    {
                        messwert = new Messwert();
                    }

                    // The date attribute is parsed with German culture.
                    messwert.Datum = DateTime.Parse(messwertNode.Attributes.GetNamedItem("datum").InnerText, new CultureInfo("de-DE"));
                    messwert.Erwnr = Tools.Obj2Int(messwertNode.Attributes.GetNamedItem("erwnr").InnerText);
                    messwert.Wert = messwertNode.InnerText;
                    messwert.LabelId = labelId;

                    if (messwert.Id == 0)
                    {
                        db.Messwerte.Add(messwert);
                    }
                    else
                    {
                        db.Messwerte.Update(messwert);
                    }
                    // Each value is saved on its own, so values processed before a failing node
                    // stay stored.
                    db.SaveChanges();
                }
            }
        }
    }
}
