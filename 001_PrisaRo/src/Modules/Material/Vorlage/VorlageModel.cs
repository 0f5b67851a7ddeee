/*
 * Lists the material items of a stored document (source 2) and filters them by search words.
 * Update loads the document for a customer order, or failing that a project, rebuilds the list in
 * Reihenfolge order and then raises VorlageAuswahlUebernehmen with any passed selection. Setting
 * FilterSuchwort signals a change of Vorlagematerialien, whose getter re-applies the filter by
 * setting each item's Sichtbar flag.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static PrisaRo.Modules.Material.Vorlage.VorlageViewModel;

namespace PrisaRo.Modules.Material.Vorlage
{

    public class VorlageModel : BaseModel
    {
        public ItemObservableCollection<VorlageLvItem> _vorlagematerialien { get; set; }

        /// <summary>
        /// Each read re-filters the backing collection in place and returns that same collection.
        /// </summary>
        public ItemObservableCollection<VorlageLvItem> Vorlagematerialien
        {
            get
            {
                string suchtext = "";
                // An empty filter splits into one empty part. Empty parts are skipped, so every
                // item stays visible.
                string[] splitted = FilterSuchwort.Split(' ');

                foreach (var item in _vorlagematerialien)
                {
                    bool match = true;

                    if (splitted.Length > 0)
                    {
                        // Each word must occur, ignoring case, in "Artnr Kurztext". With the
                        // filter "schraube m8", an item shows only if both "schraube" and "m8" are
                        // found.
                        suchtext = (item.Artikel.Artnr + " " + item.Artikel.Kurztext);

                        foreach (var part in splitted)
                        {
                            string suchtextpart = part.Trim();

                            if ((suchtextpart.Length > 0) && (!suchtext.ToLower().Contains(suchtextpart.ToLower())))
                            {
                                match = false;
                                break;
                            }
                        }
                    }

                    // Changes are reported only for items whose visibility actually flips, which
                    // keeps change notifications to a minimum.
                    if (item.Sichtbar != match)
                    {
                        item.Sichtbar = match;
                        _vorlagematerialien.ReportItemChange(item);
                    }
                }

                return _vorlagematerialien;
            }
        }

        public string FilterSuchwort
        {
            get => _FilterSuchwort;
            set
            {
                _FilterSuchwort = value;
                // Only a change notification is raised here. The filtering runs when the bound
                // list is next read.
                NotifyPropertyChanged(nameof(Vorlagematerialien));

            }
        }


        public MatDokument MatTextkopf { get; set; } = new MatDokument();

        private string _FilterSuchwort = "";
        public int ProjektId { get; set; }

        public VorlageModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Vorlage";

            _vorlagematerialien = new ItemObservableCollection<VorlageLvItem>();

        }



        public class VorlageModelParameters : UpdateParameters
        {
            public int KdAuftragId { get; set; }
            public int ProjektId { get; set; }
            public List<AuswahlItem> Auswahl;
        }

        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            // Any parameter type other than VorlageModelParameters throws InvalidCastException
            // here.
            VorlageModelParameters modelParameter = (VorlageModelParameters)updateParameters;

            UpdateVorlageFromDb(modelParameter.KdAuftragId, modelParameter.ProjektId);

            // The selection is forwarded only after the list has been reloaded, so handlers see
            // the new items.
            if (modelParameter.Auswahl != null)
            {
                VorlageAuswahlUebernehmen?.Invoke(this, new VorlageAuswahlEventArgs { Auswahl = modelParameter.Auswahl });
            }

            return "";
        }

        public void UpdateVorlageFromDb(int kdAuftragId, int projektId)
        {
            using (var db = new SqliteDB())
            {
                // The order id takes precedence over the project id. If both are 0 or less,
                // MatTextkopf keeps its current value and its items are reloaded.
                if (kdAuftragId > 0)
                {
                    MatTextkopf = db.MatDokumente
                            .FirstOrDefault(d => d.KdAuftragId == kdAuftragId && d.Quelle == 2);
                    ProjektId = 0;
                }
                else if (projektId > 0)
                {
                    MatTextkopf = db.MatDokumente
                            .FirstOrDefault(d => d.ProjektId == projektId && d.Quelle == 2);
                    ProjektId = projektId;
                }

                // If no document is found, the previous list is left as it was.
                if (MatTextkopf != null)
                {
                    _vorlagematerialien.Clear();

                    foreach (MatArt m in db.MatArtikel.Where(a => a.DokId == MatTextkopf.Id).OrderBy(a => a.Reihenfolge).ToList())
                    {
                        _vorlagematerialien.Add(new VorlageLvItem
                        {
                            Menge = m.Menge,
                            Artikel = m
                        });
                    }

                    NotifyPropertyChanged(nameof(Vorlagematerialien));
                    NotifyPropertyChanged(nameof(MatTextkopf));
                }
            }
        }

        public event EventHandler<VorlageAuswahlEventArgs> VorlageAuswahlUebernehmen;


        public class VorlageAuswahlEventArgs : EventArgs
        {
            public List<AuswahlItem> Auswahl;
        }

    }
}
