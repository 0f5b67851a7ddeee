/*
 * Defines Projekt, a project record that Entity Framework stores in SQLite and that raises change
 * notifications for UI binding, plus the obsolete Projektdetails shape. Related objects (Mandant,
 * Auftraggeber, Verantwortlicher, AnsprechpartnerAuftraggeber, ObjektAdresse) are kept as an
 * integer key column and a cached object. Each getter loads the object lazily from its key, and
 * each setter writes the key back from the object. UpdateFromSolrira fills an instance from the
 * XML that RequestHandler.Instance returns, but does not save it, so callers must call SaveToDb
 * afterwards. StatusPruefen turns Status and StatusId into a verdict, which IsErfassungMoeglich
 * and StatusPruefergebnisText expose. The static import methods sync storage-project flags and
 * list settings from XML.
 */
using PrisaRo.Enums;
using PrisaRo.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Data
{
    /// <summary>
    /// Each query and save method opens its own short-lived SqliteDB context, so loaded instances
    /// are detached once a method returns.
    /// </summary>
    public class Projekt : ILabelObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Cache behind Mandant; it is filled lazily from MandantNummer and stays set until the
        /// setter replaces it.
        /// </summary>
        [NotMapped]
        private Mandant _Mandant;

        [NotMapped]
        private int _StatusId;

        [NotMapped]
        private string _Status;

        [NotMapped]
        private Adresse _Auftraggeber;

        /// <summary>
        /// Backing key for Verantwortlicher; the property setters keep it and _Verantwortlicher in
        /// step.
        /// </summary>
        [NotMapped]
        private int _VerantwortlicherLabelId;

        [NotMapped]
        private Personal _Verantwortlicher;

        [NotMapped]
        private int _AnsprechpartnerAuftraggeberLabelId;

        [NotMapped]
        private Adtel _AnsprechpartnerAuftraggeber;

        [NotMapped]
        private Adresse _ObjektAdresse;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call it without an
        /// argument and pass explicit names only for dependent computed properties.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int MandantNummer { get; set; }

        [NotMapped]
        public Mandant Mandant
        {
            get
            {
                // Loads only when nothing is cached and a positive number exists, so a
                // MandantNummer of 0 yields null without a database hit.
                if (this._Mandant == null && MandantNummer > 0)
                {
                    this._Mandant = Mandant.GetFromDbByNummer(MandantNummer);
                }

                return this._Mandant;
            }

            set
            {
                // Assigning null clears the stored number to 0, so the getter will not reload
                // anything afterwards.
                MandantNummer = value != null ? value.Nummer : 0;
                _Mandant = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Changing StatusId also raises events for IsErfassungMoeglich and
        /// StatusPruefergebnisText, because both are computed from it through StatusPruefen.
        /// </summary>
        public int StatusId
        {
            get => _StatusId;
            set
            {
                _StatusId = value;
                NotifyPropertyChanged();
                // Bound views refresh the computed properties only through these extra
                // notifications, since those properties have no setters of their own.
                NotifyPropertyChanged("IsErfassungMoeglich");
                NotifyPropertyChanged("StatusPruefergebnisText");
            }
        }

        public string Status
        {
            get => _Status;
            set
            {
                _Status = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("IsErfassungMoeglich");
                NotifyPropertyChanged("StatusPruefergebnisText");
            }
        }

        [NotMapped]
        public bool IsErfassungMoeglich
        {
            get
            {
                // The booking ban takes precedence over any status result.
                if (IsZeitenBuchenVerboten) return false;
                StatusPruefergebnis pruefergebnis = StatusPruefen().Item1;
                // Warnung still allows entry; for example, StatusId 4 gives Warnung and therefore
                // true, while StatusId 5 or 6 gives Stop and therefore false.
                return pruefergebnis == StatusPruefergebnis.OK || pruefergebnis == StatusPruefergebnis.Warnung;
            }
        }

        [NotMapped]
        public string StatusPruefergebnisText
        {
            get
            {
                // The fixed ban message replaces the status message, in the same order of checks
                // as IsErfassungMoeglich.
                if (IsZeitenBuchenVerboten) return "Das Buchen von Zeiten ist nicht zulässig.";
                return StatusPruefen().Item2;
            }
        }

        public string Projektnr { get; set; }
        public string Name { get; set; }
        public string Beschreibung { get; set; }
        public string Ort { get; set; }
        public string Suchwort { get; set; }

        [NotMapped]
        public string OrtSuchwort
        {
            get
            {
                // Only an empty string counts as missing; for example, Ort "Köln" with Suchwort ""
                // returns "Köln", and "" with "X1" returns "X1".
                if (this.Ort != "" && this.Suchwort != "")
                {
                    return this.Ort + ", " + this.Suchwort;
                }
                else
                {
                    if (this.Ort != "")
                    {
                        return this.Ort;
                    }
                    else
                    {
                        return this.Suchwort;
                    }
                }
            }
        }

        public string Bemerkung { get; set; }
        public int Favorit { get; set; }
        public Lagerart Lagerart { get; set; }
        public DateTime? AbgleichDatum { get; set; }
        public int NumberFotos { get; set; }
        public int NumberDokumente { get; set; }
        public int AuftraggeberLabelId { get; set; }

        [NotMapped]
        public Adresse Auftraggeber
        {
            get
            {
                // Unlike Mandant, any non-zero id triggers the lookup, including a negative one.
                if (this._Auftraggeber == null && AuftraggeberLabelId != 0)
                {
                    this._Auftraggeber = Adresse.GetFromDb(AuftraggeberLabelId);
                }

                return this._Auftraggeber;
            }

            set
            {
                // The setter stores only the key from the given object; a later reload comes from
                // the database by that LabelId.
                AuftraggeberLabelId = value != null ? value.LabelId : 0;
                _Auftraggeber = value;
                NotifyPropertyChanged();
            }
        }

        public string Schloss { get; set; }

        public int VerantwortlicherLabelId
        {
            get => _VerantwortlicherLabelId;
            set
            {
                // The event fires only on an actual change, and it also notifies Verantwortlicher
                // so bindings re-read the lazily reloaded object.
                if (_VerantwortlicherLabelId != value)
                {
                    _VerantwortlicherLabelId = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("Verantwortlicher");
                }
            }
        }

        [NotMapped]
        public Personal Verantwortlicher
        {
            get
            {
                // Lookup happens only for a positive key; with key 0 the getter returns whatever
                // object is cached.
                if (this._VerantwortlicherLabelId > 0)
                {
                    // Reloads when the cached person belongs to another key, e.g. after
                    // VerantwortlicherLabelId changed from 12 to 15 and the cache still holds
                    // person 12.
                    if (_Verantwortlicher == null || this._Verantwortlicher.LabelId != this._VerantwortlicherLabelId)
                    {
                        _Verantwortlicher = Personal.GetPersonalByLabelId(this._VerantwortlicherLabelId);
                    }
                }
                return this._Verantwortlicher;
            }

            set
            {
                // Proceeds when the new object differs from the cached one or from the stored key;
                // null counts as key 0 on both sides, so setting null when both are already empty
                // does nothing.
                if (value?.LabelId != this._Verantwortlicher?.LabelId || (value?.LabelId ?? 0) != this._VerantwortlicherLabelId)
                {
                    _Verantwortlicher = value;
                    // The field is written directly rather than through VerantwortlicherLabelId,
                    // so that setter's own events are skipped and the key event is raised
                    // explicitly below.
                    _VerantwortlicherLabelId = _Verantwortlicher != null ? _Verantwortlicher.LabelId : 0;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("VerantwortlicherLabelId");
                }
            }
        }

        public int AnsprechpartnerAuftraggeberLabelId
        {
            get => _AnsprechpartnerAuftraggeberLabelId;
            set
            {
                if (_AnsprechpartnerAuftraggeberLabelId != value)
                {
                    _AnsprechpartnerAuftraggeberLabelId = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("AnsprechpartnerAuftraggeber");
                }
            }
        }
        [NotMapped]
        public Adtel AnsprechpartnerAuftraggeber
        {
            get
            {
                // Same caching rule as Verantwortlicher: only positive keys load, and a key
                // mismatch forces a fresh Adtel lookup.
                if (_AnsprechpartnerAuftraggeberLabelId > 0)
                {
                    if (_AnsprechpartnerAuftraggeber == null || _AnsprechpartnerAuftraggeber.LabelId != _AnsprechpartnerAuftraggeberLabelId)
                    {
                        _AnsprechpartnerAuftraggeber = Adtel.GetFromDbByLabelId(_AnsprechpartnerAuftraggeberLabelId);
                    }
                }
                return _AnsprechpartnerAuftraggeber;
            }

            set
            {
                // Same change test as the Verantwortlicher setter: it compares against both the
                // cached object and the stored key.
                if (value?.LabelId != _AnsprechpartnerAuftraggeber?.LabelId || (value?.LabelId ?? 0) != _AnsprechpartnerAuftraggeberLabelId)
                {
                    _AnsprechpartnerAuftraggeber = value;
                    _AnsprechpartnerAuftraggeberLabelId = _AnsprechpartnerAuftraggeber != null ? _AnsprechpartnerAuftraggeber.LabelId : 0;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("AnsprechpartnerAuftraggeberLabelId");
                }
            }
        }

        public int ObjektAdresseLabelId { get; set; }

        [NotMapped]
        public Adresse ObjektAdresse
        {
            get
            {
                // Loads lazily like Auftraggeber; the cache is not invalidated when
                // ObjektAdresseLabelId is changed directly.
                if (this._ObjektAdresse == null && ObjektAdresseLabelId != 0)
                {
                    this._ObjektAdresse = Adresse.GetFromDb(ObjektAdresseLabelId);
                }

                return this._ObjektAdresse;
            }

            set
            {
                ObjektAdresseLabelId = value != null ? value.LabelId : 0;
                _ObjektAdresse = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Not mapped and not filled anywhere in this class; it holds nothing unless a caller
        /// assigns it.
        /// </summary>
        [NotMapped]
        public List<Adresse> Adressen { get; set; }

        /// <summary>
        /// Read by IsErfassungMoeglich and StatusPruefergebnisText; setting it raises no change
        /// event.
        /// </summary>
        public bool IsZeitenBuchenVerboten { get; set; }

        /// <summary>
        /// Gets a single object by LabelId
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public static Data.Projekt GetFromDb(int labelId)
        {
            using var db = new SqliteDB();
            // Returns null when no row has this LabelId; if several match, the first in query
            // order wins.
            return db.Projekte.Where(p => p.LabelId == labelId).FirstOrDefault();
        }

        /// <summary>
        /// Gets a single object by Projektnr
        /// </summary>
        /// <param name="projektNr"></param>
        /// <returns></returns>
        public static Data.Projekt GetFromDb(string projektNr)
        {
            using var db = new SqliteDB();
            return db.Projekte.Where(p => p.Projektnr == projektNr).FirstOrDefault();
        }

        /// <summary>
        /// Gets all Storage Projects from Database fitting to the user
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static List<Projekt> GetStorageProjectsFromDb(Personal user)
        {
            // A null user yields an empty list instead of an exception.
            if (user == null) return new List<Projekt>();
            List<Projekt> storageProjectList;
            using (SqliteDB db = new SqliteDB())
            {
                // No tracking, because the results are only read and filtered in memory, not saved
                // through this context.
                db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
                storageProjectList = db.Projekte.Where(p => p.Lagerart != Lagerart.KeinLager).ToList();
            }

            // Wenn unterhalb-Hauptprojekte gefunden wurden, dann die Berechtigung des Anwenders prüfen
            if (storageProjectList.Count == 0)
            {
                return new List<Projekt>();
            }
            // Berechtigung der uhp prüfen
            List<Personal> personalListe = Personal.GetPersonalliste();
            // Iterates over a copy made by ToList, so removing from storageProjectList inside the
            // loop does not break the enumeration.
            foreach (Projekt storageProject in storageProjectList.ToList())
            {
                // Main stores are always kept, whoever the user is.
                if(storageProject.Lagerart != Lagerart.Hauptlager)
                {
                    List<Personal> lagerprojektliste = personalListe.Where(p => p.Lagerprojekt == storageProject.Projektnr).ToList();
                    // A store with no staff assigned through Lagerprojekt stays visible to every
                    // user.
                    if (lagerprojektliste.Count == 0) continue;

                    // Otherwise the store stays only if the user is among its assigned staff; for
                    // example, a store assigned to staff 3 and 7 is removed for user 5.
                    Personal p = lagerprojektliste.FirstOrDefault(p => p.LabelId == user.LabelId);
                    if (p == null)
                    {
                        storageProjectList.Remove(storageProject);
                    }
                }
            }

            return storageProjectList;
        }

        /// <summary>
        /// Saves this instance to the database
        /// </summary>
        public void SaveToDb()
        {
            using SqliteDB db = new SqliteDB();
            // An Id of 0 marks an instance that has not been stored yet, so it is added; any other
            // Id is sent as an update.
            if (this.Id == 0)
            {
                db.Projekte.Add(this);
            }
            else
            {
                // Update attaches the detached instance and marks all its mapped properties as
                // modified, so every column is written, not only the changed ones.
                db.Projekte.Update(this);
            }
            db.SaveChanges();
        }

        /// <summary>
        /// Deletes this instance from the database 
        /// </summary>
        public void Delete()
        {
            using SqliteDB db = new SqliteDB();
            // Remove attaches the detached instance by its Id and marks it for deletion;
            // SaveChanges then issues the delete.
            db.Projekte.Remove(this);
            db.SaveChanges();
        }

        /// <summary>
        /// Gets a new instance of Projekt from SolriRa 
        /// </summary>
        /// <param name="labelId"></param>
        public static async Task<(Projekt, string)> GetFromSolrira(int labelId)
        {
            // Only LabelId is preset; every other field comes from the response.
            Projekt projekt = new Projekt() { LabelId = labelId };
            string fehler = await projekt.UpdateFromSolrira();

            // The project is returned even on failure, so callers must check that the string is
            // empty before using it.
            return (projekt, fehler);
        }

        /// <summary>
        /// Updates the current instance from SolriRa
        /// </summary>
        public async Task<string> UpdateFromSolrira()
        {
            // Records how far parsing got; the value ends up in the online log and in the returned
            // message to locate the failing step.
            int debugStelle = 0;
            try
            {
                var parameter = new Dictionary<string, string>()
                {
                    { "id", this.LabelId.ToString() }
                };
                debugStelle = 1;
                // Request and response live on the shared RequestHandler.Instance, so ResponseXml
                // below belongs to this call only as long as no other request runs in between.
                RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.ProjektDetails, parameter);
                // An empty string means the request succeeded and the response is usable; anything
                // else is the error text.
                string fehler = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

                // An error code of "65" on the response header resets the project fields; the
                // error text is returned either way.
                if (fehler != "")
                {
                    debugStelle = 2;

                    // Bei Projekt nicht aktiv-Fehler speziellen Projekt-Status und Datum eintragen
                    if (RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/header/error").InnerText == "65")
                    {
                        // Clears the status, texts and favourite, and stamps AbgleichDatum so the
                        // reset state counts as synchronised; the Name and Projektnr fields are
                        // kept.
                        this.StatusId = 0;
                        this.Beschreibung = "";
                        this.Ort = "";
                        this.Bemerkung = "";
                        this.Favorit = 0;
                        this.AbgleichDatum = DateTime.Now;
                        this.Verantwortlicher = null;
                    }

                    // The reset values are not saved here; the caller decides whether to persist
                    // them.
                    return fehler;
                }

                debugStelle = 3;
                var content = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content");
                // LabelId is overwritten from the response id, so the instance takes whatever id
                // the server reports.
                this.LabelId = int.Parse(content.SelectSingleNode("id").InnerText);
                this.Projektnr = content.SelectSingleNode("projektnr").InnerText;
                this.Name = content.SelectSingleNode("name").InnerText;
                this.Ort = content.SelectSingleNode("ort").InnerText;
                this.Suchwort = content.SelectSingleNode("sw").InnerText;
                debugStelle = 4;
                this.Status = content.SelectSingleNode("status").InnerText;
                // A missing or non-numeric id attribute leaves statusId at 0, which StatusPruefen
                // then judges by the status text alone.
                int.TryParse(content.SelectSingleNode("status").Attributes.GetNamedItem("id")?.InnerText, out int statusId);
                this.StatusId = statusId;
                this.Beschreibung = content.SelectSingleNode("beschreibung").InnerText;
                this.Bemerkung = content.SelectSingleNode("bemerkung").InnerText;
                this.Favorit = content.SelectSingleNode("fav").InnerText == "1" ? 1 : 0;
                // If the responsible person is absent or not numeric, the previous
                // VerantwortlicherLabelId is kept.
                if (int.TryParse(content.SelectSingleNode("verantwortlich")?.InnerText, out int verantwortlicherLabelId))
                {
                    this.VerantwortlicherLabelId = verantwortlicherLabelId;
                }
                debugStelle = 5;
                // The Mandant is set only for a positive number found in the local database
                // lookup; otherwise the current one stays.
                if (int.TryParse(content.SelectSingleNode("mandant")?.InnerText, out int mandantNr) && mandantNr > 0)
                {
                    this.Mandant = Mandant.GetFromDbByNummer(mandantNr);
                }
                debugStelle = 6;
                // The photo and document counts are optional nodes; when one is absent the old
                // count is kept, and when present it must parse or the catch block reports step 6
                // or 7.
                XmlNode fotos = content.SelectSingleNode("anzfotos");
                if (fotos != null)
                {
                    this.NumberFotos = int.Parse(fotos.InnerText);
                }
                debugStelle = 7;
                XmlNode docs = content.SelectSingleNode("anzdoks");
                if (docs != null)
                {
                    this.NumberDokumente = int.Parse(docs.InnerText);
                }
                debugStelle = 8;
                XmlNode auftraggeber = content.SelectSingleNode("auftraggeber");
                if (auftraggeber != null)
                {
                    // Builds a minimal Adresse from the XML rather than loading it; the setter
                    // copies its LabelId into AuftraggeberLabelId.
                    this.Auftraggeber = new Adresse()
                    {
                        LabelId = int.Parse(auftraggeber.Attributes.GetNamedItem("id").InnerText),
                        Suchwort = auftraggeber.SelectSingleNode("sw").InnerText
                    };
                }
                debugStelle = 9;
                XmlNode objektadresse = content.SelectSingleNode("objektadr");
                if (objektadresse != null)
                {
                    // Child nodes use null-conditional access and may be missing, but the id
                    // attribute must parse, otherwise the catch reports step 9.
                    this.ObjektAdresse = new Adresse()
                    {
                        LabelId = int.Parse(objektadresse.Attributes.GetNamedItem("id")?.InnerText),
                        Suchwort = objektadresse.SelectSingleNode("sw")?.InnerText,
                        Anrede = objektadresse.SelectSingleNode("anr")?.InnerText,
                        Name = objektadresse.SelectSingleNode("name")?.InnerText,
                        Name2 = objektadresse.SelectSingleNode("name2")?.InnerText,
                        Strasse = objektadresse.SelectSingleNode("str")?.InnerText,
                        PLZ = objektadresse.SelectSingleNode("plz")?.InnerText,
                        Ort = objektadresse.SelectSingleNode("ort")?.InnerText
                    };
                }
                debugStelle = 10;
                // The timestamp is set only after every step has succeeded.
                this.AbgleichDatum = DateTime.Now;
            }

            catch (Exception ex)
            {
                // Logs the exception with the project number and the last step reached, then
                // returns a message such as "Stelle = 4, Meldung = ..." instead of throwing.
                Tools.OnlineLog("ProjektUpdateFromSolrira", new Dictionary<string, string>() { { "Exc", ex.Message }, { "PrjLfdnr", this.LabelId.ToString() }, { "PrjNr", this.Projektnr }, { "DebugStelle", debugStelle.ToString() } }, true);
                return "Stelle = " + debugStelle.ToString() +  ", Meldung = " + ex.Message;
            }

            return "";
        }

        /// <summary>
        /// Prüft den Status des Projektes und liefert das Prüfergebnis mit der zugehörigen Meldung
        /// </summary>
        /// <returns></returns>
        public (StatusPruefergebnis, string) StatusPruefen()
        {
            // A null Status is treated as an empty string, and lowercasing makes the text checks
            // case-insensitive.
            string sStatus = (this.Status != null ? this.Status : "").ToLower();
            string meldung = "";
            StatusPruefergebnis pruefergebnis = StatusPruefergebnis.OK;

            // The text match and the numeric StatusId are alternatives; either one triggers the
            // verdict.
            if (sStatus.Contains("zurückgestellt") || (StatusId == 5))
            {
                meldung = "Das Projekt hat den Status 'Zurückgestellt'." + Environment.NewLine + "Weitere Erfassungen sind zurzeit nicht möglich.";
                pruefergebnis = StatusPruefergebnis.Stop;
            }

            // Checks run in sequence and each overwrites the previous one, so Gesperrt replaces
            // Zurückgestellt when both match.
            if (sStatus.Contains("gesperrt") || (StatusId == 6))
            {
                meldung = "Das Projekt hat den Status 'Gesperrt'." + Environment.NewLine + "Weitere Erfassungen sind zurzeit nicht möglich.";
                pruefergebnis = StatusPruefergebnis.Stop;
            }

            // Runs last, so Erledigt wins over the others; for example, StatusId 6 with text
            // "erledigt" yields Warnung, not Stop.
            if (sStatus.Contains("erledigt") || (StatusId == 4))
            {
                meldung = "Das Projekt hat den Status 'Erledigt'." + Environment.NewLine + "Weitere Erfassungen sollten nicht mehr durchgeführt werden.";
                pruefergebnis = StatusPruefergebnis.Warnung;
            }

            return (pruefergebnis, meldung);
        }

        /// <summary>
        /// Import Projektlist-Settings e.g. Status or Manager
        /// </summary>
        /// <param name="projListeNode"></param>
        public static void ImportProjektlisteSettingsFromXml(XmlNode projListeNode)
        {
            // A null node leaves the three settings unchanged; present nodes must contain all
            // three children.
            if (projListeNode != null)
            {
                Einstellung.Schreiben(Einstellung.Keys.ProjListeShowBeschreibung, projListeNode.SelectSingleNode("Beschreibung").InnerText);
                Einstellung.Schreiben(Einstellung.Keys.ProjListeShowStatus, projListeNode.SelectSingleNode("Status").InnerText);
                Einstellung.Schreiben(Einstellung.Keys.ProjListeShowVerantwortlichen, projListeNode.SelectSingleNode("Verantwortlicher").InnerText);
            }
        }

        /// <summary>
        /// Imports Storage Projects from XML and updates the db
        /// </summary>
        /// <param name="lagerorteNode"></param>
        public static void ImportLagerProjekteFromXml(XmlNode lagerorteNode)
        {
            // Without the node nothing is changed, so existing storage flags stay as they are.
            if (lagerorteNode == null) return;

            XmlNodeList xnl = lagerorteNode.SelectNodes("lager");

            using SqliteDB db = new SqliteDB();

            // Aktuell vorhandene Lagerprojekte holen
            List<Projekt> storageProjectList = db.Projekte.Where(p => p.Lagerart != Lagerart.KeinLager).ToList();

            // Von den abgerufenen uhp wird das Projekt oder eine neue Instanz abgerufen
            foreach (XmlNode lagerNode in xnl)
            {
                // Each lager element needs id and hauptlager attributes; a missing one throws out
                // of the method before SaveChanges, so nothing is stored.
                int projektLabelId = int.Parse(lagerNode.Attributes.GetNamedItem("id").InnerText);
                Lagerart lagerart;
                // Only the exact text "1" means main store; any other value gives an ordinary
                // store.
                if (lagerNode.Attributes.GetNamedItem("hauptlager").InnerText == "1")
                {
                    lagerart = Lagerart.Hauptlager;
                }
                else
                {
                    lagerart = Lagerart.Lager;
                }

                // Stelle fest, ob das Projekt bereits in der Liste vorhanden ist um sie nicht im db zu aktualisieren
                Projekt lagerProjekt = storageProjectList.FirstOrDefault(p => p.LabelId == projektLabelId);
                // Projects found in the tracked list are removed from it, whether or not their
                // Lagerart changed, so the list ends up holding only stores no longer in the XML.
                if (lagerProjekt != null)
                {
                    // Wenn es bereits in der Liste ist und sich die Lagerart nicht verändert hat einfach aus der Liste der historischen Lagerprojekte entfernen
                    if (lagerProjekt.Lagerart == lagerart)
                    {
                        // An unchanged project needs no write; removing it only protects it from
                        // the demotion loop below.
                        storageProjectList.Remove(lagerProjekt);
                    }
                    // Wenn sich die Lagerart verändert hat Lagerart aktualisieren und aus der Liste entfernen
                    else
                    {
                        // The list came from this tracked context, so this assignment is saved by
                        // the SaveChanges call at the end.
                        lagerProjekt.Lagerart = lagerart;
                        storageProjectList.Remove(lagerProjekt);
                    }
                }
                else
                {
                    // Wenn das Projekt nicht in der Liste ist in der Datenbank suchen
                    lagerProjekt = db.Projekte.Where(p => p.LabelId == projektLabelId).FirstOrDefault();
                    // Projects reaching this lookup are not current stores, so a match here is an
                    // existing project being promoted to a store.
                    if (lagerProjekt != null)
                    {
                        // Projekt gefunden, Lagerart setzen
                        lagerProjekt.Lagerart = lagerart;
                    }
                    else
                    {
                        // Projekt komplett neu in der Datenbank anlegen
                        lagerProjekt = new Projekt()
                        {
                            LabelId = projektLabelId,
                            Projektnr = lagerNode.Attributes.GetNamedItem("projektnr").InnerText,
                            Name = lagerNode.InnerText,
                            Lagerart = lagerart,
                        };
                        // New projects get only their id, number, name and Lagerart; the remaining
                        // details come from a later UpdateFromSolrira.
                        db.Projekte.Add(lagerProjekt);
                    }
                }
            }

            // Nun alle Lagerprojekte deaktivieren, die in Label nicht mehr als Lagerort gerufen werden
            foreach (Projekt lagerProjekt in storageProjectList)
            {
                // Whatever is left in the list was not in the XML, so it loses its storage role
                // but the project itself stays.
                lagerProjekt.Lagerart = Lagerart.KeinLager;
            }

            // One SaveChanges commits the promotions, new projects and demotions together.
            db.SaveChanges();
        }

        public override string ToString()
        {
            // Null parts concatenate as empty, e.g. Projektnr "P-17" with Name null gives "P-17,
            // ".
            return Projektnr + ", " + Name;
        }

        /// <summary>
        /// OK is the first member and therefore the default value; StatusPruefen starts from it and
        /// only upgrades to Stop or Warnung.
        /// </summary>
        public enum StatusPruefergebnis
        {
            OK,
            Stop,
            Warnung
        }
    }

    /// <summary>
    /// Klasse zur Speicherung sämtlicher Daten zu einem Projekt in Label aus projektdetails.aspx
    /// </summary>
    [Obsolete("Bitte die Data.Projekt Klasse benutzen")]
    public class Projektdetails
    {
        /// <summary>
        /// The Obsolete attribute points to Data.Projekt instead; nothing in this class reads or
        /// writes these values.
        /// </summary>
        [Key]
        public int ID { get; set; }
        public int ProjektLabelID { get; set; }
        public int AuftraggeberID { get; set; }
        public string AuftraggeberSW { get; set; }
        public string AuftraggeberAdtel { get; set; }
        public int ObjektadresseID { get; set; }
        public string ObjektadresseSW { get; set; }
        public string ObjektadresseAnrede { get; set; }
        public string ObjektadresseName { get; set; }
        public string ObjektadresseName2 { get; set; }
        public string ObjektadresseStrasse { get; set; }
        public string ObjektadressePLZ { get; set; }
        public string ObjektadresseOrt { get; set; }
        public string ObjektadresseAdtel { get; set; }
        public int Adr1ID { get; set; }
        public int Adr1Bez { get; set; }
        public int Adr1SW { get; set; }
        public int Adr1Adtel { get; set; }
        public int Adr2ID { get; set; }
        public int Adr2Bez { get; set; }
        public int Adr2SW { get; set; }
        public int Adr2Adtel { get; set; }
        public int Adr3ID { get; set; }
        public int Adr3Bez { get; set; }
        public int Adr3SW { get; set; }
        public int Adr3Adtel { get; set; }
        public int Adr4ID { get; set; }
        public int Adr4Bez { get; set; }
        public int Adr4SW { get; set; }
        public int Adr4Adtel { get; set; }
        public int Adr5ID { get; set; }
        public int Adr5Bez { get; set; }
        public int Adr5SW { get; set; }
        public int Adr5Adtel { get; set; }
        public int Ad4nrArchitekt { get; set; }
        public int Ad5nrRechnung { get; set; }
        public int AnzFotos { get; set; }
        public int AnzAufgaben { get; set; }
        public int AnzAufgabenOffen { get; set; }
        public int AnzChecklisten { get; set; }
        public int AnzStunden { get; set; }
        public string Schloss { get; set; }
        public string Zusatz1 { get; set; }
        public string Zusatz1Key { get; set; }
        public string Zusatz2 { get; set; }
        public string Zusatz2Key { get; set; }
        public string Zusatz3 { get; set; }
        public string Zusatz3Key { get; set; }
        public string Zusatz4 { get; set; }
        public string Zusatz4Key { get; set; }
        public string Zusatz5 { get; set; }
        public string Zusatz5Key { get; set; }
        public string Zusatz6 { get; set; }
        public string Zusatz6Key { get; set; }
        public string Zusatz7 { get; set; }
        public string Zusatz7Key { get; set; }
        public string Zusatz8 { get; set; }
        public string Zusatz8Key { get; set; }
        public string Bemerkung { get; set; }
        public int HauptprojektID { get; set; }
        /// <summary>
        /// These dates are non-nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime Anlagedatum { get; set; }
        public DateTime Auftrdatum { get; set; }
        public DateTime Startdatum { get; set; }
        public DateTime Enddatum { get; set; }
        public DateTime Garantiedatum { get; set; }
    }
}
