/*
 * A filterable list control that wraps each item of a bound source in a StyledObject carrying text
 * color, font weight and size, and highlights the selected item. Changes to ItemsSource,
 * FilterText or SelectedObject all go through OnPropertyChanged, which rebuilds StyledObjects from
 * the source, keeping items whose ToString contains the filter case-insensitively, and then
 * reapplies the selection. SelectObject returns the previous selection to default styling and
 * bolds the new one. Colors are read from the application resources "TextColorDefault" and
 * "SelectedItemColor".
 */
using PrisaRo.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectableList : ContentView
    {
        public SelectableList()
        {
            InitializeComponent();
            // Starts with an empty collection so that ScrollTo and GetObjectPosition can enumerate
            // it before any ItemsSource is bound.
            StyledObjects = new ObservableCollection<StyledObject>();
        }
        public object SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }
        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
        public string FilterText
        {
            get => (string)GetValue(FilterTextProperty);
            set => SetValue(FilterTextProperty, value);
        }
        public bool IsFilterVisible
        {
            get => (bool)GetValue(IsFilterVisibleProperty);
            set => SetValue(IsFilterVisibleProperty, value);
        }
        public ObservableCollection<StyledObject> StyledObjects
        {
            get => (ObservableCollection<StyledObject>)GetValue(StyledObjectsProperty);
            set => SetValue(StyledObjectsProperty, value);
        }
        public void ScrollTo(int index)
        {
            // The index refers to the filtered StyledObjects, not to ItemsSource; with source [a,
            // b, c] and a filter matching only c, the list holds one entry and ScrollTo(2) is out
            // of range.
            Listview.ScrollTo(StyledObjects[index], ScrollToPosition.MakeVisible, false);
        }
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SelectableList));
        public static readonly BindableProperty StyledObjectsProperty =
            BindableProperty.Create(nameof(StyledObjects), typeof(ObservableCollection<StyledObject>), typeof(SelectableList));
        public static readonly BindableProperty FilterTextProperty =
            BindableProperty.Create(nameof(FilterText), typeof(string), typeof(SelectableList));
        public static readonly BindableProperty SelectedObjectProperty =
            BindableProperty.Create(nameof(SelectedObject), typeof(object), typeof(SelectableList), null, BindingMode.TwoWay);
        public static readonly BindableProperty IsFilterVisibleProperty =
            BindableProperty.Create(nameof(IsFilterVisible), typeof(bool), typeof(SelectableList), true, BindingMode.TwoWay);
        public ICommand SelectStyledObjectCommand
        {
            // A new Command instance is built on every read of this property.
            get => new Command(obj =>
            {
                // The command parameter must be a StyledObject; the cast throws for any other
                // type.
                StyledObject item = (StyledObject)obj;
                SelectObject(item.Object);
            });
        }
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ItemsSourceProperty.PropertyName)
            {
                if (ItemsSource == null)
                {
                    // A null source empties the list and returns before any selection styling is
                    // applied.
                    StyledObjects = new ObservableCollection<StyledObject>();
                    return;
                }
                List<StyledObject> items = new List<StyledObject>();
                Application.Current.Resources.TryGetValue("TextColorDefault", out object textColorDefault);
                // Both sides are lowercased, so a FilterText of "ab" keeps an item whose text is
                // "Cabin"; a null FilterText keeps every item.
                foreach (object obj in ItemsSource.Cast<object>().Where(o => FilterText == null || o.ToString().ToLower().Contains(FilterText.ToLower())))
                    items.Add(new StyledObject()
                    {
                        Object = obj,
                        Color = (Color)textColorDefault,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    });
                StyledObjects = new ObservableCollection<StyledObject>(items);
                // The rebuilt entries all have default styling, so the current selection has to be
                // restyled to stay highlighted.
                SelectObject(SelectedObject);
            }
            else if (propertyName == FilterTextProperty.PropertyName || propertyName == SelectedObjectProperty.PropertyName)
            {
                // Rebuilds from the full source rather than filtering the existing StyledObjects,
                // so clearing or widening the filter brings back items that were hidden.
                UpdateStyledObjects();
                SelectObject(SelectedObject);
            }
        }
        private void UpdateStyledObjects()
        {
            if (ItemsSource == null)
            {
                StyledObjects = new ObservableCollection<StyledObject>();
                return;
            }
            List<StyledObject> items = new List<StyledObject>();
            Application.Current.Resources.TryGetValue("TextColorDefault", out object textColorDefault);
            foreach (object obj in ItemsSource)
                if (FilterText == null || obj.ToString().ToLower().Contains(FilterText.ToLower()))
                    items.Add(new StyledObject()
                    {
                        Object = obj,
                        Color = (Color)textColorDefault,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    });
            StyledObjects = new ObservableCollection<StyledObject>(items);
        }
        private void SelectObject(object obj)
        {
            if (SelectedObject != null)
            {
                // A previous selection that the filter has removed gives -1 and is skipped.
                int position = GetObjectPosition(SelectedObject);
                if (position >= 0)
                {
                    Application.Current.Resources.TryGetValue("TextColorDefault", out object textColorDefault);
                    // The entry is replaced instead of modified in place, so the
                    // ObservableCollection raises a change notification that the ListView can see.
                    StyledObjects[position] = new StyledObject()
                    {
                        Color = (Color)textColorDefault,
                        Object = StyledObjects[position].Object,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    };
                }
            }
            // A changed value re-enters OnPropertyChanged, which rebuilds StyledObjects before the
            // highlighting below is applied to the new collection.
            SelectedObject = obj;
            if (SelectedObject != null)
            {
                int position = GetObjectPosition(obj);
                if (position >= 0)
                {
                    // Bold text together with the selected color is what marks the current item.
                    Application.Current.Resources.TryGetValue("SelectedItemColor", out object selectedItemColor);
                    StyledObjects[position] = new StyledObject()
                    {
                        Color = (Color)selectedItemColor,
                        Object = StyledObjects[position].Object,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 15
                    };
                }
            }
        }
        private int GetObjectPosition(object obj)
        {
            int position = 0;
            foreach (StyledObject styleObj in StyledObjects)
            {
                // Uses reference equality on object, so an equal but distinct instance is not
                // found; the first matching entry wins.
                if (styleObj.Object == obj)
                    return position;
                else
                    position++;
            }
            // -1 means the object is not in the filtered list, and callers then skip styling it.
            return -1;
        }
    }
}
