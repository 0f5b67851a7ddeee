/*
 * Manages a checklist of check entries (KDCheck rows in the local SQLite database), grouped into
 * KDCheckGroup collections per customer order or per device, for binding to the UI through
 * property-change notifications. GetFromDb reads the stored rows and builds the groups.
 * UpdateFromSolrira sends a request, merges the returned rows into those groups and the database,
 * and removes entries the server no longer lists. It also refreshes related Karteieintrag and
 * Anlage rows. The static helpers count, copy or delete rows directly, using the Art value to
 * separate the closing list (KDABSCHLUSS) from ordinary entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Forms.Internals;

namespace PrisaRo.Models
{
    public class Checkliste:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged; the caller's member name is used when no name is passed, so
        /// property setters can call it without arguments.
        /// </summary>
        public virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Backing list of groups. Each group holds the entries for one order/device key, and
        /// UpdateFromSolrira and GetOrAddKDCheckGroup change it in place.
        /// </summary>
        private ItemObservableCollection<KDCheckGroup> _CheckItemGroups;
        public ItemObservableCollection<KDCheckGroup> CheckItemGroups
        {
            get
            {
                return _CheckItemGroups;
            }
            set
            {
                _CheckItemGroups = value;
                NotifyPropertyChanged("CheckItemGroups");
            }
        }

        /// <summary>
        /// Stored key for Anlage; 0 means no device. It can be set alone, and the Anlage getter
        /// then loads the device lazily from it.
        /// </summary>
        public int AnlageLabelId { get; set; }

        private Data.Anlage _Anlage;
        public Data.Anlage Anlage
        {
            get
            {
                // The device is loaded from the database only once, on first read, and only when a
                // nonzero id exists. A load that returns null is retried on the next read.
                if (_Anlage == null && AnlageLabelId != 0)
                {
                    _Anlage = Data.Anlage.GetFromDb(this.AnlageLabelId);
                }
                return _Anlage;
            }
            set
            {
                // Setting the object also rewrites the id, so the two stay consistent; assigning
                // null clears the id to 0.
                AnlageLabelId = value == null ? 0 : value.LabelId;
                _Anlage = value;
                NotifyPropertyChanged("Anlage");
            }
        }

        /// <summary>
        /// Stored key for Auftrag; 0 means the checklist has no order.
        /// </summary>
        public int AuftragLabelId { get; set; }

        private Data.KDAuftr _Auftrag;
        public Data.KDAuftr Auftrag
        {
            get
            {
                // Loaded lazily on first read, the same way as Anlage, but through
                // KDAuftrProperties.
                if (_Auftrag == null && AuftragLabelId != 0)
                {
                    _Auftrag = Data.KDAuftrProperties.GetFromDb(AuftragLabelId);
                }
                return _Auftrag;
            }
            set
            {
                // Setting the order keeps AuftragLabelId in step; null resets it to 0.
                AuftragLabelId = value == null ? 0 : value.LabelId;
                _Auftrag = value;
                NotifyPropertyChanged("Auftrag");
            }
        }

        public bool IsBearbeitbar
        {
            get
            {
                if (this.AuftragLabelId == 0) return false; //no auftrag, but anlage
                // With an order id present, editing is allowed unless the loaded order reports
                // IsSealed as true. An order that cannot be loaded (null) therefore counts as
                // editable.
                return this.Auftrag?.IsSealed != true;
            }
        }

        /// <summary>
        /// Both assignments go through the property setters, so the label ids are derived from the
        /// passed objects. The group list starts empty.
        /// </summary>
        public Checkliste(Data.KDAuftr auftrag = null, Data.Anlage anlage = null)
        {
            this.Auftrag = auftrag;
            this.Anlage = anlage;
            CheckItemGroups = new ItemObservableCollection<KDCheckGroup>();
        }

        /// <summary>
        /// Checkliste mit Kopfdaten und allen Eintraegen fuer einen Auftrag.
        /// </summary>
        public static Checkliste GetFromDbByAuftrag(Data.KDAuftr auftrag)
        {
            return GetFromDb(auftrag, null);
        }


        /// <summary>
        /// Checkliste mit Kopfdaten und allen Eintraegen fuer eine Anlage.
        /// </summary>
        public static Checkliste GetFromDbByAnlage(Data.Anlage anlage)
        {
            return GetFromDb(null, anlage);
        }

        /// <summary>
        /// Anzahl eigentlicher Checklisten (auto. Abschluss-Liste exkludiert)
        /// </summary>
        public static int GetAnzahlChecklistenByAuftrag(Data.KDAuftr auftrag)
        {
            // Counts lists, not rows. Non-closing entries of the order are grouped by AnlageId, so
            // customer-level entries (AnlageId 0) count as one list and each device as another;
            // AnlageIds 0, 0, 5, 7 give 3. DistinctBy runs in memory after AsEnumerable.
            using (var db = new Data.SqliteDB())
            {
                return db.Checklisten
                    .Where(c => c.KdAuftragId == auftrag.LabelId && c.Art != Data.KDCheck.ChecklisteArt.KDABSCHLUSS)
                    .AsEnumerable()
                    .DistinctBy(c => c.AnlageId)
                    .Count();
            }
        }


        /// <summary>
        /// Falls Schluss-Chkliste noch leer, Vorlage kopieren
        /// </summary>
        public static void CopyAbschlussVorlageIfNeeded(Data.KDAuftr auftrag)
        {
            using (var db = new Data.SqliteDB())
            {
                // Any closing entry already stored for the order ends the copy, so existing
                // closing entries are never duplicated or replaced.
                if (db.Checklisten.Where(c => c.KdAuftragId == auftrag.LabelId && c.Art == Data.KDCheck.ChecklisteArt.KDABSCHLUSS).Count() > 0) return;

                // Rows with KdAuftragId 0 and Art KDABSCHLUSS serve as the template; each one
                // becomes a new row tied to this order.
                foreach (var masterEintrag in db.Checklisten.Where(c => c.KdAuftragId == 0 && c.Art == Data.KDCheck.ChecklisteArt.KDABSCHLUSS).ToList())
                {
                    var copiedEintrag = masterEintrag.Copy();
                    copiedEintrag.Id = 0; //important!!: new db entry, not just a new object instance
                    copiedEintrag.KdAuftragId = auftrag.LabelId;
                    copiedEintrag.Bearbeitet = true; //never update it - it's ours
                    db.Checklisten.Add(copiedEintrag);
                }
                // All copies are inserted in a single save.
                db.SaveChanges();
            }
        }


        /// <summary>
        /// Builds groups in one of two modes. Without a device (null or LabelId 0), it loads every
        /// entry of the order, or of KdAuftragId 0 when the order is null. With a device, it loads
        /// only that order/device pair. The kdabschluss flag chooses closing entries only, or
        /// everything except them. Entries are read in Reihenfolge order, and a group is added only
        /// when it has entries.
        /// </summary>
        public static Checkliste GetFromDb(Data.KDAuftr auftrag, Data.Anlage anlage, bool kdabschluss = false)
        {
            using (var db = new Data.SqliteDB())
            {
                ItemObservableCollection<Data.KDCheck> kdCheckItems;
                IEnumerable<Data.KDCheck> groupCheckItems;
                var result = new ItemObservableCollection<KDCheckGroup>();
                if (anlage == null || anlage.LabelId == 0) // customer checklist with all items (optionally filtered by auftrag)
                {
                    if (kdabschluss)
                    {
                        kdCheckItems = new ItemObservableCollection<Data.KDCheck>(
                        db.Checklisten
                            .Where(c => c.KdAuftragId == (auftrag == null ? 0 : auftrag.LabelId) && c.Art == Data.KDCheck.ChecklisteArt.KDABSCHLUSS)
                            .OrderBy(c => c.Reihenfolge)
                            );
                    }
                    else
                    {
                        kdCheckItems = new ItemObservableCollection<Data.KDCheck>(
                        db.Checklisten
                            .Where(c => c.KdAuftragId == (auftrag == null ? 0 : auftrag.LabelId) && c.Art != Data.KDCheck.ChecklisteArt.KDABSCHLUSS)
                            .OrderBy(c => c.Reihenfolge)
                            );
                    }

                    // Collects every device id that occurs among the loaded entries. Ids not
                    // handled by the customer group or the assigned device later get their own
                    // group.
                    var geraetelfdNrs = (kdCheckItems.Select(c => c.AnlageId).Distinct()).ToArray();
                    var processedNrs = new List<int>();

                    //Kunde
                    groupCheckItems = kdCheckItems.Where(c => c.AnlageId == 0);
                    if (groupCheckItems.Count() > 0)
                        result.Add(new KDCheckGroup(auftrag?.LabelId ?? 0, 0, new ItemObservableCollection<Data.KDCheck>(groupCheckItems))
                        {
                            Auftrag = auftrag,
                            IsKdabschluss = kdabschluss
                        });
                    // Id 0 is marked as handled even when the customer group was empty, so the
                    // device loop below never builds a second group for customer-level entries.
                    processedNrs.Add(0);

                    // In closing mode, only the customer-level group is built, and entries tied to
                    // a device are left out of the result.
                    if (!kdabschluss)
                    {
                        //zugewiesenes Geraet
                        if ((auftrag?.AnlageLabelId ?? 0) > 0)
                        {
                            // The device assigned to the order comes second, right after the
                            // customer group, and ahead of the alphabetically sorted other
                            // devices.
                            groupCheckItems = kdCheckItems.Where(c => c.AnlageId == auftrag.AnlageLabelId);
                            if (groupCheckItems.Count() > 0)
                                result.Add(new KDCheckGroup(auftrag?.LabelId ?? 0, auftrag.AnlageLabelId, new ItemObservableCollection<Data.KDCheck>(groupCheckItems))
                                {
                                    Auftrag = auftrag,
                                });
                            processedNrs.Add(auftrag.AnlageLabelId);
                        }

                        //andere Geraete
                        var geraeteliste = new List<Data.Anlage>(); //baue fehlende Geraete nach
                        // Except works as a set difference, so each remaining device id is visited
                        // once. Devices missing from the database get a placeholder Anlage
                        // carrying only the id and a generic name, so their entries still appear.
                        foreach (var lfdnr in geraetelfdNrs.Except(processedNrs))
                        {
                            var geraet = Data.Anlage.GetFromDb(lfdnr);
                            if (geraet == null)
                                geraet = new Data.Anlage()
                                {
                                    LabelId = lfdnr,
                                    Anlagename = "Gerät"
                                };
                            geraeteliste.Add(geraet);
                        }
                        // Other devices are shown in order of Anzeigename, not of id.
                        geraeteliste = geraeteliste.OrderBy(a => a.Anzeigename).ToList();

                        foreach (var geraet in geraeteliste)
                            {
                            groupCheckItems = kdCheckItems.Where(c => c.AnlageId == geraet.LabelId);
                            // This group is built from the order and device objects, while the
                            // groups above are built from ids.
                            if (groupCheckItems.Count() > 0)
                                result.Add(new KDCheckGroup(auftrag, geraet, new ItemObservableCollection<Data.KDCheck>(groupCheckItems))
                                {
                                    Auftrag = auftrag
                                });
                        }
                    }
                }
                else // anlage checklist with 1 item (filtered by anlage)
                {
                    if (kdabschluss)
                    {
                        kdCheckItems = new ItemObservableCollection<Data.KDCheck>(
                        db.Checklisten
                            .Where(c => c.KdAuftragId == (auftrag == null ? 0 : auftrag.LabelId) && c.AnlageId == (anlage == null ? 0 : anlage.LabelId) && c.Art == Data.KDCheck.ChecklisteArt.KDABSCHLUSS)
                            .OrderBy(c => c.Reihenfolge)
                            );
                    }
                    else
                    {
                        kdCheckItems = new ItemObservableCollection<Data.KDCheck>(
                        db.Checklisten
                            .Where(c => c.KdAuftragId == (auftrag == null ? 0 : auftrag.LabelId) && c.AnlageId == (anlage == null ? 0 : anlage.LabelId) && c.Art != Data.KDCheck.ChecklisteArt.KDABSCHLUSS)
                            .OrderBy(c => c.Reihenfolge)
                            );
                    }

                    // The extra filter on AnlageId repeats the query's condition. The group keeps
                    // both objects for display.
                    if (kdCheckItems.Count > 0)
                    {
                        result.Add(new KDCheckGroup(auftrag?.LabelId ?? 0, anlage?.LabelId ?? 0, new ItemObservableCollection<Data.KDCheck>(kdCheckItems.Where(c => c.AnlageId == anlage.LabelId)))
                        {
                            Auftrag = auftrag,
                            Anlage = anlage
                        });
                    }
                }
                // The constructor sets Auftrag and Anlage, and the initializer then replaces the
                // empty group list with the one built here.
                return new Checkliste(auftrag, anlage)
                {
                    CheckItemGroups = result
                };
            }
        }

        public static int GetAnzahlEintraegeByAuftragLabelId(int auftragLabelId)
        {
            // With device id 0, only customer-level entries of the order are counted, not the
            // entries of its devices.
            return Checkliste.GetAnzahlEintraege(auftragLabelId, 0);
        }
        public static int GetAnzahlEintraegeByAnlageLabelId(int anlageLabelId)
        {
            return Checkliste.GetAnzahlEintraege(0, anlageLabelId);
        }

        public static int GetAnzahlEintraege(int auftragLabelId, int anlageLabelId)
        {
            using (var db = new Data.SqliteDB())
            {
                // Counts entries whose order and device ids match exactly, leaving out closing
                // entries.
                return db.Checklisten.Count(c => c.KdAuftragId == auftragLabelId && c.AnlageId == anlageLabelId && c.Art!=Data.KDCheck.ChecklisteArt.KDABSCHLUSS);
            }
        }

        public static bool IsKdChecklisteInDb(int orderLabelId)
        {
            using (var db = new Data.SqliteDB())
            {
                // True once the order has at least one entry other than a closing entry.
                return db.Checklisten.Any(c => c.KdAuftragId == orderLabelId && c.Art != Data.KDCheck.ChecklisteArt.KDABSCHLUSS);
            }
        }

        public static void DeleteKdChecklisteFromDb(int orderLabelId)
        {
            using (var db = new Data.SqliteDB())
            {
                // Deletes only the ordinary entries of the order; its closing entries stay in the
                // database.
                db.Checklisten.RemoveRange(db.Checklisten.Where(c => c.KdAuftragId == orderLabelId && c.Art != Data.KDCheck.ChecklisteArt.KDABSCHLUSS));
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Each entry writes itself through the shared context, and a single SaveChanges at the end
        /// commits them all together.
        /// </summary>
        public void SaveToDb()
        {
            using (var db = new Data.SqliteDB())
            {
                foreach (var kdCheckItems in CheckItemGroups)
                {
                    foreach (var kdCheckItem in kdCheckItems)
                    {
                        kdCheckItem.SaveToDb(db);
                    }
                }
                db.SaveChanges();
            }
        }

        public static async Task<(Checkliste checkliste, string error)> GetFromSolrira(Data.KDAuftr auftrag = null, Data.Anlage anlage = null)
        {
            // At least one of order or device is required; otherwise the method returns no
            // checklist and an error text instead of throwing.
            if(auftrag == null && anlage == null)
            {
                return (null, "Fehler: Die angeforderte Checkliste konnte weder einem Auftrag, noch einer Anlage zugeordnet werden."); //Sicherheitscheck
            }
            // Local data is loaded first, so UpdateFromSolrira can match the server rows against
            // existing entries. The error text is returned alongside the checklist rather than
            // replacing it.
            var checkliste = GetFromDb(auftrag, anlage);
            var error = await checkliste.UpdateFromSolrira();
            return (checkliste, error);
        }

        /// <summary>
        /// updates the checklist with data received from the server
        /// </summary>
        public async Task<string> UpdateFromSolrira()
        {
            // The request carries the order id and the device id (0 when missing). typ is "0" for
            // a device-only checklist and "1" when an order is present.
            Data.RequestHandler.Instance.PrepareRequestXml(Data.HttpHandler.Request.KdCheck, new Dictionary<string, string>
                            {
                                {"lfdnr", (Auftrag?.LabelId ?? 0).ToString()},
                                {"anlagennr", (Anlage?.LabelId ?? 0).ToString()},
                                {"typ", ((Auftrag?.LabelId ?? 0) == 0) ? "0" : "1" }
                            });

            // A non-empty string means the request failed, and that text is handed back unchanged.
            // An empty result means success.
            string error = await Data.RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (error != "") return error;
            // A missing response body, or a response with no zeile element, ends the update
            // without touching local data, and is still reported as success.
            if (Data.RequestHandler.Instance.ResponseXml == null) return "";

            var zeileNodes = Data.RequestHandler.Instance.ResponseXml.GetElementsByTagName("zeile");
            if (zeileNodes != null && zeileNodes.Count < 1) return "";

            var karteieintragNodes = Data.RequestHandler.Instance.ResponseXml.GetElementsByTagName("eintrag");
            var anlageNodes = Data.RequestHandler.Instance.ResponseXml.GetElementsByTagName("anlage");

            using (Data.SqliteDB db = new Data.SqliteDB())
            {
                foreach (XmlElement xn in zeileNodes)
                {
                    int checkItemLabelId = Tools.Obj2Int(xn.GetAttribute("lfdnr"));
                    int kdAuftragId = Tools.Obj2Int(xn.GetAttribute("kdlfdnr"));
                    int anlageId = Tools.Obj2Int(xn.GetAttribute("anlagelfdnr"));

                    // Rows that carry neither an order id nor a device id are given this
                    // checklist's own keys.
                    if (kdAuftragId == 0 && anlageId == 0)
                    {
                        kdAuftragId = (Auftrag?.LabelId ?? 0);
                        anlageId = (Anlage?.LabelId ?? 0);
                    }

                    Data.KDCheck checkItem = null;
                    bool insert = false;
                    // Looks up the entry by LabelId across all groups. When the entry exists but
                    // now belongs to another order/device key, it is taken out of its group, and
                    // emptied groups are dropped, so it can be re-added under its new key.
                    var pos = GetKDCheckPosition(c => c.LabelId == checkItemLabelId);
                    if(pos.i1>=0 && pos.i2 >= 0)
                        checkItem = this.CheckItemGroups[pos.i1][pos.i2];
                    if (checkItem != null)
                    {
                        if(checkItem.KdAuftragId != kdAuftragId || checkItem.AnlageId != anlageId)
                        {
                            this.CheckItemGroups[pos.i1].Remove(checkItem);
                            if (this.CheckItemGroups[pos.i1].Count == 0)
                                this.CheckItemGroups.RemoveAt(pos.i1);
                            insert = true;
                        }
                    }
                    else
                    {
                        // An entry not in the current groups may still exist in the database.
                        // Otherwise a new one is created, and in both cases it must be placed into
                        // a group.
                        checkItem = Data.KDCheck.GetFromDb(checkItemLabelId) ?? new Data.KDCheck();
                        insert = true;
                    }

                    // Entries marked Bearbeitet keep their local values, and only their grouping
                    // and key are kept current. Boolean flags count as true whenever the attribute
                    // text is non-empty, whatever that text says.
                    if (!checkItem.Bearbeitet)
                    {
                        checkItem.LabelId = checkItemLabelId;
                        checkItem.Leistungstext = xn.GetAttribute("leistungstext");
                        checkItem.AnlageId = anlageId;
                        checkItem.KdAuftragId = kdAuftragId;
                        checkItem.OK = !string.IsNullOrEmpty(xn.GetAttribute("ok"));
                        checkItem.NichtOK = !string.IsNullOrEmpty(xn.GetAttribute("nichtok"));
                        checkItem.Korrigiert = !string.IsNullOrEmpty(xn.GetAttribute("korrigiert"));
                        checkItem.Bemerkung = xn.GetAttribute("bemerkung");
                        checkItem.Merkmal = xn.GetAttribute("merkmal");
                        checkItem.Anzahl = Tools.Obj2Dbl(xn.GetAttribute("anzahl"));
                        checkItem.Artikelnr = xn.GetAttribute("artnr");
                        checkItem.Katnr = Tools.Obj2Int(xn.GetAttribute("katalognr"));
                        checkItem.Reihenfolge = Tools.Obj2Int(xn.GetAttribute("reihenfolge"));
                        checkItem.Aktiv = !string.IsNullOrEmpty(xn.GetAttribute("aktiv"));
                        checkItem.KarteiLabelId = Tools.Obj2Int(xn.GetAttribute("karteilfdnr"));
                        checkItem.Ueberschrift = !string.IsNullOrEmpty(xn.GetAttribute("ueberschrift"));
                        checkItem.Anmerkung = !string.IsNullOrEmpty(xn.GetAttribute("anmerkung"));

                        var ausfuehrungsdatum = xn.GetAttribute("ausführungsdatum");
                        // When the attribute matches the literal checked here, Ausgefuehrt keeps
                        // its previous value. Any other text is parsed as a German-format date.
                        if(ausfuehrungsdatum != "01.01.0001")
                            checkItem.Ausgefuehrt = DateTime.Parse(ausfuehrungsdatum, new System.Globalization.CultureInfo("de-DE"));

                        if (checkItem.Merkmal == "Vorlg" && string.IsNullOrEmpty(checkItem.Leistungstext))
                        {
                            // Skipping here also skips grouping and the database update, so such
                            // rows are never stored or shown.
                            continue; //just skip those items
                        }
                    }
                    if(insert)
                    {
                        // Entries that hold both an order id and a device id land in the device's
                        // group, because GetOrAddKDCheckGroup zeroes the order id.
                        GetOrAddKDCheckGroup(kdAuftragId, anlageId).Add(checkItem);
                    }
                    // Update marks the entry for insert or update, and the save at the end of the
                    // method writes it.
                    db.Checklisten.Update(checkItem);
                }

                // Walks groups and entries backwards so that RemoveAt does not shift the indices
                // still to be visited. For a LabelId that occurs twice in one group, the later
                // copy is deleted first, and the earlier copy then counts as unique and stays.
                for(int i=this.CheckItemGroups.Count-1;i>=0; i--)
                {
                    var group = this.CheckItemGroups.ElementAt(i);
                    for (int j = group.Count - 1; j >= 0 ; j--)
                    {
                        var dbCheckItem = group.ElementAt(j);
                        if (group.Where(c => c.LabelId == dbCheckItem.LabelId).Count() > 1)
                        {
                            db.Remove(dbCheckItem);
                            group.RemoveAt(j);
                            this.NotifyPropertyChanged("CheckItemGroups");
                        }
                        else
                        {
                            // An entry whose LabelId no longer appears in any zeile row is deleted
                            // locally, both from the group and from the database.
                            var anyCheckItemNotDeletedInDb = false;
                            foreach (XmlElement xn in zeileNodes)
                            {
                                int ChecklistenEintragLabelId = Tools.Obj2Int(xn.GetAttribute("lfdnr"));
                                if (dbCheckItem.LabelId == ChecklistenEintragLabelId)
                                {
                                    anyCheckItemNotDeletedInDb = true;
                                    break;
                                }
                            }
                            if(!anyCheckItemNotDeletedInDb)
                            {
                                db.Remove(dbCheckItem);
                                group.RemoveAt(j);
                                this.NotifyPropertyChanged("CheckItemGroups");
                            }
                        }
                    }
                    // A group emptied by this cleanup is removed, so no empty headings remain.
                    if(group.Count==0)
                        this.CheckItemGroups.RemoveAt(i);
                }

                foreach (XmlElement xn in karteieintragNodes)
                {
                    var karteieintrag = Data.Karteieintrag.GetFromDb(Tools.Obj2Int(xn.GetAttribute("id")));
                    if (karteieintrag == null)
                        karteieintrag = new Data.Karteieintrag();
                    // Records with local changes (ModifiedInApp > 0) are left untouched, so server
                    // data does not overwrite unsent edits.
                    if (karteieintrag.ModifiedInApp > 0)
                    { continue; }

                    // The record is attached before its fields are set, so the context tracks the
                    // new values and saves them at the end.
                    db.Attach(karteieintrag);
                    karteieintrag.LabelId = Tools.Obj2Int(xn.GetAttribute("id"));
                    karteieintrag.AnlageLabelId = Tools.Obj2Int(xn.GetAttribute("anlagelfdnr"));
                    karteieintrag.Eintrag = xn.GetAttribute("bez");
                    karteieintrag.Kennzeichen = xn.GetAttribute("kz");
                    karteieintrag.Wert = xn.InnerText;
                    karteieintrag.OldWert = "";
                    karteieintrag.ModifiedInApp = 0;
                    // Reading through GetNamedItem with ?. passes null to Obj2Int when the
                    // combolfdnr attribute is absent.
                    karteieintrag.ComboLabelId = Tools.Obj2Int(xn.Attributes.GetNamedItem("combolfdnr")?.InnerText);

                    // Every check entry that refers to this record by KarteiLabelId gets the fresh
                    // object.
                    foreach(var gruppe in this.CheckItemGroups)
                        gruppe.Where(c => c.KarteiLabelId == karteieintrag.LabelId)
                            .ForEach(c => {
                                c.Karteieintrag = karteieintrag;
                            });

                }

                foreach (XmlElement xn in anlageNodes)
                {
                    int anlagenId = Tools.Obj2Int(xn.GetAttribute("lfdnr"));
                    var anlage = Data.Anlage.GetFromDb(anlagenId);
                    if (anlage == null)
                    {
                        anlage = new Data.Anlage();
                        anlage.LabelId = anlagenId;
                    }
                    // As with Karteieintrag, a device with local changes keeps its data. Other
                    // devices are saved one at a time as they are processed.
                    if (anlage.ModifiedInApp > 0)
                    { continue; }

                    db.Attach(anlage);
                    anlage.Anlagename = xn.GetAttribute("name");
                    anlage.Standorttext = xn.GetAttribute("standorttext");
                    anlage.HauptnummerLabelId = Tools.Obj2Int(xn.GetAttribute("hauptnummer"));
                    await db.SaveChangesAsync();
                }
                foreach (var group in CheckItemGroups)
                    { Tools.Sort(group, (left, right) => left.Reihenfolge - right.Reihenfolge); }
                // One notification after sorting refreshes bindings for all changes made in the
                // loop.
                NotifyPropertyChanged("CheckItemGroups");
                await db.SaveChangesAsync();
            }

            return "";
        }

        /// <summary>
        /// all items are deep-copied
        /// </summary>
        public Checkliste Copy()
        {
            // MemberwiseClone copies every field, so the clone keeps the same Auftrag and Anlage
            // objects and the same PropertyChanged subscribers. Only the group list is rebuilt,
            // from each group's own Copy.
            Checkliste clone = (Checkliste)this.MemberwiseClone();
            clone._CheckItemGroups = new ItemObservableCollection<KDCheckGroup>( 
                this._CheckItemGroups.Select(checkItemGroup => checkItemGroup.Copy()).ToList());
            return clone;
        }

        /// <summary>
        /// Finds the group for a key, or creates an empty one at the end of the list. Both ids set
        /// counts as a device group, so (12, 5) is looked up as (0, 5).
        /// </summary>
        private KDCheckGroup GetOrAddKDCheckGroup(int auftragLabelId, int anlageLabelId)
        {
            if (auftragLabelId > 0 && anlageLabelId > 0)
                auftragLabelId = 0;
            KDCheckGroup group = this.CheckItemGroups.Where(c => c.AuftragLabelId == auftragLabelId && c.AnlageLabelId == anlageLabelId).FirstOrDefault();
            if (group == null)
            {
                group = new KDCheckGroup(auftragLabelId, anlageLabelId);
                this.CheckItemGroups.Add(group);
            }
            return group;
        }

        /// <summary>
        /// Returns the group index and the index within that group for the first entry matching the
        /// predicate, searching groups in list order. It returns (-1, -1) when nothing matches.
        /// </summary>
        public (int i1, int i2) GetKDCheckPosition(Func<Data.KDCheck, bool> predicate)
        {
            var i1 = 0;
            foreach (var group in CheckItemGroups)
            {
                var i2 = 0;
                foreach (var item in group)
                {
                    if (predicate(item))
                    {
                        return (i1, i2);
                    }
                    i2++;
                }
                i1++;
            }
            return (-1, -1);
        }
    }
}
