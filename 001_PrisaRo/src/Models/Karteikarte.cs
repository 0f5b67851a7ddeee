/*
 * Keeps the ordered entry list for one record, keyed by an anlage label id, in step between a
 * local SQLite store and a remote XML response. FromDb loads stored entries. UpdateFromSolrira
 * fetches the XML and hands its karteikarte and messwerte nodes to UpdateFromSolriraResponse,
 * which merges the entries into both the in-memory collection and the database and then passes the
 * messwerte node to Messwert. SaveToDb replaces every stored entry for the id with the current
 * ones. Assigning Eintraege raises PropertyChanged, so bound views refresh when the list is
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrisaRo.Models
{
    public class Karteikarte : INotifyPropertyChanged
    {
        public int AnlageLabelId { get; }

        private ItemObservableCollection<Karteieintrag> _Eintraege;
        /// <summary>
        /// The setter raises PropertyChanged only when the whole collection is swapped, as
        /// UpdateFromSolriraResponse does after re-sorting.
        /// </summary>
        public ItemObservableCollection<Karteieintrag> Eintraege
        {
            get
            {
                return  _Eintraege;
            }
            set
            {
                _Eintraege = value;
                NotifyPropertyChanged();
            }
        }

        public Karteikarte(int anlageLabelId)
        {
            AnlageLabelId = anlageLabelId;
            Eintraege = new ItemObservableCollection<Karteieintrag>();
        }

        /// <summary>
        /// Builds a new collection with the same entries, so adding or removing entries on one card
        /// leaves the other card's list unchanged.
        /// </summary>
        public Karteikarte(Karteikarte karteikarte)
        {
            AnlageLabelId = karteikarte.AnlageLabelId;
            Eintraege = new ItemObservableCollection<Karteieintrag>();
            foreach (Karteieintrag eintrag in karteikarte.Eintraege)
            {
                Eintraege.Add(eintrag);
            }
        }


        public static Karteikarte FromDb(int anlageLabelId)
        {
            Karteikarte karteikarte = new Karteikarte(anlageLabelId);
            using (var db = new SqliteDB())
            {
                // Loads entries sorted by Position, with LabelId breaking ties; this is the same
                // order UpdateFromSolriraResponse restores after a merge.
                foreach (Karteieintrag eintrag in db.Karteieintraege.Where(k => k.AnlageLabelId == anlageLabelId).OrderBy(k => k.Position).ThenBy(k => k.LabelId))
                {
                    karteikarte.Eintraege.Add(eintrag);
                }
            }
            return karteikarte;
        }


        /// <summary>
        /// Returns an empty string on success, otherwise the error text from the handler, and in
        /// that case nothing is merged.
        /// </summary>
        public async Task<string> UpdateFromSolrira()
        {
            IDictionary<string, string> requestParams = new Dictionary<string, string>
            {
                {"anlageid", AnlageLabelId.ToString() }
            };

            XmlDocument response;
            using (var handler = new HttpHandler())
            {
                handler.PrepareRequestXml(HttpHandler.Request.Karteikarte, requestParams);
                string error = await handler.SendRequestAndValidateResponse(true);
                if (error != "")
                {
                    return error;
                }
                response = handler.ResponseXml;
            }
                        
            XmlNode karteikarteNode = response.SelectSingleNode("labelmobile/content/karteikarte");
            XmlNode messwerteNode = response.SelectSingleNode("labelmobile/content/messwerte");

            UpdateFromSolriraResponse(karteikarteNode, messwerteNode);
                        
            return "";
        }

        public void UpdateFromSolriraResponse(XmlNode karteikarteNode, XmlNode messwerteNode)
        {
            // With no karteikarte node the method returns before the Messwert call, so the
            // messwerte node is not saved either.
            if (karteikarteNode == null)
                return;
            XmlNodeList nl = karteikarteNode.SelectNodes("eintrag");
            // Starts as a list of every current entry. Each entry matched by id in the response is
            // taken out again, and whatever is left over is deleted after the loop.
            List<Karteieintrag> eintraegeToRemove = new List<Karteieintrag>(Eintraege);
            using (var db = new SqliteDB())
            {
                foreach (XmlNode n in nl)
                {
                    int eintragLabelId;
                    if (int.TryParse(n.Attributes.GetNamedItem("id").InnerText, out eintragLabelId))
                    {
                        // A missing or unparsable combolfdnr yields 0.
                        int.TryParse(n.Attributes.GetNamedItem("combolfdnr")?.InnerText, out int comboLabelId);

                        Karteieintrag eintrag = Eintraege.FirstOrDefault(e => e.LabelId == eintragLabelId);
                        if (eintrag == null)
                        {
                            int.TryParse(n.Attributes.GetNamedItem("pos")?.InnerText, out int position);
                            Karteieintrag ke = new Karteieintrag(eintragLabelId, AnlageLabelId, position,
                                n.Attributes.GetNamedItem("bez").InnerText, n.Attributes.GetNamedItem("kz").InnerText,
                                n.InnerText, comboLabelId, 0);
                            // Position 0 appends the entry. Otherwise it goes before the first
                            // entry with a greater Position. For example, with positions 1, 3 and
                            // 5 a new 4 gets index 2, and a new 3 lands after the existing 3.
                            if (position == 0)
                                Eintraege.Add(ke);
                            else
                            {
                                int index = GetIndexToInsert(position);
                                if (index == -1)
                                    Eintraege.Add(ke);
                                else
                                    Eintraege.Insert(index, ke);
                            }
                            db.Add(ke);
                        }
                        else
                        {
                            // Attaching the existing entry lets the context track the property
                            // changes below, so SaveChanges writes them.
                            db.Attach(eintrag);
                            eintraegeToRemove.Remove(eintrag);
                            // A value edited in the app is kept only while the server still sends
                            // the value it replaced (OldWert). Otherwise the server value wins and
                            // the edit markers are cleared.
                            if (eintrag.ModifiedInApp == 0 || (eintrag.ModifiedInApp != 0 && eintrag.OldWert != n.InnerText))
                            {
                                eintrag.Wert = n.InnerText;
                                eintrag.OldWert = "";
                                eintrag.ModifiedInApp = 0;
                            }
                            eintrag.Eintrag = n.Attributes.GetNamedItem("bez").InnerText;
                            eintrag.Kennzeichen = n.Attributes.GetNamedItem("kz").InnerText;
                            eintrag.ComboLabelId = comboLabelId;
                            eintrag.Position = Tools.Obj2Int(n.Attributes.GetNamedItem("pos")?.InnerText);
                        }

                    }
                }
                if (eintraegeToRemove.Count > 0)
                {
                    //Eintrag wurde gelöscht   
                    foreach (Karteieintrag eintrag in eintraegeToRemove)
                    {
                        Eintraege.Remove(eintrag);
                    }
                    // The entries were tracked in the collection but not in this context;
                    // RemoveRange marks them for deletion in the same SaveChanges.
                    db.RemoveRange(eintraegeToRemove);
                }
                db.SaveChanges();
            }
            // Re-sorts by Position then LabelId, because updated entries may have changed
            // Position. The new collection raises PropertyChanged.
            Eintraege = new ItemObservableCollection<Karteieintrag>(Eintraege.OrderBy(k => k.Position).ThenBy(k => k.LabelId));

            Messwert.SaveToDbFromXmlResponse(messwerteNode);
        }

        /// <summary>
        /// Returns -1 when no entry has a greater Position, which the caller treats as append.
        /// </summary>
        private int GetIndexToInsert(int position)
        {
            //Anhand der Position die Stelle im Array finden 
            for (int i = 0; i < Eintraege.Count; i++)
            {
                if (Eintraege[i].Position > position)
                    return i;
            }
            return -1;
        }

        public PrisaRo.Data.Karteikarte SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // Deletes all stored rows for this id and adds the converted entries, and both
                // happen in one SaveChanges call.
                var eintraege = db.Karteieintraege.Where(k => k.AnlageLabelId == AnlageLabelId);
                db.Karteieintraege.RemoveRange(eintraege);

                PrisaRo.Data.Karteikarte karteikarte = PrisaRo.Data.Karteikarte.FromModel(this);

                db.Karteieintraege.AddRange(karteikarte.Eintraege);

                try
                {
                    db.SaveChanges();
                }
                catch (Exception)
                {
                    throw;
                }
                return karteikarte;
            }
        }

        public override bool Equals(object obj)
        {
            // Two cards count as equal when they have the same number of entries and every entry
            // here has a match in the other card by Eintrag, Kennzeichen and Wert. Ids and
            // positions are ignored, and each entry is searched separately, so one entry in the
            // other card can match several here.
            if (obj is Karteikarte k)
            {
                if (Eintraege.Count != k.Eintraege.Count)
                    return false;
                foreach (Karteieintrag eintrag in Eintraege)
                {
                    if (k.Eintraege.FirstOrDefault(e => e.Eintrag == eintrag.Eintrag && 
                        e.Kennzeichen == eintrag.Kennzeichen && e.Wert == eintrag.Wert) == null)
                        return false;
                }
                return true;
            }
            return false;

        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        //PropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Eintraege setter reports
        /// "Eintraege".
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
