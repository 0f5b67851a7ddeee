/*
 * Holds a Vertrag with its number and Art, loaded from the local database by LabelId.
 */
using PrisaRo.Interfaces;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Vertrag : ILabelObject
    {
        #region Properties

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }

        public string Nummer { get; set; }
        public string Art { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Lädt einen DB-Eintrag
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public static Vertrag GetFromDbByLabelId(int labelId)
        {
            // Returns null when no row matches, or the first match when several share the label
            // id.
            using (var dbContext = new SqliteDB())
            {
                return dbContext.Vertraege.FirstOrDefault(a => a.LabelId == labelId);
            }
        }

        #endregion
    }
}
