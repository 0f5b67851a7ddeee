/*
 * Backs an address detail page by wrapping one AdresseDetailsModel and exposing commands that open
 * related pages (contacts, tasks, installations, notes, documents, logbook, photos), assign a
 * scanned service sticker, toggle the favorite flag, and launch mail or maps. Most navigation
 * handlers build a sub-model and a parameter object, then pass both to the inherited UpdateModel
 * together with a callback that creates the target page and pushes it onto ModulePage. Several
 * handlers first close the drop menu and check a feature flag, showing a popup or message box
 * instead of navigating when the permission is missing. The favorite state lives on the model's
 * Adresse. ToggleFavoriten changes it through UpdateModel, then refreshes the toggle text, the
 * icon and, when the page was opened from a favorites list, that list's view model.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Web;
using System.Linq;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Adressen;
using PrisaRo.Dependencies;
using PrisaRo.Overlays;
using PrisaRo.Models;
using PrisaRo.Modules.Kontakte;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.Logbuch;
using PrisaRo.Modules.Hinweise;
using PrisaRo.Modules.Aufgaben;
using static PrisaRo.Models.Feature;
using PrisaRo.Data;
using PrisaRo.Modules.Fotos;
using PrisaRo.Modules.FotosLegacy;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;

namespace PrisaRo.Modules.AdresseDetails
{
    /// <summary>
    /// Implements IThemeChangedDelegate, but its OnThemeChanged only writes a console line and
    /// changes no state.
    /// </summary>
    public class AdresseDetailsViewModel : ModulePageViewModel, IThemeChangedDelegate
    {
        public ICommand ToggleFavoritenCommand { get; protected set; }
        public ICommand ShowAnsprechpartnerCommand { get; protected set; }
        public ICommand ShowAufgabenCommand { get; protected set; }
        public ICommand ShowAnlagenCommand { get; protected set; }
        public ICommand QrCodeZuweisenCommand { get; protected set; }
        public ICommand ShowHinweiseCommand { get; protected set; }
        public ICommand ShowDokumenteForObjektadresseCommand { get; protected set; }
        public ICommand ShowDokumenteForAnschreibenadresseCommand { get; protected set; }
        public ICommand ShowLogbuchCommand { get; protected set; }
        public ICommand ShowExistingFotosCommand { get; protected set; }

        /// <summary>
        /// Optional list view model handed in by the caller; it stays null when the page is opened
        /// without one, and ToggleFavoriten checks for that before refreshing the list.
        /// </summary>
        private AdressenViewModel AddressViewModel { get; set; }
        public AdresseDetailsModel AdresseDetailsModel { get; set; }
        public bool IsInfoVisible
        {
            get
            {
                // Info is shown only when the address has non-empty Info text and the
                // AccessAdressen feature was set when this view model was created.
                return !string.IsNullOrEmpty(this.AdresseDetailsModel.Adresse.Info) && IsAdresseFeatureSet;
            }
        }

        /// <summary>
        /// The setter below raises a change notification on every assignment, even when the value
        /// does not change.
        /// </summary>
        private bool _IsDropMenuVisible = false;
        public bool IsDropMenuVisible
        {
            get { return _IsDropMenuVisible; }
            set
            {
                _IsDropMenuVisible = value;
                NotifyPropertyChanged(nameof(IsDropMenuVisible));
            }
        }

        public bool IsGalleryButtonEnabled
        {
            get
            {
                // With the null-conditional, a missing Adresse makes the comparison null > 0,
                // which is false. AnzFotos 3 gives true; AnzFotos 0 or no Adresse gives false.
                return this.AdresseDetailsModel.Adresse?.AnzFotos > 0;
            }
        }

        public string FotosButtonText
        {
            get {
                // Returns "!" as a badge marker when photos exist, otherwise an empty string, with
                // the same null handling as IsGalleryButtonEnabled.
                if (this.AdresseDetailsModel.Adresse?.AnzFotos > 0)
                    return "!";
                return string.Empty;
            }
        }

        #region Navbar

        /// <summary>
        /// Static, and each get builds a new Command. The parameter must be a boxed int label id;
        /// any other parameter is silently ignored.
        /// </summary>
        public static ICommand ShowAdresseDetailsCommand
        {
            get
            {
                return new Command(async obj =>
                {
                    if (obj is int labelId)
                        await AdresseDetailsPage.Show(labelId, null);
                });
            }
        }

        /// <summary>
        /// Assigned to the inherited NavigateBackCommand in the constructor, so back navigation
        /// goes through ModulePage.PopAsync with the arguments true and 1.
        /// </summary>
        private ICommand AdresseNavigateBackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PopAsync(true, 1);
                });
            }
        }

        public ICommand ShowDropMenuCommand
        {
            get
            {
                // Only opens the menu. ShowAnlagen, QrCodeZuweisen, ShowHinweise and
                // ShowDokumenteForAnschreibenadresse close it again before they act.
                return new Command(() => IsDropMenuVisible = true);
            }
        }

        #endregion

        /// <summary>
        /// The text is stored on the Adresse itself, so this property only forwards to it and
        /// raises the notification on set.
        /// </summary>
        public string FavoritToggleText
        {
            get
            {
                return this.AdresseDetailsModel.Adresse.FavoritToggleText;
            }
            set
            {
                this.AdresseDetailsModel.Adresse.FavoritToggleText = value;
                NotifyPropertyChanged(nameof(FavoritToggleText));
            }
        }

        private ImageSource _FavoritenIcon = null;
        public ImageSource FavoritenIcon
        {
            get
            {
                return this._FavoritenIcon;
            }
            set
            {
                this._FavoritenIcon = value;
                NotifyPropertyChanged(nameof(FavoritenIcon));
            }
        }

        /// <summary>
        /// Favorit is stored as an int, and only the value 1 counts as favorited.
        /// </summary>
        public bool IsFavorited { get => ((AdresseDetailsModel)Model).Adresse.Favorit == 1; }

        /// <summary>
        /// These initializers run once at construction, so a feature flag that changes later is not
        /// reflected while this view model exists.
        /// </summary>
        public bool IsAdresseFeatureSet { get; } = AdressenFeatures.AccessAdressen.IsSet();
        public bool IsDokumenteFeatureSet { get; } = CustomFeatures.ShowFreigegebeneDokumente.IsSet();

        /// <summary>
        /// The logbook is disabled only when the active package is Foto.
        /// </summary>
        public bool IsLogbuchEnabled { get; } = !(Feature.Paket == Pakete.Foto);

        public AdresseDetailsViewModel(AdresseDetailsModel adresseDetailsModel, AdressenViewModel adressenViewModel = null) : base(adresseDetailsModel)
        {
            this.AdresseDetailsModel = adresseDetailsModel;
            this.AddressViewModel = adressenViewModel;
            this.ToggleFavoritenCommand = new Command(this.ToggleFavoriten);
            this.ShowAnsprechpartnerCommand = new Command(this.ShowAnsprechpartner);
            this.ShowAufgabenCommand = new Command(this.ShowAufgaben);
            this.ShowAnlagenCommand = new Command(this.ShowAnlagen);
            this.QrCodeZuweisenCommand = new Command(this.QrCodeZuweisen);
            this.ShowHinweiseCommand = new Command(this.ShowHinweise);
            this.ShowDokumenteForObjektadresseCommand = new Command(this.ShowDokumenteForObjektadresse);
            this.ShowDokumenteForAnschreibenadresseCommand = new Command(this.ShowDokumenteForAnschreibenadresse);
            this.ShowLogbuchCommand = new Command(this.ShowLogbuch);
            this.ShowExistingFotosCommand = new Command(this.ShowExistingFotos);
            // Sets the initial icon from the current Favorit value, so the toolbar star is correct
            // before any toggle happens.
            this.UpdateFavoritenIcon(this.IsFavorited);

           

            NavigateBackCommand = AdresseNavigateBackCommand;
            // Turns on the sidebar button indicator.
            IsSidebarButtonIndicatorVisible = true;


        }

        public int LocalImagesCount
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    // Counts image files for this address whose upload is not Done. Each read
                    // opens and disposes a new SqliteDB, so every binding evaluation queries the
                    // database again.
                    int count = db.LocalFiles.Count(
                        x => x.AdresseLabelId == this.AdresseDetailsModel.LabelId 
                        &&   x.UploadStatus != FileUploadStatus.Done 
                        &&   x.Type == Enums.MediaFileType.Image);
                    return count;
                }
            }
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            // Adds one "Adresse" group with a single entry that runs the sticker assignment.
            return new List<SidebarContentGroup> {
            new SidebarContentGroup("Adresse")
            {
                new SidebarContent
                {
                    Text = "Service Sticker zuweisen",
                    Command = QrCodeZuweisenCommand,
                    Source= "qrcode.png"
                }
            }};
        }



        public async void ShowExistingFotos()
        {
            // Gallery settings are keyed by the address label id. IsNewGalleryFeatureSupported
            // chooses between the combined gallery and the legacy photos page.
            AddressGallerySettings settings = new AddressGallerySettings(this.AdresseDetailsModel.LabelId);
            if (IsNewGalleryFeatureSupported)
            {
                await CombinedGalleryViewModel.PushGalleryPage(settings, this.AdresseDetailsModel.PageTitle, true);
            }
            else
            {
                await FotosLegacyViewModel.PushFotosLegacyPageForSolriraImages(this.AdresseDetailsModel.PageTitle, settings);
            }
        }

        private async void ShowLogbuch()
        {

            LogbuchModel logbuchModel = new LogbuchModel(Model.PageTitle);
            // Asks the logbook model to fetch the entries for this address's label id.
            LogbuchModel.LogbuchParameters logbuchParameters = new LogbuchModel.LogbuchParameters()
            {
                LogbuchHolen = true,
                AdresseId = this.AdresseDetailsModel.Adresse.LabelId,
            };

            // The callback passed to UpdateModel creates the logbook page from the same model
            // instance and pushes it.
            await UpdateModel(logbuchModel, logbuchParameters, async () =>
            {

                LogbuchPage logbuchPage = new LogbuchPage(logbuchModel);

                await ModulePage.PushAsync(logbuchPage);

                return true;
            });
        }

        public ICommand ShowPhonePickerCommand
        {
            get
            {
                return new Command(() => PhonePicker.Show(this.AdresseDetailsModel.Adresse));
            }
        }

        private async void ShowAufgaben()
        {
            AdresseDetailsModel adresseDetailsModel = (AdresseDetailsModel)Model;

            // Passes an empty first argument, the page title and the address label id.
            await AufgabenPage.Show("", Model.PageTitle, adresseDetailsModel.Adresse.LabelId);
        }

        private async void ShowAnlagen()
        {
            IsDropMenuVisible = false;

            // The permission check happens before any model is built. Without ShowAnlagen, the
            // user only gets a popup.
            if (!AdressenFeatures.ShowAnlagen.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung für die Anlagen.", "");
                return;
            }

            AdresseDetailsModel adresseDetailsModel = (AdresseDetailsModel)Model;

            AnlagenModel anlagenModel = new AnlagenModel(Model.PageTitle);
            AnlagenModel.AnlagenParameters anlagenParameters = new AnlagenModel.AnlagenParameters()
            {
                AdresseId = adresseDetailsModel.Adresse.LabelId,
            };

            await UpdateModel(anlagenModel, anlagenParameters, async () =>
            {

                AnlagenPage anlagenPage = new AnlagenPage(anlagenModel);

                await ModulePage.PushAsync(anlagenPage);

                return true;
            });

        }

        private async void QrCodeZuweisen()
        {
            IsDropMenuVisible = false;

            (string, string) response;

            // An empty or null scan result skips everything below, with no message.
            string qrcode = await QRVerweis.ScanAndDecodeLabelQrCode();

            if (!string.IsNullOrEmpty(qrcode))
            {
                string requestQrId = "";

                // Accepts codes that start with a digit or with "AD" in any case. Indexing
                // qrcode[0] is only reached after the empty check. For example, "AD123" and "4711"
                // are accepted, "an55" is rejected with the installation message, and "XY1" gets
                // the generic unsupported message.
                if (char.IsDigit(qrcode[0]) || qrcode.ToUpper().StartsWith("AD"))
                {
                    requestQrId = qrcode;

                }
                else
                {
                    string zusatzMsg = "Diese Art von Service Sticker wird von dieser Version nicht unterstützt.";

                    if (qrcode.ToUpper().StartsWith("AN"))
                    {
                        zusatzMsg = "Der Service Sticker ist für eine Anlage bestimmt.";
                    }
                    else if (qrcode.ToUpper().StartsWith("KK"))
                    {
                        zusatzMsg = "Der Service Sticker ist für eine Karteikarte bestimmt.";
                    }

                    Popup.Show("Dieser Service Sticker kann keiner Adresse zugewiesen werden."
                            + Environment.NewLine + zusatzMsg, "");
                    return;
                }

                QRVerweis qRVerweis = new QRVerweis(requestQrId, QRVerweis.Arten.ADRESSE, this.AdresseDetailsModel.Adresse.LabelId);

                // The upload returns a (code, message) pair: "0" means success, "64" means the
                // sticker is already assigned to another address, and any other code is a failure.
                // The last two append the server message to the popup.
                response = await qRVerweis.UploadToSolrira(false);

                if (response.Item1 == "0")
                {
                    Popup.Show("Der Service Sticker " + requestQrId + " wurde erfolgreich der Adresse zugewiesen.", "");
                }
                else if (response.Item1 == "64")
                {
                    Popup.Show("Dieser Service Sticker " + requestQrId + " wurde bereits einer anderen Adresse zugewiesen."
                                + Environment.NewLine + response.Item2, "");
                }
                else
                {
                    Popup.Show("Der Service Sticker " + requestQrId + " konnte der Adresse nicht zugewiesen werden:"
                                + Environment.NewLine + response.Item2, "");
                }
            }
        }

        private async void ShowHinweise()
        {
            IsDropMenuVisible = false;

            AdresseDetailsModel adresseDetailsModel = (AdresseDetailsModel)Model;

            HinweiseModel hinweiseModel = new HinweiseModel(Model.PageTitle);
            // Passes three labeled texts taken straight from the address to the notes page:
            // remark, special agreement and customer remark.
            HinweiseModel.HinweiseParameters hinweiseParameters = new HinweiseModel.HinweiseParameters()
            {
                LabelText1 = "Anmerkung",
                Text1 = adresseDetailsModel.Adresse.Anmerkung,
                LabelText2 = "Sondervereinbarung",
                Text2 = adresseDetailsModel.Adresse.Sondervereinbarung,
                LabelText3 = "KD-Anmerkung",
                Text3 = adresseDetailsModel.Adresse.KdAnmerkung
            };

            await UpdateModel(hinweiseModel, hinweiseParameters, async () =>
            {

                HinweisePage hinweisePage = new HinweisePage(hinweiseModel);
                await ModulePage.PushAsync(hinweisePage);
                return true;
            });

        }

        private async void ShowAnsprechpartner()
        {
            // Contacts are restricted only when the base module is projekte and the
            // ShowAnsprechpartner project feature is not set.
            if (App.BaseModule == App.BaseModules.projekte && !Feature.ProjekteFeatures.ShowAnsprechpartner.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung im Projekt-Modul auf die Ansprechpartner zuzugreifen!";
                ShowMessageBox = true;
                return;
            }

            // The contacts page gets the Contacts list already held on Adresse. Unlike the other
            // pages, there is no UpdateModel step.
            await ModulePage.PushAsync(
                new KontaktePage(
                    this.AdresseDetailsModel.PageTitle,
                    this.AdresseDetailsModel.Adresse.Contacts,
                    this.AdresseDetailsModel.Adresse.Suchwort));
        }

        private async void ShowDokumenteForObjektadresse()
        {
            AdresseDetailsModel adresseDetailsModel = (AdresseDetailsModel)Model;

            // Documents for the property address use the header "Dokumente zur Adresse:" with the
            // search word and filter by ObjektAdresseLabelId. This handler has no feature check.
            DokumenteModel dokumenteModel = new DokumenteModel(Model.PageTitle,
                "Dokumente zur Adresse:", adresseDetailsModel.Adresse.Suchwort);
            DokumenteModel.DokumenteParameters dokumenteParameters = new DokumenteModel.DokumenteParameters()
            {
                ObjektAdresseLabelId = adresseDetailsModel.Adresse.LabelId
            };

            await UpdateModel(dokumenteModel, dokumenteParameters, async () =>
            {
                await ModulePage.PushAsync(new DokumentePage(dokumenteModel, true));
                return true;
            });
        }

        private async void ShowDokumenteForAnschreibenadresse()
        {
            this.IsDropMenuVisible = false;

            // The released-documents feature is required here, and missing permission shows the
            // message box instead of a popup.
            if (!CustomFeatures.ShowFreigegebeneDokumente.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung, um auf die Dokumente zuzugreifen!";
                ShowMessageBox = true;
                return;
            }

            AdresseDetailsModel adresseDetailsModel = (AdresseDetailsModel)Model;

            // This view has an empty header and subtitle and filters by AnschreibeAdresseLabelId
            // instead of the property address id.
            DokumenteModel dokumenteModel = new DokumenteModel(Model.PageTitle, string.Empty, string.Empty);
            DokumenteModel.DokumenteParameters dokumenteParameters = new DokumenteModel.DokumenteParameters()
            {
                AnschreibeAdresseLabelId = adresseDetailsModel.Adresse.LabelId
            };

            await UpdateModel(dokumenteModel, dokumenteParameters, async () =>
            {
                await ModulePage.PushAsync(new DokumentePage(dokumenteModel, true));
                return true;
            });
        }

        #region Toggle Favorite

        public async void ToggleFavoriten()
        {
            // The only parameter set is ToggleFavorit, so UpdateModel on the current model
            // performs the toggle.
            AdresseDetailsModel.AdresseDetailsParameters adresseDetailsParameters = new AdresseDetailsModel.AdresseDetailsParameters()
            {
                ToggleFavorit = true
            };

            await UpdateModel(adresseDetailsParameters, async () =>
            {
                // Only a list view model that exists and is in favorites mode is refreshed.
                // Favoriten is set to true again, and then Update reloads that list.
                if (this.AddressViewModel != null && this.AddressViewModel.Favoriten == true)
                {
                    this.AddressViewModel.Favoriten = true;
                    await this.AddressViewModel.Update();
                }
                // Reads Favorit after the toggle, so the text offers the opposite action: "Favorit
                // entfernen" when the address is now a favorite.
                if (this.AdresseDetailsModel.Adresse.Favorit == 1)
                {
                    this.FavoritToggleText = "Favorit entfernen";
                }
                else
                {
                    this.FavoritToggleText = "Favorit hinzufügen";
                }
                return true;
            });
            // The icon is refreshed after UpdateModel has been awaited, using the Favorit value
            // read through IsFavorited.
            UpdateFavoritenIcon(this.IsFavorited);
        }

        private void UpdateFavoritenIcon(bool isFavorited)
        {
            // A favorited address shows favoriten_selected.png; otherwise the plain toolbar star
            // is shown.
            if (isFavorited)
            {
                this.FavoritenIcon = "favoriten_selected.png";
            }
            else
            {
                this.FavoritenIcon = "toolbar_star.png";
            }
        }

        #endregion


        #region IThemeChangedDelegate

        public void OnThemeChanged()
        {
            Console.WriteLine("Theme changed onAdresseDetailsPage");

        }

        #endregion

        #region Links

        public ICommand SendMailCommand
        {
            get
            {
                // Only string parameters are forwarded to the mail launcher; anything else does
                // nothing.
                return new Command(async obj =>
                {
                    if (obj is string email)
                        await Tools.OpenMailLauncher(email);
                });
            }
        }

        public ICommand ShowMaps
        {
            get
            {
                // The input is URL-encoded before being appended as the q parameter. For example,
                // "56070 Koblenz, DE" becomes "56070+Koblenz%2c+DE".
                return new Command<string>(async (strPlzOrt) =>
                {
                    // Mögliche strPlzOrt-Formate (zugelassene Inputs der Google Maps Suche):
                    // 56070 Koblenz, DE
                    // 56070 Koblenz, Germany
                    // Koblenz, 56070 Koblenz
                    // 50.37638,7.59761 Query fromm Geo Tags, whitout label/title
                    // Location as geo Uri should be in format (where z is zoom level shoud be optional)
                    // Geo:50.37638,7.59761
                    // Geo:50.37638,7.59761?z=19

                    strPlzOrt = HttpUtility.UrlEncode(strPlzOrt);

                    Console.WriteLine("ShowMaps with " + strPlzOrt);

                    // On iOS, Apple Maps is opened only if CanOpenAsync reports the URL can be
                    // handled; otherwise nothing happens and no message is shown.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        if (await Launcher.CanOpenAsync("http://maps.apple.com/?q=" + strPlzOrt))
                        {
                            await Launcher.TryOpenAsync("http://maps.apple.com/?q=" + strPlzOrt);
                        }
                    
                }
                    else if (Device.RuntimePlatform == Device.Android)
                    {
                        // On Android, the encoded query goes to the platform IMapsLauncher
                        // service. Any non-empty string it returns is shown as a popup.
                        string result = DependencyService.Get<IMapsLauncher>().LaunchMaps(strPlzOrt);

                        if (result != "")
                        {
                            Popup.Show(result, "");
                        }
                    }
                    else
                    {
                        // Every other platform falls back to the Google Maps web URL, using the
                        // same CanOpenAsync guard.
                        if (await Launcher.CanOpenAsync("https://maps.google.com/?q=" + strPlzOrt))
                        {
                            await Launcher.TryOpenAsync("https://maps.google.com/?q=" + strPlzOrt);
                        }
                    }
                });
            }
        }

        public ICommand ShowSmileyText
        {
            get
            {
                return new Command(() =>
                {
                    // SmileyText must hold a title and a message separated by '|'. For example,
                    // "Gut|Kunde zufrieden" shows "Kunde zufrieden" under the title "Gut". The
                    // text needs at least one '|' for arr[1] to exist.
                    string[] arr = this.AdresseDetailsModel.Adresse.SmileyText.Split('|');

                    Popup.Show(arr[1], arr[0]);
                });
            }
        }

        #endregion
    }
}
