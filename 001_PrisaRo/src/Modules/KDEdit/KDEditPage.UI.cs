/*
 * Builds the order edit page in code: a navigation bar, a scrolling form and a tool bar, with
 * controls bound to view-model commands and Auftrag properties.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;

using Xamarin.Forms;
using ScrollView = Xamarin.Forms.ScrollView;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.KDEdit
{
    public partial class KDEditPage : ModulePage
    {
        private KDEditPage KDEditModulePage;

        private void InitializeComponent()
        {
            var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("KDEditModulePage", this);
            if (StyleId == null)
            {
                StyleId = "KDEditModulePage";
            }
            KDEditModulePage = this;

            var objectNotNullBoolConverter = new ObjectNotNullBoolConverter();
            var intGreaterZeroBoolConverter = new IntGreaterZeroBoolConverter();
            var inverseBoolConverter = new InverseBoolConverter();
            var stringWithoutNewLiner = new StringWithoutNewLiner();
            var stringNotEmptyBoolConverter = new ValueConverterGroup();
            stringNotEmptyBoolConverter.Add(new StringIsEmptyBoolConverter());
            stringNotEmptyBoolConverter.Add(new InverseBoolConverter());

            var rootLayout = new StackLayout();
            rootLayout.Resources = new ResourceDictionary
            {
                { "ObjectNotNullBoolConverter", objectNotNullBoolConverter },
                { "IntGreaterZeroBoolConverter", intGreaterZeroBoolConverter },
                { "InverseBoolConverter", inverseBoolConverter },
                { "StringWithoutNewLiner", stringWithoutNewLiner },
                { "StringNotEmptyBoolConverter", stringNotEmptyBoolConverter }
            };

            // Navigation bar
            var navBarLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            var cancelButton = new NavBarButton { HorizontalOptions = LayoutOptions.Start };
            cancelButton.SetValue(NavBarButton.TextProperty, "Abbrechen");
            cancelButton.SetBinding(NavBarButton.CommandProperty, "CancelPressedCommand");
            navBarLayout.Children.Add(cancelButton);

            var finishButton = new NavBarButton { HorizontalOptions = LayoutOptions.EndAndExpand };
            finishButton.SetValue(NavBarButton.TextProperty, "Fertig");
            finishButton.SetBinding(NavBarButton.CommandProperty, "FinishPressedCommand");
            navBarLayout.Children.Add(finishButton);

            var navBar = new NavBar();
            navBar.SetValue(ContentView.ContentProperty, navBarLayout);
            rootLayout.Children.Add(navBar);

            var mainLayout = new StackLayout();

            // Project
            var projektLayout = new StackLayout();
            projektLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrag.Projekt", converter: objectNotNullBoolConverter));
            projektLayout.Children.Add(new Label
            {
                Text = "Projekt:",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 5)
            });
            var projektnrLabel = new Label
            {
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 8)
            };
            projektnrLabel.SetBinding(Label.TextProperty, "Auftrag.Projekt.Projektnr");
            projektLayout.Children.Add(projektnrLabel);
            mainLayout.Children.Add(projektLayout);

            // Main order number
            var mainOrderNumberText = new LabeledText();
            mainOrderNumberText.SetValue(LabeledText.LabelTextProperty, "Auftragsnummer des Hauptauftrages");
            mainOrderNumberText.SetBinding(LabeledText.TextProperty, "Auftrag.MainOrderNumber");
            mainOrderNumberText.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrag.MainOrderNumber", converter: stringNotEmptyBoolConverter));
            mainLayout.Children.Add(mainOrderNumberText);

            // Site address
            var bauAdresseLayout = new StackLayout();
            bauAdresseLayout.Children.Add(new TileLabel { Text = "Adresse Einsatzort" });
            var bauAdresseTile = new ArrowTile();
            bauAdresseTile.SetBinding(ImageTile.CommandProperty, "OpenAdresseAuswahlCommand");
            bauAdresseTile.SetValue(ImageTile.CommandParameterProperty, "BauAdresse");
            var bauAdresseLabel = new Label();
            bauAdresseLabel.SetBinding(Label.TextProperty, "Auftrag.AdrBau.Suchwort");
            bauAdresseTile.SetValue(ContentView.ContentProperty, bauAdresseLabel);
            bauAdresseLayout.Children.Add(bauAdresseTile);
            mainLayout.Children.Add(bauAdresseLayout);

            // Installation
            var anlageGrid = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }
                }
            };

            var deviceIdLayout = new StackLayout();
            Grid.SetRow(deviceIdLayout, 0);
            Grid.SetColumn(deviceIdLayout, 0);
            deviceIdLayout.Children.Add(new TileLabel { Text = "Anlage (eigene Nr.)" });
            var deviceIdEntry = new BorderedEntry();
            deviceIdEntry.SetBinding(BorderedEntry.TextProperty, "DeviceId");
            deviceIdEntry.SetBinding(BorderedEntry.CompletedCommandProperty, "FetchAnlageDataByDeviceIdCommand");
            deviceIdLayout.Children.Add(deviceIdEntry);
            anlageGrid.Children.Add(deviceIdLayout);

            var anlageLayout = new StackLayout();
            Grid.SetRow(anlageLayout, 0);
            Grid.SetColumn(anlageLayout, 1);
            anlageLayout.Children.Add(new TileLabel { Text = "Anlage" });

            var anlageButtonsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 6
            };

            var anlageTile = new ArrowTile { HorizontalOptions = LayoutOptions.FillAndExpand };
            anlageTile.SetBinding(ImageTile.CommandProperty, "SelectAnlageCommand");
            anlageTile.SetBinding(VisualElement.IsEnabledProperty, new Binding("Auftrag.AdrBauLabelId", converter: intGreaterZeroBoolConverter));
            var anlageNameLabel = new Label
            {
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            anlageNameLabel.SetBinding(Label.TextProperty, "Auftrag.Anlage.Anzeigename");
            anlageTile.SetValue(ContentView.ContentProperty, anlageNameLabel);
            anlageButtonsLayout.Children.Add(anlageTile);

            var deleteDeviceButton = new BorderedImageButton
            {
                HeightRequest = 36,
                WidthRequest = 36,
                MinimumWidthRequest = 36
            };
            deleteDeviceButton.SetValue(BorderedImageButton.SourceProperty, "cross.png");
            deleteDeviceButton.SetBinding(BorderedImageButton.CommandProperty, "DeleteDeviceCommand");
            deleteDeviceButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrag.Anlage", converter: objectNotNullBoolConverter));
            deleteDeviceButton.SetValue(BorderedImageButton.ImageWidthRequestProperty, 24d);
            deleteDeviceButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 24d);
            anlageButtonsLayout.Children.Add(deleteDeviceButton);

            anlageLayout.Children.Add(anlageButtonsLayout);
            anlageGrid.Children.Add(anlageLayout);
            mainLayout.Children.Add(anlageGrid);

            // Appointment
            var terminLayout = new StackLayout();
            terminLayout.Children.Add(new TileLabel { Text = "Termin" });
            var terminButton = new CalendarIntervalButton();
            terminButton.SetBinding(CalendarIntervalButton.CalendarIntervalProperty, "Auftrag.Termineingrenzung");
            terminButton.SetBinding(ImageTile.CommandProperty, "ShowTermineingrenzungOverlay");
            terminLayout.Children.Add(terminButton);
            mainLayout.Children.Add(terminLayout);

            // Priority and status
            var prioritaetStatusGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            var prioritaetLayout = new StackLayout();
            Grid.SetRow(prioritaetLayout, 0);
            Grid.SetColumn(prioritaetLayout, 0);
            prioritaetLayout.Children.Add(new TileLabel { Text = "Priorität" });

            var prioritaetTile = new Tile
            {
                HeightRequest = 36,
                Margin = new Thickness(0, 0, 0, 10)
            };
            prioritaetTile.SetBinding(Tile.CommandProperty, "OpenPrioritaetPickerCommand");

            var prioritaetContentLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            var prioritaetTextLabel = new Label { HorizontalOptions = LayoutOptions.Start };
            prioritaetTextLabel.SetBinding(Label.TextProperty, "Auftrag.Prioritaet.Text");
            prioritaetContentLayout.Children.Add(prioritaetTextLabel);

            var prioritaetColorFrame = new Frame
            {
                HeightRequest = 20,
                WidthRequest = 20,
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            prioritaetColorFrame.SetBinding(VisualElement.BackgroundColorProperty, "Auftrag.Prioritaet.Color");
            prioritaetColorFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrag.Prioritaet.IsDefaultColor", converter: inverseBoolConverter));
            prioritaetContentLayout.Children.Add(prioritaetColorFrame);

            prioritaetTile.SetValue(ContentView.ContentProperty, prioritaetContentLayout);
            prioritaetLayout.Children.Add(prioritaetTile);
            prioritaetStatusGrid.Children.Add(prioritaetLayout);

            var statusLayout = new StackLayout();
            Grid.SetRow(statusLayout, 0);
            Grid.SetColumn(statusLayout, 1);
            statusLayout.Children.Add(new TileLabel { Text = "Status" });
            var statusButton = new PickerButton();
            statusButton.SetBinding(TextImageButton.CommandProperty, "OpenStatusPickerCommand");
            statusButton.SetBinding(TextImageButton.TextProperty, "Auftrag.Status.Statustext");
            statusLayout.Children.Add(statusButton);
            prioritaetStatusGrid.Children.Add(statusLayout);

            mainLayout.Children.Add(prioritaetStatusGrid);

            // Caller
            var anruferLayout = new StackLayout();
            var anruferTileLabel = new TileLabel();
            anruferTileLabel.SetBinding(Label.TextProperty, new Binding(".", source: KDZusatzfelder.AnruferBezeichner));
            anruferLayout.Children.Add(anruferTileLabel);
            var anruferButton = new PickerButton();
            anruferButton.SetBinding(TextImageButton.TextProperty, "Auftrag.Anrufer");
            anruferButton.SetBinding(TextImageButton.CommandProperty, "OpenZusatzfeldEditorCommand");
            anruferButton.SetValue(TextImageButton.CommandParameterProperty, "Anrufer");
            anruferLayout.Children.Add(anruferButton);
            mainLayout.Children.Add(anruferLayout);

            // Billing address
            var rechnungsAdresseLayout = new StackLayout();
            rechnungsAdresseLayout.Children.Add(new TileLabel { Text = "Rechnungadresse" });
            var rechnungsAdresseTile = new ArrowTile();
            rechnungsAdresseTile.SetBinding(ImageTile.CommandProperty, "OpenAdresseAuswahlCommand");
            rechnungsAdresseTile.SetValue(ImageTile.CommandParameterProperty, "RechnungsAdresse");
            var rechnungsAdresseLabel = new Label();
            rechnungsAdresseLabel.SetBinding(Label.TextProperty, "Auftrag.AdrRg.Suchwort");
            rechnungsAdresseTile.SetValue(ContentView.ContentProperty, rechnungsAdresseLabel);
            rechnungsAdresseLayout.Children.Add(rechnungsAdresseTile);
            mainLayout.Children.Add(rechnungsAdresseLayout);

            // Technician
            var monteurLayout = new StackLayout();
            monteurLayout.Children.Add(new TileLabel { Text = "Ausführender Mitarbeiter" });
            var monteurButton = new PickerButton();
            monteurButton.SetBinding(TextImageButton.TextProperty, "Auftrag.Monteur.Name");
            monteurButton.SetBinding(VisualElement.IsEnabledProperty, "IsTechnicianPickerEnabled");
            monteurButton.SetBinding(TextImageButton.CommandProperty, "PickTechnikerCommand");
            monteurLayout.Children.Add(monteurButton);
            mainLayout.Children.Add(monteurLayout);

            // Work
            var arbeitLayout = new StackLayout();
            arbeitLayout.Children.Add(new TileLabel { Text = "Arbeit" });
            var arbeitButton = new PickerButton();
            arbeitButton.SetBinding(TextImageButton.TextProperty, new Binding("Auftrag.Auftragtext", converter: stringWithoutNewLiner));
            arbeitButton.SetBinding(TextImageButton.CommandProperty, "OpenArbeitEditorCommand");
            arbeitLayout.Children.Add(arbeitButton);
            mainLayout.Children.Add(arbeitLayout);

            // Note
            var anmerkungLayout = new StackLayout();
            anmerkungLayout.Children.Add(new TileLabel { Text = "Anmerkung" });
            var anmerkungButton = new PickerButton();
            anmerkungButton.SetBinding(TextImageButton.TextProperty, new Binding("Auftrag.Anmerkung", converter: stringWithoutNewLiner));
            anmerkungButton.SetBinding(TextImageButton.CommandProperty, "OpenAnmerkungEditorCommand");
            anmerkungLayout.Children.Add(anmerkungButton);
            mainLayout.Children.Add(anmerkungLayout);

            // Appointment note
            var terminanmerkungLayout = new StackLayout();
            terminanmerkungLayout.Children.Add(new TileLabel { Text = "Terminanmerkung" });
            var terminanmerkungButton = new PickerButton();
            terminanmerkungButton.SetBinding(TextImageButton.TextProperty, "Auftrag.Terminanmerkung");
            terminanmerkungButton.SetBinding(TextImageButton.CommandProperty, "OpenTerminanmerkungEntryCommand");
            terminanmerkungLayout.Children.Add(terminanmerkungButton);
            mainLayout.Children.Add(terminanmerkungLayout);

            // Further information
            var fremdnummernLayout = new StackLayout();
            fremdnummernLayout.SetBinding(VisualElement.IsVisibleProperty, "AreFremdnummernEditable");
            fremdnummernLayout.Children.Add(new TileLabel { Text = "Weitere Informationen" });

            var fremdnummernGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            var fremdnummer1Label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            };
            fremdnummer1Label.SetBinding(Label.TextProperty, new Binding(".", source: KDZusatzfelder.Fremdnummer1Bezeichner));
            Grid.SetRow(fremdnummer1Label, 1);
            Grid.SetColumn(fremdnummer1Label, 0);
            fremdnummernGrid.Children.Add(fremdnummer1Label);

            var fremdnummer1Button = new TextImageButton { Margin = new Thickness(0, 0, 0, 3) };
            Grid.SetRow(fremdnummer1Button, 1);
            Grid.SetColumn(fremdnummer1Button, 1);
            fremdnummer1Button.SetBinding(TextImageButton.CommandProperty, "OpenZusatzfeldEditorCommand");
            fremdnummer1Button.SetValue(TextImageButton.CommandParameterProperty, "Fremdnummer1");
            fremdnummer1Button.SetValue(TextImageButton.ImageSourceProperty, "bearbeiten.png");
            fremdnummer1Button.SetBinding(TextImageButton.TextProperty, "Auftrag.Fremdnummer1");
            fremdnummernGrid.Children.Add(fremdnummer1Button);

            var fremdnummer2Label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            };
            fremdnummer2Label.SetBinding(Label.TextProperty, new Binding(".", source: KDZusatzfelder.Fremdnummer2Bezeichner));
            Grid.SetRow(fremdnummer2Label, 2);
            Grid.SetColumn(fremdnummer2Label, 0);
            fremdnummernGrid.Children.Add(fremdnummer2Label);

            var fremdnummer2Button = new TextImageButton { Margin = new Thickness(0, 0, 0, 3) };
            Grid.SetRow(fremdnummer2Button, 2);
            Grid.SetColumn(fremdnummer2Button, 1);
            fremdnummer2Button.SetBinding(TextImageButton.CommandProperty, "OpenZusatzfeldEditorCommand");
            fremdnummer2Button.SetValue(TextImageButton.CommandParameterProperty, "Fremdnummer2");
            fremdnummer2Button.SetValue(TextImageButton.ImageSourceProperty, "bearbeiten.png");
            fremdnummer2Button.SetBinding(TextImageButton.TextProperty, "Auftrag.Fremdnummer2");
            fremdnummernGrid.Children.Add(fremdnummer2Button);

            var fremdnummer3Label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            };
            fremdnummer3Label.SetBinding(Label.TextProperty, new Binding(".", source: KDZusatzfelder.Fremdnummer3Bezeichner));
            Grid.SetRow(fremdnummer3Label, 3);
            Grid.SetColumn(fremdnummer3Label, 0);
            fremdnummernGrid.Children.Add(fremdnummer3Label);

            var fremdnummer3Button = new TextImageButton { Margin = new Thickness(0, 0, 0, 3) };
            Grid.SetRow(fremdnummer3Button, 3);
            Grid.SetColumn(fremdnummer3Button, 1);
            fremdnummer3Button.SetBinding(TextImageButton.CommandProperty, "OpenZusatzfeldEditorCommand");
            fremdnummer3Button.SetValue(TextImageButton.CommandParameterProperty, "Fremdnummer3");
            fremdnummer3Button.SetValue(TextImageButton.ImageSourceProperty, "bearbeiten.png");
            fremdnummer3Button.SetBinding(TextImageButton.TextProperty, "Auftrag.Fremdnummer3");
            fremdnummernGrid.Children.Add(fremdnummer3Button);

            var zusatzauswahlLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            };
            zusatzauswahlLabel.SetBinding(Label.TextProperty, new Binding(".", source: KDZusatzfelder.ZusatzauswahlBezeichner));
            Grid.SetRow(zusatzauswahlLabel, 4);
            Grid.SetColumn(zusatzauswahlLabel, 0);
            fremdnummernGrid.Children.Add(zusatzauswahlLabel);

            var zusatzauswahlTile = new Tile { Margin = new Thickness(0, 0, 0, 3) };
            Grid.SetRow(zusatzauswahlTile, 4);
            Grid.SetColumn(zusatzauswahlTile, 1);
            var zusatzcomboLabel = new Label();
            zusatzcomboLabel.SetBinding(Label.TextProperty, "Auftrag.Zusatzcombo");
            zusatzauswahlTile.SetValue(ContentView.ContentProperty, zusatzcomboLabel);
            fremdnummernGrid.Children.Add(zusatzauswahlTile);

            var fremdnummernTile = new Tile();
            fremdnummernTile.SetValue(ContentView.ContentProperty, fremdnummernGrid);
            fremdnummernLayout.Children.Add(fremdnummernTile);
            mainLayout.Children.Add(fremdnummernLayout);

            var scrollView = new ScrollView { Content = mainLayout };
            var module = new BaseModule();
            module.SetValue(ContentView.ContentProperty, scrollView);
            rootLayout.Children.Add(module);

            // Tool bar
            var toolBar = new ToolBar { VerticalOptions = LayoutOptions.End };

            var wartungstermineButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            wartungstermineButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("toolbar_document.png"));
            wartungstermineButton.DisabledSource = ImageSource.FromFile("dokumente_grau.png");
            wartungstermineButton.SetValue(BarButton.TextProperty, "Wartungstermine");
            wartungstermineButton.SetBinding(VisualElement.IsEnabledProperty, "IsWartungstermineEnabled");
            wartungstermineButton.SetBinding(BarButton.CommandProperty, "ShowWartungstermineCommand");
            toolBar.Children.Add(wartungstermineButton);

            var logbuchButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            logbuchButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("logbuch.png"));
            logbuchButton.DisabledSource = ImageSource.FromFile("logbuch_grau.png");
            logbuchButton.SetValue(BarButton.TextProperty, "Logbuch");
            logbuchButton.SetBinding(VisualElement.IsEnabledProperty, "IsLogbuchEnabled");
            logbuchButton.SetBinding(BarButton.CommandProperty, "ShowLogbuchCommand");
            toolBar.Children.Add(logbuchButton);

            var kalenderButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            kalenderButton.SetValue(BarButton.TextProperty, "Kalender");
            kalenderButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("kalender_purple.png"));
            kalenderButton.SetBinding(VisualElement.IsVisibleProperty, "IsKalenderButtonVisible");
            kalenderButton.SetBinding(BarButton.CommandProperty, "ShowKalender");
            toolBar.Children.Add(kalenderButton);

            rootLayout.Children.Add(toolBar);

            Content = rootLayout;
        }
    }
}
