/*
 * Models one record that is stored in the local SQLite database through EF Core, filled from an
 * XML server response and bound to views through change notifications. UpdateFromSolrira reads the
 * response of the shared RequestHandler into this object in memory, and SaveToDb then writes the
 * record back, together with its maintenance terms if they were loaded or assigned. Related
 * objects (addresses, contract, Karteikarte, Wartungstermine) live in unmapped fields; only their
 * label ids and a few copied contract values are persisted, and some are loaded lazily on first
 * read. A record counts as a sub device when HauptnummerLabelId points to a different record's
 * LabelId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrisaRo.Interfaces;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml;
using System.ComponentModel;
using PrisaRo.Models;

namespace PrisaRo.Data
{
    /// <summary>
    /// Only some setters raise PropertyChanged: LabelId, Anlagename, Hauptnummer, AnzGeraete,
    /// SchluesselNr, Karteikarte and WartungstermineList. Anlagename and Hauptnummer also raise it
    /// for Anzeigename. All other properties change silently.
    /// </summary>
    public class Anlage : INotifyPropertyChanged, ILabelObject
    {
        [NotMapped]
        private int _LabelId;

        [NotMapped]
        private string _Anlagename;

        [NotMapped]
        private Adresse _StandortAdr;

        [NotMapped]
        private Adresse _EigentuemerAdr;

        [NotMapped]
        private Adresse _RechnungAdr;

        [NotMapped]
        private int _AnzGeraete;

        [NotMapped]
        private Adresse _HausmeisterAdr;

        /// <summary>
        /// Holds the last assigned contract object; only VertragsLabelId, VertragsNr and
        /// VertragsArt are persisted from it.
        /// </summary>
        [NotMapped]
        private Vertrag _Vertrag;

        [NotMapped]
        private string _Hauptnummer;

        [NotMapped]
        private string _SchluesselNr;

        [NotMapped]
        private Models.Karteikarte _Karteikarte;

        /// <summary>
        /// Stays null until the list is read or assigned; SaveToDb uses this null to decide whether
        /// the stored terms are rewritten.
        /// </summary>
        [NotMapped]
        private List<Wartungstermin> _WartungstermineList;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments; an explicit name raises the event for a derived property such as Anzeigename.
        /// </summary>
        public virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// EF Core row key, separate from LabelId; SaveToDb copies it from the stored row with the
        /// same LabelId so that row is updated instead of a new one added.
        /// </summary>
        [Key]
        public int Id { get; set; }

        public int LabelId
        {
            get => _LabelId;

            set
            {
                _LabelId = value;
                NotifyPropertyChanged();
            }
        }

        public string Anlagename
        {
            get => _Anlagename;

            set
            {
                _Anlagename = value;
                NotifyPropertyChanged();
                // Anzeigename is computed from Anlagename, so views bound to it must be told as
                // well.
                NotifyPropertyChanged(nameof(this.Anzeigename));
            }
        }

        [NotMapped]
        public string Anzeigename
        {
            get
            {
                // Example: Anlagename empty and Hauptnummer "A1" gives "A1"; any non-empty
                // Anlagename wins over Hauptnummer.
                if (!string.IsNullOrEmpty(Anlagename))
                {
                    return Anlagename;
                }
                return Hauptnummer;
            }
        }

        public int AdrStandortId { get; set; }

        [NotMapped]
        public Adresse StandortAdr
        {
            get
            {
                // Loads from the database on the first read when an id is set. A null result is
                // not cached, so a later read queries again.
                if (_StandortAdr == null && AdrStandortId > 0)
                    _StandortAdr = Adresse.GetFromDb(AdrStandortId);
                return _StandortAdr;
            }

            set
            {
                // Keeps the stored id in step with the object: null becomes id 0, which also stops
                // the lazy load above.
                AdrStandortId = value != null ? value.LabelId : 0;
                _StandortAdr = value;
            }
        }

        public int AdrEigentuemerId { get; set; }

        [NotMapped]
        public Adresse EigentuemerAdr
        {
            // Unlike StandortAdr, this getter never loads from the database. After a database read
            // only AdrEigentuemerId is set until an address is assigned; the same holds for
            // RechnungAdr and HausmeisterAdr.
            get => _EigentuemerAdr;

            set
            {
                AdrEigentuemerId = value != null ? value.LabelId : 0;
                _EigentuemerAdr = value;
            }
        }

        public int AdrRechnungId { get; set; }


        [NotMapped]
        public Adresse RechnungAdr
        {
            get => _RechnungAdr;

            set
            {
                AdrRechnungId = value != null ? value.LabelId : 0;
                _RechnungAdr = value;
            }
        }

        public int AnzGeraete
        {
            get => _AnzGeraete;

            set
            {
                _AnzGeraete = value;
                NotifyPropertyChanged();
            }
        }

        public int AdrHausmeisterId { get; set; }

        [NotMapped]
        public Adresse HausmeisterAdr
        {
            get => _HausmeisterAdr;
            set
            {
                AdrHausmeisterId = value != null ? value.LabelId : 0;
                _HausmeisterAdr = value;
            }
        }

        public string Standorttext { get; set; }

        public string Info { get; set; }

        public int VertragsLabelId { get; set; }

        public string VertragsNr { get; set; }

        public string VertragsArt { get; set; }

        [NotMapped]
        public Vertrag Vertrag
        {
            get => _Vertrag;
            set
            {
                // A null contract clears only the cached object; the three persisted contract
                // columns keep their previous values.
                if (value != null)
                {
                    VertragsLabelId = value.LabelId;
                    VertragsNr = value.Nummer;
                    VertragsArt = value.Art;
                }
                _Vertrag = value;
            }
        }

        public string Anlagenart { get; set; }

        public string DeviceId { get; set; }

        public string Hauptnummer
        {
            get => _Hauptnummer;
            set
            {
                _Hauptnummer = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(this.Anzeigename));
            }
        }

        public int HauptnummerLabelId { get; set; }

        [NotMapped]
        public bool IsGeraet { get => HauptnummerLabelId > 0 && HauptnummerLabelId != LabelId; }

        public int AnzFotos { get; set; }

        public int AnzDokumente { get; set; }

        public int AnzLogEintraege { get; set; }


        public string Zusatz1 { get; set; }

        public string Zusatz2 { get; set; }

        public string Zusatz3 { get; set; }

        public int ModifiedInApp { get; set; }

        public string SchluesselNr
        {
            get => _SchluesselNr; set
            {
                _SchluesselNr = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Not persisted; only UpdateFromSolrira fills it.
        /// </summary>
        [NotMapped]
        public int AnzAnlagen { get; set; }

        [NotMapped]
        public Models.Karteikarte Karteikarte
        {
            get
            {
                // Loaded once for the LabelId current at the first read and then cached; a later
                // change of LabelId does not reload it.
                if (_Karteikarte == null)
                    _Karteikarte = Models.Karteikarte.FromDb(LabelId);
                return _Karteikarte;
            }
            set
            {
                _Karteikarte = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        public List<Wartungstermin> WartungstermineList
        {
            get
            {
                // Same caching as Karteikarte: the first read loads the terms for the current
                // LabelId, later reads return that list.
                if (_WartungstermineList == null)
                    _WartungstermineList = Wartungstermin.GetTermineFromDbByAnlageLabelId(LabelId);
                return _WartungstermineList;
            }
            set
            {
                _WartungstermineList = value;
                NotifyPropertyChanged();
            }
        }

        public static Anlage GetFromDb(int labelId)
        {
            using (var Db = new SqliteDB())
            {
                // Without tracking, and with the context disposed on return, the result is
                // detached; changes to it are written through SaveToDb. Returns null when no row
                // matches.
                Db.ChangeTracker.QueryTrackingBehavior = Microsoft.EntityFrameworkCore.QueryTrackingBehavior.NoTracking;
                return Db.Anlagen.FirstOrDefault(a => a.LabelId == labelId);
            }
        }

        public static int GetDevicesSubDeviceCount(int deviceLabelId)
        {
            using var Db = new SqliteDB();
            // Counts the rows that name the given label id as their Hauptnummer, in the database,
            // without loading them.
            return Db.Anlagen.Count(x => x.HauptnummerLabelId == deviceLabelId);
        }

        public static List<Anlage> GetDeviceSubdevices(int anlageLabelId)
        {
            using var Db = new SqliteDB();
            return Db.Anlagen.Where(x => x.HauptnummerLabelId == anlageLabelId).ToList();
        }

        public static Anlage GetFromDb(string deviceId)
        {
            using (var Db = new SqliteDB())
            {
                Db.ChangeTracker.QueryTrackingBehavior = Microsoft.EntityFrameworkCore.QueryTrackingBehavior.NoTracking;
                // Returns the first row with that DeviceId, or null when there is none.
                return Db.Anlagen.FirstOrDefault(a => a.DeviceId == deviceId);
            }
        }

        public void SaveToDb()
        {
            using (var Db = new SqliteDB())
            {
                // The lookup uses its own context, so this context does not track a second
                // instance with the same key when Update attaches this one.
                var vorhanden = Anlage.GetFromDb(LabelId);
                // A record built from the server has Id 0; without the copied Id, Update would add
                // a new row instead of updating the one with the same LabelId.
                if (vorhanden != null)
                    Id = vorhanden.Id;
                // EF Core's Update marks an entity with a set key as modified and one whose
                // generated key is still 0 as added.
                Db.Update(this);
                // die Wartungstermine mit der Anlage speichern: ohne Verbindung liest die App sie aus der Datenbank
                if (_WartungstermineList != null)
                {
                    // Stored terms are replaced as a whole: every row for this LabelId is removed
                    // before the list is added again.
                    Db.Wartungstermine.RemoveRange(Db.Wartungstermine.Where(t => t.AnlageLabelId == LabelId));
                    // Id 0 lets the database assign new keys, so every term is inserted rather
                    // than matched to a row just removed; each term is also bound to this record's
                    // LabelId.
                    _WartungstermineList.ForEach(t => { t.Id = 0; t.AnlageLabelId = LabelId; });
                    Db.Wartungstermine.AddRange(_WartungstermineList);
                }
                // A single SaveChanges writes the record and the replaced terms in one call.
                Db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns an empty string on success, otherwise an error text; failures inside the try are
        /// caught and turned into that text. Apart from a new Standort address, which it saves, the
        /// record is only changed in memory; SaveToDb must be called to persist it.
        /// </summary>
        public async Task<string> UpdateFromSolrira()
        {
            // Holds the last step passed; the catch block logs it to show where parsing stopped.
            // Example: if the info node is missing, the exception occurs while the value is 19.
            int debugStelle = 0;
            try
            {
                var requestParameters = new Dictionary<string, string>();
                // LabelId takes precedence; DeviceId is used only when no positive LabelId is set.
                if (LabelId > 0)
                    requestParameters.Add("id", LabelId.ToString());
                else if (!string.IsNullOrEmpty(DeviceId))
                    requestParameters.Add("deviceid", DeviceId);
                else
                    return "Weder Label-ID, noch Device-ID übergeben.";
                debugStelle = 1;
                // RequestHandler.Instance is shared state: the request is prepared on it, sent
                // through it, and its ResponseXml is read afterwards, in that order.
                RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AnlageDetails, requestParameters);
                var err = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
                // Any non-empty text from sending or validating is returned unchanged.
                if (err != "")
                    return err;
                debugStelle = 2;
                var anApi = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/anlage");
                if (anApi == null)
                    return ("Die Anlage konnte nicht gefunden werden.");
                // The server's id replaces LabelId, so a lookup by DeviceId continues with the
                // real label id in every later step.
                LabelId = int.Parse(anApi.SelectSingleNode("id").InnerText);
                debugStelle = 3;
                Adresse standortAdr, eigentuemerAdr, rechnungAdr, hausmeisterAdr;

                if (anApi.SelectSingleNode("adr_standort") != null)
                {
                    // LabelId für StandortAdr ab jetzt im Xml-Attribut ID
                    var labelId = int.Parse(anApi.SelectSingleNode("adr_standort").Attributes.GetNamedItem("id").InnerText);
                    // Only the Standort address is looked up locally; when missing, a minimal row
                    // with the label id and the node text as Suchwort is saved at once.
                    standortAdr = Adresse.GetFromDb(labelId);
                    if (standortAdr == null)
                    {
                        standortAdr = new Adresse
                        {
                            LabelId = labelId,
                            Suchwort = anApi.SelectSingleNode("adr_standort").InnerText
                        };
                        standortAdr.SaveToDb();
                    }
                }
                else
                    standortAdr = new Adresse();
                StandortAdr = standortAdr;
                debugStelle = 4;

                // The other three addresses are built only in memory from the id attribute and the
                // node text, with no database lookup or save; absent nodes leave a new empty
                // Adresse.
                eigentuemerAdr = new Adresse();
                if (anApi.SelectSingleNode("adr_eigentuemer") != null)
                {
                    // LabelId für eigentuemerAdr ab jetzt im Xml-Attribut ID
                    eigentuemerAdr.LabelId = int.Parse(anApi.SelectSingleNode("adr_eigentuemer").Attributes.GetNamedItem("id").InnerText);
                    eigentuemerAdr.Suchwort = anApi.SelectSingleNode("adr_eigentuemer").InnerText;
                }
                EigentuemerAdr = eigentuemerAdr;
                debugStelle = 5;

                rechnungAdr = new Adresse();
                if (anApi.SelectSingleNode("adr_rechnung") != null)
                {
                    // LabelId für rechnungAdr ab jetzt im Xml-Attribut ID
                    rechnungAdr.LabelId = int.Parse(anApi.SelectSingleNode("adr_rechnung").Attributes.GetNamedItem("id").InnerText);
                    rechnungAdr.Suchwort = anApi.SelectSingleNode("adr_rechnung").InnerText;
                }
                RechnungAdr = rechnungAdr;
                debugStelle = 6;

                hausmeisterAdr = new Adresse();
                if (anApi.SelectSingleNode("adr_hausmeister") != null)
                {
                    // LabelId für hausmeisterAdr ab jetzt im Xml-Attribut ID
                    hausmeisterAdr.LabelId = int.Parse(anApi.SelectSingleNode("adr_hausmeister").Attributes.GetNamedItem("id").InnerText);
                    hausmeisterAdr.Suchwort = anApi.SelectSingleNode("adr_hausmeister").InnerText;
                }
                HausmeisterAdr = hausmeisterAdr;
                debugStelle = 7;
                // anzkdloggesamt funktioniert erst seit api version 2.1.42
                var node = anApi.SelectSingleNode("anzkdloggesamt");
                // Optional count nodes fall back to 0; present but non-numeric text makes
                // int.Parse throw into the catch block.
                int val = 0;
                if (node != null)
                    val = int.Parse(node.InnerText);
                AnzLogEintraege = val;
                debugStelle = 8;
                // anzfotos funktioniert erst seit api version 2.1.42
                var anzfotos = anApi.SelectSingleNode("anzfotos");
                int anz = 0;
                if (anzfotos != null)
                    anz = int.Parse(anzfotos.InnerText);
                AnzFotos = anz;
                debugStelle = 9;
                var anzdokumente = anApi.SelectSingleNode("anzdokumente");
                int anz1 = 0;
                if (anzdokumente != null)
                    anz1 = int.Parse(anzdokumente.InnerText);
                AnzDokumente = anz1;
                debugStelle = 10;
                // anzahl anlagen erst seit api version 2.2.24
                AnzAnlagen = int.Parse(anApi.SelectSingleNode("anzanlagen")?.InnerText ?? "0");
                debugStelle = 11;
                // vertragsnummer funktioniert erst seit apiversion 2.1.44
                var vertragsnummerNode = anApi.SelectSingleNode("vertragsnummer");
                debugStelle = 12;

                // A new Vertrag is always assigned, so the three contract columns are overwritten
                // on every refresh, with whatever a new Vertrag holds when the nodes are missing.
                Vertrag vertrag = new Vertrag();
                if (vertragsnummerNode != null)
                {
                    // LabelId für Vertrag ab jetzt im Xml-Attribut ID
                    vertrag.LabelId = int.Parse(vertragsnummerNode.Attributes.GetNamedItem("id").InnerText);
                    vertrag.Nummer = vertragsnummerNode.InnerText;
                }
                debugStelle = 13;
                // seit API Version 2.2.24
                var vertragsartNode = anApi.SelectSingleNode("vertragsart");
                if (vertragsartNode != null)
                    vertrag.Art = vertragsartNode.InnerText;
                Vertrag = vertrag;
                debugStelle = 14;

                var angezeigterName = "";
                // Without a hauptnummer node or with id 0, the name goes into Hauptnummer and
                // Anlagename stays empty. With id 45, the name becomes Anlagename and the
                // hauptnummer text becomes Hauptnummer, so Anzeigename shows the name in both
                // cases.
                var angezeigterNr = anApi.SelectSingleNode("name").InnerText;

                var hauptLabelId = 0;
                // hauptnummer funktioniert erst ab api version 2.1.7
                debugStelle = 15;
                var hptNode = anApi.SelectSingleNode("hauptnummer");
                if (hptNode != null)
                {
                    hauptLabelId = int.Parse(hptNode.Attributes.GetNamedItem("id").InnerText);
                    if (hauptLabelId > 0)
                    {
                        angezeigterName = anApi.SelectSingleNode("name").InnerText;
                        angezeigterNr = hptNode.InnerText;
                    }
                }
                HauptnummerLabelId = hauptLabelId;
                Hauptnummer = angezeigterNr;
                Anlagename = angezeigterName;

                var folgeanlagenNode = anApi.SelectSingleNode("folgeanlagen");
                // Changed only when the node exists, then set to the number of folgeanlage
                // children, e.g. three children give 3; otherwise the old value stays.
                if (folgeanlagenNode != null)
                {
                    AnzGeraete = folgeanlagenNode.SelectNodes("folgeanlage").Count;
                }

                debugStelle = 16;
                // Device-ID funktioniert erst seit API Version 2.1.43
                var deviceIdNode = anApi.SelectSingleNode("Deviceid");
                if (deviceIdNode != null)
                    DeviceId = deviceIdNode.InnerText;

                // Schlüsselnummer erst seit API 2.2.24
                SchluesselNr = anApi.SelectSingleNode("schluesselnr")?.InnerText;

                debugStelle = 17;
                debugStelle = 18;

                // These six nodes are required: a missing one yields null, and reading InnerText
                // then throws into the catch block.
                Standorttext = anApi.SelectSingleNode("standorttext").InnerText;
                debugStelle = 19;
                Info = anApi.SelectSingleNode("info").InnerText;
                debugStelle = 20;
                Anlagenart = anApi.SelectSingleNode("anlagenart").InnerText;
                debugStelle = 21;
                Zusatz1 = anApi.SelectSingleNode("zusatz1").InnerText;
                debugStelle = 22;
                Zusatz2 = anApi.SelectSingleNode("zusatz2").InnerText;
                debugStelle = 23;
                Zusatz3 = anApi.SelectSingleNode("zusatz3").InnerText;
                debugStelle = 24;
                // The Karteikarte is reloaded from the database for the final LabelId before the
                // server data is merged into it; either node may be null.
                this.Karteikarte = Models.Karteikarte.FromDb(LabelId);
                var karteikarteNode = anApi.SelectSingleNode("karteikarte");
                var messwerteNode = anApi.SelectSingleNode("messwerte");
                this.Karteikarte.UpdateFromSolriraResponse(karteikarteNode, messwerteNode);

                debugStelle = 33;
                // Updating Wartungstermine
                var wartterminNodelist = anApi.SelectNodes("warttermine/warttermin");
                // A new list is assigned even when no terms are sent, so a later SaveToDb replaces
                // all stored terms of this record, possibly with none.
                this.WartungstermineList = new List<Wartungstermin>();
                foreach (XmlNode wartNode in wartterminNodelist)
                {
                    var wart = new Wartungstermin();
                    // The id attribute and the wartart, termin, periode and arbeit nodes are
                    // required; terminart defaults to an empty string and zeit to 0.
                    wart.LabelId = int.Parse(wartNode.Attributes.GetNamedItem("id").InnerText);
                    debugStelle = 34;
                    wart.Wartart = wartNode.SelectSingleNode("wartart").InnerText;
                    debugStelle = 35;
                    wart.Termin = wartNode.SelectSingleNode("termin").InnerText;
                    debugStelle = 36;
                    wart.Terminart = wartNode.SelectSingleNode("terminart")?.InnerText ?? "";
                    debugStelle = 37;
                    wart.Periode = int.Parse(wartNode.SelectSingleNode("periode").InnerText);
                    debugStelle = 38;
                    wart.Arbeit = wartNode.SelectSingleNode("arbeit").InnerText;
                    debugStelle = 39;
                    // zeit is given in hours, e.g. "2" becomes a TimeSpan of two hours.
                    wart.Zeit = TimeSpan.FromHours(Double.Parse(wartNode.SelectSingleNode("zeit")?.InnerText ?? "0"));
                    debugStelle = 40;
                    this.WartungstermineList.Add(wart);
                }
                debugStelle = 41;

            }
            catch (Exception ex)
            {
                // The exception message and the last step reached are sent to the online log.
                Tools.OnlineLog("AnlageGetFromSolrira", new Dictionary<string, string>() { { "Exc", ex.Message }, { "DebugStelle", debugStelle.ToString() } }, true);

                string info = "";
                // Example: LabelId 12 and Anzeigename "P3" give "LabelId: 12, Name: P3"; either
                // part is left out when empty.
                if (LabelId > 0)
                    info = "LabelId: " + LabelId.ToString();
                if (!string.IsNullOrEmpty(Anzeigename))
                {
                    if (!string.IsNullOrEmpty(info))
                        info += ", ";
                    info += "Name: " + Anzeigename;
                }

                return "Beim Abgleich der Anlage \"" + info + "\" ist folgender Fehler aufgetreten: " + ex.Message;
            }
            // An empty string tells callers that the refresh succeeded.
            return "";
        }

        public Anlage Copy()
        {
            // MemberwiseClone copies fields shallowly: addresses, contract, Karteikarte, the term
            // list and the PropertyChanged subscribers are shared with the original.
            return (Anlage)this.MemberwiseClone();
        }
    }
}
