/*
 * Backs a checklist overview page: it loads a Checkliste from the database for an optional order
 * and plant, turns its check item groups into distinct plant/order entries, filters those by free
 * text and opens a ChecklistePage for the entry the user picks. Setting Checkliste rebuilds
 * AnlageOrAuftragCollection, and that setter refilters, so FilteredAnlageOrAuftragCollection
 * always follows the current list. It also drives material entry for the order: visibility and
 * enabled state, an article count and navigation to the material list. The count is re-notified
 * when that list is left.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.Material;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Checkliste;
using Xamarin.Forms;

namespace PrisaRo.Modules.Checklisten
{
    public class ChecklistenViewModel : ModulePageViewModel
    {
        private string _Filtertext;
        private ItemObservableCollection<AnlageOrAuftrag> _AnlageOrAuftragCollection;
        private ItemObservableCollection<AnlageOrAuftrag> _FilteredAnlageOrAuftragCollection;
        private PrisaRo.Models.Checkliste _Checkliste;

        public string Filtertext
        {
            get => _Filtertext;
            set
            {
                // Refiltering runs only on a real change, so assigning the same text again does no
                // work.
                if (_Filtertext != value)
                {
                    _Filtertext = value;
                    Filtern();
                }
            }
        }

        public PrisaRo.Models.Checkliste Checkliste {
            get => _Checkliste;
            // The value must not be null, because its CheckItemGroups are read at once.
            set {
                _Checkliste = value;
                // Distinct drops repeated Anlage/Auftrag pairs according to AnlageOrAuftrag's
                // equality. Assigning through the property instead of the field runs Filtern.
                AnlageOrAuftragCollection = new ItemObservableCollection<AnlageOrAuftrag>(
                    _Checkliste.CheckItemGroups.
                        Select(c => new AnlageOrAuftrag(c.Anlage, c.Auftrag)).
                        Distinct()
                );
                NotifyPropertyChanged(nameof(Checkliste));
                NotifyPropertyChanged(nameof(AnlageOrAuftragCollection));
            }
        }

        public ItemObservableCollection<AnlageOrAuftrag> AnlageOrAuftragCollection {
            get => _AnlageOrAuftragCollection;
            set {
                _AnlageOrAuftragCollection = value;
                Filtern();
                NotifyPropertyChanged(nameof(AnlageOrAuftragCollection));
            }
        }

        public ItemObservableCollection<AnlageOrAuftrag> FilteredAnlageOrAuftragCollection {
            get => _FilteredAnlageOrAuftragCollection;
            set {
                _FilteredAnlageOrAuftragCollection = value;
                NotifyPropertyChanged(nameof(FilteredAnlageOrAuftragCollection));
            }
        }

        /// <summary>
        /// A new Command is built on each read. The command argument must be an AnlageOrAuftrag, or
        /// nothing happens. Only the first group matching both the pair's Auftrag and Anlage is
        /// passed on, wrapped in a collection.
        /// </summary>
        public ICommand OpenChecklisteCommand => new Command(async obj =>
        {
            if (obj is AnlageOrAuftrag anlageOrAuftrag)
            {
                await ModulePage.PushAsync(() => new ChecklistePage(
                    PageTitle,
                    Checkliste.Auftrag,
                    anlageOrAuftrag.Anlage,
                    new ItemObservableCollection<KDCheckGroup>(
                        Checkliste.CheckItemGroups.FirstOrDefault(
                            g => g.Auftrag == anlageOrAuftrag.Auftrag && g.Anlage == anlageOrAuftrag.Anlage
                        )
                    ),
                    true,
                    false
                ), true);
            }
        });

        /// <summary>
        /// Material entry is shown only when the feature flag is set and the order label id is not
        /// 0.
        /// </summary>
        public bool IsMaterialVisible => KundendienstFeatures.ShowMaterialerfassung.IsSet() && Checkliste.AuftragLabelId != 0;

        /// <summary>
        /// A missing order counts as sealed, so material editing is then disabled.
        /// </summary>
        public bool IsMaterialEnabled => !(Checkliste.Auftrag?.IsSealed ?? true);

        public int MaterialCount {
            get {
                var count = 0;
                // Without the flag, with a sealed or missing order, or with no own document yet,
                // the count stays 0.
                if (KundendienstFeatures.ShowMaterialerfassung.IsSet() && !(Checkliste.Auftrag?.IsSealed ?? true)) {
                    var ownDokument = MatDokument.GetOwnDokumentByKdLabelId(Checkliste.Auftrag.LabelId);
                    if (ownDokument != null) {
                        using (var db = new SqliteDB())
                            count = db.MatArtikel.Count(a => a.DokId == ownDokument.Id);
                    }
                }
                return count;
            }
        }

        public ICommand ShowMaterialCommand => new Command(async () => {
            // Unlike MaterialCount, this creates a document when the order has none.
            var matDokument = MatDokument.GetOrCreateDokumentForAuftrag(Checkliste.Auftrag);
            var model = new MatListeModel(PageTitle);
            var para = new MatListeModel.MatListeParameters {
                DokId = matDokument.Id
            };
            // Both leaving paths re-notify MaterialCount, so the page shows the updated count
            // after return.
            await UpdateModel(model, para, async () => {
                var page = new MatListePage(model);
                page.ViewModel.OnFertigClicked += OnMaterialChanged;
                page.ViewModel.OnBackClicked += OnMaterialChanged;
                await ModulePage.PushAsync(page, true);
                return true;
            });
        });

        private void OnMaterialChanged() => NotifyPropertyChanged(nameof(MaterialCount));

        private void Filtern()
        {
            // With an empty filter the filtered list is the same instance as the full list, not a
            // copy.
            if (string.IsNullOrEmpty(_Filtertext) || AnlageOrAuftragCollection == null)
            {
                FilteredAnlageOrAuftragCollection = AnlageOrAuftragCollection;
            }
            else
            {
                // Matching ignores case and looks for a substring in Title or Subtitle. For
                // example, the filter "pumpe" matches a title "Heizungspumpe".
                var filtertext = _Filtertext.ToLower();
                FilteredAnlageOrAuftragCollection = new ItemObservableCollection<AnlageOrAuftrag>(AnlageOrAuftragCollection.Where(a => a.Title.ToLower().Contains(filtertext) || a.Subtitle.ToLower().Contains(filtertext)));
            }
        }

        public bool IsToolbarVisible => IsMaterialVisible && Checkliste.IsBearbeitbar;

        public ChecklistenViewModel(string previousPageTitle, KDAuftr auftrag = null, Anlage anlage = null)
        {
            InitializeViewModel(previousPageTitle, auftrag, anlage);
        }

        private void InitializeViewModel(string previousPageTitle, KDAuftr auftrag, Anlage anlage)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Checklisten";
            // Checkliste is set first because UpdateIsFertigInAllChecklists iterates the
            // collection its setter builds.
            Checkliste = PrisaRo.Models.Checkliste.GetFromDb(auftrag, anlage, false);
            UpdateIsFertigInAllChecklists();
        }

        /// <summary>
        /// For each entry, the matching group counts as finished when every checkable item is
        /// marked OK, NichtOK or Korrigiert. A group with no checkable items also counts as
        /// finished, since All over nothing is true. Each entry needs a matching group; the entries
        /// come from those groups.
        /// </summary>
        public void UpdateIsFertigInAllChecklists()
        {
            foreach (var g in AnlageOrAuftragCollection)
            {
                var checkItemGroup = Checkliste.CheckItemGroups.FirstOrDefault(s => s.Auftrag == g.Auftrag && s.Anlage == g.Anlage);
                g.IsFertig = checkItemGroup.Where(c => c.IsAnkreuzbar).All(c => c.OK || c.NichtOK || c.Korrigiert);
            }
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        public async Task<string> UpdateFromSolrira()
        {
            return await Checkliste.UpdateFromSolrira();
        }
    }
}
