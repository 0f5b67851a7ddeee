using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data.Database
{
    /// <summary>
    /// Holds per-order display options for a service report, such as whether working times,
    /// material and the customer signature are offered, and loads them from the local SQLite table
    /// by label id, falling back to show-everything defaults.
    /// </summary>
    public class LMOption
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Name { get; set; }
        public bool KundenunterschriftAnbieten { get; set; }
        public bool ShowArbeitszeiten { get; set; }
        public bool ShowMaterial { get; set; }
        public bool IsBerichtVersendbar { get; set; }
        public bool IsLeistungBuchbarFuerWeitereMonteure { get; set; }

        /// <summary>
        /// Lädt die Option des Auftrags; ohne Option gilt das bisherige Verhalten (alles anzeigen,
        /// Kundenunterschrift nur wenn der Auftrag sie zulässt).
        /// </summary>
        public static LMOption GetFromDb(int labelId, bool isSignableByCustomer = true)
        {
            LMOption option = null;
            // Ids of 0 or below skip the query and go straight to the defaults.
            if (labelId > 0)
            {
                using (var db = new SqliteDB())
                {
                    option = db.LMOptionen.FirstOrDefault(o => o.LabelId == labelId);
                }
            }

            if (option == null)
            {
                // The defaults show everything, while IsLeistungBuchbarFuerWeitereMonteure stays
                // false.
                option = new LMOption
                {
                    LabelId = labelId,
                    ShowArbeitszeiten = true,
                    ShowMaterial = true,
                    IsBerichtVersendbar = true,
                    KundenunterschriftAnbieten = true
                };
            }
            // Both must agree: a stored true with isSignableByCustomer false gives false, and a
            // stored false stays false whatever the caller passes.
            option.KundenunterschriftAnbieten = option.KundenunterschriftAnbieten && isSignableByCustomer;
            return option;
        }
    }
}
