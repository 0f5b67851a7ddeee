/*
 * Loads teams from the local database by one label id, by a list of label ids, or all of them.
 * ToString marks a team's name with a team suffix.
 */
using PrisaRo.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Team : IPersonalOrTeam, ILabelObject
    {
        #region Properties

        [Key]
        public int LabelId { get; set; }

        public string Name { get; set; }

        public int Mandant { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Lädt einen Eintrag aus der Datenbank
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public static Team GetFromDbByLabelId(int labelId)
        {
            using (var dbContext = new SqliteDB())
            {
                return dbContext.Teams.FirstOrDefault(f => f.LabelId == labelId);
            }
        }

        public static List<Data.Team> GetAll()
        {
            using (var dbContext = new SqliteDB())
            {
                // Lowercasing the names sorts them without regard to case.
                return dbContext.Teams.OrderBy(t=>t.Name.ToLower()).ToList();
            }
        }

        public static List<Data.Team> GetTeamsByLabelIds(List<int> teamLabelIds)
        {
            using (var dbContext = new SqliteDB())
            {
                // The id list is translated into an IN query; ids without a team are skipped, an
                // empty list gives no teams, and the result does not follow the list's order.
                return dbContext.Teams.Where(t=>teamLabelIds.Contains(t.LabelId)).ToList();
            }
        }

        #endregion

        #region ToString

        /// <summary>
        /// For example, a team named "Nord" is shown as "Nord (Team)".
        /// </summary>
        public override string ToString()
        {
            return this.Name + " (Team)";
        }

        #endregion
    }
}
