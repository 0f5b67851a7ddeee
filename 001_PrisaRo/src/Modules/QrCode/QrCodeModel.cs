using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.QrCode
{
    /// <summary>
    /// One key/value line shown below the QR code.
    /// </summary>
    public class QrTextRow
    {
        public string Key { get; private set; }
        public string Value { get; private set; }
        public QrTextRow(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// Shows a QR code with text rows. With AbholIdentData the content arrives later through the
    /// delegate, and leaving the page asks whether the order was picked up.
    /// </summary>
    public class QrCodeViewModel : ModulePageViewModel, IQrCodeDelegate
    {
        // QrCode
        private string _QrCodeString;
        public string QrCodeString // String der im QrCode-Element gezeigt wird
        {
            get { return _QrCodeString; }
            set
            {
                _QrCodeString = value;
                NotifyPropertyChanged("QrCodeString");
            }
        }
        // Informationen unter dem QrCode
        private List<QrTextRow> _TextRows;
        public List<QrTextRow> TextRows
        {
            get { return _TextRows; }
            set
            {
                _TextRows = value;
                NotifyPropertyChanged("TextRows");
            }
        }
        // Fehlertext unter der Liste
        private string _QrFehlertext;
        public string QrFehlertext
        {
            get { return _QrFehlertext; }
            set
            {
                _QrFehlertext = value;
                NotifyPropertyChanged("QrFehlertext");
            }
        }

        // AbholIdent-Daten, falls vorhanden
        private AbholIdentData _AbholIdentData;
        public AbholIdentData AbholIdentData
        {
            get { return _AbholIdentData; }
            set
            {
                _AbholIdentData = value;
                NotifyPropertyChanged("AbholIdentData");
            }
        }

        // Zurueck-Navigation, bei AbholIdent mit Nachfrage
        public new ICommand NavigateBackCommand
        {
            get
            {
                // Because of `new`, this hides the base command rather than overriding it, so
                // access through the base type gets the base command. A new Command is built on
                // every read.
                return new Command(async () =>
                {
                    // im normalen Fall wie gehabt
                    if (AbholIdentData == null)
                    {
                        base.NavigateBackCommand.Execute(null);
                        return;
                    }

                    // Only an existing order number triggers the question. Yes confirms and No
                    // cancels, both fire-and-forget on a worker thread so navigation does not wait
                    // for them. Either way two pages are popped.
                    if (AbholIdentData.BestellNr > 0)
                    {
                        // Nachfrage, Popup anzeigen
                        Popup.Show("Falls keine Bestellung abgeholt wurde, wird das gerade erzeugte Bestelldokument in Solrira wieder storniert.", "Wurde eine Bestellung abgeholt?", confirmText: "Ja", confirmTask: async () =>
                        {
                            // Bestaetigen in Solrira
                            Task.Run(() => AbholIdentData.AbholIdentConfirm(true)); // eigener Thread
                            // Navigation
                            await ModulePage.PopAsync(count: 2);
                        }, cancelText: "Nein",
                        cancelAction: async () =>
                        {
                            // Stornieren in Solrira, falls dort eine Bestellung angelegt wurde
                            Task.Run(() => AbholIdentData.AbholIdentConfirm(false)); // eigener Thread
                            // Navigation
                            await ModulePage.PopAsync(count: 2);
                        });
                    }
                    else await ModulePage.PopAsync(count: 2);
                });
            }
        }


        // Konstruktoren
        // soll String und Texte schon mitbringen
        public QrCodeViewModel(string previousPageTitle, string pageTitle, string qrCodeString, List<QrTextRow> textRows)
        {
            // AbholIdentData stays null here, so going back behaves like the base command.
            PreviousPageTitle = previousPageTitle;
            PageTitle = pageTitle;
            SetContent(qrCodeString, textRows);
        }
        // soll AbholIdentData mitbringen
        public QrCodeViewModel(string previousPageTitle, string pageTitle, AbholIdentData abholIdentData = null)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = pageTitle;
            // Registers itself as delegate so AbholIdentData can push the QR string and rows
            // through SetContent.
            if (abholIdentData != null)
            {
                AbholIdentData = abholIdentData;
                AbholIdentData.QrCodeDelegate = this;
            }
            // Starts empty so the Count check in GetDataFromSolrira has a list to read.
            TextRows = new List<QrTextRow>();
        }

        // von jeder Implementation benutzt, sollte aber nur von Delegates aufgerufen werden, wenn keine AbholIdentData im ViewModel sind
        public void SetContent(string qrCodeString, List<QrTextRow> textRows)
        {
            QrCodeString = qrCodeString;
            TextRows = textRows;
        }

        /// <summary>
        /// Fetches only when nothing is shown yet, the device is online and AbholIdentData exists.
        /// Once content is present, further calls do nothing.
        /// </summary>
        public void GetDataFromSolrira()
        {
            // falls bereits Inhalt vorhanden ist, nichts tun
            if (!string.IsNullOrEmpty(QrCodeString) || TextRows.Count > 0) return;
            // falls Internetverbindung nicht zur Verfuegung steht
            if (!DependencyService.Get<ConnectionStatus>().IsConnected()) return;

            if (AbholIdentData == null) return;

            // Runs off the UI thread, which is why the error popup is marshalled back to the main
            // thread. Its Ok pops only this page.
            Task.Run(async () =>
            {
                // QrCode holen
                var errorMessage = await UpdateAbholIdentData();
                // falls Fehler ist aufgetreten
                if (!string.IsNullOrEmpty(errorMessage)) Tools.RunOnMainThread(() =>
                {
                    Popup.Show("Beim Erzeugen der Abhol-Ident-Daten ist ein Fehler aufgetreten:" + System.Environment.NewLine + errorMessage, "",
                    confirmText: "Ok",
                    confirmTask: async () =>
                    {
                        await ModulePage.PopAsync(count: 1);
                    });
                });
            });
        }

        // Versucht UpdateFromSolrira aufzurufen, gibt bei Erfolg "" und bei Fehler die Fehlermeldungen zurueck
        private async Task<string> UpdateAbholIdentData()
        {
            // AbholIdentData bekommt automatisch via Delegation die Daten zugesteuert
            string result = await AbholIdentData.UpdateFromSolrira();
            // falls Fehlermeldung vorhanden
            if (!string.IsNullOrEmpty(result)) return result;
            // falls das Tool eine Fehlermeldung gesetzt hatte
            QrFehlertext = AbholIdentData.FehlerText;
            // A FehlerText from the tool still counts as success: it appears below the list
            // instead of in the error popup.
            return "";
        }
    }
}
