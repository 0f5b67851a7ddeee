/*
 * Stores a directed link between two time-report nodes by their label ids and reads the target
 * label ids of a node from the database.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrisaRo.Data
{
    public class ZeitmeldungEdge
    {
        public int FromNodeLabelId { get; set; }
        public int ToNodeLabelId { get; set; }


        public ZeitmeldungEdge(int fromNodeLabelId, int toNodeLabelId)
        {
            FromNodeLabelId = fromNodeLabelId;
            ToNodeLabelId = toNodeLabelId;
        }


        public static List<int> GetToNodeLabelIds(int LabelId)
        {
            using (var db = new SqliteDB())
            {
                // Returns an empty list when no edge starts at LabelId. Duplicate targets are
                // kept.
                return db.ZeitmeldungEdges.Where(e => e.FromNodeLabelId ==LabelId).Select(e => e.ToNodeLabelId).ToList();
            }
        }


    }
}
