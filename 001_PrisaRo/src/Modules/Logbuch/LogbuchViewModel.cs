/*
 * Backs the Logbuch page with three commands, each bound in the constructor to a handler that
 * takes the command parameter. The report handler downloads an order scan behind a loading
 * overlay, then opens the file or shows the error. The material handler builds a Material
 * positions model for a label id and pushes its page once UpdateModel finishes. The details
 * handler opens the customer-service view, reading the order from the local database when offline.
 */
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Modules.Kundendienst.Ansicht;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Positionen;
using PrisaRo.Overlays;
using Xamarin.Forms;

namespace PrisaRo.Modules.Logbuch
{
    public class LogbuchViewModel : ModulePageViewModel
    {
        public ICommand ShowKDDetailsCommand { get; protected set; }
        
        public ICommand ShowBerichtCommand { get; protected set; }

        public ICommand ShowMaterialCommand { get; protected set; }

        public LogbuchModel LogbuchModel { get; protected set; }

        public LogbuchViewModel(LogbuchModel logbuchModel) : base(logbuchModel)
        {
            LogbuchModel = logbuchModel;

            ShowKDDetailsCommand = new Command(ShowKDDetails);
            ShowBerichtCommand = new Command(ShowBericht);
            ShowMaterialCommand = new Command(ShowMaterial);
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        private async void ShowBericht(object obj)
        {
            // The parameter must be a boxed int label id; null or any other type shows a message
            // and returns before the overlay appears.
            if (!(obj is int))
            {
                Popup.ShowOnMainThread("Der Auftrag konnte nicht ermittelt werden.");
                return;
            }

            int auftragLabelId = (int)obj;

            LoadingOverlay loadingOverlay = new LoadingOverlay();
            await loadingOverlay.Show();
            FileDownloadResult downloadResult;
            // The overlay is handed to the downloader and is only faded out after the downloader
            // has been disposed.
            using (FileDownloader fileDownloader = FileDownloader.CreateCustomerOrderScanDownloader(auftragLabelId, loadingOverlay))
            {
                downloadResult = await fileDownloader.Download();
            }
            await loadingOverlay.FadeOutAndPop();

            // A non-empty ErrorMessage means the download failed; otherwise OutputPath names the
            // local file to open.
            if (!string.IsNullOrEmpty(downloadResult.ErrorMessage))
            {
                Popup.Show(downloadResult.ErrorMessage);
            }
            else
            {
                LocalFile downloadedFile = new LocalFile(downloadResult.OutputPath);
                await downloadedFile.ShowFile();
            }
        }

        private async void ShowMaterial(object obj)
        {
            // A null or non-int parameter makes this cast throw.
            var parameter = (int)obj;

            PositionenModel positionenModel = new PositionenModel("Logbuch")
            {
                PageTitle = "Material"
            };

            PositionenModel.PositionenParameters positionenParameters = new PositionenModel.PositionenParameters()
            {
                LabelId = parameter
            };

            // The page push runs inside the callback given to UpdateModel, after the model has
            // been filled for the label id.
            await UpdateModel(positionenModel, positionenParameters, async () =>
            {
                await ModulePage.PushAsync(new PositionenPage(positionenModel));
            });
        }

        private async void ShowKDDetails(object obj)
        {
            var kDAuftr = (KDAuftr)obj;

            if (!DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                // Offline, only the local database is consulted; a null result shows a message and
                // pushes no page.
                KDAuftr kDAuftrFromDB = KDAuftrProperties.GetFromDb(kDAuftr.LabelId);

                if (kDAuftrFromDB == null)
                {
                    Popup.Show("Sie sind offline und der gewählte Auftrag konnte nicht in der Datenbank gefunden werden.");
                    return;
                }

                await ModulePage.PushAsync(new KDAnsichtPage(Model.PageTitle, kDAuftrFromDB, true, null, true));
            }
            else
            {
                // Online, only LabelId and Auftrnr go to the page, not the record itself.
                await ModulePage.PushAsync(new KDAnsichtPage(Model.PageTitle, kDAuftr.LabelId, kDAuftr.Auftrnr, true, null));
            }
        }
    }
}
