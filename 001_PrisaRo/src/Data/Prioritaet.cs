/*
 * Priorities are kept in the local database with a number, sort order, text and a Windows color
 * integer. The hex color string is derived from that integer on demand and cached in _Color.
 * Anyone who changes ColorInt must either go through SetColorData or clear the cache. SaveFromXml
 * syncs the whole table with an XML node: existing rows are updated, new ones are added, and those
 * absent from the XML are deleted. SaveToDb decides between insert and update by Nummer.
 */
using PrisaRo.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml;

namespace PrisaRo.Data
{
    public class Prioritaet : ILabelObject
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Nummer { get; set; }
        public int Reihenfolge { get; set; }
        public string Text { get; set; }
        public int KDAuftragId { get; set; }
        /// <summary>
        /// Not stored; it only marks rows during SaveFromXml that were not found in the XML and are
        /// to be deleted.
        /// </summary>
        [NotMapped]
        public int Inaktiv { get; set; }

        /// <summary>
        /// The setter is private, so the value changes only through SetColorData or SaveFromXml,
        /// both of which keep Color consistent.
        /// </summary>
        public int ColorInt { get; private set; }

        [NotMapped]
        public string Color
        {
            get
            {
                // Computed once and cached. A later change to ColorInt is only reflected if _Color
                // is reset to null.
                if (_Color == null)
                {
                    _Color = Tools.ConvertWinColorToHexColor(ColorInt);
                }
                return _Color;
            }
            private set
            {
                _Color = value;
            }
        }

        [NotMapped]
        public bool IsDefaultColor
        {
            get
            {
                // White counts as the default color. Lowercasing makes "#FFFFFF" match as well.
                return Color.ToLower() == "#ffffff";
            }
        }

        public void SetColorData(int winColor)
        {
            ColorInt = winColor;
            // Sets both values together so the cache never holds a color from an earlier ColorInt.
            Color = Tools.ConvertWinColorToHexColor(winColor);
        }

        [NotMapped]
        private string _Color;

        [NotMapped]
        public static int PrioritaetNummerNormal = 1;

        /// <summary>
        /// Holt eine Prioritaet passend zu der übergebenen Nummer aus der DB (Sqlite)
        /// </summary>
        /// <param name="nummer">Nummer nach der gesucht wird</param>
        /// <returns>Prioritaet die passt, sonst null</returns>
        public static Prioritaet GetFromDbByNummer(int nummer)
        {
            using (var db = new SqliteDB())
            {
                return db.Prioritaeten.FirstOrDefault(p => p.Nummer == nummer);
            }
        }

        /// <summary>
        /// Gibt sortiert nach Text alle Prioritaeten als List<Prioritaet> zurück für die allgemeine Verwendung
        /// </summary>
        public static List<Prioritaet> GetPrioritaetenliste()
        {
            using (var db = new SqliteDB())
            {
                return db.Prioritaeten.OrderBy(p => p.Text).ToList();
            }
        }

        /// <summary>
        /// Speichert diese Prioritaet in der DB (Sqlite)
        /// </summary>
        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // The lookup runs in a separate context and matches on Nummer rather than the Id
                // key, which decides whether this instance is inserted or updated.
                if (GetFromDbByNummer(Nummer) == null)
                {
                    db.Add(this);
                }
                else
                {
                    db.Update(this);
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Übernimmt die Prioritaeten aus dem XML in die lokale DB.
        /// Nicht mehr enthaltene Prioritaeten werden gelöscht.
        /// </summary>
        /// <param name="kdprioritaetenNode">Knoten mit den 'prioritaet' Einträgen</param>
        public static void SaveFromXml(XmlNode kdprioritaetenNode)
        {
            // A null node leaves the table untouched and deletes nothing.
            if (kdprioritaetenNode == null) return;
            using (var db = new SqliteDB())
            {
                var dbPrios = db.Prioritaeten.ToList();
                // Every existing row starts out marked for deletion, and each one found in the XML
                // is unmarked below. Example: the database holds Nummer 1, 2 and 3 and the XML
                // lists 1 and 3, so only 2 is removed. An XML without prioritaet entries removes
                // all rows.
                dbPrios.ForEach(prio => prio.Inaktiv = 1);

                var prioNodes = kdprioritaetenNode.SelectNodes("prioritaet");
                if (prioNodes != null && prioNodes.Count > 0)
                {
                    foreach (XmlNode prioNode in prioNodes)
                    {
                        int nummer;
                        // A node whose nr is not an integer is skipped. A row matching it stays
                        // marked unless another node supplies that number.
                        if (int.TryParse(prioNode.SelectSingleNode("nr").InnerText, out nummer))
                        {
                            Prioritaet p = dbPrios.FirstOrDefault(_p => _p.Nummer == nummer);

                            if (p == null)
                            {
                                // New instances are not in dbPrios, so the removal loop never
                                // touches them.
                                p = new Prioritaet { Nummer = nummer };
                            }
                            else
                            {
                                p.Inaktiv = 0;
                            }

                            // A new instance whose Id is still unset is tracked by EF Core as
                            // Added. Rows loaded above are already tracked, so the changes below
                            // are detected by SaveChanges.
                            db.Attach(p);

                            int labelId;
                            // If labelid is not numeric, the previous LabelId is kept.
                            if (int.TryParse(prioNode.Attributes.GetNamedItem("labelid").InnerText, out labelId))
                            {
                                p.LabelId = labelId;
                            }

                            int itemColor;
                            if (int.TryParse(prioNode.SelectSingleNode("farbe").InnerText, out itemColor))
                            {
                                // The cache is cleared so that Color is recomputed from the new
                                // ColorInt on its next read.
                                p._Color = null;
                                p.ColorInt = itemColor;
                            }

                            int sortId;
                            if (int.TryParse(prioNode.SelectSingleNode("reihenfolge").InnerText, out sortId))
                            {
                                p.Reihenfolge = sortId;
                            }

                            p.Text = prioNode.SelectSingleNode("text").InnerText;
                        }
                    }
                }

                // remove unavailable prios
                foreach (Prioritaet p in dbPrios.Where(p => p.Inaktiv == 1))
                {
                    // Only rows still marked after processing the XML are deleted.
                    db.Prioritaeten.Remove(p);
                }

                // One SaveChanges call writes inserts, updates and deletions together.
                db.SaveChanges();
            }
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
