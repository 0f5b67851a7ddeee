/*
 * Backs the settings page: most properties read and write stored values through Einstellung.Lesen
 * and Einstellung.Schreiben, so a getter shows the stored value and a setter saves it at once. The
 * commands open the manual in a web page, switch the active Mandant, reload the article and
 * catalog tables from a server response, delete local data, change the theme and log out.
 * RequestHandler.Instance is shared by all of them: its Mandant and ResponseXml are set or read
 * right before and after each request. Logout goes through a chain of warning popups. Each
 * "Trotzdem Abmelden" answer calls LogoutWithWarnings again with that warning turned off, and the
 * chain ends in LogoutAndPushLoginPage.
 */
using System;
using System.Windows.Input;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.Einstellungen.Problembehandlung;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.WebBrowser;
using PrisaRo.Themes;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using PrisaRo.Modules.Login;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Xamarin.Essentials;
using System.Linq;
using System.Threading.Tasks;
using PrisaRo.Dependencies;

namespace PrisaRo.Modules.Einstellungen
{
    /// <summary>
    /// Most settings properties keep no field of their own. They go straight to the settings store,
    /// so two instances of this view model see the same values.
    /// </summary>
    public class EinstellungenViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Backing field for MandantenPickerShown. The picker commands set it to true to show the
        /// picker and to false once a Mandant is chosen.
        /// </summary>
        private bool _MandantenPickerShown = false;
        /// <summary>
        /// Filled once in the constructor. While it is null, IsMandantPickerButtonVisible reports
        /// false.
        /// </summary>
        public List<Mandant> Mandanten { get; set; }
        private Mandant _Mandant;
        /// <summary>
        /// Kept so that MandantSelectCommand can reload the feature set after a successful Mandant
        /// switch.
        /// </summary>
        private ModuleSelectionViewModel ModuleSelectionViewModel { get; set; }
        public bool DoLogout { get; set; } = false;

        /// <summary>
        /// This property has no setter. ChangeThemeModeCommand raises its change notification by
        /// hand after it sets Theme.CurrentTheme.
        /// </summary>
        public Theme CurrentTheme
        {
            get { return Theme.CurrentTheme; }
        }

        public bool MandantenPickerShown
        {
            get { return _MandantenPickerShown; }
            set
            {
                _MandantenPickerShown = value;
                NotifyPropertyChanged("MandantenPickerShown");
            }
        }

        /// <summary>
        /// The setter raises a notification only when a different reference is assigned. The
        /// constructor writes _Mandant directly, so the initial value raises none.
        /// </summary>
        public Mandant Mandant
        {
            get { return _Mandant; }
            set
            {
                if (value != _Mandant)
                {
                    _Mandant = value;
                    NotifyPropertyChanged("Mandant");
                }
            }
        }

        /// <summary>
        /// Stored and returned as raw text, with no number check.
        /// </summary>
        public string MaxBildbreite
        {
            get { return Einstellung.Lesen(Einstellung.Keys.MaxBildbreite); }
            set { Einstellung.Schreiben(Einstellung.Keys.MaxBildbreite, value); }
        }

        public string MaxBildhoehe
        {
            get { return Einstellung.Lesen(Einstellung.Keys.MaxBildhoehe); }
            set { Einstellung.Schreiben(Einstellung.Keys.MaxBildhoehe, value); }
        }

        /// <summary>
        /// The getter parses the stored text each time it is read. The setter formats with "0", so
        /// a slider value of 72.6 is stored as "73". The setter also notifies
        /// BildqualitaetProzentText, because that text is derived from this value and has no setter
        /// of its own.
        /// </summary>
        public float Bildqualitaet
        {
            get { return float.Parse(Einstellung.Lesen(Einstellung.Keys.Bildqualitaet)); }
            set
            {
                Einstellung.Schreiben(Einstellung.Keys.Bildqualitaet, value.ToString("0"));
                NotifyPropertyChanged("BildqualitaetProzentText");
            }
        }

        public string BildqualitaetProzentText
        {
            // Example: a stored quality of 73 gives "(73%)".
            get { return "(" + Bildqualitaet.ToString("0") + "%)"; }
        }

