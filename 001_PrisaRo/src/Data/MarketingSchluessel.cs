/*
 * Maps MarketingSchluessel rows and saves them as an upsert. A row with the same AdresseLabelId
 * and Nummer is updated in place; otherwise this object is inserted when Id is 0, or updated by
 * Id.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace PrisaRo.Data
{
    public class MarketingSchluessel
    {
        [Key]
        public int Id { get; set; }
        public int AdresseLabelId { get; set; }
        public int Nummer { get; set; }
        public string Name { get; set; }
        public string Wert { get; set; }

        public MarketingSchluessel() { }

        /// <summary>
        /// Sets the pair that SaveToDb uses to find an existing row; Name and Wert are set
        /// separately.
        /// </summary>
        public MarketingSchluessel(int adresseLabelId, int nummer)
        {
            AdresseLabelId = adresseLabelId;
            Nummer = nummer;
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // AdresseLabelId and Nummer act as the lookup key, so saving twice with the same
                // pair still leaves one row.
                var vorhanden = db.MarketingSchluessel.FirstOrDefault(m => m.AdresseLabelId == AdresseLabelId && m.Nummer == Nummer);
                if (vorhanden != null)
                {
                    vorhanden.Name = Name;
                    vorhanden.Wert = Wert;
                    // The loaded row is changed instead of this object. Copying its Id makes this
                    // object refer to that row from now on.
                    Id = vorhanden.Id;
                }
                else if (Id == 0)
                {
                    db.MarketingSchluessel.Add(this);
                }
                else
                {
                    db.MarketingSchluessel.Update(this);
                }
                db.SaveChanges();
            }
        }
    }
}
