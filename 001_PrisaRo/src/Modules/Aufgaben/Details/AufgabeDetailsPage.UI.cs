/*
 * Builds the task detail page in code: a navigation bar, bound edit fields, and a toolbar whose
 * buttons bind to view-model commands.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using ScrollView = Xamarin.Forms.ScrollView;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Aufgaben
{
    public partial class AufgabeDetailsPage : ModulePage
    {
        private void InitializeComponent()
        {
            var intNotZeroConverter = new ValueConverterGroup();
            intNotZeroConverter.Add(new IntIsZeroConverter());
            intNotZeroConverter.Add(new InverseBoolConverter());

            var resources = new ResourceDictionary
            {
                { "StringEmptyHeightConverter", new StringEmptyHeightConverter() },
                { "InverseBoolConverter", new InverseBoolConverter() },
                { "DateTimeToDateStringConverter", new DateTimeToDateStringConverter() },
                { "DateTimeToTimeStringConverter", new DateTimeToTimeStringConverter() },
                { "TimeSpanToUhrzeitStringConverter", new TimeSpanToUhrzeitStringConverter() },
                { "StringWithoutNewLiner", new StringWithoutNewLiner() },
                { "StringNotNullOrEmptyBoolConverter", new StringNotNullOrEmptyBoolConverter() },
                { "IntIsZeroConverterIntIsZeroConverter", new IntIsZeroConverter() },
                { "AllTrueMultiConverter", new AllTrueMultiConverter() },
                { "IntNotZeroConverter", intNotZeroConverter }
            };

            var root = new StackLayout { Resources = resources };

            // Navigation bar
            var navBarLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            var backButton = new NavBarButton { HorizontalOptions = LayoutOptions.Start };
            backButton.SetValue(NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetValue(NavBarButton.ImagePositionProperty, "Left");
            backButton.SetBinding(NavBarButton.TextProperty, "PreviousPageTitle");
            backButton.SetBinding(NavBarButton.CommandProperty, "NavigateBackCommand");
            navBarLayout.Children.Add(backButton);

            var finishButton = new NavBarButton { HorizontalOptions = LayoutOptions.EndAndExpand };
            finishButton.SetValue(NavBarButton.TextProperty, "Fertig");
            finishButton.SetBinding(VisualElement.IsVisibleProperty, "IsEditingAllowed");
            finishButton.SetBinding(NavBarButton.CommandProperty, "FinishEditModeCommand");
            navBarLayout.Children.Add(finishButton);

            var navBar = new NavBar { Content = navBarLayout };
            navBar.SetBinding(NavBar.IsLoadingProperty, "IsLoading");
            root.Children.Add(navBar);

            // Module content
            var contentLayout = new StackLayout();

            contentLayout.Children.Add(new TileLabel { Text = "Mitarbeiter" });

            var personalPicker = new PickerButton();
            personalPicker.SetBinding(VisualElement.IsEnabledProperty, "IsEditingAllowed");
            personalPicker.SetBinding(TextImageButton.CommandProperty, "ShowPersonalPickerCommand");
            personalPicker.SetBinding(TextImageButton.TextProperty, "CurrentPersonOrTeam");
            contentLayout.Children.Add(personalPicker);

            var taetigkeitHeader = new StackLayout { Orientation = StackOrientation.Horizontal };
            taetigkeitHeader.Children.Add(new TileLabel { Text = "Tätigkeit" });
            taetigkeitHeader.Children.Add(new TileLabel
            {
                Text = "Farbe",
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 32,
                MinimumWidthRequest = 32
            });
            contentLayout.Children.Add(taetigkeitHeader);

            var taetigkeitLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10 };

            var taetigkeitPicker = new PickerButton { HorizontalOptions = LayoutOptions.FillAndExpand };
            taetigkeitPicker.SetBinding(VisualElement.IsEnabledProperty, "IsEditingAllowed");
            taetigkeitPicker.SetBinding(TextImageButton.CommandProperty, "ShowTaetigkeitPickerCommand");
            taetigkeitPicker.SetBinding(TextImageButton.TextProperty, "Aufgabe.Taetigkeit.Name");
            taetigkeitLayout.Children.Add(taetigkeitPicker);

            var colorButton = new Button { BackgroundColor = Color.Transparent };
            colorButton.SetBinding(Button.CommandProperty, "ShowColorPickerCommand");
            colorButton.SetBinding(VisualElement.IsEnabledProperty, "IsEditingAllowed");

            var colorFrame = new Frame
            {
                HeightRequest = 30,
                WidthRequest = 30,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 1, 10),
                CornerRadius = 15,
                Padding = new Thickness(0),
                Content = colorButton
            };
            colorFrame.SetBinding(Frame.BorderColorProperty, "FarbPickerBorderColor");
            colorFrame.SetBinding(VisualElement.BackgroundColorProperty, "Aufgabe.Farbe.Wert");
            taetigkeitLayout.Children.Add(colorFrame);
            contentLayout.Children.Add(taetigkeitLayout);

            contentLayout.Children.Add(new TileLabel { Text = "Thema" });

            var themaEntry = new BorderedEntry();
            themaEntry.SetBinding(BorderedEntry.IsEnabledProperty, "IsEditingAllowed");
            themaEntry.SetBinding(BorderedEntry.TextProperty, "Aufgabe.Thema");
            contentLayout.Children.Add(themaEntry);

            contentLayout.Children.Add(new TileLabel { Text = "Adresse" });

            var adresseTile = new AdressenTile();
            adresseTile.SetBinding(AdressenTile.IsAdresseEditableProperty, "IsEditingAllowed");
            adresseTile.SetBinding(AdressenTile.AdresseProperty, new Binding("Aufgabe.Adresse", BindingMode.TwoWay));
            contentLayout.Children.Add(adresseTile);

            contentLayout.Children.Add(new TileLabel { Text = "Objektadresse" });

            var objektAdresseTile = new AdressenTile();
            objektAdresseTile.SetBinding(AdressenTile.IsAdresseEditableProperty, "IsEditingAllowed");
            objektAdresseTile.SetBinding(AdressenTile.AdresseProperty, new Binding("Aufgabe.ObjektAdresse", BindingMode.TwoWay));
            contentLayout.Children.Add(objektAdresseTile);

            contentLayout.Children.Add(new TileLabel { Text = "Text" });

            var textExtensionLayout = new StackLayout();
            textExtensionLayout.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("TextExtension", converter: (IValueConverter)resources["StringNotNullOrEmptyBoolConverter"]));
            textExtensionLayout.Children.Add(new Label { Text = "Neuer Text:", FontSize = 13, TextColor = Color.Gray });
            var textExtensionLabel = new Label();
            textExtensionLabel.SetBinding(Label.TextProperty, "TextExtension");
            textExtensionLayout.Children.Add(textExtensionLabel);
            textExtensionLayout.Children.Add(new Label { Text = "----------------", FontSize = 13, TextColor = Color.Gray });

            var textLayout = new StackLayout { Spacing = 5 };
            textLayout.Children.Add(textExtensionLayout);
            var textLabel = new Label();
            textLabel.SetBinding(Label.TextProperty, "Aufgabe.Text");
            textLayout.Children.Add(textLabel);

            var textTile = new ImageTile { Content = textLayout };
            textTile.SetValue(ImageTile.SourceProperty, "bearbeiten.png");
            textTile.SetBinding(ImageTile.CommandProperty, "ShowTextOverlayCommand");
            textTile.SetBinding(VisualElement.IsEnabledProperty, "IsEditingAllowed");
            contentLayout.Children.Add(textTile);

            contentLayout.Children.Add(new TileLabel { Text = "Termin" });

            var terminGrid = new Grid();
            terminGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            terminGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            terminGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            terminGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            terminGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

            var faelligLabel = new TileLabel { Text = "Fällig am" };
            Grid.SetRow(faelligLabel, 0);
            Grid.SetColumn(faelligLabel, 0);
            terminGrid.Children.Add(faelligLabel);

            var faelligPicker = new DatepickerButton { HeightRequest = 25 };
            faelligPicker.SetBinding(VisualElement.IsEnabledProperty, "IsEditingAllowed");
            faelligPicker.SetValue(TextImageButton.IsClearableProperty, true);
            faelligPicker.SetBinding(TextImageButton.CommandProperty, "ShowTerminDatepickerCommand");
            faelligPicker.SetBinding(DatepickerButton.DateProperty, new Binding("Aufgabe.FaelligDatum", BindingMode.TwoWay));
            Grid.SetRow(faelligPicker, 1);
            Grid.SetColumn(faelligPicker, 0);
            terminGrid.Children.Add(faelligPicker);

            var vonLabel = new TileLabel { Text = "Von" };
            Grid.SetRow(vonLabel, 0);
            Grid.SetColumn(vonLabel, 1);
            terminGrid.Children.Add(vonLabel);

            var vonPicker = new TimepickerButton();
            Grid.SetRow(vonPicker, 1);
            Grid.SetColumn(vonPicker, 1);
            vonPicker.SetBinding(TimepickerButton.TimeProperty, "Aufgabe.VonZeit");
            vonPicker.SetBinding(TextImageButton.CommandProperty, "ShowTerminVonZeitTimepickerCommand");
            vonPicker.SetBinding(VisualElement.IsEnabledProperty, "IsTimeEditable");
            terminGrid.Children.Add(vonPicker);

            var bisLabel = new TileLabel { Text = "Bis" };
            Grid.SetRow(bisLabel, 0);
            Grid.SetColumn(bisLabel, 2);
            terminGrid.Children.Add(bisLabel);

            var bisPicker = new TimepickerButton();
            Grid.SetRow(bisPicker, 1);
            Grid.SetColumn(bisPicker, 2);
            bisPicker.SetBinding(TimepickerButton.TimeProperty, "Aufgabe.BisZeit");
            bisPicker.SetBinding(TextImageButton.CommandProperty, "ShowTerminBisZeitTimepickerCommand");
            bisPicker.SetBinding(VisualElement.IsEnabledProperty, "IsTimeEditable");
            terminGrid.Children.Add(bisPicker);

            var terminLayout = new StackLayout();
            terminLayout.Children.Add(terminGrid);

            var kalenderLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            kalenderLayout.SetBinding(VisualElement.IsVisibleProperty, "IsKalendereintragSwitchVisible");
            var kalenderSwitch = new PrisaRo.Controls.Switch { HorizontalOptions = LayoutOptions.Start };
            kalenderSwitch.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, "KalendereintragErstellen");
            kalenderSwitch.SetBinding(VisualElement.IsEnabledProperty, "IsKalenderSwitchEnabled");
            kalenderLayout.Children.Add(kalenderSwitch);
            kalenderLayout.Children.Add(new TileLabel
            {
                Text = "Kalendereintrag erstellen",
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(0, 5, 0, 0)
            });
            terminLayout.Children.Add(kalenderLayout);

            contentLayout.Children.Add(new Tile { Content = terminLayout });

            var optionsLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 15 };

            var emailLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            emailLayout.SetBinding(VisualElement.IsVisibleProperty, "IsEditingAllowed");
            var emailSwitch = new PrisaRo.Controls.Switch { HorizontalOptions = LayoutOptions.Start };
            emailSwitch.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, "Aufgabe.EmailSenden");
            emailLayout.Children.Add(emailSwitch);
            emailLayout.Children.Add(new TileLabel
            {
                Text = "E-Mail senden",
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(0, 8, 0, 0)
            });
            optionsLayout.Children.Add(emailLayout);

            var erledigtLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            erledigtLayout.SetBinding(VisualElement.IsVisibleProperty, "IsEditingAllowed");
            var erledigtSwitch = new PrisaRo.Controls.Switch { HorizontalOptions = LayoutOptions.Start };
            erledigtSwitch.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, "Aufgabe.Erledigt");
            erledigtLayout.Children.Add(erledigtSwitch);
            erledigtLayout.Children.Add(new TileLabel
            {
                Text = "Als erledigt kennzeichnen",
                Margin = new Thickness(0, 8, 0, 0)
            });
            optionsLayout.Children.Add(erledigtLayout);

            contentLayout.Children.Add(optionsLayout);

            var erfassInfoLabel = new Label();
            erfassInfoLabel.SetBinding(Label.TextProperty, "ErfassInfo");
            contentLayout.Children.Add(erfassInfoLabel);

            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = contentLayout
            };

            var module = new BaseModule { VerticalOptions = LayoutOptions.FillAndExpand, Content = scrollView };
            root.Children.Add(module);

            // Toolbar
            var toolBar = new ToolBar();

            var neueFotosButton = new CircleBarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            neueFotosButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("kamera.png"));
            neueFotosButton.SetValue(CircleBarButton.TextProperty, "Neue Fotos");
            neueFotosButton.SetBinding(CircleBarButton.CommandProperty, "ShowFotosCommand");
            neueFotosButton.SetBinding(CircleBarButton.CircleNumberProperty, "LocalImagesCount");
            neueFotosButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("IsNewGalleryFeatureSupported", converter: (IValueConverter)resources["InverseBoolConverter"]));
            toolBar.Children.Add(neueFotosButton);

            var fotosButton = new CircleBarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            fotosButton.SetValue(CircleBarButton.TextProperty, "Fotos");
            fotosButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("fotos.png"));
            fotosButton.SetBinding(CircleBarButton.CommandProperty, "ShowExistingFotosCommand");
            fotosButton.SetValue(CircleBarButton.DisabledSourceProperty, ImageSource.FromFile("fotos_grau.png"));
            fotosButton.SetBinding(VisualElement.IsEnabledProperty,
                new Binding("IsLoading", converter: (IValueConverter)resources["InverseBoolConverter"]));
            fotosButton.SetBinding(CircleBarButton.CircleTextProperty, "FotosText");
            toolBar.Children.Add(fotosButton);

            var kalenderButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            kalenderButton.SetValue(BarButton.TextProperty, "Kalender");
            kalenderButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("kalender_purple.png"));
            kalenderButton.SetBinding(VisualElement.IsVisibleProperty, "IsKalenderButtonVisible");
            kalenderButton.SetBinding(BarButton.CommandProperty, "ShowKalender");
            toolBar.Children.Add(kalenderButton);

            var dokumenteButton = new CircleBarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            dokumenteButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("toolbar_document.png"));
            dokumenteButton.SetValue(CircleBarButton.TextProperty, "Dokumente");
            dokumenteButton.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("Aufgabe.LabelId", converter: (IValueConverter)resources["IntNotZeroConverter"]));
            dokumenteButton.SetBinding(CircleBarButton.CommandProperty, "ShowDokumenteCommand");
            dokumenteButton.SetBinding(CircleBarButton.CircleNumberProperty, "DocumentCollector.NumberDocuments");
            toolBar.Children.Add(dokumenteButton);

            root.Children.Add(toolBar);

            Content = root;
        }
    }
}
