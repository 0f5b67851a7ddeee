/*
 * Reads Stundenart rows, limited to active ones (Aktiv == 1) of the Mandant taken from the shared
 * request handler. They can be narrowed to the types whose standard project matches a given
 * project, and the standard type is the one with the lowest Reihenfolge.
 */
using PrisaRo.Interfaces;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class Stundenart : ILabelObject
    {
        #region Properties

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Aktiv { get; set; }
        public int Reihenfolge { get; set; }
        public string Name { get; set; }
        public double Zuschlag { get; set; } = 0;
        public int Mandant { get; set; }
        public int OhneBerechnung { get; set; } = -1;
        public bool Regiekennzeichen { get; set; } = false;
        public int StandardprojektLabelId { get; set; } = 0;
        public int Autofehlzeit { get; set; } = 0;

        #endregion

        #region Methods

        /// <summary>
        /// Returns an unexecuted query bound to the caller's context, so the caller must enumerate
        /// it before disposing that context. With a project id, types whose StandardprojektLabelId
        /// matches are preferred; if none match (for example, no type has project 7), all active
        /// types of the Mandant are returned.
        /// </summary>
        public static IQueryable<Stundenart> GetStundenarten(SqliteDB dbContext, int projektLabelId = 0)
        {
            if (projektLabelId == 0)
            {
                // The Mandant string from the request handler must parse as an integer.
                return dbContext.Stundenarten.Where(s => s.Mandant == int.Parse(RequestHandler.Instance.Mandant) && s.Aktiv == 1);
            }
            else
            {
                var stundenarten = dbContext.Stundenarten.Where(s => s.Mandant == int.Parse(RequestHandler.Instance.Mandant) && s.Aktiv == 1 && s.StandardprojektLabelId == projektLabelId);
                // Count() runs an extra query to decide between the project-specific set and the
                // fallback.
                if (stundenarten != null && stundenarten.Count() > 0)
                {
                    return stundenarten;
                }
                else
                {
                    return dbContext.Stundenarten.Where(s => s.Mandant == int.Parse(RequestHandler.Instance.Mandant) && s.Aktiv == 1);
                }
            }
        }

        /// <summary>
        /// True when at least one active Stundenart exists for the current Mandant.
        /// </summary>
        public static bool StundenartenExist()
        {
            using (var dbContext = new SqliteDB())
            {
                return GetStundenarten(dbContext).Count() > 0;
            }
        }

        /// <summary>
        /// Lädt eine Stundenart aus der Datenbank
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public static Stundenart GetFromDbByLabelId(int labelId)
        {
            using (var dbContext = new SqliteDB())
            {
                return dbContext.Stundenarten.FirstOrDefault(s => s.LabelId == labelId);
            }
        }

        public static Stundenart GetStandardStundenart()
        {
            using (var dbContext = new SqliteDB())
            {
                // The first by Reihenfolge is the standard; null is returned when no active type
                // exists.
                var stundenarten = GetStundenarten(dbContext).OrderBy(s => s.Reihenfolge).ToList();
                if(stundenarten != null && stundenarten.Count > 0)
                {
                    return stundenarten[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns Name as the display text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
        #endregion
    }
}
