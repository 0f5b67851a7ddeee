/*
 * View model of the contact list. It holds the full list of contact persons and a filtered copy
 * that the view shows. Setting FilterSuchwort reruns the filter and replaces the filtered list,
 * whose setter raises a change notification. Commands open a phone picker for a tapped contact, or
 * the mail launcher for an address string.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.Kontakte
{
    public class KontakteViewModel : ModulePageViewModel
    {
        private List<Adtel> _FilteredAnsprechpartnerListe;

        public List<Adtel> AnsprechpartnerListe { get; set; }
        public string AdresseSuchwort { get; set; }
        public ICommand SendMailCommand { get; set; }
        public List<Adtel> FilteredAnsprechpartnerListe
        {
            get { return _FilteredAnsprechpartnerListe; }
            set
            {
                _FilteredAnsprechpartnerListe = value;
                NotifyPropertyChanged("FilteredAnsprechpartnerListe");
            }
        }

        private string _FilterSuchwort;
        public string FilterSuchwort
        {
            get { return _FilterSuchwort; }
            // Filtern runs before the notification, so the filtered list is already updated when
            // the search-word change is raised.
            set { _FilterSuchwort = value; Filtern(); NotifyPropertyChanged("FilterSuchwort"); }
        }

        public KontakteViewModel(string previousPageTitle, List<Adtel> ansprechpartnerListe, string adresseSuchwort)
        : base(previousPageTitle, "Kontakte")
        {
            AnsprechpartnerListe = ansprechpartnerListe;
            // Until a filter is set, the view shows the full list itself rather than a copy.
            FilteredAnsprechpartnerListe = AnsprechpartnerListe;
            AdresseSuchwort = adresseSuchwort;
            SendMailCommand = new Command(SendMail);
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        public ICommand ShowPhonePickerCommand => new Command(obj => 
        {
            // Parameters that are not an Adtel are ignored.
            if (obj == null || !(obj is Adtel))
            {
                return;
            }
            PhonePicker.Show((Adtel)obj);
        });

        private async void SendMail(object obj)
        {
            // Only a string parameter opens the mail launcher.
            if(!(obj is string))
            {
                return;
            }
            await Tools.OpenMailLauncher((string)obj);
        }

        private void Filtern()
        {
            IEnumerable<Adtel> suchresultate = AnsprechpartnerListe;
            // A null or empty search word keeps the full list.
            if (_FilterSuchwort != null && _FilterSuchwort != "")
            {
                // Matching is a case-insensitive substring test on trimmed text. For example, "
                // Mai " becomes "mai" and matches a Name of "Maier" or any Selektionskriterien
                // value that contains it.
                string filterSuchwort = _FilterSuchwort.ToLower().Trim();
                suchresultate = suchresultate.Where(a =>
                a.Suchwort.Trim().ToLower().Contains(filterSuchwort) ||
                a.Name.Trim().ToLower().Contains(filterSuchwort) ||
                a.Tel1.Trim().ToLower().Contains(filterSuchwort) ||
                a.Tel2.Trim().ToLower().Contains(filterSuchwort) ||
                a.Tel3.Trim().ToLower().Contains(filterSuchwort) ||
                a.Funktion.Trim().ToLower().Contains(filterSuchwort) ||
                a.EMail.Trim().ToLower().Contains(filterSuchwort) ||
                a.Selektionskriterien.Where(s => s.Value.Trim().ToLower().Contains(filterSuchwort)).Count() > 0);
            }
            // Copying the results into a new list runs the query once and hands the setter a new
            // instance.
            FilteredAnsprechpartnerListe = new List<Adtel>(suchresultate);
        }
    }
}
