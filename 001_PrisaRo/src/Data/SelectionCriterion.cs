/*
 * Stores the key/value selection criteria of an Adtel as rows keyed by AdtelLabelId and Number,
 * the composite key set in SqliteDB. SaveListToDb replaces the whole set for one Adtel: it deletes
 * the existing rows, then inserts the given list.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrisaRo.Data
{
    /// <summary>
    /// Ein Auswahlkriterium eines Adtels
    /// </summary>
    public class SelectionCriterion
    {
        public int AdtelLabelId { get; set; }
        public int Number { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }

        public SelectionCriterion(int adtelLabelId, int number, string key, string value)
        {
            AdtelLabelId = adtelLabelId;
            Number = number;
            Key = key;
            Value = value;
        }

        public void SaveToDb()
        {
            using (var dbContext = new SqliteDB())
            {
                // Update marks this object as modified under its composite key, so it writes to an
                // existing row rather than adding one.
                dbContext.SelectionCriteria.Update(this);
                dbContext.SaveChanges();
            }
        }

        public static void SaveListToDb(List<SelectionCriterion> selectionCriteria, int adtelLabelId)
        {
            using (var dbContext = new SqliteDB())
            {
                // The delete is saved first so that re-adding criteria with the same keys does not
                // clash with entities still tracked as deleted.
                dbContext.RemoveRange(dbContext.SelectionCriteria.Where(k => k.AdtelLabelId == adtelLabelId));
                dbContext.SaveChanges();

                // An empty list only clears the Adtel's criteria.
                if (selectionCriteria.Count > 0)
                {
                    dbContext.AddRange(selectionCriteria);
                    dbContext.SaveChanges();
                }
            }
        }

        public static List<SelectionCriterion> GetSelectionCriteriaFromDb(int adtelLabelId)
        {
            using (var dbContext = new SqliteDB())
            {
                return dbContext.SelectionCriteria.Where(x => x.AdtelLabelId == adtelLabelId).ToList();
            }
        }
    }
}
