/*
 * Page for searching articles, backed by a ScanViewModel that the constructor binds as context and
 * listens to for finished searches. When a search reports the process as ended, the search field
 * is refocused with its whole text selected. On push, the local SQLite article table is counted,
 * and if it is empty a popup offers to download the catalog; declining, or a download that still
 * leaves it empty, leads to PopAsync. Otherwise the search field simply gets focus.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Lager.Scan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : ModulePage
    {
        readonly ScanViewModel scanViewModel;

        public ScanPage(ScanViewModel scanViewModel)
        {
            this.scanViewModel = scanViewModel;
            scanViewModel.SearchFinished += SearchFinished;
            BindingContext = scanViewModel;

            InitializeComponent();
            // The template can only be assigned after InitializeComponent, because auswahlListe is
            // created by the XAML loading.
            auswahlListe.ItemTemplate = LoadDataTemplate();
        }
        private void SearchFinished(bool isVorgangBeendet)
        {
            if (isVorgangBeendet)
            {
                // Focus and selection change the UI, so they are queued on the main thread
                // whatever thread raised the event.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    suchEntry.Focus();
                    // Cursor 0 plus a length equal to the text selects everything, e.g. "4711"
                    // gives selection 0 to 4, so the next input replaces it; null text gives
                    // length 0.
                    suchEntry.entry.CursorPosition = 0;
                    suchEntry.entry.SelectionLength = suchEntry.Text?.Length ?? 0;
                });
            }
        }
        public override void OnPush()
        {
            base.OnPush();
            using (SqliteDB sqliteDB = new SqliteDB())
            {
                if (sqliteDB.DalveliaArtikel.Count() == 0)
                {
                    Overlays.Popup.Show("Es sind noch keine Artikel auf dem Gerät vorhanden. Vermutlich wurde der mobile Katalog noch nie aktualisiert. Die Aktualisierung kann je nach Verbindungsqualität und Größe der Artikeldatenbank zeitaufwendig sein. " + Environment.NewLine + "Möchten Sie den mobilen Katalog jetzt abgleichen?", "Keine Artikel vorhanden", false, "Ja", null, async () =>
                    {
                        await scanViewModel.DownloadDalveliaArtikel(false);
                        // A fresh connection re-counts the table after the download, since only a
                        // still-empty table means no catalog was provided.
                        using (SqliteDB sqliteDB2 = new SqliteDB())
                        {
                            if (sqliteDB2.DalveliaArtikel.Count() == 0)
                            {
                                Overlays.Popup.Show("Nach dem Abgleich wurde festgestellt, dass von Solrira noch kein mobiler Katalog zur Verfügung gestellt wurde. Dazu muss der mobile Katalog im Büro in Solrira unter Einstellungen->Mobil->DalveLia-Katalog ggfs. erstellt und anschließend per Klick auf den Button \"Katalog an Label Mobile\" übertragen werden." , "Mobiler Katalog steht nicht zur Verfügung", false, "Ok", null, async () => await PopAsync(), "", null, false);
                            }
                            else
                            {
                                Overlays.Popup.Show("Aktualisierung beendet", "", false, "Ok", null, null, "", null, true);
                            }
                        }
                    }, "Nein", async () => await PopAsync(), false);
                    // Returning here leaves the search field unfocused while the popup is open.
                    return;
                }
            }

            suchEntry.Focus();
        }

    }
}
