/*
 * Code-behind for a page whose bindings run against a view model built from the passed model. A
 * context-menu action removes an entry from the selection list. Tapping a selection entry looks up
 * material rows with the same article id, collapses the previously expanded row and then expands,
 * selects and scrolls to the match. The view model's lastAufgeklappt holds the expanded row
 * between taps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Plugin.Media;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Material.Vorlage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VorlagePage : ModulePage
    {
        private VorlageViewModel vorlageViewModel;
        private VorlageModel vorlageModel;

        public VorlagePage(VorlageModel vorlageModel)
        {
            vorlageModel = vorlageModel;
            vorlageViewModel = new VorlageViewModel(vorlageModel);
            // The binding context is set before InitializeComponent, so the XAML bindings already
            // have their source when the elements are created.
            BindingContext = vorlageViewModel;
            InitializeComponent();
        }

        public void MenuItem_Clicked(object sender, EventArgs e)
        {
            // The cast throws if the menu item's CommandParameter is not an AuswahlItem.
            var item = (VorlageViewModel.AuswahlItem)((MenuItem)sender).CommandParameter;
            vorlageViewModel.RemoveFromAuswahl(item);
        }

        private void ListView_AuswahlItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = (VorlageViewModel.AuswahlItem)e.Item;
            if (vorlageModel.Vorlagematerialien != null)
            {
                List<VorlageViewModel.VorlageLvItem> treffer = vorlageModel.Vorlagematerialien.Where(t => t.Artikel.Id == item.Artikel.Id).ToList();
                // Only an exact single match expands a row; zero or several matches leave the list
                // as it is.
                if (treffer.Count() == 1)
                {
                    if (vorlageViewModel.lastAufgeklappt != null)
                    {
                        vorlageViewModel.lastAufgeklappt.Aufgeklappt = false;
                        // Each Aufgeklappt change is reported to the collection so the row is
                        // redrawn.
                        vorlageModel.Vorlagematerialien.ReportItemChange(vorlageViewModel.lastAufgeklappt);
                    }
                    lvTreffer.SelectedItem = treffer[0];
                    treffer[0].Aufgeklappt = true;
                    vorlageViewModel.lastAufgeklappt = treffer[0];
                    vorlageModel.Vorlagematerialien.ReportItemChange(treffer[0]);
                    lvTreffer.ScrollTo(lvTreffer.SelectedItem, ScrollToPosition.MakeVisible, false);
                }
            }
        }
    }
}
