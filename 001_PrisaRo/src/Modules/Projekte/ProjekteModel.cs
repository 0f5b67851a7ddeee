/*
 * Holds the project list for the Projekte page. It fills the list from a backend request when the
 * device is online, and from the local SQLite table when it is not. Update chooses between
 * favourites and a search term and replaces the list. Online, it sends the request and maps the
 * XML reply through UpdateFromXmlResponse. Offline, it filters the stored projects and takes the
 * newest sync time among them. Mapping saves received projects that already have a database row,
 * or are favourites, so later offline loads can find them. NotifyAll refreshes every bound
 * property after a load, and LetztesProjekt reloads itself lazily from a stored label id.
 */
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Forms;

namespace PrisaRo.Modules.Projekte
{
    public class ProjekteModel : BaseModel
    {
        public ObservableCollection<Projekt> Projekte { get; set; }

        /// <summary>
        /// Null after an online load, because the data is current. After an offline load it holds
        /// the latest AbgleichDatum among the loaded projects.
        /// </summary>
        private DateTime? _AbgleichDatum;
        public DateTime? AbgleichDatum
        {
            get { return _AbgleichDatum; }
            set
            {
                _AbgleichDatum = value;
                NotifyPropertyChanged("AbgleichDatum");
            }
        }

        private Projekt _LetztesProjekt;
        public Projekt LetztesProjekt
        {
            get
            {
                // The first read loads the project and raises PropertyChanged from inside the
                // getter. If the stored id is 0, the field stays null and every later read repeats
                // the lookup.
                if (_LetztesProjekt == null) UpdateLetztesProjekt();
                return _LetztesProjekt;
            }
            set
            {
                _LetztesProjekt = value;
                NotifyPropertyChanged("LetztesProjekt");
            }
        }
        public void UpdateLetztesProjekt()
        {
            // der Datenbank-Zugriff ist zu vernachlaessigen, daher sende ich die Benachrichtigung unten immer
            int labelId = 0;
            // A missing or non-numeric setting leaves labelId at 0, which means no last project.
            int.TryParse(Einstellung.Lesen(Einstellung.Keys.LetztesProjektLabelId), out labelId);
            // Returns without touching the database or notifying only when nothing is stored and
            // nothing is cached. A cached project with id 0 falls through and is cleared.
            if (labelId == 0 && _LetztesProjekt == null) return;
            using (var db = new SqliteDB())
            {
                // An empty table clears the cached project whatever id is stored. So deleting all
                // projects drops it even though the setting remains.
                if (db.Projekte.Count() > 0)
                {
                    if (labelId > 0)
                        _LetztesProjekt = Projekt.GetFromDb(labelId);
                    else _LetztesProjekt = null;
                }
                // alle Projekte geloescht
                else if (_LetztesProjekt != null)
                    _LetztesProjekt = null;
            }

            NotifyPropertyChanged("LetztesProjekt");
        }

        /// <summary>
        /// Count and Sent come from the count and sent attributes of the online reply. Offline
        /// loads keep their earlier values.
        /// </summary>
        public int Count { get; set; }
        public int Sent { get; set; }

        public bool AreFavoritenShown { get; set; }
        public string ErgebnisText { get; set; }

        // Konstruktoren
        public ProjekteModel(string previousPageTitle) : base(previousPageTitle)
        {
            Projekte = new ObservableCollection<Projekt>();
        }


