/*
 * Backs a team-picking page: the constructor fills Auswahl with the staff from
 * Personal.GetZeiterfassungPersonal, sorted by name, and pre-checks either the passed selection
 * or, when none is passed, the member whose LabelId equals the stored Identnr setting. The view
 * reads FilteredAuswahl, which is recomputed from Auswahl whenever Filter or FilterGewaehlte
 * changes. Fertig hands the checked staff to Delegate and closes the page, while Abbruch only
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Data;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.TeamSelection
{
    public class TeamMember
    {
        public Personal Personal { get; set; }
        public bool Checked { get; set; }
    }

    public class TeamSelectionViewModel : ModulePageViewModel
    {
        public ICommand FertigCommand { get; set; }
        public ICommand AbbruchCommand { get; set; }

        public ITeamSelectionDelegate Delegate { get; set; }

        public TeamSelectionViewModel(string previousPageTitle, List<Personal> selectedPersonal = null)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Team-Auswahl";

            FertigCommand = new Command(Fertig);
            AbbruchCommand = new Command(Abbruch);
            Auswahl = new ItemObservableCollection<TeamMember>();

            var personal = Personal.GetZeiterfassungPersonal();
            if (personal.Count > 0)
            {
                personal.OrderBy(p => p.Name).ForEach(p => Auswahl.Add(new TeamMember { Personal = p }));
            }
            if (selectedPersonal != null)
            {
                foreach (Personal p in selectedPersonal)
                {
                    // Matching is by LabelId, so selected entries that are not in the loaded list
                    // are skipped, and duplicates just check the same row again.
                    TeamMember teamMember = Auswahl.FirstOrDefault(m => m.Personal.LabelId == p.LabelId);
                    if (teamMember != null) teamMember.Checked = true;
                }
            } else
            {
                // int.Parse throws if the stored Identnr setting is missing or not numeric.
                int hauptmonteurId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
                TeamMember teamMember = Auswahl.FirstOrDefault(m => m.Personal.LabelId == hauptmonteurId);
                if (teamMember != null) teamMember.Checked = true;
            }
        }

        bool isAbbruchDialogShown = false;
        public bool IsAbbruchDialogShown
        {
            get => isAbbruchDialogShown;
            set
            {
                isAbbruchDialogShown = value;
                NotifyPropertyChanged();
            }
        }

        public ItemObservableCollection<TeamMember> Auswahl { get; set; }
        public ItemObservableCollection<TeamMember> FilteredAuswahl
        {
            get
            {
                // With no filter active, the live Auswahl instance itself is returned; otherwise
                // every read builds a new collection, so the view gets a snapshot.
                if (FilterGewaehlte || Filter != "")
                {
                    var list = new ItemObservableCollection<TeamMember>();
                    var temp = FilterGewaehlte ? Auswahl.Where(t => t.Checked) : Auswahl;
                    // Every space-separated piece must occur in the name, ignoring case; for
                    // example, "mü an" matches "Anna Müller". Consecutive spaces produce empty
                    // pieces, which always match.
                    if (Filter != "") temp = temp.Where(t => Filter.Split(' ').All(s => t.Personal.Name.ToLower().Contains(s.ToLower())));
                    temp.ForEach(t => list.Add(t));
                    return list;
                } else
                {
                    return Auswahl;
                }
            }
            // Assigning replaces the unfiltered Auswahl and raises no change notification.
            set => Auswahl = value;
        }

        bool _FilterGewaehlte = false;
        public bool FilterGewaehlte
        {
            get => _FilterGewaehlte;
            set
            {
                _FilterGewaehlte = value;
                NotifyPropertyChanged();
                // FilteredAuswahl is computed, so it must be re-announced for the bound list to
                // refresh.
                NotifyPropertyChanged(nameof(FilteredAuswahl));
            }
        }

        string _Filter = "";
        public string Filter
        {
            get => _Filter;
            set
            {
                _Filter = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(FilteredAuswahl));
            }
        }

        async void Abbruch()
        {
            await ModulePage.PopAsync();
        }

        async void Fertig()
        {
            var selectedPersonal = Auswahl.Where(p => p.Checked).Select(p => p.Personal).ToList();
            // With nothing checked, the page stays open and Delegate is not called.
            if (selectedPersonal.Count == 0)
            {
                Popup.Show("Bitte wählen Sie mindestens einen Mitarbeiter aus.");
                return;
            }
            // The delegate is called before the page is popped; with no delegate set, the page
            // still closes.
            Delegate?.TeamSelected(selectedPersonal);
            await ModulePage.PopAsync();
        }
    }
}
