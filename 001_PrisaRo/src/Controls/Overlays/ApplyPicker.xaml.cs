/*
 * A fading overlay picker that lists the items of ItemsSource as StyledObject wrappers, highlights
 * one pending choice in bold and commits it to SelectedItem only through UebernehmenCommand.
 * Changes to ItemsSource, SelectedItem and FilterText all pass through OnPropertyChanged, which
 * rebuilds StyledObjects and reapplies the highlight. The highlight moves by swapping whole list
 * entries for new wrappers. Show drives the fade in and out, and hiding re-highlights SelectedItem
 * when it is not null, so an uncommitted choice gives way to the committed one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ApplyPicker : ContentView
    {
        /// <summary>
        /// Pending choice that the user has highlighted. It stays apart from SelectedItem until
        /// UebernehmenCommand copies it across.
        /// </summary>
        object SelectedObject {get; set;}
        
        public ICommand SelectStyledObjectCommand { get; protected set; }

        public ApplyPicker()
        {
            InitializeComponent();
            StyledObjects = new ObservableCollection<StyledObject>();
            // Starts hidden and fully transparent so that the first Show fades from 0 to 1.
            this.Opacity = 0;
            this.IsVisible = false;
            // Runs for a tapped row and receives that row's StyledObject as its parameter.
            SelectStyledObjectCommand = new Command(SelectStyledObject);
        }

        private void SelectSelectedItem()
        {
            if (SelectedItem == null)
            {
                return;
            }
            
            SelectObject(SelectedItem);
        }

        private void SelectSelectedObject()
        {
            if (SelectedObject == null)
            {
                return;
            }

            SelectObject(SelectedObject);
        }

        private void SelectStyledObject(object obj)
        {
            // The parameter must be a StyledObject; selection is keyed by the wrapped Object, not
            // by the wrapper.
            var styledObject = (StyledObject)obj;
            SelectObject(styledObject.Object);
        }

        private void SelectObject(object obj)
        {
            
            // Restores the previous choice to default styling. After filtering it may not be in
            // the list, and then the position is -1 and nothing is restored.
            if (SelectedObject != null)
            {
                var previousPosition = GetObjectPosition(SelectedObject);
                if (previousPosition >= 0)
                {
                    Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
                    // The entry is replaced rather than mutated because StyledObject raises no
                    // property-change events. Replacing an element makes the ObservableCollection
                    // raise a Replace notification, so the row redraws.
                    StyledObjects[previousPosition] = new StyledObject()
                    {
                        Color = (Color)color,
                        Object = StyledObjects[previousPosition].Object,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15,
                    };
                }
            }
            
            // Stored even when obj is not in the current list, so a filtered-out choice is
            // highlighted again once the filter shows it.
            SelectedObject = obj;

            var position = GetObjectPosition(obj);
            if (position >= 0)
            {
                Application.Current.Resources.TryGetValue("SelectedItemColor", out var color);
                StyledObjects[position] = new StyledObject()
                {
                    Color = (Color)color,
                    Object = StyledObjects[position].Object,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 15,
                };
            }
        }

        /// <summary>
        /// Compares wrapped objects by reference with ==, not Equals, and returns the first match.
        /// For example, in [a, b, c] the object b gives 1, and an absent object gives -1.
        /// </summary>
        private int GetObjectPosition(object obj)
        {
            var position = 0;
            foreach (var styledObject in StyledObjects)
            {
                if (styledObject.Object == obj)
                {
                    return position;
                }

                position++;
            }

            return -1;
        }
        
        public class StyledObject
        {
            public object Object { get; set; }
            public Color Color { get; set; }
            public Color BackgroundColor { get; set; }
            public FontAttributes FontAttributes { get; set; }
            public double FontSize { get; set; }


            /// <summary>
            /// Display text is that of the wrapped object.
            /// </summary>
            public override string ToString()
            {
                return Object.ToString();
            }
        }
        
        #region BindableProperties
        
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(
                "ItemsSource",
                typeof(IEnumerable),
                typeof(ApplyPicker),
                default(IEnumerable),
                BindingMode.OneWay);
        
        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
        
        /// <summary>
        /// TwoWay so that a commit from UebernehmenCommand is written back to the bound source.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(
                "SelectedItem",
                typeof(object),
                typeof(ApplyPicker),
                default(object),
                BindingMode.TwoWay);
        
        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// TwoWay because the picker closes itself by setting Show to false, and the source must
        /// see that.
        /// </summary>
        public static readonly BindableProperty ShowProperty =
            BindableProperty.Create(
                "Show",
                typeof(bool),
                typeof(ApplyPicker),
                false,
                BindingMode.TwoWay,
                propertyChanged: HandleShowChanged);

        public bool Show
        {
            get => (bool)GetValue(ShowProperty);
            set => SetValue(ShowProperty, value);
        }

        public static readonly BindableProperty StyledObjectsProperty =
            BindableProperty.Create(
                "StyledObjects",
                typeof(ObservableCollection<StyledObject>),
                typeof(ApplyPicker),
                default(ObservableCollection<StyledObject>),
                BindingMode.OneWay);

        public ObservableCollection<StyledObject> StyledObjects
        {
            get => (ObservableCollection<StyledObject>)GetValue(StyledObjectsProperty);
            set => SetValue(StyledObjectsProperty, value);
        }

        public static readonly BindableProperty FilterTextProperty =
            BindableProperty.Create(
                "FilterText",
                typeof(string),
                typeof(ApplyPicker),
                default(string),
                BindingMode.OneWay);
        
        public string FilterText
        {
            get => (string)GetValue(FilterTextProperty);
            set => SetValue(FilterTextProperty, value);
        }
        
        #endregion
        
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // A new ItemsSource rebuilds the full list with default styling and ignores any
            // current FilterText.
            if (propertyName == ItemsSourceProperty.PropertyName)
            {
                // A null source leaves an empty list; SelectedObject is kept.
                if (ItemsSource == null)
                {
                    StyledObjects = new ObservableCollection<StyledObject>();
                    return;
                }

                var items = new List<StyledObject>();

                Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
                
                foreach (var item in ItemsSource)
                {
                    items.Add(new StyledObject()
                    {
                        Object = item,
                        Color = (Color)color,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    });
                }

                // A fresh collection replaces the old one, so every wrapper starts unstyled and
                // SelectSelectedItem then bolds the committed item.
                StyledObjects = new ObservableCollection<StyledObject>(items);
                SelectSelectedItem();
            }

            if (propertyName == SelectedItemProperty.PropertyName)
            {
                SelectSelectedItem();
            }

            if (propertyName == FilterTextProperty.PropertyName)
            {
                // Reapplies the pending SelectedObject, not SelectedItem, so an uncommitted choice
                // survives typing in the filter.
                FilterStyledObjects(FilterText);
                SelectSelectedObject();
            }
        }

        private void FilterStyledObjects(string filterText)
        {
            var items = new List<StyledObject>();

            Application.Current.Resources.TryGetValue("TextColorDefault", out var color);

            if (ItemsSource == null)
            {
                StyledObjects = new ObservableCollection<StyledObject>(items);
                return;
            }

            foreach (var item in ItemsSource)
            {
                // Case-sensitive substring match, with a null filter treated as empty so that all
                // items pass. For example, "Ber" keeps "Berlin" but drops "berlin".
                if (item.ToString().Contains(filterText ?? string.Empty))
                {
                    items.Add(new StyledObject()
                    {
                        Object = item,
                        Color = (Color)color,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    });   
                }
            }
                
            StyledObjects = new ObservableCollection<StyledObject>(items);
        }
        
        /// <summary>
        /// async void handler for Show changes. Opening makes the view visible before the 500 ms
        /// fade so the animation can be seen, and it accepts input only after the fade ends.
        /// </summary>
        static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var pickerDialog = (ApplyPicker)bindable;
            if (pickerDialog.Show)
            {
                pickerDialog.IsVisible = true;
                await pickerDialog.FadeTo(1, 500);
                pickerDialog.InputTransparent = false;
            }
            else
            {
                // Resets the highlight to the committed SelectedItem before fading out, discarding
                // an unconfirmed choice unless SelectedItem is null.
                pickerDialog.SelectSelectedItem();
                await pickerDialog.FadeTo(0, 500);
                // If Show turned true again during the 500 ms fade-out, the reopening has already
                // started, so the view must not be hidden or made input-transparent.
                if (pickerDialog.Show)
                    return;
                pickerDialog.InputTransparent = true;
                pickerDialog.IsVisible = false;
            }
        }
        
        /// <summary>
        /// Cancel only closes; the pending choice is reverted by the hide path.
        /// </summary>
        public ICommand AbbrechenCommand => new Command(() =>
        {
            Show = false;
        });

        public ICommand UebernehmenCommand => new Command(() =>
        {
            // Commits the pending choice to the TwoWay SelectedItem before closing.
            SelectedItem = SelectedObject;
            Show = false;
        });

        /// <summary>
        /// A tap outside the dialog closes it the same way as cancel.
        /// </summary>
        private void OnTapped(object sender, EventArgs e)
        {
            Show = false;
        }

        private void FrameOnTapped(object sender, EventArgs e)
        {
        }
    }
}