        public override async Task<string> Update(BaseModel.UpdateParameters updateParameters)
        {
            // Any parameter type other than ProjekteParameters throws InvalidCastException here.
            var projekteSpecific = (ProjekteParameters)updateParameters;

            IDictionary<string, string> keyValuePairs = new Dictionary<string, string>();
            PageTitle = "Projekte";
            // With neither favourites nor a search term, nothing is loaded or notified and the old
            // list stays. An empty but non-null Suchwort still runs a search; offline it matches
            // every project with a non-null field, because IndexOf of an empty string returns 0.
            if (!projekteSpecific.Favoriten && projekteSpecific.Suchwort == null)
            {
                AreFavoritenShown = false;
                return "";
            }

            HttpHandler.Request request;
            string resultText;
            // Favourites take precedence when both Favoriten and Suchwort are set.
            if (projekteSpecific.Favoriten)
            {
                keyValuePairs.Add("module", "projekte");
                keyValuePairs.Add("cmd", "get");
                request = HttpHandler.Request.Favoriten;
                resultText = "Favoriten";
            }
            else
            {
                keyValuePairs.Add("sw", projekteSpecific.Suchwort);
                request = HttpHandler.Request.Projekte;
                resultText = "Suchergebnis";
            }
            // The list is replaced rather than cleared, so bindings only see it through the
            // Projekte event raised by NotifyAll.
            Projekte = new ObservableCollection<Projekt>();
            AreFavoritenShown = projekteSpecific.Favoriten;
            ErgebnisText = resultText;

            if (DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                // via http am Backend abfragen
                RequestHandler.Instance.PrepareRequestXml(request, keyValuePairs);
                string result = await RequestHandler.Instance.SendRequestAndValidateResponse();
                // A non-empty result is an error message handed to the caller. The list stays
                // empty and no change is notified.
                if (result != "")
                {
                    AreFavoritenShown = false;
                    return result;
                }

                // Response auf Projekte mappen
                var responseNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/projekte");
                // A reply without a projekte node shows an empty list, and Count and Sent keep
                // their old values.
                if (responseNode == null)
                {
                    NotifyAll();
                    return "";
                }
                // Both attributes must be present and numeric, or the parse throws and Update ends
                // with an exception.
                Count = int.Parse(responseNode.Attributes.GetNamedItem("count").InnerText);
                Sent = int.Parse(responseNode.Attributes.GetNamedItem("sent").InnerText);
                UpdateFromXmlResponse(RequestHandler.Instance.ResponseXml);
                AbgleichDatum = null;
            }
            else
            {
                // aus Datenbank lesen
                using (SqliteDB db = new SqliteDB())
                {
                    // The favourite filter runs in the query. The search loads all rows and
                    // filters them in memory with MatchesSuchwort.
                    List<Projekt> dbResults = projekteSpecific.Favoriten
                        ? db.Projekte.Where(p => p.Favorit > 0).ToList()
                        : db.Projekte.ToList().Where(p => MatchesSuchwort(p, projekteSpecific.Suchwort)).ToList();
                    foreach (Projekt projekt in dbResults)
                        Projekte.Add(projekt);
                }
                // Example: sync dates 10:00, null and 12:00 give 12:00, because null dates are
                // skipped.
                foreach (var projekt in Projekte)
                {
                    if (projekt.AbgleichDatum == null) continue;
                    if (AbgleichDatum == null || AbgleichDatum < projekt.AbgleichDatum)
                        AbgleichDatum = projekt.AbgleichDatum;
                }
            }
            NotifyAll();
            return "";
        }
        public void UpdateFromXmlResponse(XmlDocument responseXml)
        {
            var projektNodes = responseXml.SelectNodes("labelmobile/content/projekte/projekt");
            if (projektNodes == null) { NotifyAll(); return; }

            // The staff list is loaded once and reused for each project's Verantwortlicher lookup.
            List<Personal> personalliste = Personal.GetPersonalliste();

            foreach (XmlNode projektNode in projektNodes)
            {
                // Projekt ermitteln
                int labelId = int.Parse(projektNode.Attributes.GetNamedItem("id").InnerText);
                // Reusing the stored row keeps its Id. Fields missing from the reply, such as
                // beschreibung, status or verantwortlich, keep their stored values.
                Projekt projekt = Projekt.GetFromDb(labelId);
                if (projekt == null) projekt = new Projekt { LabelId = labelId };
                projekt.Name = projektNode.SelectSingleNode("name").InnerText;
                projekt.Ort = projektNode.SelectSingleNode("ort").InnerText;
                projekt.Projektnr = projektNode.SelectSingleNode("projektnr").InnerText;
                projekt.Suchwort = projektNode.SelectSingleNode("suchwort").InnerText;
                // The name, ort, projektnr, suchwort and fav children are required; a missing one
                // or a non-numeric fav throws.
                projekt.Favorit = int.Parse(projektNode.SelectSingleNode("fav").InnerText);
                XmlNode beschreibungNode = projektNode.SelectSingleNode("beschreibung");
                if (beschreibungNode != null) projekt.Beschreibung = beschreibungNode.InnerText;

                // Status ermitteln
                XmlNode statusNode = projektNode.SelectSingleNode("status");
                if (statusNode != null)
                {
                    // The status changes only when the id attribute parses; otherwise the previous
                    // status stays.
                    if (int.TryParse(statusNode.Attributes.GetNamedItem("id")?.InnerText, out int statusid))
                    {
                        projekt.StatusId = statusid;
                        projekt.Status = statusNode.InnerText;
                    }
                }

                // Verantwortlichen ermitteln
                XmlNode verantwortlichNode = projektNode.SelectSingleNode("verantwortlich");
                if (verantwortlichNode != null)
                {
                    if (int.TryParse(verantwortlichNode.Attributes.GetNamedItem("id")?.InnerText, out int verantwortlicherLabelId))
                    {
                        // An id not found in the staff list sets Verantwortlicher to null.
                        projekt.Verantwortlicher = personalliste.FirstOrDefault(p => p.LabelId == verantwortlicherLabelId);
                    }
                }

                // This stamp is what an offline load later reports as AbgleichDatum.
                projekt.AbgleichDatum = DateTime.Now;
                Projekte.Add(projekt);

                // Datenbank aktualisieren
                if (projekt.Id > 0 || projekt.Favorit == 1)
                    projekt.SaveToDb();
            }
            NotifyAll();
        }

        private static bool MatchesSuchwort(Projekt projekt, string suchwort)
        {
            // Suchwort is non-null here because Update returns early otherwise. Example: " bau "
            // is trimmed to "bau" and matches Ort "Baustelle" case-insensitively. Null fields are
            // skipped, and the first hit returns true.
            foreach (string feld in new[] { projekt.Projektnr, projekt.Name, projekt.Ort, projekt.Suchwort, projekt.Beschreibung })
                if (feld != null && feld.IndexOf(suchwort.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Needed because Projekte, Count, Sent, AreFavoritenShown and ErgebnisText are
        /// auto-properties that raise no events themselves.
        /// </summary>
        private void NotifyAll()
        {
            NotifyPropertyChanged("Projekte");
            NotifyPropertyChanged("Count");
            NotifyPropertyChanged("Sent");
            NotifyPropertyChanged("AreFavoritenShown");
            NotifyPropertyChanged("ErgebnisText");
            NotifyPropertyChanged("AbgleichDatum");
        }

        // Klasse zur Parameterisierung der Update-Funktion, die von Menuleiste aufgerufen wird
        public class ProjekteParameters : UpdateParameters
        {
            public bool Favoriten { get; set; }
            public string Suchwort { get; set; }
        }
    }
}