        /// <summary>
        /// bool.ToString stores "True" or "False". If the value is missing or cannot be parsed,
        /// TryParse leaves result false.
        /// </summary>
        public bool InGalerieSpeichern
        {
            get
            {
                bool result = false;
                bool.TryParse(Einstellung.Lesen(Einstellung.Keys.InGalerieSpeichern), out result);
                return result;
            }
            set { Einstellung.Schreiben(Einstellung.Keys.InGalerieSpeichern, value.ToString()); }
        }

        /// <summary>
        /// If TryParse fails, the out parameter is set to false, so a missing setting reads as
        /// false.
        /// </summary>
        public bool ScannerUseExtendedCode39
        {
            get
            {
                bool result;
                bool.TryParse(Einstellung.Lesen(Einstellung.Keys.ScannerUseExtendedCode39), out result);
                return result;
            }
            set { Einstellung.Schreiben(Einstellung.Keys.ScannerUseExtendedCode39, value.ToString()); }
        }

        /// <summary>
        /// The option is shown only when the app runs on Android.
        /// </summary>
        public bool IsForceRotateSignaturePageVisible
        {
            get { return Xamarin.Forms.Device.RuntimePlatform == Device.Android; }
        }

        /// <summary>
        /// The value is stored as "1" or "0". Any other stored text, including an empty one, reads
        /// as false.
        /// </summary>
        public bool ForceRotateSignaturePage
        {
            get { return Einstellung.Lesen(Einstellung.Keys.ForceRotateSignaturePage) == "1"; }
            set { Einstellung.Schreiben(Einstellung.Keys.ForceRotateSignaturePage, value ? "1" : "0"); }
        }

