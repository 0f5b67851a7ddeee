/*
 * Builds the page's controls in code and binds them by property name to its binding context.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Material.Vorlage
{
    public partial class VorlagePage : ModulePage
    {
        private VorlagePage VorlagePageView;
        /// <summary>
        /// Null until InitializeComponent runs and assigns it.
        /// </summary>
        private ListView lvTreffer;

        private void InitializeComponent()
        {
            var collectionHasEntrysConverter = new CollectionHasEntrysConverter();

            var rootLayout = new StackLayout();
            rootLayout.Resources = new ResourceDictionary
            {
                { "InverseBoolConverter", new InverseBoolConverter() },
                { "StringNotNullOrEmptyBoolConverter", new StringNotNullOrEmptyBoolConverter() },
                { "StringIsEmptyBoolConverter", new StringIsEmptyBoolConverter() },
                { "CollectionHasEntrysConverter", collectionHasEntrysConverter },
                { "DateTimeToDateStringConverter", new DateTimeToDateStringConverter() },
                { "BoolHeightAutoOr0Converter", new BoolHeightAutoOr0Converter() }
            };

            // Navigation bar
            var navigationBar = new NavigationBar();
            var navigationStack = new StackLayout { Orientation = StackOrientation.Horizontal };

            var cancelButton = new NavBarButton();
            cancelButton.SetValue(NavBarButton.TextProperty, "Abbrechen");
            cancelButton.HorizontalOptions = LayoutOptions.Start;
            cancelButton.SetBinding(NavBarButton.CommandProperty, new Binding("NavigateBackCommand"));
            navigationStack.Children.Add(cancelButton);

            var applyButton = new NavBarButton();
            applyButton.SetValue(NavBarButton.TextProperty, "Übernehmen");
            applyButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            applyButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auswahl", converter: collectionHasEntrysConverter));
            applyButton.SetBinding(NavBarButton.CommandProperty, new Binding("AuswahlUebernehmenCommand"));
            applyButton.SetValue(NavBarButton.CommandParameterProperty, "0");
            navigationStack.Children.Add(applyButton);

            navigationBar.Content = navigationStack;
            rootLayout.Children.Add(navigationBar);

            // Module content
            var module = new BaseModule { VerticalOptions = LayoutOptions.FillAndExpand };
            var moduleStack = new StackLayout();

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });

            var artTextLabel = new Label { FontAttributes = FontAttributes.Bold, MaxLines = 1 };
            artTextLabel.SetBinding(Label.TextProperty, new Binding("VorlageModel.MatTextkopf.ArtText"));
            Grid.SetRow(artTextLabel, 0);
            Grid.SetColumn(artTextLabel, 0);
            headerGrid.Children.Add(artTextLabel);

            var adressLabel = new Label { MaxLines = 1 };
            adressLabel.SetBinding(Label.TextProperty, new Binding("VorlageModel.MatTextkopf.AdRgSw"));
            Grid.SetRow(adressLabel, 0);
            Grid.SetColumn(adressLabel, 1);
            headerGrid.Children.Add(adressLabel);

            var datumLabel = new Label { MaxLines = 1 };
            datumLabel.SetBinding(Label.TextProperty, new Binding("VorlageModel.MatTextkopf.Datum", stringFormat: "{0:dd.MM.yyyy}"));
            Grid.SetRow(datumLabel, 0);
            Grid.SetColumn(datumLabel, 2);
            headerGrid.Children.Add(datumLabel);

            var bemerkungLabel = new Label { MaxLines = 1 };
            bemerkungLabel.SetBinding(Label.TextProperty, new Binding("VorlageModel.MatTextkopf.Bemerkung"));
            Grid.SetRow(bemerkungLabel, 1);
            Grid.SetColumn(bemerkungLabel, 0);
            Grid.SetColumnSpan(bemerkungLabel, 3);
            headerGrid.Children.Add(bemerkungLabel);

            moduleStack.Children.Add(headerGrid);

            var filterEntry = new BorderedEntry { HorizontalOptions = LayoutOptions.FillAndExpand };
            filterEntry.SetValue(BorderedEntry.PlaceholderProperty, "Filtern");
            filterEntry.SetBinding(BorderedEntry.TextProperty, new Binding("VorlageModel.FilterSuchwort"));
            moduleStack.Children.Add(filterEntry);

            var contentGrid = new Grid();
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Position list
            var listStack = new StackLayout();
            Grid.SetRow(listStack, 0);
            Grid.SetColumn(listStack, 0);

            var columnHeaderGrid = new Grid { ColumnSpacing = 15 };
            columnHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            columnHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            columnHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            columnHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            columnHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            columnHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var positionLabel = new Label
            {
                Text = "Position",
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            positionLabel.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
            Grid.SetRow(positionLabel, 0);
            Grid.SetColumn(positionLabel, 0);
            columnHeaderGrid.Children.Add(positionLabel);

            var mengeLabel = new Label
            {
                Text = "Menge",
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.End,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            mengeLabel.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
            Grid.SetRow(mengeLabel, 0);
            Grid.SetColumn(mengeLabel, 1);
            columnHeaderGrid.Children.Add(mengeLabel);

            var einheitLabel = new Label
            {
                Text = "Einh.",
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            einheitLabel.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
            Grid.SetRow(einheitLabel, 0);
            Grid.SetColumn(einheitLabel, 2);
            columnHeaderGrid.Children.Add(einheitLabel);

            var artikelnummerLabel = new Label
            {
                Text = "Artikelnr.",
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            artikelnummerLabel.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
            Grid.SetRow(artikelnummerLabel, 0);
            Grid.SetColumn(artikelnummerLabel, 3);
            columnHeaderGrid.Children.Add(artikelnummerLabel);

            var katnrLabel = new Label
            {
                Text = "Kat.",
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 5, 0),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            katnrLabel.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
            Grid.SetRow(katnrLabel, 0);
            Grid.SetColumn(katnrLabel, 4);
            columnHeaderGrid.Children.Add(katnrLabel);

            listStack.Children.Add(columnHeaderGrid);

            lvTreffer = new ListView
            {
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.Default,
                SeparatorColor = Color.Gray
            };
            lvTreffer.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("VorlageModel.Vorlagematerialien"));
            lvTreffer.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColorFrame");

            lvTreffer.ItemTemplate = CreateTrefferTemplate();
            lvTreffer.Behaviors.Add(new DeselectItemBehavior());
            listStack.Children.Add(lvTreffer);

            contentGrid.Children.Add(listStack);

            // Formula overlay
            var formelOverlay = new FormelOverlay();
            Grid.SetRow(formelOverlay, 0);
            Grid.SetColumn(formelOverlay, 0);
            formelOverlay.SetBinding(FormelOverlay.ShowProperty, new Binding("IsFormelOverlayShown", BindingMode.TwoWay));
            formelOverlay.SetBinding(FormelOverlay.FormelProperty, new Binding("Formel"));
            formelOverlay.SetBinding(FormelOverlay.ErgebnisProperty, new Binding("FormelErgebnis"));
            formelOverlay.SetBinding(FormelOverlay.CommittedCommandProperty, new Binding("FormelCommittedCommand"));
            AbsoluteLayout.SetLayoutBounds(formelOverlay, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(formelOverlay, AbsoluteLayoutFlags.SizeProportional);
            contentGrid.Children.Add(formelOverlay);

            // Delete confirmation
            var deleteDialog = new YesNoDialogOverlay();
            Grid.SetRow(deleteDialog, 0);
            Grid.SetColumn(deleteDialog, 0);
            deleteDialog.SetBinding(YesNoDialogOverlay.ShowProperty, new Binding("IsDeleteDialogShown", BindingMode.TwoWay));
            deleteDialog.SetValue(YesNoDialogOverlay.TitleProperty, "Artikelauswahl");
            deleteDialog.SetBinding(YesNoDialogOverlay.QuestionProperty, new Binding("LoeschfrageText"));
            deleteDialog.SetBinding(YesNoDialogOverlay.YesCommandProperty, new Binding("PosLoeschenCommand"));
            AbsoluteLayout.SetLayoutBounds(deleteDialog, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(deleteDialog, AbsoluteLayoutFlags.SizeProportional);
            contentGrid.Children.Add(deleteDialog);

            // Selection list
            var auswahlStack = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetRow(auswahlStack, 1);
            Grid.SetColumn(auswahlStack, 0);
            auswahlStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auswahl", converter: collectionHasEntrysConverter));

            var auswahlButton = new PickerButton();
            auswahlButton.SetBinding(TextImageButton.TextProperty, new Binding("Auswahltext"));
            auswahlButton.SetBinding(TextImageButton.CommandProperty, new Binding("ToggleAuswahllisteCommand"));
            auswahlStack.Children.Add(auswahlButton);

            var auswahlListView = new ListView { HeightRequest = 100 };
            auswahlListView.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAuswahllisteShown"));
            auswahlListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("Auswahl"));
            auswahlListView.ItemTapped += ListView_AuswahlItemTapped;

            auswahlListView.ItemTemplate = CreateAuswahlTemplate();
            auswahlListView.Behaviors.Add(new DeselectItemBehavior());
            auswahlStack.Children.Add(auswahlListView);

            contentGrid.Children.Add(auswahlStack);
            moduleStack.Children.Add(contentGrid);
            module.Content = moduleStack;
            rootLayout.Children.Add(module);

            // Tool bar
            var toolBar = new ToolBar();

            var selectAllButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            selectAllButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("selectall.png"));
            selectAllButton.SetValue(BarButton.TextProperty, "Alles auswählen");
            selectAllButton.SetBinding(BarButton.CommandProperty, new Binding("AllesAuswaehlenCommand"));
            toolBar.Children.Add(selectAllButton);

            var andereVorlageButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            andereVorlageButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("toolbar_document.png"));
            andereVorlageButton.SetValue(BarButton.TextProperty, "Andere Vorlage");
            andereVorlageButton.SetBinding(BarButton.CommandProperty, new Binding("AndereVorlageCommand"));
            andereVorlageButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAndereVorlageVisible"));
            toolBar.Children.Add(andereVorlageButton);

            rootLayout.Children.Add(toolBar);

            VorlagePageView = this;
            Content = rootLayout;
        }
    }
}
