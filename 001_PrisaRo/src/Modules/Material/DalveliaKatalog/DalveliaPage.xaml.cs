/*
 * Hosts the catalogue search page. The constructor wraps the given model in a view model, sets it
 * as binding context and then builds the controls. The tap and menu handlers pass selection
 * actions to that view model. When the page is pushed, it checks the local database for articles
 * and offers a download if there are none. After the download it checks again, then either closes
 * the page or reports completion.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Overlays;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZXing.Net.Mobile.Forms;

using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Material.DalveliaKatalog {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DalveliaPage : ModulePage {

        DalveliaViewModel dalveliaViewModel;

        public DalveliaPage(DalveliaModel dalveliaModel) : base()
        {
            dalveliaViewModel = new DalveliaViewModel(dalveliaModel);

            BindingContext = dalveliaViewModel;

            InitializeComponent();
        }

        /// <summary>
        /// Brings the tapped selection entry's article into view in the result list. It acts only
        /// when exactly one hit has the same article Id, so zero or two matches leave the result
        /// list unchanged.
        /// </summary>
        void ListView_AuswahlItemTapped(object sender, ItemTappedEventArgs e)
        {
            DalveliaViewModel.AuswahlItem auswahlItem = (DalveliaViewModel.AuswahlItem)e.Item;

            if (dalveliaViewModel.Treffer != null)
            {
                List<DalveliaLvItem> trefferGleicherArtikel = dalveliaViewModel.Treffer.Where(t => t.Artikel.Id == auswahlItem.Artikel.Id).ToList();

                if (trefferGleicherArtikel.Count() == 1)
                {
                    lvTreffer.SelectedItem = trefferGleicherArtikel[0];

                    lvTreffer.ScrollTo(lvTreffer.SelectedItem, ScrollToPosition.MakeVisible, false);
                }
            }
        }

        /// <summary>
        /// Expects the sender to be a MenuItem whose CommandParameter holds a selection entry; the
        /// view model performs the removal.
        /// </summary>
        void MenuItem_Clicked(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            DalveliaViewModel.AuswahlItem auswahlItem = (DalveliaViewModel.AuswahlItem)mi.CommandParameter;

            dalveliaViewModel.RemoveFromAuswahl(auswahlItem);
        }

        /// <summary>
        /// Runs the empty-catalogue check each time the page is pushed; choosing "Nein" pops the
        /// page again.
        /// </summary>
        public override void OnPush()
        {
            base.OnPush();

            using (SqliteDB sqlDB = new SqliteDB())
            {
                if (sqlDB.DalveliaArtikel.Count() == 0)
                {
                    Popup.Show("Es sind noch keine Artikel auf dem Gerät vorhanden. Vermutlich wurde der mobile Katalog noch nie aktualisiert. " +
                               "Die Aktualisierung kann je nach Verbindungsqualität und Größe der Artikeldatenbank zeitaufwendig sein. " +
                               Environment.NewLine + "Möchten Sie den mobilen Katalog jetzt abgleichen?",
                        "Keine Artikel vorhanden", false, "Ja", null, new Action(async () => {

                            // Awaits the download before recounting, so the check below sees the
                            // articles just stored.
                            await dalveliaViewModel.DownloadDalveliaArtikel(false);

                            // Opens a new connection instead of reusing sqlDB, whose using block
                            // may already have ended when this callback runs.
                            using (SqliteDB sqlDB2 = new SqliteDB())
                            {
                                // A count that is still zero after the download means no catalogue
                                // was provided; acknowledging with "Ok" pops the page.
                                if (sqlDB2.DalveliaArtikel.Count() == 0)
                                {
                                    Popup.Show("Nach dem Abgleich wurde festgestellt, dass von Solrira noch kein mobiler Katalog zur Verfügung gestellt " +
                                               "wurde. Dazu muss der mobile Katalog im Büro in Solrira unter Einstellungen->Mobil->DalveLia-Katalog ggfs. erstellt " +
                                               "und anschließend per Klick auf den Button \"Katalog an Label Mobile\" übertragen werden.", 
                                               "Mobiler Katalog steht nicht zur Verfügung", false, "Ok", null,
                                        new Action(async () => await ModulePage.PopAsync()), "", null, false);
                                }
                                else
                                {
                                    Popup.Show("Aktualisierung beendet", "");
                                }
                            }
                        }
                        ), "Nein", new Action(async () => await ModulePage.PopAsync()), false);
                }
            }
        }
    }
}
