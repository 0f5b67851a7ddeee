/*
 * Backs the login page by holding the customer number, ident number and password as bindable
 * properties, validating them in Login and sending a login request through the base class's
 * UpdateModel. The constructor preloads the customer and ident numbers from stored settings, and
 * they can be edited separately or together through the combined "Identnr (Kdnr)" property. Before
 * the request, the current technician ident is switched if it differs, and a device id is created
 * if none is stored. On success, stored settings are mirrored into platform preferences and module
 * selection opens; on failure, a changed technician may be reverted.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using PrisaRo.Data;
using PrisaRo.Dependencies;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Login
{
    public class LoginViewModel : ModulePageViewModel
    {
        private string _kdnr = "";
        private string _identnr = "";
        private string password = "";

        /// <summary>
        /// True only when a debugger is attached and the customer number starts with one of the two
        /// listed prefixes. The Kdnr setter raises this property's change notification, so the
        /// button follows typing.
        /// </summary>
        public bool IsServerSettingsButtonVisible
        {
            get
            {
                if (!Debugger.IsAttached)
                    return false;

                if (string.IsNullOrEmpty(_kdnr))
                    return false;

                return _kdnr.StartsWith("31337") || _kdnr.StartsWith("35837");
            }
        }

        /// <summary>
        /// The password always starts empty, while the customer and ident numbers come from stored
        /// settings.
        /// </summary>
        public LoginViewModel()
        {
            Model = new LoginModel("");

            LoginCommand = new Command(Login);

            _kdnr = Einstellung.Lesen(Einstellung.Keys.Kdnr);
            _identnr = Einstellung.Lesen(Einstellung.Keys.Identnr);

            IsSidebarVisible = false;
            HideStampBar = true;
        }

        /// <summary>
        /// Also notifies the combined property and the button visibility, because both are computed
        /// from _kdnr.
        /// </summary>
        public string Kdnr
        {
            get { return _kdnr; }
            set
            {
                _kdnr = value;
                NotifyPropertyChanged(nameof(KombiniertKdnrIdentnr));
                NotifyPropertyChanged(nameof(Kdnr));
                NotifyPropertyChanged(nameof(IsServerSettingsButtonVisible));
            }
        }

        public string Identnr
        {
            get { return _identnr; }
            set
            {
                _identnr = value;
                NotifyPropertyChanged(nameof(KombiniertKdnrIdentnr));
                NotifyPropertyChanged(nameof(Identnr));
            }
        }

        /// <summary>
        /// The getter formats ident 42 and customer 1000 as "42 (1000)". The setter parses the same
        /// shape back: \w accepts letters, digits and underscores, and the pattern is not anchored,
        /// so the first matching part of the text is used.
        /// </summary>
        public string KombiniertKdnrIdentnr
        {
            get
            {
                return _identnr + " (" + _kdnr + ")";
            }
            set
            {
                var kdnrIdentRegEx = new Regex(@"([\w]+) \(([\w]+)\)");
                var groups = kdnrIdentRegEx.Match(value).Groups;

                if (groups.Count == 3)
                {
                    _identnr = groups[1].Value;
                    _kdnr = groups[2].Value;

                    NotifyPropertyChanged(nameof(Kdnr));
                    NotifyPropertyChanged(nameof(Identnr));
                    NotifyPropertyChanged(nameof(KombiniertKdnrIdentnr));
                }
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                NotifyPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Each read builds a new Command whose async lambda awaits the popup.
        /// </summary>
        public ICommand SetServerSettingsCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ServerSettingsPopup.Show();
                });
            }
        }

        /// <summary>
        /// Opens module selection with false as its second argument, whereas a successful login
        /// passes true; no credentials are checked on this path.
        /// </summary>
        public ICommand SkipLoginCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PushAsync(new ModuleSelectionPage((Model as LoginModel).PageTitle, false), true);
                });
            }
        }

        public ICommand LoginCommand { get; protected set; }

        /// <summary>
        /// This is async void because it runs directly from LoginCommand. Each validation failure
        /// shows a message box and returns before any technician or device state is changed.
        /// </summary>
        public async void Login()
        {
            if (_kdnr == "")
            {
                MessageBoxText = "Bitte geben Sie Ihre Kundennummer ein.";
                ShowMessageBox = true;
                return;
            }

            if (_identnr == "")
            {
                MessageBoxText = "Bitte geben Sie Ihre Identnummer ein.";
                ShowMessageBox = true;
                return;
            }

            var monteurChanged = false;
            var vorherigeMonteurIdentNr = Personal.AktuelleMonteurIdentNr;

            // If parsing fails, identnr stays 0, so input like "abc" falls through to the
            // invalid-ident message below. monteurChanged is only recorded here and is applied
            // further down.
            if (int.TryParse(_identnr, out int identnr))
            {
                if (Personal.AktuelleMonteurIdentNr != identnr)
                {
                    monteurChanged = true;
                }
            }

            if (identnr <= 0)
            {
                MessageBoxText = "Bitte geben Sie eine gültige Identnummer ein.";
                ShowMessageBox = true;
                return;
            }

            if (password == "")
            {
                MessageBoxText = "Bitte geben Sie Ihr Passwort ein.";
                ShowMessageBox = true;
                return;
            }

            // Autofill data is committed only after all four input checks have passed.
            DependencyService.Get<LoginAutofill.ICrossAutofillManager>().Commit();

            // A device id is created only once: a new GUID plus the device name, both written in a
            // single Schreiben call.
            if (Einstellung.Lesen(Einstellung.Keys.Geraetnr) == "")
            {
                var dictionary = new System.Collections.Generic.Dictionary<Einstellung.Keys.Key, string>();
                var guidString = Guid.NewGuid().ToString();
                dictionary.Add(Einstellung.Keys.Geraetnr, guidString);

                try
                {
                    dictionary.Add(Einstellung.Keys.Geraetname, Xamarin.Essentials.DeviceInfo.Name);
                }
                catch
                {
                    // If reading the device name throws, the name falls back to text containing
                    // the GUID.
                    dictionary.Add(Einstellung.Keys.Geraetname, $"Unbekannt (GUID {guidString})");
                }

                Einstellung.Schreiben(dictionary);
            }

            // die Anmeldung legt die Zeiterfassung für diesen Monteur an; schlägt sie fehl, gilt wieder der vorherige (sofern es einen gab)
            if (monteurChanged)
            {
                Personal.AktuelleMonteurIdentNr = identnr;
            }

            // The password leaves this view model only as an MD5 hash produced by HttpHandler.
            var parameters = new LoginModel.LoginParameters
            {
                Kdnr = _kdnr,
                Identnr = _identnr,
                Password = HttpHandler.GetMd5AsciiHash(password)
            };

            // The callback reads the values back from Einstellung at call time rather than using
            // the entered fields, and mirrors them into platform preferences under fixed keys. For
            // a new technician, it resets the current objective and the last project label id
            // before module selection opens.
            if (await UpdateModel(parameters, new Func<Task<bool>>(async () =>
            {
                var preferences = DependencyService.Get<IPreferences>();
                preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Kdnr), "Kdnr");
                preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Mandant), "Mandant");
                preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Authkey), "AuthKey");
                preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.AnfrageDomain), "RequestApi");
                preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.AnfragePort), "Port");
                preferences.SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Paket), "Paket");

                if (monteurChanged)
                {
                    Models.StampStatus.Current?.SetCurrentObjective(null);
                    Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, "0");
                }

                await ModulePage.PushAsync(new ModuleSelectionPage((Model as LoginModel).PageTitle, true), true);

                return true;
            })))
            {
                // Clearing the password after success means it is not kept in the view model.
                Password = "";
            }
            else if (monteurChanged && vorherigeMonteurIdentNr > 0)
            {
                Personal.AktuelleMonteurIdentNr = vorherigeMonteurIdentNr;
            }
        }
    }
}
