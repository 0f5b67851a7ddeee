/*
 * Holds one Stundenart record keyed by label id, loaded through
 * Data.Stundenart.GetFromDbByLabelId. ToString returns Name for display.
 */
namespace PrisaRo.Models
{
    public class Stundenart
    {
        #region Properties
        public int      Id               { get; set; }
        public int      LabelId          { get; set; }
        public int      Aktiv            { get; set; }
        public int      Reihenfolge      { get; set; }
        public string   Name             { get; set; }
        public double   Zuschlag         { get; set; }
        public bool     Regiekennzeichen { get; set; }
        #endregion


        public override string ToString() => Name;


        /// <summary>
        /// LabelId is always set. When the lookup returns null, every other field keeps its default
        /// (0, null or false), so the caller gets an object rather than null.
        /// </summary>
        public static Stundenart FromDb(int labelID)
        {
            var data = new Stundenart();
            data.LabelId = labelID;

            var dbObject = Data.Stundenart.GetFromDbByLabelId(labelID);

            if(dbObject != null)
            {
                data.Id               = dbObject.Id;
                data.Aktiv            = dbObject.Aktiv;
                data.Reihenfolge      = dbObject.Reihenfolge;
                data.Name             = dbObject.Name;
                data.Zuschlag         = dbObject.Zuschlag;
                data.Regiekennzeichen = dbObject.Regiekennzeichen;
            }

            return data;
        }
    }
}
