/*
 * Backs a searchable address picker. It keeps the full address list and an observable filtered
 * copy that is rebuilt whenever the filter text changes. The address passed to
 * SelectAddressCommand goes to a callback supplied by the caller, and NumberOfFilteredAddresses
 * raises a change notification so bound views can show the count.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.AdresseAuswahl
{
    public class AddressSelectionPickerViewModel : ModulePageViewModel
    {
        private List<Adresse> Addresses { get; set; }
        public ObservableCollection<Adresse> FilteredAddresses { get; set; }
        public Adresse SelectedAddress { get; set; }
        public int NumberOfAddresses { get; set; }
        private string _FilterText;
        public string FilterText {
            get {
                return _FilterText;
            }
            set {
                // Setting the same text again skips refiltering.
                if(_FilterText != value) {
                    _FilterText = value;
                    ApplyFilter();
                }
            }
        }
        private int _NumberOfFilteredAddresses;
        public int NumberOfFilteredAddresses {
            get {
                return _NumberOfFilteredAddresses;
            }
            set {
                _NumberOfFilteredAddresses = value;
                NotifyPropertyChanged(nameof(NumberOfFilteredAddresses));
            }
        }
        private readonly Action<Adresse> ConfirmAction;

        public AddressSelectionPickerViewModel(string previousPageTitle, List<Adresse> addresses, Action<Adresse> confirmAction, string pageTitle) : base(previousPageTitle, pageTitle) {
            Addresses = addresses;
            NumberOfAddresses = Addresses.Count;
            // The filtered collection starts with every address and holds its own copy of the
            // elements, so clearing it in ApplyFilter leaves Addresses intact.
            FilteredAddresses = new ObservableCollection<Adresse>(Addresses);
            NumberOfFilteredAddresses = FilteredAddresses.Count;
            ConfirmAction = confirmAction;
        }

        /// <summary>
        /// Each read builds a new Command, which casts its parameter to Adresse and does nothing if
        /// no callback was given.
        /// </summary>
        public ICommand SelectAddressCommand =>
            new Command(obj => ConfirmAction?.Invoke((Adresse) obj));

        /// <summary>
        /// Matches case-insensitively on substrings, and an address is kept if any of the seven
        /// non-null fields contains the text. For example, "ber" keeps an address whose Ort is
        /// "Berlin". Empty text keeps every address that has at least one of these fields set.
        /// </summary>
        private void ApplyFilter() {
            string filterText = FilterText.ToLower();
            FilteredAddresses.Clear();
            foreach(Adresse adresse in Addresses) {
                if(
                    (adresse.Name != null && adresse.Name.ToLower().Contains(filterText))
                    || (adresse.Name2 != null && adresse.Name2.ToLower().Contains(filterText))
                    || (adresse.Suchwort != null && adresse.Suchwort.ToLower().Contains(filterText))
                    || (adresse.Anrede != null && adresse.Anrede.ToLower().Contains(filterText))
                    || (adresse.Strasse != null && adresse.Strasse.ToLower().Contains(filterText))
                    || (adresse.PLZ != null && adresse.PLZ.ToLower().Contains(filterText))
                    || (adresse.Ort != null && adresse.Ort.ToLower().Contains(filterText))
                ) {
                    FilteredAddresses.Add(adresse);
                }
            }
            // Refreshed after the rebuild so the bound count matches the list.
            NumberOfFilteredAddresses = FilteredAddresses.Count;
        }
    }
}
