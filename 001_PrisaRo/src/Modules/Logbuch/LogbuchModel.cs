/*
 * Loads logbook entries for an address, a plant (Anlage) or a project number and exposes them as a
 * list that can be filtered by search words. Update checks connectivity first. Online, it builds a
 * key/value request, sends it through the shared RequestHandler and parses the XML reply into
 * Logbucheintrag objects. Offline, it reads the local SQLite table instead. Both paths refill one
 * private backing collection, which the Logbucheintraege property returns either whole or filtered
 * by FilterSuchwort. AuftragsnummerFromCurrentLogbuchauftrag must be set before Update, because
 * the IsAusgefuehrterAuftrag flag is only computed while entries are loaded.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Models;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Logbucheintrag = PrisaRo.Models.Logbucheintrag;

namespace PrisaRo.Modules.Logbuch
{
    public class LogbuchModel : BaseModel
    {
        /// <summary>
        /// Static, so callers can ask whether the connected LabelVersion meets this requirement
        /// before creating a model. It is true only when
        /// LabelVersion.IsSolriraVersionRequirementFulfilled accepts the given version numbers and
        /// date.
        /// </summary>
        public static bool IsProjectLogbookSupportedBySolrira => LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2024, 2, 7));

        /// <summary>
        /// Update casts its argument to this type, so passing any other UpdateParameters subclass
        /// throws an InvalidCastException before any work is done.
        /// </summary>
        public class LogbuchParameters : UpdateParameters
        {
            public int AdresseId { get; set; }
            public bool IsAdrBau { get; set; }
            public int AnlageId { get; set; }
            public string Projektnummer { get; set; }
            public bool LogbuchHolen { get; set; }
            /// <summary>
            /// Only used on the online path; when non-null it is sent as the "limit" request value,
            /// and offline reads ignore it.
            /// </summary>
            public int? LimitIfOnline { get; set; }
            /// <summary>
            /// Honoured only after a successful online fetch, where every loaded entry is written
            /// to the local database through ToDb.
            /// </summary>
            public bool SaveToDb { get; set; }
        }

        /// <summary>
        /// Update sets these flags to true for the source it used, but nothing in this class ever
        /// resets them to false.
        /// </summary>
        public bool IsAnlage { get; set; }
        public bool IsEinsatzort { get; set; }
        public bool IsAdresse { get; set; }
        public bool IsAdrBau { get; set; }
        public bool IsProjekt { get; set; }

        public string AnlageName { get; set; }
        public string AdresseName { get; set; }
        public string Projektnummer { get; set; }

        private string _FilterSuchwort;
        public string FilterSuchwort
        {
            get
            {
                return _FilterSuchwort;
            }
            set
            {
                _FilterSuchwort = value;
                // Raises the change for Logbucheintraege rather than for this property, so bound
                // lists re-read the getter and apply the new filter.
                NotifyPropertyChanged(nameof(Logbucheintraege));
            }
        }

        private string _AuftragsnummerFromCurrentLogbuchauftrag;
        /// <summary>
        /// Changing this after loading does not re-flag existing entries; the comparison only
        /// happens while Update fills the list.
        /// </summary>
        public string AuftragsnummerFromCurrentLogbuchauftrag
        {
            get
            {
                return _AuftragsnummerFromCurrentLogbuchauftrag;
            }
            set
            {
                _AuftragsnummerFromCurrentLogbuchauftrag = value;
                NotifyPropertyChanged(nameof(AuftragsnummerFromCurrentLogbuchauftrag));
            }
        }

        private ObservableCollection<Logbucheintrag> _logbucheintraege;
        public ObservableCollection<Logbucheintrag> Logbucheintraege 
        {
            get
            {
                // With a blank filter the backing collection itself is returned. Otherwise each
                // read builds a new collection, so additions made to a filtered result are not
                // kept.
                if (string.IsNullOrWhiteSpace(FilterSuchwort))
                    return _logbucheintraege;

                ObservableCollection<Logbucheintrag> l = new ObservableCollection<Logbucheintrag>();

                foreach (var logbucheintrag in _logbucheintraege)
                {
                    // The searchable text joins order number, technician name, status text, order
                    // text and work text with spaces, so a single search word can match any of
                    // these fields.
                    string suchstring = logbucheintrag.KdAuftrag.Auftrnr + " " + logbucheintrag.Monteur.Name + " " + logbucheintrag.Status.Statustext + " " + logbucheintrag.Auftragtext + " " + logbucheintrag.Arbeittext + " ";
                    // When a week abbreviation is available it is placed in front of the date, so
                    // users can search by calendar week or by the dotted day.month.year date.
                    var kw = Tools.DateTimeToGermanWeekAbbreviation(logbucheintrag.Datum);
                    if (!string.IsNullOrEmpty(kw))
                        suchstring += kw + ", " + logbucheintrag.Datum.ToString("dd.MM.yyyy");
                    else
                        suchstring += logbucheintrag.Datum.ToString("dd.MM.yyyy");

                    var match = true;
                    // Splitting on single spaces can produce empty pieces. For example, "Meier
                    // offen" becomes "Meier", "" and "offen"; the empty piece is skipped, and an
                    // entry matches only if both remaining words occur in its text, ignoring case.
                    var words = FilterSuchwort.Split(new[] { ' ' });

                    foreach (var word in words)
                    {
                        var w = word.Trim();
                        if (w.Length > 0 && !suchstring.ToLower().Contains(w.ToLower()))
                        {
                            match = false;
                            break;
                        }
                    }

                    if (match)
                        l.Add(logbucheintrag);
                }

                return l;
            }
        }

        public LogbuchModel(string previousPageTitle, string anlageName) : base(previousPageTitle)
        {
            PageTitle = "Logbuch";
            AnlageName = anlageName;
            // The backing collection is created here so the getter, Update and the helpers can
            // iterate it without a null check.
            _logbucheintraege = new ObservableCollection<Logbucheintrag>();
        }

        public LogbuchModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Logbuch";
            _logbucheintraege = new ObservableCollection<Logbucheintrag>();
        }

        /// <summary>
        /// For id 42 and limit 10 the result is adrobj=42, limit=10, logbuch=1. Without a limit,
        /// only the adrobj and logbuch keys are present.
        /// </summary>
        private IDictionary<string, string> GetRequestDictionaryByAdresseLabelId(int adresseLabelId, int? limit = null)
        {
            var dataDict = new Dictionary<string, string>();
            dataDict.Add("adrobj", adresseLabelId.ToString());
            if (limit is int i)
                dataDict.Add("limit", limit.ToString());

            dataDict.Add("logbuch", "1");

            return dataDict;
        }

        /// <summary>
        /// Same layout as the address variant, but keyed by "anlage".
        /// </summary>
        private IDictionary<string, string> GetRequestDictionaryByAnlageLabelId(int anlageLabelId, int? limit = null)
        {
            var dataDict = new Dictionary<string, string>();
            dataDict.Add("anlage", anlageLabelId.ToString());
            if (limit is int i)
                dataDict.Add("limit", limit.ToString());

            dataDict.Add("logbuch", "1");

            return dataDict;
        }

        /// <summary>
        /// Same layout again, keyed by "projektnummer" and using the string exactly as given.
        /// </summary>
        private IDictionary<string, string> GetRequestDictionaryByProjektnummer(string projektnummer, int? limit = null)
        {
            var dataDict = new Dictionary<string, string>();
            dataDict.Add("projektnummer", projektnummer);
            if (limit is int i)
                dataDict.Add("limit", limit.ToString());

            dataDict.Add("logbuch", "1");

            return dataDict;
        }

        private async Task<string> LogbuchHolenByAdresseLabelId(int adresseLabelId, int? limit = null)
        {
            var dataDict = GetRequestDictionaryByAdresseLabelId(adresseLabelId, limit);
            return await LogbuchHolen(dataDict);
        }

        private async Task<string> LogbuchHolenByAnlageLabelId(int anlageLabelId, int? limit = null)
        {
            var dataDict = GetRequestDictionaryByAnlageLabelId(anlageLabelId, limit);
            return await LogbuchHolen(dataDict);
        }

        private async Task<string> LogbuchHolenByProjektnummer(string projektnummer, int? limit = null)
        {
            var dataDict = GetRequestDictionaryByProjektnummer(projektnummer, limit);
            return await LogbuchHolen(dataDict);
        }

        /// <summary>
        /// Returns an empty string on success and otherwise the error text from request validation.
        /// PrepareRequestXml must run before the send, and ResponseXml is read only afterwards,
        /// because the singleton RequestHandler holds the request and response state between these
        /// calls.
        /// </summary>
        private async Task<string> LogbuchHolen(IDictionary<string, string> dataDict)
        {
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Kds, dataDict);

            string rueckgabeString = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

            // On error, the method returns before touching the list, so the previously loaded
            // entries stay visible.
            if (rueckgabeString != "")
                return rueckgabeString;

            // The list is cleared only when the reply contains a kds node, so a valid reply
            // without one leaves the old entries in place and still reports success.
            if (RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/kds") != null)
            {
                _logbucheintraege.Clear();
                foreach (System.Xml.XmlNode node in RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/kds/kd"))
                {
                    // The status number from the reply is converted with
                    // OldStatusnummerToStatusnummer before it is looked up in the local database.
                    var statusnummer = KDStatus.OldStatusnummerToStatusnummer(Convert.ToInt32(node.SelectSingleNode("status").InnerText));

                    var kdStatus = KDStatus.GetFromDbByStatusnummer(statusnummer);

                    // When the status is not known locally, a status object that is never stored
                    // is built from the reply's text attribute, so the entry can still display and
                    // be searched by its status.
                    if (kdStatus == null)
                    {
                        kdStatus = new KDStatus
                        {
                            Statusnummer = statusnummer,
                            Statustext = node.SelectSingleNode("status").Attributes.GetNamedItem("text").InnerText
                        };
                    }

                    var personal = new Personal
                    {
                        LabelId = Convert.ToInt32(node.SelectSingleNode("personal").InnerText),
                        Name = node.SelectSingleNode("personal").Attributes.GetNamedItem("name").InnerText
                    };


                    // All these adrbau attributes are read without a check, unlike the optional
                    // mattextlfdnr, scann and termin nodes below.
                    var adresse = new Adresse
                    {
                        LabelId = Convert.ToInt32(node.SelectSingleNode("adrbau").InnerText),
                        Anrede = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("anrede").InnerText,
                        Name = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("name").InnerText,
                        Name2 = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("name1").InnerText,
                        Strasse = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("strasse").InnerText,
                        PLZ = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("plz").InnerText,
                        Ort = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("ort").InnerText,
                        Suchwort = node.SelectSingleNode("adrbau").Attributes.GetNamedItem("sw").InnerText
                    };

                    // The order id comes from the id attribute of the kd element itself, not from
                    // a child node.
                    var kdAuftrag = new KDAuftr(Convert.ToInt32(node.Attributes.GetNamedItem("id").InnerText))
                    {
                        Auftrnr = node.SelectSingleNode("auftrnr").InnerText,
                    };

                    var matNode = node.SelectSingleNode("mattextlfdnr");
                    if (matNode != null)
                        kdAuftrag.MatLabelId = Convert.ToInt32(matNode.InnerText);

                    var anlage = new Anlage
                    {
                        LabelId = Convert.ToInt32(node.SelectSingleNode("anlagennr").InnerText),
                    };

                    var logbucheintrag = new Logbucheintrag
                    {
                        Auftragtext = Tools.LeerzeilenEntfernen(node.SelectSingleNode("auftragstext").InnerText),
                        Arbeittext = Tools.LeerzeilenEntfernen(node.SelectSingleNode("erledigttext").InnerText),
                        Adresse = adresse,
                        Monteur = personal,
                        Status = kdStatus,
                        KdAuftrag = kdAuftrag,
                        Anlage = anlage,
                        IsAusgefuehrterAuftrag = !string.IsNullOrEmpty(AuftragsnummerFromCurrentLogbuchauftrag) && AuftragsnummerFromCurrentLogbuchauftrag == kdAuftrag.Auftrnr,
                    };

                    var scannNode = node.SelectSingleNode("scann");
                    if (scannNode != null)
                        logbucheintrag.Scann = scannNode.InnerText;

                    var terminNode = node.SelectSingleNode("termin");
                    if (terminNode != null)
                    {
                        var termin = terminNode.InnerText;
                        // A value such as a day.month.year date followed by a time is cut to its
                        // first ten characters and then parsed as German format. If parsing fails,
                        // Datum is left unset.
                        if (termin.Length >= 10)
                            termin = termin.Substring(0, 10);
                        if (DateTime.TryParse(termin, CultureInfo.CreateSpecificCulture("de-DE"), DateTimeStyles.None, out DateTime termindt))
                            logbucheintrag.Datum = termindt;
                    }

                    _logbucheintraege.Add(logbucheintrag);
                }
            }
            return "";
        }

        /// <summary>
        /// Persists each entry in the backing collection, whether or not the current filter shows
        /// it.
        /// </summary>
        private void SaveToDb()
        {
            foreach (var logbucheintrag in _logbucheintraege)
                logbucheintrag.ToDb();
        }

        /// <summary>
        /// Takes the search word of the first entry whose address LabelId equals the given id. If
        /// no entry matches, AdresseName keeps its previous value.
        /// </summary>
        private void SetAdresseName(int adresseId)
        {
            foreach (var logbucheintrag in _logbucheintraege)
            {
                if (logbucheintrag.Adresse.LabelId == adresseId)
                {
                    AdresseName = logbucheintrag.Adresse.Suchwort;
                    return;
                }
            }
        }

        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            LogbuchParameters logbuchParameters = (LogbuchParameters)updateParameters;

            // Connectivity is checked once per call, and the answer chooses between the server and
            // the local database for the whole update.
            if (DependencyService.Get<Data.RestClient.ConnectionStatus>().IsConnected())
            {
                string rueckgabeString = string.Empty;

                // The address id takes priority over the plant id, which takes priority over the
                // project number. If none is set, nothing is fetched and an empty string is
                // returned.
                if (logbuchParameters.AdresseId > 0)
                {
                    IsAdresse = true;
                    IsAdrBau = logbuchParameters.IsAdrBau;
                    rueckgabeString = await LogbuchHolenByAdresseLabelId(logbuchParameters.AdresseId, logbuchParameters.LimitIfOnline);
                    // The name is taken from the freshly loaded entries, so it depends on the
                    // reply containing at least one entry for this address.
                    SetAdresseName(logbuchParameters.AdresseId);
                }
                else if (logbuchParameters.AnlageId > 0)
                {
                    IsAnlage = true;
                    rueckgabeString = await LogbuchHolenByAnlageLabelId(logbuchParameters.AnlageId, logbuchParameters.LimitIfOnline);
                }
                else if (!string.IsNullOrEmpty(logbuchParameters.Projektnummer))
                {
                    IsProjekt = true;
                    Projektnummer = logbuchParameters.Projektnummer;
                    rueckgabeString = await LogbuchHolenByProjektnummer(logbuchParameters.Projektnummer, logbuchParameters.LimitIfOnline);
                }

                // The error is returned before SaveToDb, so a failed fetch never writes to the
                // database.
                if (rueckgabeString != "")
                    return rueckgabeString;

                if (logbuchParameters.SaveToDb)
                    SaveToDb();

                return "";
            }
            else
            {
                // Offline, only address and plant lookups are read. A project number alone leaves
                // the list unchanged and returns an empty string.
                if (logbuchParameters.AdresseId > 0)
                {
                    IsAdresse = true;
                    IsAdrBau = logbuchParameters.IsAdrBau;
                    _logbucheintraege.Clear();
                    using (SqliteDB db = new SqliteDB())
                    {
                        // Rows are ordered newest first by Datum, and each row is then reloaded in
                        // full by its Id through FromDB.
                        var logbucheintraege = db.Logbucheintraege.Where(l => l.AdrId == logbuchParameters.AdresseId).OrderByDescending(l => l.Datum);
                        if (logbucheintraege != null)
                        {
                            foreach (PrisaRo.Data.Logbucheintrag logbucheintrag in logbucheintraege)
                            {
                                var l = Logbucheintrag.FromDB(logbucheintrag.Id);
                                l.IsAusgefuehrterAuftrag = !string.IsNullOrEmpty(AuftragsnummerFromCurrentLogbuchauftrag) && AuftragsnummerFromCurrentLogbuchauftrag == l.KdAuftrag.Auftrnr;
                                _logbucheintraege.Add(l);
                            }
                        }
                    }
                    // Raised after the reload so that a filtered view, which is a separate
                    // collection, is rebuilt from the new entries.
                    NotifyPropertyChanged(nameof(Logbucheintraege));
                    SetAdresseName(logbuchParameters.AdresseId);
                    return "";
                }
                else if (logbuchParameters.AnlageId > 0)
                {
                    IsAnlage = true;
                    _logbucheintraege.Clear();
                    using (SqliteDB db = new SqliteDB())
                    {
                        var logbucheintraege = db.Logbucheintraege.Where(l => l.AnlageId == logbuchParameters.AnlageId).OrderByDescending(l => l.Datum);
                        if (logbucheintraege != null)
                        {
                            foreach (PrisaRo.Data.Logbucheintrag logbucheintrag in logbucheintraege)
                            {
                                var l = Logbucheintrag.FromDB(logbucheintrag.Id);
                                l.IsAusgefuehrterAuftrag = !string.IsNullOrEmpty(AuftragsnummerFromCurrentLogbuchauftrag) && AuftragsnummerFromCurrentLogbuchauftrag == l.KdAuftrag.Auftrnr;
                                _logbucheintraege.Add(l);
                            }
                        }
                    }
                    // Same refresh as on the address path. No AdresseName lookup happens here,
                    // because plant entries are not matched by address id.
                    NotifyPropertyChanged(nameof(Logbucheintraege));
                    return "";
                }
                return "";
            }
        }
    }
}
