/*
 * Drives the page for editing a Karteikarte. The view model binds commands for cancelling,
 * discarding, saving and editing entries to a KarteikartenModel, and the template selector
 * switches each entry's row between a normal and a QR-assignment template. The static
 * QrZuweisungsmodus flag is shared by both classes, and toggling it changes the rows only after
 * ReportItemChange makes the list run the selector again. Saving goes through UpdateModel with
 * SaveAndUpload. Scanned QR codes are checked by prefix, then uploaded, or stored on the device
 * when offline or when the upload fails.
 */
using System;
using System.Linq;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Modules.Karteikarten;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;
using static PrisaRo.Modules.ModuleTemplate.BaseModel;

namespace PrisaRo.Modules.KarteikarteEdit
{
    public class KarteikarteItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Template { get; set; }
        public DataTemplate TemplateQR { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Every item starts with Template. Only Karteieintrag items switch to TemplateQR, and
            // only while the static QR mode is on.
            var result = Template;
            if (item is Karteieintrag ki)
            {
                if (KarteikarteEditViewModel.QrZuweisungsmodus)
                {
                    result = TemplateQR;
                }
                else
                {
                    result = Template;
                }
            }

            return result;
        }
    }

    public class KarteikarteEditViewModel : ModulePageViewModel
    {
        #region Properties
        public KarteikartenModel KarteikarteModel { get; protected set; }
        public ICommand CancelCommand { get; protected set; }
        public ICommand DiscardChangesCommand { get; protected set; }
        public ICommand SaveChangesCommand { get; protected set; }
        public ICommand QrCodeZuweisenCommand { get; protected set; }
        public ICommand ShowKarteikarteEditorOverlayCommand { get; protected set; }
        public ICommand ShowMesswerteCommand { get; protected set; }
        public ICommand ToggleQrZuweisungsmodusCommand
        {
            get
            {
                // A new Command is created on every read of the property. After the static flag
                // flips, each entry is reported as changed so its row template is selected again.
                return new Command(() =>
                {
                    QrZuweisungsmodus = !QrZuweisungsmodus;
                    foreach (var item in KarteikarteModel.KarteikarteEdited.Eintraege)
                    {
                        KarteikarteModel.KarteikarteEdited.Eintraege.ReportItemChange(item);
                    }
                });
            }
        }

        private bool _IsDiscardDialogShown;
        public bool IsDiscardDialogShown
        {
            get => _IsDiscardDialogShown; 
            set { _IsDiscardDialogShown = value; NotifyPropertyChanged("IsDiscardDialogShown"); }
        }

        /// <summary>
        /// Static, so the mode is shared by the selector and every view model instance and outlives
        /// a single page.
        /// </summary>
        public static bool QrZuweisungsmodus;
        #endregion

        public KarteikarteEditViewModel(BaseModel model) : base(model)
        {
            KarteikarteModel = (KarteikartenModel)model;
            // KarteikarteEdited is reset on construction, before the commands are bound.
            KarteikarteModel.ResetKarteikarteEdited();

            KarteikarteModel.ResetKarteikarteEditedCommand = new Command(KarteikarteModel.ResetKarteikarteEdited);
            CancelCommand = new Command(Cancel);
            DiscardChangesCommand = new Command(DiscardChanges);
            SaveChangesCommand = new Command(SaveChanges);
            QrCodeZuweisenCommand = new Command(QrCodeZuweisen);
            ShowKarteikarteEditorOverlayCommand = new Command(ShowKarteikarteEditorOverlay);
            ShowMesswerteCommand = new Command(ShowMesswerte);
        }

        private async void Cancel()
        {
            // With unsaved modifications, the bound discard dialog is shown instead of leaving the
            // page; DiscardChanges then resets and pops.
            if (KarteikarteModel.IsModified())
            {
                IsDiscardDialogShown = true;
            }
            else
            {
                await ModulePage.PopAsync();
            }
        }
        private async void DiscardChanges()
        {
            KarteikarteModel.ResetKarteikarteEdited();
            await ModulePage.PopAsync();
        }
        private async void SaveChanges()
        {
            var parameters = new KarteikartenModel.KarteikarteParameters() { SaveAndUpload = true };
            // Pops the page in the continuation given to UpdateModel, then shows a notice when the
            // upload failed and the card was kept on the device.
            await UpdateModel(parameters, async () =>
            {
                await ModulePage.PopAsync();
                if (KarteikarteModel.UploadError)
                {
                    Popup.Show("Die Karteikarte konnte nicht an Solrira übertragen werden und wurde daher auf dem Gerät gespeichert. " +
                        "Übertragen Sie die Informationen bei bestehender Verbindung über das Icon „Hochladen“ auf dem Startbildschirm an Solrira.");
                }
            });
        }

        public void ShowKarteikarteEditorOverlay(object parameter)
        {
            Karteieintrag ke = null;
            // A null parameter opens the overlay with an empty value and empty titles, and its
            // result is ignored.
            if (parameter != null)
            {
                ke = (Karteieintrag)parameter;
            }

            KarteikarteEditorOverlay.Show(ke?.Wert ?? "", ke?.ComboItems, result =>
              {
                  if (ke == null) return;
                  // Writes the result back and reports the change so the row refreshes.
                  ke.Wert = result;
                  KarteikarteModel.KarteikarteEdited.Eintraege.ReportItemChange(ke);
              }, null, 
              ke != null ? ke.Eintrag + " bearbeiten" : "", 
              ke != null  ? "Vorschläge " + ke.ComboName : ""
              );
        }
        public void ShowMesswerte(object parameter)
        {
            var ke = (Karteieintrag)parameter;
            // Measurement history is shown one value per line.
            Popup.Show(string.Join(System.Environment.NewLine, ke.Messwerte), "Messwerthistorie " + ke.Eintrag);
        }
        public static async void QrCodeZuweisen(object parameter)
        {
            // The command parameter must be the entry's id as a boxed int.
            var karteieintragLabelId = (int)parameter;
            var qrCode = await QRVerweis.ScanAndDecodeLabelQrCode();
            if (!string.IsNullOrEmpty(qrCode))
            {
                string requestQrId = "";
                // Accepted codes start with a digit or with KK in any case. For example, kk123
                // matches via ToUpper but is sent as kk123. Other codes only get a message naming
                // the AD or AN kind, and nothing is stored.
                if (char.IsDigit(qrCode[0]) || qrCode.ToUpper().StartsWith("KK"))
                {
                    requestQrId = qrCode;
                }
                else  // Service Sticker oder Label-Dingenskirchen :-)
                {
                    string erg = "Diese Art von QR Code wird von dieser Version nicht unterstützt.";
                    if (qrCode.ToUpper().StartsWith("AD"))
                        erg = "Der Code ist für eine Adresse bestimmt.";
                    else if (qrCode.ToUpper().StartsWith("AN"))
                        erg = "Der Code ist für eine Anlage bestimmt.";
                    Popup.Show("Dieser Service Sticker kann nicht für eine Karteikarte verwendet werden." + System.Environment.NewLine + erg);
                    return;
                }

                var qrVerweis = new QRVerweis(requestQrId, QRVerweis.Arten.KARTEIKARTE,karteieintragLabelId);
                // Connectivity is checked first; when offline, the link is stored locally for a
                // later upload.
                bool hasInternet = await DependencyService.Get<Data.RestClient.ConnectionStatus>().IsConnectedAsync();

                if (!hasInternet)
                {
                    qrVerweis.SaveToDb();
                    Popup.Show("Da momentan keine Internet-Verbindung besteht, wurde der Service Sticker-Verweis auf dem Gerät gespeichert. Übertragen Sie die Informationen bei bestehender Verbindung über das Icon „Hochladen“ auf dem Startbildschirm an Solrira.");
                }
                else
                {
                    var up = await qrVerweis.UploadToSolrira(false); 
                    var errId = up.Item1;
                    var errName = up.Item2;

                    // Item1 is the server's error id. 0 means assigned; 64 means the sticker is
                    // already linked elsewhere and is not stored. Any other id stores the link on
                    // the device and shows Item2.
                    if (errId == "0")
                    {
                        Popup.Show("Der Service Sticker " + requestQrId + " wurde erfolgreich dem Karteieintrag zugewiesen.");
                    }
                    else if (errId == "64")
                    {
                        Popup.Show("Dieser Service Sticker " + requestQrId + " wurde bereits einem anderen Karteieintrag zugewiesen." + System.Environment.NewLine + errName);
                    }
                    else
                    {
                        Popup.Show("Der Service Sticker " + requestQrId + " konnte dem Karteieintrag nicht zugewiesen werden und wurde daher auf dem Gerät gespeichert. Übertragen Sie die Informationen bei bestehender Verbindung über das Icon „Hochladen“ " +
                            "auf dem Startbildschirm an Solrira." + System.Environment.NewLine + "Fehler: " + errName);
                        qrVerweis.SaveToDb();
                    }
                }
            }
        }
    }
}
