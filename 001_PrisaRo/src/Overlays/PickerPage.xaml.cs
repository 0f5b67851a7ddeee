/*
 * Shows a modal popup where the user picks one item from a list, optionally narrowed by a filter
 * text. Each static Show overload looks up the preselected item by a key, then pushes a new page
 * modally without animation. Setting ItemsSource or FilterText makes OnPropertyChanged rebuild
 * StyledObjects, which wraps each visible item with a color, font weight and size for display.
 * SelectObject then restyles rows so the current selection is bold in the selected color and every
 * other row uses the default color. Confirm and Cancel hand the selection or nothing to the
 * caller's callbacks.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Interfaces;
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Models;
using Stundenart = PrisaRo.Data.Stundenart;
using PrisaRo.Modules.Aufgaben.Liste;
using PrisaRo.Themes;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PickerPage : BasePopup
    {
        //###################### Properties ######################

        #region public properties

        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)GetValue(ItemsSourceProperty);
            }

            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        /// <summary>
        /// Changing this narrows StyledObjects to items whose ToString contains the text, ignoring
        /// case, while ItemsSource keeps the full list.
        /// </summary>
        public string FilterText
        {
            get
            {
                return (string)GetValue(FilterTextProperty);
            }
            set
            {
                SetValue(FilterTextProperty, value);
            }
        }

        /// <summary>
        /// Holds the rows actually displayed, one wrapper per visible item; it is replaced
        /// wholesale on every ItemsSource or FilterText change.
        /// </summary>
        public ObservableCollection<StyledObject> StyledObjects
        {
            get
            {
                return (ObservableCollection<StyledObject>)GetValue(StyledObjectsProperty);
            }
            set
            {
                SetValue(StyledObjectsProperty, value);
            }
        }

        public ICommand ConfirmCommand { get; set; }

        /// <summary>
        /// Receives SelectedObject when the user confirms, which can be null if nothing is selected
        /// or the selection was cleared.
        /// </summary>
        public Action<object> ConfirmAction { get; set; }

        public ICommand CancelCommand { get; set; }

        public Action CancelAction { get; set; }

        public object SelectedObject
        {
            get
            {
                return GetValue(SelectedObjectProperty);
            }
            set
            {
                // The clear-selection button is enabled only while something is selected; this
                // touches a XAML element, so it needs InitializeComponent to have run first. A
                // binding that writes SelectedObjectProperty through SetValue skips this line.
                abwaehlenButton.IsEnabled = value != null;
                SetValue(SelectedObjectProperty, value);
            }
        }

        public ICommand SelectStyledObjectCommand { get; protected set; }

        /// <summary>
        /// Set after InitializeComponent and not bindable, so it only affects the view if the XAML
        /// reads it after BindingContext is assigned.
        /// </summary>
        public bool IsAbwaehlenButtonVisible { get; set; }

        public bool IsFilternEnabled { get; set; }

        public string Text { get; set; }

        #endregion public properties

        #region bindable properties

        /// <summary>
        /// One-way so the page only reads the list; every new value triggers a full rebuild of
        /// StyledObjects in OnPropertyChanged.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            propertyName: "ItemsSource",
            returnType: typeof(IEnumerable),
            declaringType: typeof(PickerPage),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty StyledObjectsProperty = BindableProperty.Create(
            propertyName: "StyledObjects",
            returnType: typeof(ObservableCollection<StyledObject>),
            declaringType: typeof(PickerPage),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty FilterTextProperty = BindableProperty.Create(
            propertyName: "FilterText",
            returnType: typeof(string),
            declaringType: typeof(PickerPage),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Uses the default binding mode, unlike the other bindable properties here, which set
        /// OneWay explicitly.
        /// </summary>
        public static readonly BindableProperty SelectedObjectProperty = BindableProperty.Create(
            propertyName: "SelectedObject",
            returnType: typeof(object),
            declaringType: typeof(PickerPage),
            defaultValue: null);

        /// <summary>
        /// Runs for every property change on the page, so both branches check the name and ignore
        /// unrelated properties.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == ItemsSourceProperty.PropertyName)
            {
                // A null source yields an empty list, and the early return skips re-highlighting
                // because there are no rows to style.
                if (ItemsSource == null)
                {
                    StyledObjects = new ObservableCollection<StyledObject>();
                    return;
                }

                List<StyledObject> styledObjectList = new List<StyledObject>();

                // The default text color comes from application resources at rebuild time, so new
                // rows pick up whatever theme is active then.
                Application.Current.Resources.TryGetValue("TextColorDefault", out object textColorDefaultObj);
                foreach (object obj in ItemsSource)
                    styledObjectList.Add(new StyledObject
                    {
                        Object = obj,
                        Color = (Color)textColorDefaultObj,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    });

                StyledObjects = new ObservableCollection<StyledObject>(styledObjectList);
                // The rebuilt rows are all unstyled, so the existing selection must be highlighted
                // again; on the first assignment from the constructor SelectedObject is still null
                // and nothing is highlighted.
                SelectObject(SelectedObject);
            }

            if (propertyName == FilterTextProperty.PropertyName)
            {
                FilterStyledObjects(FilterText);
                // Filtering creates fresh rows, so the selection is restyled; if the selected item
                // was filtered out it stays selected but has no row to highlight.
                SelectObject(SelectedObject);
            }
        }

        /// <summary>
        /// Always filters from the full ItemsSource, not the current StyledObjects, so widening the
        /// filter brings back rows that were hidden before.
        /// </summary>
        private void FilterStyledObjects(string filterText)
        {
            List<StyledObject> filteredStyledObjectList = new List<StyledObject>();

            Application.Current.Resources.TryGetValue("TextColorDefault", out object textColorDefaultObj);
            foreach (object obj in ItemsSource)
            {
                // Case-insensitive substring match on the display text; an empty filter matches
                // everything, e.g. "pr" matches both "Projekt" and "PRIO".
                if (obj.ToString().ToLower().Contains(filterText.ToLower()))
                {
                    filteredStyledObjectList.Add(new StyledObject
                    {
                        Object = obj,
                        Color = (Color)textColorDefaultObj,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    });
                }
            }

            StyledObjects = new ObservableCollection<StyledObject>(filteredStyledObjectList);
        }

        #endregion bindable properties

        //###################### Constructors ######################

        #region constructors

        private PickerPage(IEnumerable<Object> itemSource,
                           object selectedObject,
                           Action<object> confirmAction = null,
                           Action cancelAction = null,
                           string title = "",
                           bool isAbwaehlenButtonVisible = false,
                           string text = "",
                           bool isFilternEnabled = true)
        {
            // Must run before any property is set, since the SelectedObject setter uses a control
            // created by InitializeComponent.
            Initialize();

            Title = title;
            Text = text;
            // Assigning the source builds the rows first, so the following SelectObject can find
            // and highlight the preselected item.
            ItemsSource = itemSource;
            SelectObject(selectedObject);
            ConfirmAction = confirmAction;
            CancelAction = cancelAction;
            IsAbwaehlenButtonVisible = isAbwaehlenButtonVisible;
            // The page is its own binding context, so the XAML binds directly to these properties
            // and commands.
            BindingContext = this;
            IsFilternEnabled = isFilternEnabled;
        }

        /// <summary>
        /// async void means the caller continues before the popup has been pushed and cannot
        /// observe failures; if no priority has the given number, FirstOrDefault yields null and
        /// nothing is preselected.
        /// </summary>
        public static async void Show(List<Prioritaet> prioritaetListe,
                                      int prioritaetNummer,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(prioritaetListe, prioritaetListe.FirstOrDefault(p => p.Nummer == prioritaetNummer), confirmAction, cancelAction, "Priorität wählen", false, "", true), false);
        }

        public static async void Show(IList<IPersonalOrTeam> personalOrTeamList,
                                      object selectedPersonalOrTeam,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      string title = "",
                                      bool isAbwaehlenButtonVisible = false)
        {
            // Here the caller passes the selected object itself rather than a key, so it is
            // highlighted only if it is the same instance as a list entry.
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(personalOrTeamList, selectedPersonalOrTeam, confirmAction, cancelAction, title, isAbwaehlenButtonVisible, "", true), false);
        }

        public static async void Show(IList<ILabelObject> labelObjectListe,
                                      int labelId,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      string title = "",
                                      bool isAbwaehlenButtonVisible = false)
        {
            // The preselection is the first entry whose LabelId equals labelId, so duplicate ids
            // resolve to the earliest one.
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(labelObjectListe, labelObjectListe.FirstOrDefault(p => p.LabelId == labelId), confirmAction, cancelAction, title, isAbwaehlenButtonVisible, "", true), false);
        }

        public static async void Show(List<Stundenart> stundenartListe,
                                      int stundenartLabelId,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      bool isAbwaehlenButtonVisible = false)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(stundenartListe, stundenartListe.FirstOrDefault(s => s.LabelId == stundenartLabelId), confirmAction, cancelAction, "Stundenart wählen", false, "", true), false);
        }

        public static async void Show(List<Zulage> zulagenListe,
                                      int zulagenLabelId,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      bool isAbwaehlenButtonVisible = false)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(zulagenListe, zulagenListe.FirstOrDefault(z => z.LabelId == zulagenLabelId), confirmAction, cancelAction, "Zulage wählen", isAbwaehlenButtonVisible, "", true), false);
        }

        public static async void Show(List<Katalog> katalogListe,
                                      int katalogId,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      bool isAbwaehlenButtonVisible = false)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(katalogListe, katalogListe.FirstOrDefault(k => k.Id == katalogId), confirmAction, cancelAction, "Katalog wählen", isAbwaehlenButtonVisible, "", true), false);
        }

        public static async void Show(List<DokumentArt> dokumentArten,
                                      DokumentTyp typ,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(dokumentArten, dokumentArten.FirstOrDefault(d => d.Typ == typ), confirmAction, cancelAction, "Dokumentart wählen", false, "", true), false);
        }

        public static async void Show(List<string> stringListe,
                                      string listitem,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      string title = "")
        {
            // Matching is by reference, so a string with equal text but a different instance from
            // the list entry is not highlighted.
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(stringListe, listitem, confirmAction, cancelAction, title, false, "", true), false);
        }

        public static async void Show(List<Personal> personalListe,
                                      int personalLabelId,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(personalListe, personalListe.FirstOrDefault(p => p.LabelId == personalLabelId), confirmAction, cancelAction, "Mitarbeiter wählen", false, "", true), false);
        }

        public static async void Show(List<Theme> themes,
                                      ThemeMode themeMode,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(themes, themes.FirstOrDefault(p => p.ThemeMode == themeMode), confirmAction, cancelAction, "Ansicht wählen", false, "", true), false);
        }

        public static async void Show(List<Projekt> projects,
                                      int labelId,
                                      string title,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(projects, projects.FirstOrDefault(p => p.LabelId == labelId), confirmAction, cancelAction, title, false, "", true), false);
        }

        public static async void Show(List<AufgabenSettings> aufgabenSettingsList,
                                      int apiId,
                                      Action<object> confirmAction = null,
                                      Action cancelAction = null,
                                      string title = "")
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new PickerPage(aufgabenSettingsList, aufgabenSettingsList.FirstOrDefault(s => s.ApiId == apiId), confirmAction, cancelAction, title, false, "", true), false);
        }

        /// <summary>
        /// Creates the commands and an empty row list so the XAML has non-null targets before
        /// ItemsSource is first set.
        /// </summary>
        private void Initialize()
        {
            InitializeComponent();

            ConfirmCommand = new Command(Confirm);
            CancelCommand = new Command(Cancel);
            StyledObjects = new ObservableCollection<StyledObject>();
            SelectStyledObjectCommand = new Command(SelectStyledObject);
        }

        #endregion constructors

        //###################### Events ######################

        #region events

        private async void Confirm()
        {
            // Passes the current selection to the confirm callback through the base class helper;
            // the result is read at confirm time, not when the page opened.
            await PopAndInvokeAction(ConfirmAction, SelectedObject);
        }

        private async void Cancel()
        {
            // The cancel callback takes no argument, so the selection made in the popup is
            // discarded.
            await PopAndInvokeAction(CancelAction);
        }

        /// <summary>
        /// Each read returns a new Command, which clears the selection, un-highlights its row and
        /// disables the clear button.
        /// </summary>
        public ICommand AbwaehlenCommand
        {
            get
            {
                return new Command(() =>
                {
                    SelectObject(null);
                });
            }
        }

        private void SelectStyledObject(object obj)
        {
            // Tapped rows arrive as their wrapper; any other parameter type is ignored and leaves
            // the selection unchanged.
            if (obj is StyledObject)
                SelectObject((obj as StyledObject).Object);
        }

        #endregion events

        //###################### Functions ######################

        #region functions

        private void SelectObject(object obj)
        {
            // The old selection's row is reset first, so at most one row shows the selected style.
            if (SelectedObject != null)
            {
                int selectedObjectPosition = GetObjectPosition(SelectedObject);
                if (selectedObjectPosition >= 0)
                {
                    Application.Current.Resources.TryGetValue("TextColorDefault", out object textColorDefaultObj);
                    // The row is replaced rather than edited, which makes ObservableCollection
                    // raise a replace notification so the list redraws that row.
                    StyledObjects[selectedObjectPosition] = new StyledObject
                    {
                        Color = (Color)textColorDefaultObj,
                        Object = StyledObjects[selectedObjectPosition].Object,
                        FontAttributes = FontAttributes.None,
                        FontSize = 15
                    };
                }
            }

            // Goes through the property setter, so the clear button's enabled state follows the
            // new value.
            SelectedObject = obj;

            if (SelectedObject != null)
            {
                int position = GetObjectPosition(obj);
                if (position >= 0)
                {
                    Application.Current.Resources.TryGetValue("SelectedItemColor", out object selectedItemColorObj);
                    // For example, with rows [A, B, C] and B previously selected, B's row is reset
                    // to default color and regular weight, then C's row is replaced with
                    // SelectedItemColor and bold.
                    StyledObjects[position] = new StyledObject
                    {
                        Color = (Color)selectedItemColorObj,
                        Object = StyledObjects[position].Object,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 15
                    };
                }
            }
        }

        /// <summary>
        /// Returns the index of the row wrapping obj in the currently visible StyledObjects, not in
        /// ItemsSource, so indexes shift when a filter is active.
        /// </summary>
        private int GetObjectPosition(object obj)
        {
            int position = 0;

            foreach (StyledObject styledObject in StyledObjects)
            {
                // Both operands are typed object, so this is reference equality, not Equals; value
                // types boxed separately never match.
                if (styledObject.Object == obj)
                    return position;

                position++;
            }

            // -1 means the item is not visible, such as when it is filtered out or absent, and
            // callers skip restyling in that case.
            return -1;
        }

        #endregion functions
    }
}
