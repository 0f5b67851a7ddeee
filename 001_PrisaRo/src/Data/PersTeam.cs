using PrisaRo.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class PersTeam : ILabelObject
    {
        /// <summary>
        /// LabelId is the key, so there is at most one team assignment per label; the lookup
        /// returns null when none matches.
        /// </summary>
        [Key]
        public int LabelId { get; set; }
        public int TeamNr { get; set; }
        public int MontNr { get; set; }

        /// <summary>
        /// Holt die PersTeam-Zuordnung mit der übergebenen LabelId aus der DB (Sqlite)
        /// </summary>
        public static PersTeam GetFromDbByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.PersTeams.FirstOrDefault(f => f.LabelId == labelId);
            }
        }

        /// <summary>
        /// Gibt die Ids aller einem Monteur zugeordneten Teams zurück
        /// </summary>
        /// <param name="montNr">Monteur für den die Teams angefordert sind</param>
        public static List<int> GetTeamIdsByMontNr(int montNr)
        {
            using (var db = new SqliteDB())
            {
                // Each call opens its own context, and ToList runs the query before it is
                // disposed. An unknown montNr gives an empty list.
                return db.PersTeams.Where(p => p.MontNr == montNr).Select(p => p.TeamNr).ToList();
            }
        }

        /// <summary>
        /// Gibt die MontNr aller einem Team zugeordneten Monteure zurück
        /// </summary>
        /// <param name="teamId">Das Team für das die Monteure angefordert sind</param>
        public static List<int> GetMontNrsByTeamIds(int teamId)
        {
            using (var db = new SqliteDB())
            {
                // A team without members gives an empty list.
                return db.PersTeams.Where(p => p.TeamNr == teamId).Select(p => p.MontNr).ToList();
            }
        }
    }
}
