using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace PrisaRo.Data
{
    /// <summary>
    /// A node in the graph of time entries. Successor lists are loaded from the edges on first
    /// access and cached per instance, and they are never refreshed afterwards.
    /// </summary>
    public class ZeitmeldungNode : Interfaces.ILabelObject
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Name { get; set; }
        public StampType Meldungsart { get; set; }
        public int StundenartLabelId { get; set; } // Ist die LabelID der Standard-Stundenart

        /// <summary>
        /// These are not stored in the database, so they start false on every load and must be set
        /// by the caller.
        /// </summary>
        [NotMapped]
        public bool IsStampingWithManualTimePossible { get; set; } = false;
        [NotMapped]
        public bool IsStampingWithCurrentTimePossible { get; set; } = false;

        public int Reihenfolge { get; set; }
        public bool Geloescht { get; set; }
        [NotMapped]
        private List<ZeitmeldungNode> _FolgeNodes; // Liste der Folge-Nodes in der richtigen Reihenfolge

        [NotMapped]
        private List<ZeitmeldungNode> _FolgeNodesNotLinked; // Liste der Folge-Nodes, bei denen RequiresLinkedObject false ist, in der richtigen Reihenfolge

        public ZeitmeldungNode(int labelId, string name, StampType meldungsart, int stundenartLabelId, int reihenfolge, bool geloescht)
        {
            LabelId = labelId;
            Name = name;
            Meldungsart = meldungsart;
            StundenartLabelId = stundenartLabelId;
            Reihenfolge = reihenfolge;
            Geloescht = geloescht;
        }

        [NotMapped]
        public List<ZeitmeldungNode> FolgeNodes
        {
            get
            {
                if (_FolgeNodes == null)
                {
                    PopulateFolgeNodes();
                }
                return _FolgeNodes;
            }
        }

        /// <summary>
        /// Ermittelt alle folgenden Nodes in die Liste _FolgeNodes und sortiert diese gleich korrekt
        /// die Funktion wird beim ersten Abfragen der FolgeNodes gerufen
        /// </summary>
        private void PopulateFolgeNodes()
        {
            // The list is built from scratch and sorted by Reihenfolge at the end. List.Sort is
            // not stable, so nodes with equal Reihenfolge have no fixed order.
            _FolgeNodes = new List<ZeitmeldungNode>();

            List<int> toNodeLabelIds = ZeitmeldungEdge.GetToNodeLabelIds(LabelId);

            // Folge-Nodes, die aktuell ausgeblendet sind (Bsp. Nofallstammdaten erfassen) ermitteln
            if (Geloescht)
            {
                // Der Arbeitsende-Node ist immer als eine verstekte Folge-Node vorhanden
                ZeitmeldungNode arbeitsendeNode = GetArbeitsendeNode();
                // If no active Arbeitsende node exists, a deleted node gets only its own
                // successors.
                if (arbeitsendeNode != null)
                {
                    _FolgeNodes.Add(arbeitsendeNode);
                    // The Arbeitsende node's successors are merged in. Duplicate ids and the node
                    // itself are filtered out below.
                    toNodeLabelIds.AddRange(ZeitmeldungEdge.GetToNodeLabelIds(arbeitsendeNode.LabelId));
                }
            }

            // Node für jede ToNodeLabelId abfragen und zu _FolgeNodes hinzufügen für die noch kein Node vorhanden ist
            foreach (var nodeLabelId in toNodeLabelIds)
            {
                // Prüfen, dass noch kein Node mit dieser LabelId in _FolgeNodes ist
                if (_FolgeNodes.Where(n => n.LabelId == nodeLabelId).Count() <= 0)
                {
                    // Each id costs a separate database query, each with its own SqliteDB.
                    ZeitmeldungNode node = GetNodeByLabelId(nodeLabelId);
                    // Deleted successors are skipped, and so are ids with no matching node.
                    if (node != null && !node.Geloescht) // Wenn Node nicht gelöscht ist zu FolgeNodes hinzufügen
                    {
                        _FolgeNodes.Add(node);
                    }
                }
            }

            // _FolgeNodes nach Reihenfolge sortieren
            _FolgeNodes.Sort(delegate (ZeitmeldungNode left, ZeitmeldungNode right) { return left.Reihenfolge - right.Reihenfolge; });
        }

        [NotMapped]
        public List<ZeitmeldungNode> FolgeNodesNotLinked
        {
            get
            {
                if (_FolgeNodesNotLinked == null)
                {
                    PopulateFolgeNodesNotLinked();
                }
                return _FolgeNodesNotLinked;
            }
        }

        /// <summary>
        /// Ermittelt alle folgenden Nodes, bei denen RequiresLinkedObject false ist, und fügt diese zu FolgeNodesNotLinked hinzu, gleich korrekt sortiert
        /// die Funktion wird beim ersten Abfragen von FolgeNodesNotLinked gerufen
        /// </summary>
        private void PopulateFolgeNodesNotLinked()
        {
            // Built the same way as _FolgeNodes, with an extra filter on RequiresLinkedObject. The
            // Arbeitsende node always passes it, because its Meldungsart is not one of the three
            // linked kinds.
            _FolgeNodesNotLinked = new List<ZeitmeldungNode>();

            List<int> toNodeLabelIds = ZeitmeldungEdge.GetToNodeLabelIds(LabelId);

            // Folge-Nodes, die aktuell ausgeblendet sind (Bsp. Nofallstammdaten erfassen) ermitteln
            if (Geloescht)
            {
                // Der Arbeitsende-Node ist immer als eine verstekte Folge-Node vorhanden
                ZeitmeldungNode arbeitsendeNode = GetArbeitsendeNode();
                if (arbeitsendeNode != null)
                {
                    _FolgeNodesNotLinked.Add(arbeitsendeNode);
                    toNodeLabelIds.AddRange(ZeitmeldungEdge.GetToNodeLabelIds(arbeitsendeNode.LabelId));
                }
            }

            // Node für jede ToNodeLabelId abfragen und zu _FolgeNodesNotLinked hinzufügen für die noch kein Node vorhanden ist
            foreach (var nodeLabelId in toNodeLabelIds)
            {
                // Prüfen, dass noch kein Node mit dieser LabelId in _FolgeNodesNotLinked ist
                if (_FolgeNodesNotLinked.Where(n => n.LabelId == nodeLabelId).Count() <= 0)
                {
                    ZeitmeldungNode node = GetNodeByLabelId(nodeLabelId);
                    // Excludes nodes whose Meldungsart is ProjektAuftragsarbeit,
                    // RegiezeitProjektAuftragsarbeit or FahrzeitProjektAuftragsarbeit.
                    if (node != null && !node.RequiresLinkedObject && !node.Geloescht) // Wenn RequiresLinkedObject false ist, zu FolgeNodesNotLinked hinzufügen
                    {
                        _FolgeNodesNotLinked.Add(node);
                    }
                }
            }

            // _FolgeNodesNotLinked nach Reihenfolge sortieren
            _FolgeNodesNotLinked.Sort(delegate (ZeitmeldungNode left, ZeitmeldungNode right) { return left.Reihenfolge - right.Reihenfolge; });
        }

        /// <summary>
        /// Sucht ZeitmeldungNode in der Datenbank und liefert diesen zurück
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public static ZeitmeldungNode GetNodeByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                // Deleted nodes are returned too, so callers must check Geloescht themselves.
                // Returns null when nothing matches.
                return db.ZeitmeldungNodes.FirstOrDefault(v => v.LabelId == labelId);
            }
        }

        [NotMapped]
        public bool RequiresLinkedObject
        {
            get
            {
                // Only these three Meldungsarten require a linked object.
                if (Meldungsart == StampType.ProjektAuftragsarbeit || Meldungsart == StampType.RegiezeitProjektAuftragsarbeit || Meldungsart == StampType.FahrzeitProjektAuftragsarbeit)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sucht den Arbeitsende-Node in der Datenbank und liefert diesen zurück.
        /// Der Arbeitsende-Node ist immer als eine verstekte Folge-Node vorhanden
        /// </summary>
        /// <returns></returns>
        public static ZeitmeldungNode GetArbeitsendeNode()
        {
            using (var db = new SqliteDB())
            {
                // Only non-deleted nodes are considered. Returns null if none exists.
                return db.ZeitmeldungNodes.FirstOrDefault(n => n.Meldungsart == StampType.Arbeitsende && n.Geloescht == false);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
