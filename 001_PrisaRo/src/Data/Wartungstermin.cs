/*
 * Holds maintenance appointments stored in the local database, each tied to an Anlage through
 * AnlageLabelId. They can be loaded singly by LabelId or all together for one Anlage.
 */
using PrisaRo.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Wartungstermin : ILabelObject
    {
        #region Properties

        [Key]
        public int Id { get; set; }

        public int LabelId { get; set; }

        /// <summary>
        /// Label id of the Anlage this appointment belongs to; GetTermineFromDbByAnlageLabelId
        /// filters on it.
        /// </summary>
        public int AnlageLabelId { get; set; }

        public string Wartart { get; set; }

        public string Termin { get; set; }

        public string Terminart { get; set; }

        public int Periode { get; set; }

        public string Arbeit { get; set; }

        public TimeSpan Zeit { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Lädt einen Eintrag aus der Datenbank
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public static Wartungstermin GetFromDbByLabelId(int labelId)
        {
            using (var dbContext = new SqliteDB())
            {
               // Returns null when no row has this label id.
               return dbContext.Wartungstermine
                    .FirstOrDefault(a => a.LabelId == labelId);
            }
        }

        /// <summary>
        /// Lädt eine Wartungstermin aus der Datenbank
        /// </summary>
        /// <param name="anlageLabelId"></param>
        /// <returns></returns>
        public static List<Wartungstermin> GetTermineFromDbByAnlageLabelId(int anlageLabelId)
        {
            using (var dbContext = new SqliteDB())
            {
                // Returns an empty list when the Anlage has no appointments; the query sets no
                // sort order.
                return dbContext.Wartungstermine.Where(t => t.AnlageLabelId == anlageLabelId).ToList();
            }
        }

        #endregion
    }
}
