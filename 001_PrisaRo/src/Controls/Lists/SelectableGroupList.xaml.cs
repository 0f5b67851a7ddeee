/*
 * Shows grouped objects as a filterable list and highlights one selected object. Whenever
 * ItemsSource, FilterText or SelectedObject changes, the view rebuilds GroupedStyledObjects from
 * ItemsSource and points GroupedView at the new collection. Each item that passes the filter is
 * wrapped in a StyledObject with default styling. SelectObject then gives the previously selected
 * entry the unselected look and gives the new selection the selected color and bold text, finding
 * each entry through GetObjectPosition. Taps arrive through SelectStyledObjectCommand, which
 * unwraps the StyledObject and passes its inner object to SelectObject.
 */
using PrisaRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectableGroupList : ContentView {
        /// <summary>
        /// Rebuilt from scratch on each relevant property change, so a reference to an older
        /// instance no longer reflects what GroupedView shows.
        /// </summary>
        public ItemObservableCollection<ObjectGroup> GroupedStyledObjects { get; set; }
        public IEnumerable<ObjectGroup> ItemsSource
        {
            get => (IEnumerable<ObjectGroup>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IEnumerable<ObjectGroup>),
            typeof(SelectableGroupList));

        public object SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }
        
        /// <summary>
        /// Two-way, so a selection made by tapping is written back to the bound source.
        /// </summary>
        public static readonly BindableProperty SelectedObjectProperty = BindableProperty.Create(
            nameof(SelectedObject),
            typeof(object),
            typeof(SelectableGroupList),
            null, BindingMode.TwoWay);

        public string FilterText
        {
            get => (string)GetValue(FilterTextProperty);
            set => SetValue(FilterTextProperty, value);
        }

        /// <summary>
        /// Null keeps every item. Any other value keeps items whose ToString contains it, ignoring
        /// case, so an empty string also keeps every item.
        /// </summary>
        public static readonly BindableProperty FilterTextProperty = BindableProperty.Create(
            nameof(FilterText),
            typeof(string),
            typeof(SelectableGroupList),
            null, BindingMode.TwoWay);

        public SelectableGroupList() {
            InitializeComponent();
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Rebuilding must come first, because SelectObject looks up positions in
            // GroupedStyledObjects, which has to match the current items and filter.
            if(propertyName == ItemsSourceProperty.PropertyName ||
                propertyName == FilterTextProperty.PropertyName ||
                propertyName == SelectedObjectProperty.PropertyName) {
                UpdateStyledObjects();
                SelectObject(SelectedObject);
            }
        }

        private void UpdateStyledObjects() {
            GroupedStyledObjects = new ItemObservableCollection<ObjectGroup>();
            // A null or empty source still gets an empty collection assigned to GroupedView, which
            // clears any earlier rows.
            if (ItemsSource == null || ItemsSource.Count() == 0) {
                GroupedView.ItemsSource = GroupedStyledObjects;
                return;
            }
            object defaultTextColor;
            // Expects a Color under this key, because the value is unboxed to Color for every kept
            // item.
            Xamarin.Forms.Application.Current.Resources.TryGetValue("TextColorDefault", out defaultTextColor);
            foreach(var group in ItemsSource) {
                ObjectGroup filteredGroup = new ObjectGroup(group.Title, group.ShortName);
                foreach(var item in group) {
                    if (FilterText == null ||item.ToString().ToLower().Contains(FilterText.ToLower())) {
                        filteredGroup.Add(new StyledObject {
                            Object = item,
                            Color = (Color)defaultTextColor,
                            FontAttributes = FontAttributes.None,
                            FontSize = 15
                        });
                    }
                }
                // Groups are added even when the filter leaves them empty, so the groups keep the
                // same count and order as ItemsSource.
                GroupedStyledObjects.Add(filteredGroup);
            }
            GroupedView.ItemsSource = GroupedStyledObjects;
        }

        private void SelectObject(object obj) {
            object defaultBackgroundColor;
            Xamarin.Forms.Application.Current.Resources.TryGetValue(
                "DefaultBackgroundColor",
                out defaultBackgroundColor);
            object backgroundColorFrame;
            Xamarin.Forms.Application.Current.Resources.TryGetValue(
                "BackgroundColorFrame",
                out backgroundColorFrame);
            // Resets the entry of the selection still held before obj is stored, giving it the
            // unselected text color on the frame background.
            if(SelectedObject != null ) {
                var (groupIndex, objectIndex) = GetObjectPosition(SelectedObject);
                if (groupIndex >= 0 && objectIndex >= 0) {
                    object defaultColor;
                    Xamarin.Forms.Application.Current.Resources.TryGetValue(
                        "TextColorDefault",
                        out defaultColor);
                    object selectedObj = ((StyledObject)GroupedStyledObjects[groupIndex][objectIndex]).Object;
                    // Replaced with a new StyledObject that wraps the same object, rather than
                    // edited in place.
                    GroupedStyledObjects[groupIndex][objectIndex] = new StyledObject {
                        Color = (Color)defaultColor,
                        BackgroundColor = (Color)backgroundColorFrame,
                        Object = selectedObj,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    };
                }
            }
            // Assigning a different value raises OnPropertyChanged, which rebuilds the list and
            // reapplies the selection before the lines below run again on the new collection.
            SelectedObject = obj;
            if(SelectedObject != null) {
                var (groupIndex, objectIndex) = GetObjectPosition(SelectedObject);
                // An object filtered out of the list has no position, so it stays selected but
                // nothing is highlighted.
                if(groupIndex >= 0 && objectIndex >= 0) {
                    object selectedColor;
                    Xamarin.Forms.Application.Current.Resources.TryGetValue(
                        "SelectedItemColor",
                        out selectedColor);
                    GroupedStyledObjects[groupIndex][objectIndex] = new StyledObject {
                        Color = (Color)selectedColor,
                        BackgroundColor = (Color)defaultBackgroundColor,
                        Object = obj,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 15,
                    };
                }
            }
        }

        /// <summary>
        /// Matches by reference and returns the first hit, scanning groups and then items. With
        /// groups [[a, b], [c]], c gives (1, 0), and an absent object gives (-1, -1).
        /// </summary>
        private (int, int) GetObjectPosition(object obj) {
            int groupIndex = 0;
            foreach(ObjectGroup group in GroupedStyledObjects) {
                int objectIndex = 0;
                foreach(var item in group) {
                    if(((StyledObject)item).Object == obj) {
                        return (groupIndex, objectIndex);
                    }
                    objectIndex++;
                }
                groupIndex++;
            }
            return (-1, -1);
        }

        public ICommand SelectStyledObjectCommand {
            // A new Command is built on each read, and its parameter must be a StyledObject from
            // the list.
            get => new Command(obj => {
                StyledObject styledObject = (StyledObject)obj;
                SelectObject(styledObject.Object);
            });
        }
    }
}
