/*
 * Exposes test commands for a page, each running one isolated check when invoked. The checks
 * include sending InputText to a server and showing the reply, writing and reading rows through
 * SqliteDB, probing connectivity and location, and opening popups and pages. Properties raise
 * change notifications so bindings refresh. The radio-button command drives IsChecked and
 * IsEnabled together.
 */
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.QrCode;
using PrisaRo.Overlays;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.Spielwiese
{
    public class SpielwieseViewModel : ModulePageViewModel
    {
        private string _MyString;
        public string MyString
        {
            set { _MyString = value; NotifyPropertyChanged("MyString"); }
            get { return _MyString; }
        }

        private DateTime? _MyDateTime;
        public DateTime? MyDateTime
        {
            set { _MyDateTime = value; NotifyPropertyChanged("MyDateTime"); }
            get { return _MyDateTime; }
        }

        private Models.CalendarInterval _MyTermineingrenzung;
        public Models.CalendarInterval MyTermineingrenzung
        {
            set { _MyTermineingrenzung = value; NotifyPropertyChanged("MyTermineingrenzung"); }
            get { return _MyTermineingrenzung; }
        }

        private bool _IsChecked;
        public bool IsChecked
        {
            get => _IsChecked;
            set { _IsChecked = value; NotifyPropertyChanged(); }
        }

        private bool _IsEnabled;
        public bool IsEnabled
        {
            get => _IsEnabled;
            set { _IsEnabled = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The async lambda lets Execute return at once while MyKIFunc keeps awaiting the request
        /// and the overlay.
        /// </summary>
        public ICommand KICommand => new Command(async () => await MyKIFunc());

        private string _InputText;
        public string InputText { get => _InputText; set { _InputText = value; NotifyPropertyChanged(); } }

        public SpielwieseViewModel()
        {
            InputText = "Gib mir 40 Sätze über Tesla Model S.";
        }

        /// <summary>
        /// Sends InputText as a KI request and polls until the response holds a non-empty answer,
        /// then shows it in a popup. A second send error ends the call with an error popup. An
        /// empty answer never counts as an error and is retried every 5 s, so a run that gets no
        /// answer stops only on cancellation or errors.
        /// </summary>
        private async Task MyKIFunc()
        {
            int errorCount = 0;
            // The overlay's TokenSource is the cancellation used here; its token is passed to
            // every send below.
            LoadingOverlay lo = new LoadingOverlay("", "KI macht was", true);
            await lo.Show();

            using (var httpHandler = new HttpHandler())
            {
                var dict = new System.Collections.Generic.Dictionary<string, string>() {
                    { "eingabe", InputText },
                };
                // Prepared once outside the loop, so every retry resends the payload built from
                // InputText at call time, and later edits are not picked up.
                httpHandler.PrepareRequestXml(HttpHandler.Request.KI, dict);

                string antwort;
                while (true)
                {
                    var errorMessage = await httpHandler.SendRequestAndValidateResponse(lo.TokenSource.Token);
                    // Checked after each send, so a cancel during the request ends the call with a
                    // notice instead of reading the response; a cancel during a delay is seen
                    // after the next send.
                    if (lo.TokenSource.IsCancellationRequested)
                    {
                        await lo.FadeOutAndPop();
                        Popup.Show("Benutzer will die Antwort doch nicht mehr sehen");
                        return;
                    }

                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        errorCount++;
                        // Example: first error gives errorCount 1, a 2 s wait and a retry; a
                        // second error gives 2 > 1, so the overlay closes and the message is
                        // shown. The count is never reset, so the errors need not be consecutive.
                        if (errorCount > 1)
                        {
                            await lo.FadeOutAndPop();
                            Popup.Show(errorMessage, "Fehler");
                            return;
                        }
                        await Task.Delay(2000);
                    }
                    else
                    {
                        // An empty text at labelmobile/content/antwort means the server has no
                        // answer yet, so the loop waits 5 s and asks again.
                        var xmlNode = httpHandler.ResponseXml.SelectSingleNode("labelmobile/content/antwort");
                        antwort = xmlNode.InnerText;
                        if (!string.IsNullOrEmpty(antwort)) break;
                        await Task.Delay(5000);
                    }
                }

                await lo.FadeOutAndPop();

                // Shows the answer with two buttons, the first with an empty action; the remaining
                // positional arguments go to Popup.Show as given.
                Popup.Show(
                    antwort, "Vorschlag"
                    , false, "Übernehmen", null, () => { }
                    , "Abbrechen", null
                    , true, false, "", false, "", null, false, "", 200, "", -1, null, false
                );
            }
        }

        /// <summary>
        /// Inserts a fixed sample Projekt and saves at once, so every invocation adds another row
        /// with the same values.
        /// </summary>
        public ICommand AddProjectCommand => new Command(() =>
            {
                using (var db = new SqliteDB())
                {
                    Projekt p = new Projekt
                    {
                        Projektnr = "123-123",
                        LabelId = 9866,
                        Name = "Mein Projekt",
                        Favorit = 1
                    };
                    db.Projekte.Add(p);
                    db.SaveChanges();
                }
            });

        /// <summary>
        /// Queries the same ConnectionStatus service three ways and logs each result: awaited
        /// directly, inside Task.Run on a pool thread, and from a pool thread marshalled to the
        /// main thread via Device.InvokeOnMainThreadAsync.
        /// </summary>
        public ICommand InternetTestCommand => new Command(async () =>
        {
            var value = await DependencyService.Get<ConnectionStatus>().IsConnectedAsync();
            bool hasInternet = value;
            Console.WriteLine(hasInternet);

            value = await Task.Run(async () => {
                hasInternet = await DependencyService.Get<ConnectionStatus>().IsConnectedAsync();
                return hasInternet;
            });
            hasInternet = value;
            Console.WriteLine(hasInternet);

            value = await Task.Run(async () => {
                return await Device.InvokeOnMainThreadAsync(async () => {
                    return await DependencyService.Get<ConnectionStatus>().IsConnectedAsync();
                });
            });
            hasInternet = value;
            Console.WriteLine(hasInternet);
        });

        public ICommand ShowQrCodePageCommand => new Command(async () =>
        {
            var dataRows = new List<Modules.QrCode.QrTextRow>() {
                new Modules.QrCode.QrTextRow("Firma", "Musterfirma AG"),
            };

            await ModulePage.PushAsync(new Modules.QrCode.QrCodePage("Spielwiese", "Schlüssel-Nr.", "{ Hier sind Testdaten drin. }",
                dataRows), true);
        });

        public ICommand SimpleRadioButtonTestCommand => new Command((obj) =>
        {
            // Next(0, 3) yields 0, 1 or 2, so about one call in three simulates a failure.
            if ((new Random()).Next(0, 3) == 0)
            {
                // On failure an unchecked button is disabled and a checked one keeps its state;
                // the command parameter is cast to string for the message.
                if (!IsChecked) IsEnabled = false;
                Popup.Show("Es ist ein Fehler aufgetreten: " + (string)obj);
                return;
            }
            IsEnabled = true;
            IsChecked = !IsChecked;
        });

        public ICommand PhonePickerTestCommand => new Command(() =>
        {
            PhonePicker.Show(new Data.Adresse
            {
                Suchwort = "MUSTERMANN,MAX",
                Tel1 = "01700000001",
                Tel2 = "01700000002",
                Tel3 = "01234/567890",
            });
        });

        /// <summary>
        /// Looks up the first Leistung for each of three UploadStatus values and logs whether one
        /// exists.
        /// </summary>
        public ICommand EnumInDatabaseTestCommand => new Command(() => 
        {
            using (var db = new SqliteDB())
            {
                var leistung = db.Leistungen.FirstOrDefault(l => l.UploadStatus == UploadStatus.Uploaded);
                if (leistung == null) Console.WriteLine("uploaded nicht gefunden");
                else Console.WriteLine("uploaded gefunden");

                leistung = db.Leistungen.FirstOrDefault(l => l.UploadStatus == UploadStatus.Failed);
                if (leistung == null) Console.WriteLine("TriedAndFailed nicht gefunden");
                else Console.WriteLine("TriedAndFailed gefunden");

                leistung = db.Leistungen.FirstOrDefault(l => l.UploadStatus == UploadStatus.NotTried);
                if (leistung == null) Console.WriteLine("NotTried nicht gefunden");
                else Console.WriteLine("NotTried gefunden");

                // Sets any row to Failed. When the table is empty, a new Leistung is created but
                // never added to db, so SaveChanges writes nothing for it.
                leistung = db.Leistungen.FirstOrDefault(l => true);
                if (leistung == null) leistung = new Data.Leistung();
                Console.WriteLine(leistung.UploadStatus);
                leistung.UploadStatus = UploadStatus.Failed;

                db.SaveChanges();
            }
        });

        public ICommand GeolocationTestCommand => new Command(async () =>
        {
            try
            {
                // Reads the cached last known position without requesting a new fix; a null result
                // or any caught exception produces no output.
                var location = await Geolocation.GetLastKnownLocationAsync();

                if (location != null)
                    Console.WriteLine($"Latitude: {location.Latitude}, Longitude: {location.Longitude}, Altitude: {location.Altitude}");
            }
            catch (FeatureNotSupportedException)
            {
            }
            catch (FeatureNotEnabledException)
            {
            }
            catch (PermissionException)
            {
            }
            catch (Exception)
            {
            }
        });

        public ICommand FormelPopupTestCommand => new Command(() =>
        {
            // The callback receives the entered formula and its result and only logs them.
            FormelPopup.Show((string formel, double ergebnis) =>
            {
                Console.WriteLine("FormelPopup: \tFormel: " + formel + "\tErgebnis: " + ergebnis.ToString());
            });
        });
    }
}
