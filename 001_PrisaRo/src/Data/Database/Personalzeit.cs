/*
 * Stores the preset working hours and two breaks per weekday in the local database and rebuilds
 * that table from an XML server response. The import replaces all rows with a single SaveChanges,
 * and the private readers turn missing or unparsable times into zero.
 */
using PrisaRo.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml;

namespace PrisaRo.Data.Database
{
    /// <summary>
    /// Vorgegebene Arbeitszeit eines Wochentags mit zwei Pausen
    /// </summary>
    public class Personalzeit
    {
        [Key]
        public int Id { get; set; }
        public DayOfWeekGerman Tag { get; set; }
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public TimeSpan Pause1From { get; set; }
        public TimeSpan Pause1Until { get; set; }
        public TimeSpan Pause2From { get; set; }
        public TimeSpan Pause2Until { get; set; }

        public static Personalzeit GetFromDbByDay(DayOfWeekGerman tag)
        {
            using (var db = new SqliteDB())
            {
                // Returns null when the day has no row; if a day was imported twice, it returns
                // whichever row the query yields first.
                return db.Personalzeiten.FirstOrDefault(p => p.Tag == tag);
            }
        }

        /// <summary>
        /// Ersetzt die Personalzeiten durch die der Antwort:
        /// zeit @tag (1 = Montag … 7 = Sonntag) mit start, ende, pause1von, pause1bis, pause2von, pause2bis (HH:mm) als Attribut oder Element
        /// </summary>
        public static void ImportPersonalzeiten(XmlNodeList zeitNodes)
        {
            // A null list leaves the table untouched, whereas an empty list clears it.
            if (zeitNodes == null)
                return;

            using (var db = new SqliteDB())
            {
                // Removal and additions are written by the single SaveChanges at the end, so they
                // are saved together.
                db.Personalzeiten.RemoveRange(db.Personalzeiten);
                foreach (XmlNode node in zeitNodes)
                {
                    int tag = Tools.Obj2Int(Lesen(node, "tag"));
                    // Days outside Montag to Sonntag are skipped, e.g. a tag of 0 or 8.
                    if (tag < (int)DayOfWeekGerman.Montag || tag > (int)DayOfWeekGerman.Sonntag)
                        continue;

                    db.Personalzeiten.Add(new Personalzeit
                    {
                        Tag = (DayOfWeekGerman)tag,
                        Start = Zeit(Lesen(node, "start")),
                        End = Zeit(Lesen(node, "ende")),
                        Pause1From = Zeit(Lesen(node, "pause1von")),
                        Pause1Until = Zeit(Lesen(node, "pause1bis")),
                        Pause2From = Zeit(Lesen(node, "pause2von")),
                        Pause2Until = Zeit(Lesen(node, "pause2bis"))
                    });
                }
                db.SaveChanges();
            }
        }

        private static string Lesen(XmlNode node, string name)
        {
            // An attribute takes precedence over a child element of the same name; the result is
            // null when neither exists.
            return node.Attributes?.GetNamedItem(name)?.InnerText ?? node.SelectSingleNode(name)?.InnerText;
        }

        private static TimeSpan Zeit(string text)
        {
            // Missing or unparsable text becomes 00:00, so "08:30" gives 8 h 30 min while empty
            // text gives zero.
            return TimeSpan.TryParse(text, out TimeSpan zeit) ? zeit : TimeSpan.Zero;
        }
    }
}
