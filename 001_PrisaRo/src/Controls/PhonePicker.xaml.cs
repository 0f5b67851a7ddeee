/*
 * A contact overlay lists phone categories and dials a number that the bound command receives,
 * after cleaning it. Setting Show runs HandleShowChanged, which fades the view in or out over 500
 * ms and switches its visibility and input transparency. Both Cancel and ItemOnTapped close the
 * overlay by setting Show to false. Because Show binds two-way, that closing also reaches the
 * bound source.
 */
using PrisaRo.Models;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhonePicker : ContentView
    {

        public List<PhoneCategory> PhoneCategories
        {
            get { return (List<PhoneCategory>)GetValue(PhoneCategoriesProperty); }
            set { SetValue(PhoneCategoriesProperty, value); }
        }

        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }

        public bool IsLine1Visible { get; set; }
        public bool IsLine2Visible { get; set; }
        public ICommand CancelCommand { get; set; }

        public PhonePicker()
        {
            InitializeComponent();
            // The inner view starts hidden, and nothing in this class turns it back on.
            phonePickerView.IsVisible = false;
            CancelCommand = new Command(Cancel);
            CancelButton.Command = CancelCommand;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // The loop below overwrites both flags on each pass, so after it they describe only
            // the last category in the list. An empty list leaves both flags unchanged.
            if (propertyName == PhoneCategoriesProperty.PropertyName)
            {
                if (this.PhoneCategories == null) return;
                if (this.PhoneCategories.Count > 0)
                {
                    foreach (var phoneCategory in this.PhoneCategories)
                    {
                        IsLine1Visible = phoneCategory.Tel1 != "" && (phoneCategory.Tel2 != "" || phoneCategory.Tel3 != "");
                        IsLine2Visible = phoneCategory.Tel2 != "" && phoneCategory.Tel3 != "";
                    }
                }
            }
        }

        public ICommand CallTel
        {
            get
            {
                // Each read of this property builds a new command.
                return new Command<string>(async (string tel) =>
                {
                    // Any text from the first letter onward is dropped. For example, "+40 (21)
                    // 123-45 ext 9" becomes "+40 (21) 123-45 ".
                    Match match = Regex.Match(tel, "[a-zA-z]");
                    if (match.Success)
                    {
                        // DESCRIPTION FOUND 
                        tel = tel.Substring(0, match.Index);
                    }

                    string FirstChar = "";
                    // A plus sign counts only as the very first character. It is saved because the
                    // next step removes every non-digit. The example above ends as "+402112345".
                    if (tel.IndexOf('+') == 0)
                        FirstChar = "+";
                    tel = Regex.Replace(tel, @"[^0-9]", "");
                    tel = FirstChar + tel;

                    var callUrl = "tel:" + tel;
                    // Dialing is attempted only if the platform reports that it can open tel:
                    // links. Otherwise nothing happens.
                    if (await Launcher.CanOpenAsync(callUrl))
                    {
                        await Launcher.TryOpenAsync(callUrl);
                    }
                });
            }
        }

        #region Properties - Bindable
        public static readonly BindableProperty PhoneCategoriesProperty =
          BindableProperty.Create(
            "PhoneCategories",
            typeof(List<PhoneCategory>),
            typeof(PhonePicker),
            null,
            BindingMode.OneWay);

        public static readonly BindableProperty ShowProperty =
          BindableProperty.Create(
            "Show",
            typeof(bool),
            typeof(PhonePicker),
            false,
            BindingMode.TwoWay,
            propertyChanged: HandleShowChanged);
        #endregion

        #region Methods - BindingProperties
        /// <summary>
        /// This is called when our "Show" property is changed.
        /// This is a static method and the first parameter is the instance of our view extension add-in.
        /// </summary>
        private static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var pickerDialog = (PhonePicker)bindable;
            // The new value is read from the instance rather than from newValue.
            if (pickerDialog.Show)
            {
                pickerDialog.IsVisible = true;
                await pickerDialog.FadeTo(1, 500);
                // Prevent our tap gesture from working when we're showing
                pickerDialog.InputTransparent = false;
            }
            else
            {
                await pickerDialog.FadeTo(0, 500);
                // Show may have been set to true again during the 500 ms fade-out. In that case
                // the view stays visible and keeps receiving input.
                if (pickerDialog.Show)
                    return;
                // Allow our tap gesture to work again
                pickerDialog.InputTransparent = true;
                pickerDialog.IsVisible = false;
            }

        }
        #endregion

        private void Cancel()
        {
            Show = false;
        }

        private void ItemOnTapped(object sender, EventArgs e)
        {
            Console.WriteLine("Item tapped with sender = " + sender + ", e = " + e);
            // Closing here also writes false back through the two-way binding.
            Show = false;
        }
    }
}
