/*
 * A modal-style picker overlay whose visibility is driven by the bindable Show flag: changing Show
 * fades the view in or out and toggles whether it receives touches. Choosing an item goes through
 * SelectItemCommand, which hands the item to ItemSelectCommand when that command accepts it, or
 * otherwise stores it in SelectedItem and closes the overlay.
 */
using System;
using System.Collections;
using System.Windows.Input;
using PrisaRo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
 
namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Picker : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable), typeof(Picker), null, BindingMode.OneWay);

        /// <summary>
        /// Two-way, so a selection made inside the picker is written back to the bound source.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem),
            typeof(object), typeof(Picker), null, BindingMode.TwoWay);

        /// <summary>
        /// Two-way, so closing from inside the control (tap-away or selection) updates the bound
        /// source too.
        /// </summary>
        public static readonly BindableProperty ShowProperty = BindableProperty.Create(nameof(Show), typeof(bool),
                typeof(Picker), false, BindingMode.TwoWay,
                propertyChanged: HandleShowChanged);

        public static readonly BindableProperty ItemSelectCommandProperty =
            BindableProperty.Create(nameof(ItemSelectCommand), typeof(ICommand), typeof(Picker), null,
                BindingMode.OneWay);

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ICommand ItemSelectCommand
        {
            get => (ICommand)GetValue(ItemSelectCommandProperty);
            set => SetValue(ItemSelectCommandProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public bool Show
        {
            get => (bool)GetValue(ShowProperty);
            set => SetValue(ShowProperty, value);
        }

        public ICommand SelectItemCommand { get; protected set; }

        public Picker()
        {
            InitializeComponent();
            // Show defaults to false and the change callback does not run for the default, so the
            // view must be hidden here.
            this.IsVisible = false;

            SelectItemCommand = new Command(SelectItem);
        }

        private void SelectItem(object newSelectedItem)
        {
            // When the external command accepts the item, it takes over completely: SelectedItem
            // is not set and the picker stays open.
            if (ItemSelectCommand != null && ItemSelectCommand.CanExecute(newSelectedItem))
            {
                ItemSelectCommand.Execute(newSelectedItem);
            }
            else
            {
                SelectedItem = newSelectedItem;
                Show = false;
            }
        }

        /// <summary>
        /// Each fade lasts 500 ms.
        /// </summary>
        private static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var pickerDialog = (Picker)bindable;
            if (pickerDialog.Show == true)
            {
                pickerDialog.IsVisible = true;
                await pickerDialog.FadeTo(1, 500);
                // Touches are re-enabled only after the fade-in finishes.
                pickerDialog.InputTransparent = false;
            }
            else
            {
                await pickerDialog.FadeTo(0, 500);
                // If Show became true again during the fade-out, stop here so the reopened picker
                // is not hidden.
                if (pickerDialog.Show)
                    return;
                pickerDialog.InputTransparent = true;
                pickerDialog.IsVisible = false;
            }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }
        /// <summary>
        /// Clearing Show starts the fade-out through HandleShowChanged.
        /// </summary>
        private void OnTapped(object sender, EventArgs e)
        {
            Show = false;
        }

        private void FrameOnTapped(object sender, EventArgs e)
        {
        }

        private void ItemOnTapped(object sender, EventArgs e)
        {
            Console.WriteLine("Item tapped with sender = " + sender + ", e = " + e);
            Show = false;
        }
    }
}
