/*
 * Backs the detail page of one Anlage or Geraet: it exposes commands that open related pages and
 * computed flags that enable, hide or mark the matching buttons, based on counts held in the
 * Anlage and on feature permissions. Some commands push a page directly with data already in
 * AnlageDetailsModel. Others build a child model plus parameters and hand both to UpdateModel,
 * together with a callback that pushes the page. IsEditMode drives an edit cycle: ActivateEditMode
 * turns it on, FinishEditModeAsync saves through UpdateModel, and Cancel or DiscardChanges leave
 * it. QrCodeZuweisenCommand scans a service sticker, checks its prefix, and then either uploads
 * the link or stores it on the device.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Enums;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.Checkliste;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.Karteikarten;
using PrisaRo.Modules.Logbuch;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.QrCode;
using PrisaRo.Modules.Wartungstermine;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.AnlageDetails
{
    public class AnlageDetailsViewModel : ModulePageViewModel
    {
        public ICommand ShowKarteikartenCommand { get; protected set; }
        public ICommand ShowWartungstermineCommand { get; protected set; }
        public ICommand ShowLogbuchCommand { get; protected set; }
        public ICommand ShowChecklisteCommand { get; protected set; }
        public ICommand ShowFotosCommand { get; protected set; }
        public ICommand ShowDokumenteCommand { get; protected set; }
        public ICommand OpenAdresseDetailsCommand { get; protected set; }
        public ICommand ActivateEditModeCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }
        public ICommand DiscardChangesCommand { get; protected set; }
        public IAsyncCommand FinishEditModeAsyncCommand { get; protected set; }

        /// <summary>
        /// Set in the constructor from the same argument that is passed to the base constructor;
        /// ShowCheckliste, ShowKarteikarten, ShowWartungstermine and ShowLogbuch reach the Anlage
        /// through a cast of Model instead.
        /// </summary>
        public AnlageDetailsModel AnlageDetailsModel { get; set; }
        /// <summary>
        /// Created once in the constructor and reused by every ShowLogbuch call, so each opening
        /// refreshes the same instance rather than building a new one.
        /// </summary>
        LogbuchModel LogbuchModel { get; set; }


        private bool _IsDropMenuVisible;
        public bool IsDropMenuVisible
        {
            get
            {
                return _IsDropMenuVisible;
            }
            set
            {
                // The setter notifies even when the value does not change; QrCodeZuweisenCommand
                // and ShowWartungstermine set it to false to close the menu.
                _IsDropMenuVisible = value;
                NotifyPropertyChanged(nameof(IsDropMenuVisible));
            }
        }

        /// <summary>
        /// The expression-bodied getter builds a new Command on every read, like the other "=&gt;"
        /// command properties here.
        /// </summary>
        public ICommand ShowDropMenuCommand => new Command(() => { IsDropMenuVisible = true; });

        /// <summary>
        /// Shows the key number as a QR code, with a single caption row that repeats it.
        /// </summary>
        public ICommand ShowSchluesselQrCommand => new Command(async () =>
        {
            var qrTextRows = new List<QrTextRow>()
            {
                new QrTextRow("Schlüssel-Nr.", AnlageDetailsModel.Anlage.SchluesselNr),
            };

            await ModulePage.PushAsync(new QrCodePage(AnlageDetailsModel.PageTitle, "Schlüssel-Nr.", AnlageDetailsModel.Anlage.SchluesselNr, qrTextRows), true);
        });

        public bool IsGeraeteButtonVisible
        {
            get
            {
                // Returns false before any other check when the version requirement is not met.
                // When it is met, the button needs cross-navigation allowed and the item must not
                // be a Geraet.
                if (!LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 08, 09)))
                {
                    return false;
                }

                return IsNavigationToAnlageOrGeraeteAllowed && !AnlageDetailsModel.Anlage.IsGeraet;
            }
        }

        public bool IsAnlageButtonVisible
        {
            get
            {
                // The mirror case of IsGeraeteButtonVisible: it shows only for a Geraet and has no
                // version check.
                return IsNavigationToAnlageOrGeraeteAllowed && AnlageDetailsModel.Anlage.IsGeraet;
            }
        }

        public bool IsDokumenteEnabled
        {
            get
            {
                // When the version requirement is not met, the button is always enabled. Otherwise
                // it needs at least one document, so AnzDokumente 0 disables it.
                return !LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 09, 28)) || AnlageDetailsModel.Anlage.AnzDokumente > 0;
            }
        }

        public bool IsGeraetVisible
        {
            get
            {
                // A positional HauptnummerLabelId means a parent Anlage is referenced, which
                // ShowAnlageDetailsCommand opens.
                return AnlageDetailsModel.Anlage.HauptnummerLabelId > 0;
            }
        }

        public bool IsKarteikarteEnabled
        {
            get
            {
                return AnlageDetailsModel.Anlage.Karteikarte.Eintraege.Count() > 0;
            }
        }

        public bool IsWartungstermineEnabled
        {
            get
            {
                return AnlageDetailsModel.Anlage.WartungstermineList.Count() > 0;
            }
        }

        public bool IsLogbuchEnabled
        {
            get
            {
                return AnlageDetailsModel.Anlage.AnzLogEintraege > 0;
            }
        }

        public bool IsChecklisteEnabled
        {
            get
            {
                return AnlageDetailsModel.AnzahlCheckgruppen > 0;
            }
        }

        public bool IsHausmeisterEnabled
        {
            get
            {
                // Needs a Hausmeister address with a positive LabelId and is switched off while
                // editing; the IsEditMode setter raises its change notice.
                return AnlageDetailsModel.Anlage.HausmeisterAdr != null && AnlageDetailsModel.Anlage.HausmeisterAdr.LabelId > 0 && !IsEditMode;
            }
        }

        public string KalenderSource
        {
            get
            {
                return IsWartungstermineEnabled ? "kalender_purple.png" : "kalender_grau.png";
            }
        }

        private bool _IsEditMode;
        /// <summary>
        /// The setter also raises IsEditButtonVisible and IsHausmeisterEnabled, because both are
        /// computed from this value and bindings would otherwise keep stale results.
        /// </summary>
        public bool IsEditMode
        {
            get
            {
                return _IsEditMode;
            }
            set
            {
                _IsEditMode = value;
                NotifyPropertyChanged(nameof(IsEditMode));
                NotifyPropertyChanged(nameof(IsEditButtonVisible));
                NotifyPropertyChanged(nameof(IsHausmeisterEnabled));
            }
        }

        public bool IsEditButtonVisible
        {
            get
            {
                // The edit button needs both a non-editing state and the ChangeAnlagen feature.
                return !IsEditMode && AdressenFeatures.ChangeAnlagen.IsSet();
            }
        }

        public bool FotosVorhanden
        {
            get
            {
                return AnlageDetailsModel.Anlage.AnzFotos > 0;
            }
        }


        /// <summary>
        /// Set once in the constructor, where it defaults to true; false hides both
        /// IsGeraeteButtonVisible and IsAnlageButtonVisible.
        /// </summary>
        bool IsNavigationToAnlageOrGeraeteAllowed { get; set; }

        /// <summary>
        /// Order matters here: AnlageDetailsModel must be assigned before LogbuchModel is created,
        /// because that step reads Anlage.Hauptnummer and Model.PageTitle.
        /// </summary>
        public AnlageDetailsViewModel(AnlageDetailsModel anlageDetailsModel, bool isNavigationToAnlageOrGeraeteAllowed = true) : base(anlageDetailsModel)
        {
            IsNavigationToAnlageOrGeraeteAllowed = isNavigationToAnlageOrGeraeteAllowed;
            ShowKarteikartenCommand = new Command(ShowKarteikarten);
            ShowWartungstermineCommand = new Command(ShowWartungstermine);
            ShowLogbuchCommand = new Command(ShowLogbuch);
            ShowChecklisteCommand = new Command(ShowCheckliste);
            ShowFotosCommand = new Command(ShowFotos);
            ShowDokumenteCommand = new Command(ShowDokumente);

            AnlageDetailsModel = anlageDetailsModel;
            LogbuchModel = new LogbuchModel(Model.PageTitle, AnlageDetailsModel.Anlage.Hauptnummer);

            OpenAdresseDetailsCommand = new Command(OpenAdresseDetails);

            ActivateEditModeCommand = new Command(ActivateEditMode);
            DiscardChangesCommand = new Command(DiscardChanges);
            FinishEditModeAsyncCommand = new AsyncCommand(FinishEditModeAsync);
            CancelCommand = new Command(Cancel);

            // Replaces the inherited back command with one that pops a single page.
            NavigateBackCommand = AnlageNavigateBackCommand;

            IsSidebarButtonIndicatorVisible = true;
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// Adds one sidebar group whose only entry starts QrCodeZuweisenCommand.
        /// </summary>
        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            return new List<SidebarContentGroup>
            {
                new SidebarContentGroup("Anlage")
                {
                    new SidebarContent
                    {
                        Text = "Service Sticker zuweisen",
                        Command = QrCodeZuweisenCommand,
                        Source = "qrcode.png"
                    }
                }
            };
        }

        /// <summary>
        /// Without the ShowFreigegebeneDokumente feature, it shows a message box and stops.
        /// Otherwise the header names the Geraet by trimmed Anlagename or the Anlage by trimmed
        /// Hauptnummer, and the documents are requested for this LabelId.
        /// </summary>
        async void ShowDokumente()
        {
            if (!CustomFeatures.ShowFreigegebeneDokumente.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung, um auf die Dokumente zuzugreifen!";
                ShowMessageBox = true;
                return;
            }
            
            string dataText = AnlageDetailsModel.Anlage.IsGeraet
                ? "Dokumente zum Gerät: " + AnlageDetailsModel.Anlage.Anlagename.Trim()
                : "Dokumente zur Anlage: " + AnlageDetailsModel.Anlage.Hauptnummer.Trim();

            var dokumenteModel = new DokumenteModel(Model.PageTitle, dataText, "");
            var parameters = new DokumenteModel.DokumenteParameters
            {
                AnlageLabelId = AnlageDetailsModel.Anlage.LabelId,
            };

            await UpdateModel(dokumenteModel, parameters, async () =>
            {
                await ModulePage.PushAsync(new DokumentePage(dokumenteModel), true);
                return true;
            });
        }

        /// <summary>
        /// Opens the parent Anlage by HauptnummerLabelId after checking the ShowAnlagen permission.
        /// </summary>
        public ICommand ShowAnlageDetailsCommand => new Command(async () =>
        {
            if (!AdressenFeatures.ShowAnlagen.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung für die Anlage.");
                return;
            }

            await AnlageDetailsPage.Show(anlageLabelId: AnlageDetailsModel.Anlage.HauptnummerLabelId, Model.PageTitle, true);
        });

        /// <summary>
        /// Lists the Anlagen whose Hauptnummer filter is this item's LabelId, which makes them the
        /// devices under this Anlage.
        /// </summary>
        public ICommand ShowGeraeteCommand => new Command(async () =>
        {
            if (!AdressenFeatures.ShowAnlagen.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung für die Geräte.");
                return;
            }

            var anlagenModel = new AnlagenModel(Model.PageTitle);
            var parameters = new AnlagenModel.AnlagenParameters
            {
                Hauptnummer = AnlageDetailsModel.Anlage.LabelId,
            };

            await UpdateModel(anlagenModel, parameters, async () =>
            {
                await ModulePage.PushAsync(new AnlagenPage(anlagenModel), true);
                return true;
            });
        });

        /// <summary>
        /// IsEditMode is cleared only after the save awaited through UpdateModel returns; if that
        /// call throws, the page stays in edit mode.
        /// </summary>
        async Task FinishEditModeAsync()
        {
            var anlageDetailsModel = new AnlageDetailsModel.AnlageDetailsParameters
            {
                SaveAndUpload = true
            };
            
            await UpdateModel(anlageDetailsModel);
            IsEditMode = false;
        }

        /// <summary>
        /// With unsaved changes, it asks for confirmation and wires DiscardChanges as the "Ja"
        /// action. Without them, it simply leaves edit mode.
        /// </summary>
        void Cancel()
        {
            if (AnlageDetailsModel.UnsavedChanges)
            {
                Popup.Show("Sie haben ungespeicherte Änderungen. Sollen diese verworfen werden?", "Ungespeicherte Änderungen", false, "Ja", null, DiscardChanges, "Abbrechen");
            }
            else
            {
                IsEditMode = false;
            }
        }

        void ActivateEditMode()
        {
            IsEditMode = true;
        }

        void DiscardChanges()
        {
            // Restores the changeable fields before leaving edit mode, so the page does not show
            // the edited values afterward.
            AnlageDetailsModel.ResetChangeables();
            IsEditMode = false;
        }


        private ICommand AnlageNavigateBackCommand => new Command(async () =>
        {
            // Pops exactly one page, animated.
            await ModulePage.PopAsync(true, 1);
        });

        public ICommand QrCodeZuweisenCommand => new Command(async () =>
        {
            // Closes the drop menu before scanning, since the scan is also started from there.
            IsDropMenuVisible = false;
            
            string text = await QRVerweis.ScanAndDecodeLabelQrCode();
            
            // A null or empty scan result ends the command silently; this also guarantees that
            // text[0] exists below.
            if (!string.IsNullOrEmpty(text))
            {
                var requestQrId = "";

                // Accepts codes that start with a digit or with "AN" in any case. For example,
                // "an12" is accepted, "AD5" is rejected with the address hint, and "XY" is
                // rejected with the generic hint.
                if (char.IsDigit(text[0]) || text.ToUpper().StartsWith("AN"))
                {
                    requestQrId = text;
                }
                else
                {
                    string additionalText = "Diese Art von QR Code wird von dieser Version nicht unterstützt.";
                    if (text.ToUpper().StartsWith("AD"))
                    {
                        additionalText = "Der Code ist für eine Adresse bestimmt.";
                    }
                    else if (text.ToUpper().StartsWith("KK"))
                    {
                        additionalText = "Der Code ist für eine Karteikarte bestimmt.";
                    }

                    Popup.Show("Dieser Service Sticker kann keiner Anlage zugewiesen werden." + Environment.NewLine + additionalText);

                    return;
                }

                // Links the scanned id to this Anlage's LabelId as an ANLAGE reference.
                var verweis = new QRVerweis(requestQrId, QRVerweis.Arten.ANLAGE, AnlageDetailsModel.Anlage.LabelId);
                var isConnected = await DependencyService.Get<ConnectionStatus>().IsConnectedAsync();
                // When offline, the link is only stored locally for a later upload from the start
                // screen.
                if (!isConnected)
                {
                    verweis.SaveToDb();
                    Popup.Show("Da momentan keine Internet-Verbindung besteht, wurde der Service Sticker-Verweis auf dem Gerät gespeichert. Übertragen Sie die Informationen bei bestehender Verbindung über das Icon „Hochladen“ auf dem Startbildschirm an Solrira.");
                    return;
                }
                 
                var (errorCode, errorMessage) = await verweis.UploadToSolrira();

                // "0" counts as success, and "64" is reported as already assigned elsewhere
                // without being stored. Any other code stores the link locally for a later retry.
                switch (errorCode)
                {
                    case "0":
                        Popup.Show("Der Service Sticker " + requestQrId + " wurde erfolgreich der Anlage zugewiesen.");
                        break;
                    case "64":
                        Popup.Show("Dieser Service Sticker " + requestQrId + " wurde bereits einer anderen Anlage zugewiesen." + Environment.NewLine + errorMessage);
                        break;
                    default:
                        Popup.Show("Der Service Sticker " + requestQrId + " konnte der Anlage nicht zugewiesen werden und wurde daher auf dem Gerät gespeichert. Übertragen Sie die Informationen bei bestehender Verbindung über das Icon „Hochladen“ auf dem Startbildschirm an Solrira." + Environment.NewLine + "Fehler: " + errorMessage);
                        verweis.SaveToDb();
                        break;
                }
            }
        });

        public async void OpenAdresseDetails(object parameter)
        {
            // The command parameter must be a boxed int; any other type makes the cast throw.
            var labelId = (int)parameter;
            var adresseDetailsModel = new AdresseDetailsModel(Model.PageTitle);
            var parameters = new AdresseDetailsModel.AdresseDetailsParameters
            {
                LabelId = labelId
            };

            await UpdateModel(adresseDetailsModel, parameters, async () =>
            {
                await ModulePage.PushAsync(new AdresseDetailsPage(adresseDetailsModel), true);

                return true;
            });
        }

        private async void ShowFotos(object obj)
        {
            // The gallery settings are keyed by this item's LabelId. The new combined gallery or
            // the legacy photo page is chosen by IsNewGalleryFeatureSupported.
            var settings = new DeviceGallerySettings(AnlageDetailsModel.LabelId);

            if (IsNewGalleryFeatureSupported)
            {
                await CombinedGalleryViewModel.PushGalleryPage(settings, AnlageDetailsModel.PageTitle, true);
            }
            else
            {
                await FotosLegacyViewModel.PushFotosLegacyPageForSolriraImages(Model.PageTitle, settings);
            }
        }

        /// <summary>
        /// Caches the number of local image files for this Anlage whose upload status is not Done.
        /// The database is queried only on the first read after construction or after
        /// SetLocalImageCountValueToDefault.
        /// </summary>
        int? _LocalImagesCount;
        public int LocalImagesCount
        {
            get
            {
                if (!_LocalImagesCount.HasValue)
                {
                    using (var db = new SqliteDB())
                    {
                        _LocalImagesCount = db.LocalFiles.Where(x => x.AnlageLabelId == AnlageDetailsModel.LabelId && x.UploadStatus != FileUploadStatus.Done && x.Type == MediaFileType.Image).Count();
                    }
                }

                return _LocalImagesCount.Value;
            }
        }

        public void SetLocalImageCountValueToDefault()
        {
            _LocalImagesCount = null;
        }

        public string FotosText
        {
            get
            {
                if (IsNewGalleryFeatureSupported)
                {
                    // Shows "!" when any photos exist. Here pending local images also count:
                    // AnzFotos 0 plus 2 pending gives 2, which returns "!".
                    return AnlageDetailsModel.Anlage.AnzFotos + LocalImagesCount > 0 ? "!" : string.Empty;
                }
                else
                {
                    return AnlageDetailsModel.Anlage.AnzFotos > 0 ? "!" : string.Empty;
                }
            }
        }

        private async void ShowCheckliste()
        {
            AnlageDetailsModel anlageDetailsModel = (AnlageDetailsModel)Model;
            // Passes a factory, so the ChecklistePage is built inside PushAsync rather than before
            // the call.
            await ModulePage.PushAsync(() => new ChecklistePage(Model.PageTitle, anlage: anlageDetailsModel.Anlage), true);
        }

        private async void ShowKarteikarten()
        {
            // Stops with a popup when the ShowKarteikarte feature is not set.
            if (!CustomFeatures.ShowKarteikarte.IsSet())
            {
                Popup.Show("Um die Karteikarte sehen zu können, ist das Solrira-Recht 7-6 erforderlich.");
                return;
            }
            
            AnlageDetailsModel anlageDetailsModel = (AnlageDetailsModel)Model;

            await ModulePage.PushAsync(new KarteikartenPage(new KarteikartenModel(Model.PageTitle, anlageDetailsModel.Anlage.Karteikarte, anlageDetailsModel.Anlage.Anzeigename)), true);

            //Notify that IsKarteikarteEnabled might have changed, in case we added a new Karteikarte
            NotifyPropertyChanged(nameof(IsKarteikarteEnabled));
        }

        async void ShowWartungstermine()
        {
            IsDropMenuVisible = false;
            AnlageDetailsModel anlageDetailsModel = (AnlageDetailsModel)Model;
            await ModulePage.PushAsync(new WartungsterminePage(new WartungstermineModel(Model.PageTitle, anlageDetailsModel.Anlage.WartungstermineList, anlageDetailsModel.Anlage.Anzeigename)), true);

            //Notify that IsWartungstermineEnabled might have changed, in case we added a new Wartungstermin
            NotifyPropertyChanged(nameof(IsWartungstermineEnabled));
        }


        /// <summary>
        /// LogbuchHolen asks UpdateModel to fetch the entries for this Anlage's LabelId before the
        /// page is pushed.
        /// </summary>
        async void ShowLogbuch()
        {
            AnlageDetailsModel anlageDetailsModel = (AnlageDetailsModel)Model;

            var parameters = new LogbuchModel.LogbuchParameters
            {
                AnlageId = anlageDetailsModel.Anlage.LabelId,
                LogbuchHolen = true
            };

            await UpdateModel(LogbuchModel, parameters, async () =>
            {
                await ModulePage.PushAsync(new LogbuchPage(LogbuchModel), true);
                return true;
            }
            );
        }
    }
}
