/*
 * Builds the bookings page in code: converters and templates go into resources, then a nav bar,
 * employee picker, day switcher, hour total and grouped list bind to the view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Converters;
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Buchungen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BuchungenPage : ModulePage
    {
        public BuchungenPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only this overload sets a binding context; the parameterless one leaves every binding
        /// without a source.
        /// </summary>
        public BuchungenPage(string previousPageTitle) : this()
        {
            BindingContext = new BuchungenViewModel(previousPageTitle);
        }

        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            resources.Add("DateTimeToDateStringConverter", new DateTimeToDateStringConverter());
            resources.Add("StringIsEmptyBoolConverter", new StringIsEmptyBoolConverter());
            resources.Add("StringNotNullOrEmptyBoolConverter", new StringNotNullOrEmptyBoolConverter());
            resources.Add("DateTimeToDayString", new DateTimeToDayString());
            var timeSpanToHoursStringConverter = new TimeSpanToHoursStringConverter();
            resources.Add("TimeSpanToHoursStringConverter", timeSpanToHoursStringConverter);
            resources.Add("ObjectNotNullBoolConverter", new ObjectNotNullBoolConverter());
            var objectNullBoolConverter = new ValueConverterGroup();
            objectNullBoolConverter.Add(new ObjectNotNullBoolConverter());
            objectNullBoolConverter.Add(new InverseBoolConverter());
            resources.Add("ObjectNullBoolConverter", objectNullBoolConverter);
            resources.Add("InverseBoolConverter", new InverseBoolConverter());
            resources.Add("IntIsZeroConverter", new IntIsZeroConverter());
            resources.Add("IntGreaterZeroBoolConverter", new IntGreaterZeroBoolConverter());
            resources.Add("IEnumerableToCommaSeparatedStringConverter", new IEnumerableToCommaSeparatedStringConverter());
            resources.Add("CollectionHasEntrysConverter", new CollectionHasEntrysConverter());
            resources.Add("AllTrueMultiConverter", new AllTrueMultiConverter());
            resources.Add("StringWithoutNewLiner", new StringWithoutNewLiner());

            var buchungTemplate = CreateLeistungTemplate();
            resources.Add("BuchungTemplate", buchungTemplate);
            var leistungTemplate = CreateLeistungTemplate();
            resources.Add("LeistungTemplate", leistungTemplate);

            var layout = new StackLayout();
            Resources.Add(resources);

            var itemTemplateSelector = new BuchungenItemTemplateSelector
            {
                BuchungTemplate = buchungTemplate,
                LeistungTemplate = leistungTemplate
            };
            layout.Resources.Add("BuchungenItemTemplateSelector", itemTemplateSelector);

            // Navigation bar
            var navBar = new NavBar();
            navBar.SetBinding(NavBar.IsLoadingProperty, "IsLoading");

            var navBarStack = new StackLayout { Orientation = StackOrientation.Horizontal };

            var backButton = new NavBarButton();
            backButton.SetValue(NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetValue(NavBarButton.ImagePositionProperty, "Left");
            backButton.SetBinding(NavBarButton.TextProperty, "PreviousPageTitle");
            backButton.HorizontalOptions = LayoutOptions.Start;
            backButton.SetBinding(NavBarButton.CommandProperty, "NavigateBackCommand");
            navBarStack.Children.Add(backButton);

            navBar.Content = navBarStack;
            layout.Children.Add(navBar);

            // Module content
            var moduleContent = new StackLayout();

            var mitarbeiterButton = new PickerButton();
            mitarbeiterButton.SetBinding(TextImageButton.TextProperty, "Personal.Name");
            mitarbeiterButton.SetBinding(TextImageButton.CommandProperty, "ShowMitarbeiterPickerCommand");
            mitarbeiterButton.SetBinding(VisualElement.IsEnabledProperty, "IsMitarbeiterPickerEnabled");
            moduleContent.Children.Add(mitarbeiterButton);

            var dateStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5d
            };

            var previousDayButton = new BorderedImageButton();
            previousDayButton.SetValue(BorderedImageButton.SourceProperty, "navigate_left_purple.png");
            previousDayButton.SetValue(BorderedImageButton.PaddingProperty, new Thickness(5d));
            previousDayButton.HeightRequest = 36d;
            previousDayButton.WidthRequest = 36d;
            previousDayButton.SetBinding(BorderedImageButton.CommandProperty, "SwipeCommand");
            previousDayButton.SetValue(BorderedImageButton.CommandParameterProperty, 6);
            dateStack.Children.Add(previousDayButton);

            var datepickerButton = new DatepickerButton();
            datepickerButton.SetBinding(TextImageButton.CommandProperty, "ShowDatepickerCommand");
            datepickerButton.SetBinding(DatepickerButton.DateProperty, "Datum", BindingMode.TwoWay);
            datepickerButton.HorizontalOptions = LayoutOptions.FillAndExpand;
            dateStack.Children.Add(datepickerButton);

            var nextDayButton = new BorderedImageButton();
            nextDayButton.SetValue(BorderedImageButton.SourceProperty, "navigate_right_purple.png");
            nextDayButton.SetValue(BorderedImageButton.PaddingProperty, new Thickness(5d));
            nextDayButton.HeightRequest = 36d;
            nextDayButton.WidthRequest = 36d;
            nextDayButton.SetBinding(BorderedImageButton.CommandProperty, "SwipeCommand");
            nextDayButton.SetValue(BorderedImageButton.CommandParameterProperty, 5);
            dateStack.Children.Add(nextDayButton);

            moduleContent.Children.Add(dateStack);

            // Sum of booked hours
            var summeStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End
            };
            summeStack.SetBinding(VisualElement.IsVisibleProperty, "IsSummeVisible");

            summeStack.Children.Add(new Label { Text = "In Solrira gebucht: " });

            var summeLabel = new Label();
            summeLabel.SetBinding(Label.TextProperty, "Summe", converter: timeSpanToHoursStringConverter);
            summeStack.Children.Add(summeLabel);

            summeStack.Children.Add(new Label { Text = " Std." });

            moduleContent.Children.Add(summeStack);

            // Bookings list
            var listView = new ListView(ListViewCachingStrategy.RecycleElement);
            listView.SetBinding(ListView.ItemsSourceProperty, "LeistungenGroups");
            listView.ItemTemplate = itemTemplateSelector;
            listView.HasUnevenRows = true;
            listView.SeparatorVisibility = SeparatorVisibility.None;
            listView.IsGroupingEnabled = true;
            listView.Footer = "";
            listView.GroupHeaderTemplate = CreateGroupHeaderTemplate();
            listView.FooterTemplate = CreateFooterTemplate();
            listView.Behaviors.Add(new DeselectItemBehavior());
            moduleContent.Children.Add(listView);

            var baseModule = new BaseModule();
            baseModule.Content = moduleContent;
            layout.Children.Add(baseModule);

            Content = layout;
        }
    }
}
