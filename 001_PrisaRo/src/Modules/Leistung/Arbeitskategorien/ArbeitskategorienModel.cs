/*
 * Holds the state of a page that assigns a work area to a Leistung. The constructor records
 * whether any active areas exist. FillData then loads the active categories and the active areas
 * of the current Mandant from SQLite, each sorted by Reihenfolge. GetArbeitskategorieSuggestion
 * uses the loaded categories as a fallback, so FillData must run first for that fallback to work.
 * UpdateArbeitsbereiche saves the chosen area on the Leistung and signals the change to the
 * displayed name.
 */
using PrisaRo.Data;
using PrisaRo.Data.Database;
using Plugin.Media.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace PrisaRo.Modules.Leistung.Arbeitskategorien
{
    public class ArbeitskategorienModel : ModuleTemplate.BaseModel
    {
        private List<Arbeitskategorie> _Arbeitskategorien;
        public List<Arbeitskategorie> Arbeitskategorien
        {
            get
            {
                return _Arbeitskategorien;
            }
            set
            {
                _Arbeitskategorien = value;
                NotifyPropertyChanged("Arbeitskategorien");
            }
        }

        private List<Arbeitsbereich> _Arbeitsbereiche;
        public List<Arbeitsbereich> Arbeitsbereiche
        {
            get
            {
                return _Arbeitsbereiche;
            }
            set
            {
                _Arbeitsbereiche = value;
                NotifyPropertyChanged("Arbeitsbereiche");
            }
        }

        public Data.Leistung Leistung { get; protected set; }
        /// <summary>
        /// Checks active areas across every Mandant, unlike FillData, which filters by the current
        /// Mandant.
        /// </summary>
        public bool HasAny { get; protected set; }

        public ArbeitskategorienModel(string previousPageTitle, Data.Leistung leistung) : base(previousPageTitle)
        {
            PageTitle = "Arbeitsbereich";
            Leistung = leistung;
            using (SqliteDB db = new SqliteDB())
            {
                HasAny = db.Arbeitsbereiche.Any(d => d.Aktiv == 1);
            }
        }

        public void FillData()
        {
            // The setter raises its notification for the empty list, and the Add calls below raise
            // none of their own.
            Arbeitskategorien = new List<Arbeitskategorie>();
            using (SqliteDB db = new SqliteDB())
            {
                foreach (Arbeitskategorie d in db.Arbeitskategorien.Where(k => k.Aktiv == 1).OrderBy(ak => ak.Reihenfolge).ToList())
                {
                    Arbeitskategorien.Add(d);
                }
                Arbeitsbereiche = new List<Arbeitsbereich>();
                // The Mandant string from RequestHandler must parse as an int, or int.Parse
                // throws.
                foreach (Arbeitsbereich d in db.Arbeitsbereiche.Where(k => k.Aktiv == 1 && k.Mandant == int.Parse(RequestHandler.Instance.Mandant)).OrderBy(ab => ab.Reihenfolge).ToList())
                {
                    Arbeitsbereiche.Add(d);
                }
            }
            
        }

        public Arbeitskategorie GetArbeitskategorieSuggestion()
        {
            // An area with a LabelId above 0 supplies its own category. Otherwise the first
            // category in Reihenfolge order is used, or null when none are loaded.
            if (Leistung.Arbeitsbereich != null && Leistung.Arbeitsbereich.LabelId > 0)
            {
                return Leistung.Arbeitsbereich.ArbeitskategorieObject;
            }

            if (Arbeitskategorien == null || Arbeitskategorien.Count == 0)
            {
                return null;
            }

            return Arbeitskategorien[0];
        }

        public void UpdateArbeitsbereiche(ArbeitskategorienParameters arbeitskategorienParameters )
        {
            using (SqliteDB db = new SqliteDB())
            {
                // Attaching makes the context track this Leistung, so SaveChanges writes the
                // assignment made next.
                db.Attach(Leistung);
                Leistung.Arbeitsbereich = arbeitskategorienParameters.Arbeitsbereich;    
                db.SaveChanges();
            }
            // ArbeitsbereichName is computed, so bound views learn of the new value only through
            // this notification.
            NotifyPropertyChanged("ArbeitsbereichName");
        }

        public string ArbeitsbereichName
        {
            get { return Leistung.Arbeitsbereich == null ? "" : Leistung.Arbeitsbereich.Bereich; }
        }


        /// <summary>
        /// Carries the picked area into UpdateArbeitsbereiche.
        /// </summary>
        public class ArbeitskategorienParameters : UpdateParameters
        {
            public Arbeitsbereich Arbeitsbereich { get; set; }

            public ArbeitskategorienParameters():base()
            {
            }
        }
    }
}
