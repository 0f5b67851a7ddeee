/*
 * Lets the user browse, filter and pick an Anlage from the list held by an AnlagenModel. Setting
 * FilterSuchwort filters the model's list in memory and replaces SuchAnlageList and Sent.
 * AnlagenSuche instead passes the current search word to UpdateModel. Choosing an entry loads it
 * through DeviceProvider, closes the page and hands the loaded record to the IAnlageSelectable
 * given to the constructor.
 */
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.AnlageDetails;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.AnlageAuswahl
{
    public class AnlageAuswahlViewModel : ModulePageViewModel
    {
        #region private variables
        string _FilterSuchwort;
        ObservableCollection<Anlage> _SuchAnlageList;
        int _Sent;
        #endregion private variables

        #region public properties
        public string FilterSuchwort
        {
            get => _FilterSuchwort;

            set
            {
                // Filtering runs only when the word actually changes, so setting the same value
                // again does not rebuild the list.
                if (value != _FilterSuchwort)
                {
                    _FilterSuchwort = value;
                    Filtern();
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<Anlage> SuchAnlageList
        {
            get => _SuchAnlageList;

            set
            {
                _SuchAnlageList = value;
                NotifyPropertyChanged();
            }
        }

        public int Sent
        {
            get => _Sent;

            set
            {
                _Sent = value;
                NotifyPropertyChanged();
            }
        }

        public AnlagenModel AnlagenModel { get; set; }

        public ICommand AnlagenSucheCommand { get; protected set; }
        IAnlageSelectable AnlageSelectable { get; set; }
        public ICommand ShowAnlageDetailsCommand { get; protected set; }
        public ICommand SelectAnlageCommand { get; set; }
        #endregion public properties

        public AnlageAuswahlViewModel(AnlagenModel anlagenModel, IAnlageSelectable anlageSelectable) : base(anlagenModel)
        {
            AnlagenSucheCommand = new Command(AnlagenSuche);
            ShowAnlageDetailsCommand = new Command(ShowAnlageDetails);
            SelectAnlageCommand = new Command(SelectAnlage);

            AnlageSelectable = anlageSelectable;

            AnlagenModel = anlagenModel;
            // The list starts as the model's own collection and Sent starts as the model's count;
            // the first filter run replaces the list with a new collection.
            _SuchAnlageList = AnlagenModel.Anlagen;
            _Sent = AnlagenModel.Sent;
        }

        #region command implementations
        public async void SelectAnlage(object parameter)
        {
            var anlage = (Anlage)parameter;
            var deviceProvider = new DeviceProvider(anlage.LabelId);
            await deviceProvider.GetFromDbAndUpdateFromSolrira();

            // On an error the popup is shown, the page stays open and the selectable receives
            // nothing.
            if (!string.IsNullOrEmpty(deviceProvider.ErrorMessage))
            {
                Popup.Show(deviceProvider.ErrorMessage);
                return;
            }

            // The page is popped before the loaded record is handed over.
            await ModulePage.PopAsync(true, 1);
            AnlageSelectable.SelectAnlage(deviceProvider.Anlage);
        }

        void Filtern()
        {
            IEnumerable<Anlage> filteredAnlagen = AnlagenModel.Anlagen;
            // A null or empty word shows every entry. A word of only spaces also shows every
            // entry, because it trims to "" and every field contains "".
            if (_FilterSuchwort != null && _FilterSuchwort != "")
            {
                string filterSuchwort = _FilterSuchwort.ToLower().Trim();
                // The match is a case-insensitive substring test on four fields. For example, "
                // Ber" becomes "ber" and matches the name "Berlin Nord".
                filteredAnlagen = filteredAnlagen.Where(a => a.Anlagename.Trim().ToLower().Contains(filterSuchwort)
                     || a.StandortAdr.Suchwort.Trim().ToLower().Contains(filterSuchwort)
                     || a.Standorttext.Trim().ToLower().Contains(filterSuchwort)
                     || a.Anlagenart.Trim().ToLower().Contains(filterSuchwort));
            }

            // Sent holds the number of matches, not the size of the whole list.
            Sent = filteredAnlagen.Count();

            SuchAnlageList = new ObservableCollection<Anlage>(filteredAnlagen);
        }

        public async void AnlagenSuche()
        {
            var updateParameters = new AnlagenModel.AnlagenParameters() { FilterSuchwort = FilterSuchwort };
            await UpdateModel(updateParameters);
        }

        public async void ShowAnlageDetails(object obj)
        {
            // The parameter must be a boxed int id; anything else shows an error instead of
            // opening details.
            if (!(obj is int anlageId))
            {
                Popup.Show("Beim Anzeigen der Anlage ist ein Fehler aufgetreten.");
                return;
            }

            await AnlageDetailsPage.Show(anlageId, Model.PageTitle, true);
        }
        #endregion command implementations
    }
}
