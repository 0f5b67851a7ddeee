/*
 * View model for the add-address page: two picker commands fill Country and State and raise change
 * notifications for bound views, while the other fields are bound directly on Adresse.
 * ConfirmCommand validates the whole model with AddAddressValidation, shows every error in one
 * popup when it is invalid, and otherwise hands the address to CreateAddressDelegate before
 * popping pages.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using System.Linq;

namespace PrisaRo.Modules.AddAddress
{
    public class AddAddressViewModel : ModulePageViewModel
    {
        string _Country;
        public string Country
        {
            get { return _Country; }
            set
            {
                _Country = value;
                NotifyPropertyChanged(nameof(Country));
            }
        }
        string _State;
        public string State
        {
            get { return _State; }
            set
            {
                _State = value;
                NotifyPropertyChanged(nameof(State));
            }
        }

        /// <summary>
        /// Starts as an empty address from the constructor and is passed as the same object to the
        /// delegate on confirm.
        /// </summary>
        public Adresse Adresse { get; set; }

        public AddAddressViewModel(string previousPageTitle, ICreateAddressDelegate createAddressDelegate)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Add Address";
            CreateAddressDelegate = createAddressDelegate;
            Adresse = new Adresse();
        }

        public ICreateAddressDelegate CreateAddressDelegate { get; set; }

        #region Commands

        /// <summary>
        /// Each read of this property creates a new Command instance.
        /// </summary>
        public ICommand ShowCountriesPickerCommand { get {
                return new Command(() =>
                {
                    var list = new List<string> { "Germany", "Swis", "Austria" };

                    PickerPage.Show(list, Country, (result) =>
                    {
                        // The cast to string matches the string list given to the picker.
                        Country = (string)result;
                    }, null, "Select country");
                });
            }
        }
        public ICommand ShowStatePickerCommand { get {
                return new Command(() =>
                {
                    var list = new List<string> { "State 1", "State 2", "State 3" };

                    PickerPage.Show(list, State, (result) =>
                    {
                        State = (string)result;
                    }, null, "Select state");
                });
            }
        }

        public ICommand ConfirmCommand { get {
                return new Command(async () =>
                {
                    var validationResult = await new AddAddressValidation().ValidateAsync(this);

                    if (!validationResult.IsValid)
                    {
                        // Joins the messages with a newline after each one, e.g. two failures "A"
                        // and "B" give "A\nB\n".
                        var ts = validationResult.Errors.Aggregate(string.Empty, (x, z) =>
                        {
                            x += z.ErrorMessage + "\n";
                            return x;
                        });

                        Popup.Show(ts);
                        return;
                    }

                    // Called without a null check, so a delegate must have been passed to the
                    // constructor before confirming.
                    CreateAddressDelegate.CreateAddress(Adresse);

                    // Runs only after the delegate has received the address, so the address is
                    // handed over before the pages are popped.
                    await ModulePage.PopAsync(true, 2, false, false);
                });
            }
        }
        #endregion
    }
}