        /// <summary>
        /// Returns false when Mandanten is null. For the Grund and Undefiniert packages, the server
        /// version must also pass the 5.97 check. In every other case, the button shows only when
        /// more than one Mandant exists. Example: package Grund, version check failing, three
        /// Mandanten gives false.
        /// </summary>
        public bool IsMandantPickerButtonVisible
        {
            get
            {
                if (Mandanten == null) return false;
                if (Models.Feature.Paket == Models.Feature.Pakete.Grund || Models.Feature.Paket == Models.Feature.Pakete.Undefiniert)
                {
                    if (!LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 10, 06))) return false; // minor version 97 was released 06.10.2022
                }
                return Mandanten.Count > 1;
            }
        }

        /// <summary>
        /// int.Parse throws if the stored Mandant number is not numeric. If no entry in Mandanten
        /// has that number, FirstOrDefault leaves _Mandant null.
        /// </summary>
        public EinstellungenViewModel(ModuleSelectionViewModel moduleSelectionViewModel, string previousPageTitle)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Einstellungen";
            ModuleSelectionViewModel = moduleSelectionViewModel;
            int mandantNr = int.Parse(Einstellung.Lesen(Einstellung.Keys.Mandant));
            Mandanten = Mandant.GetMandanten();
            _Mandant = Mandanten.FirstOrDefault((m) => m.Nummer == mandantNr);

            IsSidebarVisible = false;
        }

        #region Commands

        /// <summary>
        /// Each read of this property builds a new Command. The guid is the MD5 hash of today's
        /// date in dd.MM.yyyy form. It is sent both as a query parameter and as a cookie that
        /// expires after one day.
        /// </summary>
        public ICommand ShowHandbuchCommand
        {
            get
            {
                return new Xamarin.Forms.Command(async () =>
                {
                    string guid = PrisaRo.Data.HttpHandler.GetMd5Hash(DateTime.Today.ToString("dd.MM.yyyy"));
                    string minor = Einstellung.Lesen(Einstellung.Keys.LabelMinorVersionNumber);
                    // When no minor version number has been stored, the manual path falls back to
                    // "96".
                    if (string.IsNullOrEmpty(minor))
                            minor = "96";
                    string url = "https://handbuch.example/" + minor + "/prisaro_2_0.php?guid=" + guid;
                    var webBrowserPage = new WebBrowserPage(PageTitle, url);

                    var cookies = new System.Net.CookieContainer();
                    var cookie = new System.Net.Cookie()
                    {
                        Name = "guid",
                        Expires = DateTime.Now.AddDays(1),
                        Value = guid
                        , Domain = "handbuch.example"
                        , Path = "/"
                    };
                    cookies.Add(cookie);
                    // The cookies are attached before the page is pushed, so the page can send
                    // them with its request.
                    webBrowserPage.WebBrowserViewModel.WebView.Cookies = cookies;
                    await ModulePage.PushAsync(webBrowserPage);
                });
            }
        }

        /// <summary>
        /// Only shows a fixed help popup explaining the Code 39 option. No setting is changed.
        /// </summary>
        public ICommand Code39HilfeCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    Popup.Show("Hier können Sie bestimmen, ob Barcodes im Code-39-Format im Standardformat oder im erweiterten Format erkannt werden sollen."
                        + System.Environment.NewLine + "Das erweiterte Format erlaubt es Kleinbuchstaben und weitere Sonderzeichen zu erkennen, kann aber dazu führen, dass Barcodes im Standardformat falsch eingelesen werden."
                        + System.Environment.NewLine + "Barcodes, welche in anderen Formaten vorliegen, sind von dieser Einstellung nicht betroffen.", "Code 39");
                });
            }
        }

        /// <summary>
        /// Starts the logout chain with all three warnings turned on.
        /// </summary>
        public ICommand LogoutCommand
        {
            get
            {
                return new Xamarin.Forms.Command(async () =>
                {
                    var _ = RequestHandler.Instance; // irgendwas tun, damit RequestHandler angelegt/initialisiert wird
                    await LogoutWithWarnings(warnIfUserHasUnfinishedServices: true, warnIfUserIsStamped: true, warnIfUserHasUploadableObjects: true);
                });
            }
        }

        public ICommand ShowMandantenPickerCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    MandantenPickerShown = true;
                });
            }
        }

        /// <summary>
        /// Expects the chosen Mandant as the command parameter. The new number is put on
        /// RequestHandler.Instance before ChangeMandant, because that request is sent for the
        /// Mandant set there. On an error message the old number is restored and nothing is saved.
        /// </summary>
        public ICommand MandantSelectCommand
        {
            get
            {
                return new Xamarin.Forms.Command(async (obj) =>
                {
                    MandantenPickerShown = false;
                    string oldMandantNr = RequestHandler.Instance.Mandant;
                    var newMandant = (Mandant)obj;
                    string newMandantNr = newMandant.Nummer.ToString();
                    RequestHandler.Instance.Mandant = newMandantNr;
                    string message = await ChangeMandant();
                    if (message != "")
                    {
                        RequestHandler.Instance.Mandant = oldMandantNr;
                        Popup.Show(message);
                        return;
                    }
                    // This step is reached only after the server has accepted the new Mandant and
                    // its features have been read.
                    Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>()
                        {
                            {Einstellung.Keys.Mandant, newMandantNr}
                        });
                    Mandant = newMandant;

                    // Features are reloaded after Mandant is updated, so the module list matches
                    // the new Mandant.
                    ModuleSelectionViewModel.ReloadFeatures();

                    // neuer Mandant, um nicht fälschlich die letzte Label ID eines anderen Mandanten zu verwenden (bei solchen Mandanten, bei denen jeder Mandant eine eigene Datenbank hat)
                    Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, "0");
                    // The Mandant number is mirrored into the platform preferences under the key
                    // "Mandant". It is read back from the setting just written, so it equals
                    // newMandantNr.
                    IPreferences preferences = DependencyService.Get<IPreferences>();
                    preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Mandant), "Mandant");
                });
            }
        }

        /// <summary>
        /// Asks for the day password in an entry popup. Only an exact match with
        /// Tools.GetTagesPasswort opens ProblembehandlungPage.
        /// </summary>
        public ICommand ShowProblembehandlungCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    Popup.Show("Geben Sie das Tagespasswort ein.", "", false, "Ok", null, null, "Abbrechen", null, true, true, "", true, "Tagespasswort", entry =>
                    {
                        string tagespass = Tools.GetTagesPasswort(); ;
                        if (entry == tagespass)
                        {
                            Application.Current.MainPage.Navigation.PushAsync(new ProblembehandlungPage(""));
                        }
                        else
                        {
                            // The error popup is shown through Tools.AsyncAfter with a 100 ms
                            // delay, not directly from inside this popup's callback.
                            Tools.AsyncAfter(100, () => { Popup.Show("Falsches Tagespasswort."); });
                            return;
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Runs only after the user confirms with "Ja". The loading spinner and the screen-on flag
        /// are set before the download. Every exit path resets both of them.
        /// </summary>
        public ICommand DownloadDalveliaArtikelCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    Popup.Show("Die Aktualisierung kann je nach Verbindungsqualität und Größe der Artikeldatenbank zeitaufwendig sein. Möchten Sie den Vorgang fortsetzen?", "Artikel aktualisieren", false, "Ja", null, async () =>
                    {
                        IsLoadingSpinnerRunning = true;
                        DeviceDisplay.KeepScreenOn = true;

                        var message = await RequestHandler.Instance.DownloadDalveliaKatalog();
                        // A non-empty message means the request failed. The message box shows it,
                        // and the local tables are left unchanged.
                        if (message != "")
                        {
                            IsLoadingSpinnerRunning = false;
                            MessageBoxText = message;
                            ShowMessageBox = true;
                            DeviceDisplay.KeepScreenOn = false;
                            return;
                        }
                        // Material elements become articles and katalog elements become catalogs.
                        // Both lists are read from the same ResponseXml left by the download.
                        var artikel = RequestHandler.Instance.ResponseXml.GetElementsByTagName("Material");
                        var kataloge = RequestHandler.Instance.ResponseXml.GetElementsByTagName("katalog");

                        using (var db = new SqliteDB())
                        {
                            // Both tables are emptied before the inserts, so afterwards they hold
                            // only the contents of this response. VACUUM then compacts the
                            // database file.
                            db.Database.ExecuteSqlRaw("DELETE FROM DalveliaArtikel;VACUUM;");
                            db.Database.ExecuteSqlRaw("DELETE FROM Kataloge;VACUUM;");

                            foreach (XmlElement art in artikel)
                            {
                                // katalognr and artnr are attributes of the element. The remaining
                                // fields are child elements read through the XmlElement indexer.
                                var katnr = Tools.Obj2Int(art.GetAttribute("katalognr"));
                                var artnr = art.GetAttribute("artnr");
                                var dalveliaArt = new DalveliaArt();
                                dalveliaArt.Artnr = artnr;
                                dalveliaArt.Katnr = katnr;
                                dalveliaArt.Kurztext = art["Kurztext"].InnerText;
                                dalveliaArt.Lme = art["LME"].InnerText;
                                dalveliaArt.Suchwort = art["SW"].InnerText;
                                dalveliaArt.Preis = Tools.Obj2Dbl(art["Preis"].InnerText);
                                dalveliaArt.Ean = art["EAN"].InnerText;
                                dalveliaArt.Preiseinheit = Tools.Obj2Dbl(art["PE"].InnerText);
                                // EK is optional. It is detected by searching the inner XML for an
                                // EK start tag and stored as null when absent.
                                if (art.InnerXml.Contains("<EK>"))
                                    dalveliaArt.EK = Tools.Obj2Dbl(art["EK"].InnerText);
                                else
                                    dalveliaArt.EK = null;
                                db.DalveliaArtikel.Add(dalveliaArt);
                            }
                            foreach (XmlElement katalog in kataloge)
                            {
                                var nummer = Tools.Obj2Int(katalog.GetAttribute("nummer"));
                                // If a catalog has no dalvelia attribute, it is stored with
                                // IsDalvelia = 1.
                                var dalveliaAttr = katalog.Attributes.GetNamedItem("dalvelia");
                                int isDalvelia;
                                if (dalveliaAttr != null)
                                    isDalvelia = Tools.Obj2Int(dalveliaAttr.Value);
                                else
                                    isDalvelia = 1;
                                var kat = new Katalog()
                                {
                                    Nummer = nummer
                                    , Name = katalog.InnerText
                                    , IsDalvelia = isDalvelia
                                };
                                db.Kataloge.Add(kat);
                            }
                            // The rows are added one by one but written with this single
                            // SaveChanges call at the end.
                            db.SaveChanges();
                        }
                        IsLoadingSpinnerRunning = false;
                        MessageBoxText = "Der mobile Katalog wurde erfolgreich aktualisiert";
                        ShowMessageBox = true;
                        DeviceDisplay.KeepScreenOn = false;
                    }, "Abbrechen");
                });
            }
        }

        /// <summary>
        /// Runs only after the user confirms, and only when DatabasePath is not empty. App.DB is
        /// disposed before the files are deleted. Only files directly in the data directory are
        /// deleted; subfolders are not touched.
        /// </summary>
        public ICommand DeleteDatabaseCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    Popup.Show("Wollen Sie wirklich ALLE Daten löschen und sich abmelden?", "", false, "Ja", null,
                        () =>
                        {

                            string path = Einstellung.Lesen(Einstellung.Keys.DatabasePath);
                            if (path != "")
                            {
                                App.DB.Dispose();
                                var dataFolder =
                                    new DirectoryInfo(Data.FileSystem.LocalDirectory.DataDirectoryPath);
                                foreach (var file in dataFolder.GetFiles())
                                {
                                    file.Delete();
                                }
                                // The path is read before the deletion and written back after the
                                // new SqliteDB is created. The app then restarts at the login
                                // page.
                                App.DB = new SqliteDB(path, true);
                                Einstellung.Schreiben(Einstellung.Keys.DatabasePath, path);
                                Application.Current.MainPage = new ModuleNavigationPage(new LoginPage(""));
                            }
                        }, "Nein");
                });
            }
        }

        /// <summary>
        /// A null result shows a hint popup and changes nothing. The platform theme is set through
        /// IThemeChanger before Theme.CurrentTheme is updated and the change is announced.
        /// </summary>
        public ICommand ChangeThemeModeCommand
        {
            get
            {
                return new Xamarin.Forms.Command(() =>
                {
                    PickerPage.Show(Theme.Themes, Theme.CurrentThemeMode,
                        result =>
                        {
                            if (result == null)
                            {
                                Popup.Show("Bitte wählen Sie eine Einstellung für das Aussehen aus.");
                                return;
                            }
                            var theme = result as Theme;
                            if (theme != null)
                            {
                                var themeChanger = DependencyService.Get<IThemeChanger>();
                                themeChanger.SetTheme(theme.ThemeMode);
                                Theme.CurrentTheme = theme;
                                NotifyPropertyChanged("CurrentTheme");
                            }
                        });
                });
            }
        }

        #endregion

        /// <summary>
        /// Returns an empty string on success and a user-facing message otherwise. It sends a
        /// Features request for the Mandant currently set on RequestHandler.Instance. If
        /// ReadFeaturesFromResponse reports failure, it returns instructions for setting up that
        /// Mandant's basic settings.
        /// </summary>
        private async Task<string> ChangeMandant()
        {
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Features);
            var message = await RequestHandler.Instance.SendRequestAndValidateResponse();
            if (message != "")
            {
                return message;
            }

            bool ok = Feature.ReadFeaturesFromResponse(RequestHandler.Instance.ResponseXml, false);
            if (!ok)
            {
                message = "Es scheint, als wären im Solrira die PrisaRo Grundeinstellungen für diesen Mandanten nicht gesetzt.";
                message += System.Environment.NewLine + "Um den gewünschten Mandanten wählen zu können, sind im Büro folgende Schritte durchzuführen:";
                message += System.Environment.NewLine + "1. Einstellungen im Solrira öffnen"
                         + System.Environment.NewLine + "2. Einstellungen auf gewünschten Mandant stellen"
                         + System.Environment.NewLine + "3. Mobil -> PrisaRo -> Grundeinstellungen -> Speichern";
                return message;
            }

            return "";
        }

        /// <summary>
        /// Clears Authkey and replaces the main page with the login page before anything is sent.
        /// Five platform preference keys are then removed. The server Logout request comes last, so
        /// a failing request only shows a popup after the user is already logged out locally. Being
        /// static, it can be called without a view model instance.
        /// </summary>
        public static async Task LogoutAndPushLoginPage()
        {
            Einstellung.Schreiben(Einstellung.Keys.Authkey, "");
            Application.Current.MainPage = new ModuleNavigationPage(new LoginPage(""));

            IPreferences preferences = DependencyService.Get<IPreferences>();
            preferences.RemovePreference("Kdnr");
            preferences.RemovePreference("Mandant");
            preferences.RemovePreference("AuthKey");
            preferences.RemovePreference("RequestApi");
            preferences.RemovePreference("Port");

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Logout);
            string message = await RequestHandler.Instance.SendRequestAndValidateResponse();
            if (message != "")
            {
                Popup.Show(message);
            }
        }

        /// <summary>
        /// The checks run in order: unfinished services, clock-in, uploads. Each one that applies
        /// shows a popup and returns, and "Abbrechen" ends the chain. Example: with unfinished
        /// services and clocked in, the first confirm calls again without the services check, which
        /// then warns about the clock-in.
        /// </summary>
        private async Task LogoutWithWarnings(bool warnIfUserHasUnfinishedServices, bool warnIfUserIsStamped, bool warnIfUserHasUploadableObjects)
        {
            if (warnIfUserHasUnfinishedServices)
            {
                string nichtAbgeschlosseneLeistungen = PrisaRo.Models.Leistungen.GetUnfinishedServicesMessage(8);
                // A null or empty message means there are no unfinished services, so the next
                // check runs.
                if (!string.IsNullOrEmpty(nichtAbgeschlosseneLeistungen))
                {
                    Popup.Show("Um die Arbeit im Büro zu erleichtern, raten wir dringend dazu, alle Leistungen vor dem Abmelden fertigzustellen. Sie haben noch unfertige Leistungen in folgenden Aufträgen/Projekten:" + Environment.NewLine + nichtAbgeschlosseneLeistungen
                      , "Unfertige Leistungen", false, "Trotzdem Abmelden", null, async () =>
                      {
                          await LogoutWithWarnings(warnIfUserHasUnfinishedServices: false, warnIfUserIsStamped: true, warnIfUserHasUploadableObjects: true);
                      }, "Abbrechen");
                    return;
                }
            }

            // The uploads check stays on when this warning is confirmed.
            if (warnIfUserIsStamped && AttendanceRecorder.CurrentUser.IsClockedIn)
            {
                Popup.Show("Sie sind noch eingestempelt. Sollten Sie sich trotzdem abmelden, läuft die Zeit weiter."

                    , "Noch eingestempelt", false, "Trotzdem Abmelden", null, async () =>
                    {
                        await LogoutWithWarnings(warnIfUserHasUnfinishedServices: false, warnIfUserIsStamped: false, warnIfUserHasUploadableObjects: true);
                    }, "Abbrechen");
                    return;
            }

            if (warnIfUserHasUploadableObjects)
            {
                int anzahlZuUploadenerObjekte = 0;
                // The Uploader is created only to count pending objects and is disposed right
                // after. Item1 of the returned tuple is that count.
                using (Uploader uploader = new Uploader(null))
                    anzahlZuUploadenerObjekte = uploader.GetNumberUploadableObjects().Item1;
                if (anzahlZuUploadenerObjekte > 0)
                {
                    Popup.Show("Sie haben noch nicht alles hochgeladen."
                        , "Hochzuladene Daten", false, "Trotzdem Abmelden", null, async () =>
                        {
                            // Confirming this last warning logs out directly, since no checks
                            // remain.
                            await LogoutAndPushLoginPage();
                        }, "Abbrechen");
                    return;
                }
            }

            // Reached only when no enabled warning applies.
            await LogoutAndPushLoginPage();
        }
    }
}
