using PrisaRo.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressSelectionPopup : BasePopup
    {
        private string _FilterText;
        private readonly Action<Adresse> ConfirmAction;

        public static readonly BindableProperty NumberOfFilteredAddressesProperty = BindableProperty.Create(nameof(NumberOfFilteredAddresses), typeof(int), typeof(AddressSelectionPopup), 0, BindingMode.TwoWay);
        List<Adresse> Addresses { get; set; } //< Alle möglichen Adressen
        public ObservableCollection<Adresse> FilteredAddresses { get; set; } //< Gefilterter Inhalt von Addresses
        public Adresse SelectedAddress { get; set; } //< Vom Nutzer ausgewählte Adresse
        public int NumberOfAddresses { get; set; }
        public string FilterText //< Der Filtertext wurde geändert
        {
            get => _FilterText;
            set
            {
                // Skips refiltering when the binding sets the same text again.
                if (_FilterText != value)
                {
                    _FilterText = value;
                    ApplyFilter();
                }
            }
        }
        public int NumberOfFilteredAddresses //< Anzahl von gefilterten Adressen
        {
            get => (int)GetValue(NumberOfFilteredAddressesProperty);
            set => SetValue(NumberOfFilteredAddressesProperty, value);
        }
        
        public AddressSelectionPopup(List<Adresse> adresses, Action<Adresse> confirmAction)
        {
            InitializeComponent();

            Addresses = adresses; // Übergebene Adressen speichern

            NumberOfAddresses = Addresses.Count;
            // A copy, so filtering never changes the caller's list.
            FilteredAddresses = new ObservableCollection<Adresse>(Addresses); // Gefilterte Adressen speicher

            NumberOfFilteredAddresses = FilteredAddresses.Count;
            ConfirmAction = confirmAction;

            // Set last, once the collections and counts are filled.
            BindingContext = this;
        }

        //< Filtert die Addressen entsprechend des Suchtextes
        private void ApplyFilter()
        {
            string searchText = FilterText.ToLower(); //< Texteingabe vorbereiten

            // The same collection instance is cleared and refilled so the list bound at
            // construction sees the changes through its collection notifications.
            FilteredAddresses.Clear(); //< Liste mit Ergebnissen löschen

            foreach (var address in Addresses)
            {
                // && binds tighter than ||, so the ungrouped first test still groups as intended.
                // Null fields are skipped, and an empty search text matches every address that has
                // at least one non-null field.
                if (address.Name != null && address.Name.ToLower().Contains(searchText) || //< Nach Name filtern
                   (address.Name2 != null && address.Name2.ToLower().Contains(searchText)) || //< Nach Zusatzname filtern
                   (address.Suchwort != null && address.Suchwort.ToLower().Contains(searchText)) || //< Nach Suchwort filtern
                   (address.Anrede != null && address.Anrede.ToLower().Contains(searchText)) || //< Nach Anrede filtern
                   (address.Strasse != null && address.Strasse.ToLower().Contains(searchText)) || //< Nach Straße filtern
                   (address.PLZ != null && address.PLZ.ToLower().Contains(searchText)) || //< Nach PLZ filtern
                   (address.Ort != null && address.Ort.ToLower().Contains(searchText)))  //< Nach Ort filtern
                {
                    FilteredAddresses.Add(address); //< Wenn einer der Filter zusagt, soll die Adresse der neuen Liste hinzugefügt werden
                }
            }

            // Bindable property, so the shown count updates with the filter.
            NumberOfFilteredAddresses = FilteredAddresses.Count;
        }

        // Banner klick -> Abhol-Ident mit ausgewählter Adresse übertragen
        public ICommand SelectAddressCommand => new Command<Adresse>(async (obj) =>
        {
            // The popup is closed first, so the confirm action runs after it is gone.
            await Pop();
            ConfirmAction?.Invoke(obj);

        }, (obj) => true);

        //< Popup erzeugen
        public static async Task Show(List<Adresse> adresses, Action<Adresse> confirmAction)
        {
            var popup = new AddressSelectionPopup(adresses, confirmAction);
            await popup.Push();
        }
    }
}
