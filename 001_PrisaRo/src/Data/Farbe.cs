/*
 * Keeps label colors in the Farben table, looked up by LabelId. GetFromDbByLabelId returns the
 * first matching row or null, and SaveKdXmlFarbeToDb copies a Models.Farbe into a new or existing
 * row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using PrisaRo.Interfaces;
using PrisaRo.Models;

namespace PrisaRo.Data
{
    public class Farbe: ILabelObject
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Forecolor { get; set; }
        public string Backcolor { get; set; }
        public int Bold { get; set; }
        public string Text { get; set; }

        public static Farbe GetFromDbByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                var farbe = db.Farben.FirstOrDefault(f => f.LabelId == labelId);
                return farbe;
            }
        }

        /// <summary>
        /// Returns "OK" on success and the exception message on any failure instead of throwing, so
        /// callers must check the returned string.
        /// </summary>
        public static string SaveKdXmlFarbeToDb(Models.Farbe farbe)
        {
            try
            {
                using(var db = new SqliteDB())
                {
                    Farbe dbFarbe = db.Farben.FirstOrDefault(a => a.LabelId == farbe.LabelId);
                    if (dbFarbe == null)
                    {
                        dbFarbe = new Farbe();
                    }

                    dbFarbe.LabelId = farbe.LabelId;
                    // Only LabelId and Backcolor are written here; Forecolor, Bold and Text keep
                    // their stored values, or stay unset on new rows.
                    dbFarbe.Backcolor = farbe.Wert.ToHex();

                    // An Id of 0 marks a row not yet in the database. An existing row is already
                    // tracked, so SaveChanges stores it without Add.
                    if (dbFarbe.Id == 0)
                    {
                        db.Farben. Add(dbFarbe);
                    }

                    db.SaveChanges();
                }
                return "OK";
            } 
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
