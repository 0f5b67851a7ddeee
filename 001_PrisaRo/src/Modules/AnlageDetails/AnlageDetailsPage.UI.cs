/*
 * Builds the page in code and binds each control to view-model properties; IsEditMode switches
 * between read-only and editable controls.
 */
using Xamarin.Forms;
using ScrollView = Xamarin.Forms.ScrollView;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.AnlageDetails
{
    public partial class AnlageDetailsPage : ModulePage
    {
        private void InitializeComponent()
        {
            var inverseBoolConverter = new InverseBoolConverter();
            var intIsZeroConverter = new IntIsZeroConverter();
            var intNotZeroConverter = new IntNotZeroConverter();
            var stringNotNullOrEmptyBoolConverter = new StringNotNullOrEmptyBoolConverter();

            AnlageDetailsModulePage = this;

            var rootLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var mainLayout = new StackLayout
            {
                Resources = new ResourceDictionary
                {
                    { "InverseBoolConverter", inverseBoolConverter },
                    { "IntIsZeroConverter", intIsZeroConverter },
                    { "IntNotZeroConverter", intNotZeroConverter },
                    { "StringNotNullOrEmptyBoolConverter", stringNotNullOrEmptyBoolConverter }
                }
            };
            AbsoluteLayout.SetLayoutBounds(mainLayout, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainLayout, AbsoluteLayoutFlags.SizeProportional);

            // Navigation bar
            var navigationBar = new NavigationBar { Margin = new Thickness(0) };
            navigationBar.SetValue(NavigationBar.IsBottomLineVisibleProperty, false);
            var navigationLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            var backButton = new NavBarButton();
            backButton.SetValue(NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode", converter: inverseBoolConverter));
            backButton.SetValue(NavBarButton.ImagePositionProperty, "Left");
            backButton.SetBinding(NavBarButton.TextProperty, new Binding("AnlageDetailsModel.PreviousPageTitle"));
            backButton.HorizontalOptions = LayoutOptions.Start;
            backButton.SetBinding(NavBarButton.CommandProperty, new Binding("NavigateBackCommand"));
            navigationLayout.Children.Add(backButton);

            var editButton = new NavBarButton();
            editButton.SetValue(NavBarButton.TextProperty, "Bearbeiten");
            editButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditButtonVisible"));
            editButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            editButton.SetBinding(NavBarButton.CommandProperty, new Binding("ActivateEditModeCommand"));
            navigationLayout.Children.Add(editButton);

            var cancelButton = new NavBarButton();
            cancelButton.SetValue(NavBarButton.TextProperty, "Abbrechen");
            cancelButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode"));
            cancelButton.SetBinding(NavBarButton.CommandProperty, new Binding("CancelCommand"));
            cancelButton.HorizontalOptions = LayoutOptions.Start;
            navigationLayout.Children.Add(cancelButton);

            var finishButton = new NavBarButton();
            finishButton.SetValue(NavBarButton.TextProperty, "Fertig");
            finishButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode"));
            finishButton.SetBinding(NavBarButton.AsyncCommandProperty, new Binding("FinishEditModeAsyncCommand"));
            finishButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            navigationLayout.Children.Add(finishButton);

            navigationBar.Content = navigationLayout;
            mainLayout.Children.Add(navigationBar);

            // Top tool bar
            var toolBarTop = new ToolBarTop { VerticalOptions = LayoutOptions.End };
            toolBarTop.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode", converter: inverseBoolConverter));

            var fotosButton = new CircleBarButton();
            fotosButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("fotos.png"));
            fotosButton.SetValue(CircleBarButton.DisabledSourceProperty, ImageSource.FromFile("fotos_grau.png"));
            fotosButton.SetValue(CircleBarButton.TextProperty, "Fotos");
            fotosButton.SetBinding(CircleBarButton.CommandProperty, new Binding("ShowFotosCommand"));
            fotosButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("AnlageDetailsModel.Anlage.LabelId"));
            fotosButton.SetBinding(CircleBarButton.CircleTextProperty, new Binding("FotosText"));
            fotosButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBarTop.Children.Add(fotosButton);

            var dokumenteButton = new BarButton();
            dokumenteButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("toolbar_document.png"));
            dokumenteButton.DisabledSource = ImageSource.FromFile("dokumente_grau.png");
            dokumenteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsDokumenteEnabled"));
            dokumenteButton.SetValue(BarButton.TextProperty, "Dokumente");
            dokumenteButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            dokumenteButton.SetBinding(BarButton.CommandProperty, new Binding("ShowDokumenteCommand"));
            toolBarTop.Children.Add(dokumenteButton);

            var checklisteButton = new BarButton();
            checklisteButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("checkliste.png"));
            checklisteButton.SetValue(BarButton.TextProperty, "Checkliste");
            checklisteButton.DisabledSource = ImageSource.FromFile("checkliste_grau.png");
            checklisteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("AnlageDetailsModel.KdLabelId", converter: intIsZeroConverter));
            checklisteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsChecklisteEnabled"));
            checklisteButton.SetBinding(BarButton.CommandProperty, new Binding("ShowChecklisteCommand"));
            checklisteButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBarTop.Children.Add(checklisteButton);

            var anlageButton = new BarButton();
            anlageButton.SetValue(BarButton.TextProperty, "Anlage");
            anlageButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("anlage.png"));
            anlageButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            anlageButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAnlageButtonVisible"));
            anlageButton.SetBinding(BarButton.CommandProperty, new Binding("ShowAnlageDetailsCommand"));
            toolBarTop.Children.Add(anlageButton);

            var geraeteButton = new BarButton();
            geraeteButton.SetValue(BarButton.TextProperty, "Geräte");
            geraeteButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("geraete.png"));
            geraeteButton.DisabledSource = ImageSource.FromFile("geraete_grau.png");
            geraeteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("AnlageDetailsModel.Anlage.AnzGeraete", converter: intNotZeroConverter));
            geraeteButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            geraeteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsGeraeteButtonVisible"));
            geraeteButton.SetBinding(BarButton.CommandProperty, new Binding("ShowGeraeteCommand"));
            toolBarTop.Children.Add(geraeteButton);

            mainLayout.Children.Add(toolBarTop);

            // Content
            var baseModule = new BaseModule();
            var scrollView = new ScrollView();
            var contentLayout = new StackLayout();

            var geraetText = new LabeledText();
            geraetText.SetValue(LabeledText.LabelTextProperty, "Gerät");
            geraetText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.Anlagename"));
            geraetText.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsGeraetVisible"));
            contentLayout.Children.Add(geraetText);

            var anlageText = new LabeledText();
            anlageText.SetValue(LabeledText.LabelTextProperty, "Anlage");
            anlageText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.Hauptnummer"));
            contentLayout.Children.Add(anlageText);

            contentLayout.Children.Add(new TileLabel { Text = "Eigene Anlagennummer" });

            var deviceIdEntry = new BorderedEntry();
            deviceIdEntry.SetBinding(BorderedEntry.TextProperty, new Binding("AnlageDetailsModel.DeviceId"));
            deviceIdEntry.SetValue(BorderedEntry.MaxLengthProperty, 50);
            deviceIdEntry.SetBinding(BorderedEntry.IsEnabledProperty, new Binding("IsEditMode"));
            contentLayout.Children.Add(deviceIdEntry);

            var detailsGrid = new Grid();
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var artText = new LabeledText();
            artText.SetValue(LabeledText.LabelTextProperty, "Art");
            artText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.Anlagenart"));
            Grid.SetRow(artText, 0);
            Grid.SetColumn(artText, 0);
            detailsGrid.Children.Add(artText);

            var vertragText = new LabeledText();
            vertragText.SetValue(LabeledText.LabelTextProperty, "Vertragsnummer");
            vertragText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.Vertrag.Nummer"));
            Grid.SetRow(vertragText, 0);
            Grid.SetColumn(vertragText, 1);
            detailsGrid.Children.Add(vertragText);

            var objektadresseText = new LabeledText();
            objektadresseText.SetValue(LabeledText.LabelTextProperty, "Objektadresse");
            objektadresseText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.StandortAdr.Suchwort"));
            Grid.SetRow(objektadresseText, 1);
            Grid.SetColumn(objektadresseText, 0);
            detailsGrid.Children.Add(objektadresseText);

            var standortLayout = new StackLayout();
            Grid.SetRow(standortLayout, 1);
            Grid.SetColumn(standortLayout, 1);
            standortLayout.Children.Add(new TileLabel { Text = "Standort" });
            var standortEntry = new BorderedEntry();
            standortEntry.SetBinding(BorderedEntry.TextProperty, new Binding("AnlageDetailsModel.Standort"));
            standortEntry.SetValue(BorderedEntry.MaxLengthProperty, 50);
            standortEntry.SetBinding(BorderedEntry.IsEnabledProperty, new Binding("IsEditMode"));
            standortLayout.Children.Add(standortEntry);
            detailsGrid.Children.Add(standortLayout);

            var eigentuemerText = new LabeledText();
            eigentuemerText.SetValue(LabeledText.LabelTextProperty, "Eigentümer");
            eigentuemerText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.EigentuemerAdr.Suchwort"));
            Grid.SetRow(eigentuemerText, 2);
            Grid.SetColumn(eigentuemerText, 0);
            detailsGrid.Children.Add(eigentuemerText);

            var rechnungsempfaengerText = new LabeledText();
            rechnungsempfaengerText.SetValue(LabeledText.LabelTextProperty, "Rechnungsempfänger");
            rechnungsempfaengerText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.RechnungAdr.Suchwort"));
            Grid.SetRow(rechnungsempfaengerText, 2);
            Grid.SetColumn(rechnungsempfaengerText, 1);
            detailsGrid.Children.Add(rechnungsempfaengerText);

            var hausmeisterLayout = new StackLayout();
            Grid.SetRow(hausmeisterLayout, 3);
            Grid.SetColumn(hausmeisterLayout, 0);
            hausmeisterLayout.Children.Add(new TileLabel { Text = "Hausmeister" });
            var hausmeisterButton = new TextArrowButton();
            hausmeisterButton.SetBinding(TextImageButton.TextProperty, new Binding("AnlageDetailsModel.Anlage.HausmeisterAdr.Suchwort"));
            hausmeisterButton.SetBinding(TextImageButton.CommandProperty, new Binding("OpenAdresseDetailsCommand"));
            hausmeisterButton.SetBinding(TextImageButton.CommandParameterProperty, new Binding("AnlageDetailsModel.Anlage.HausmeisterAdr.LabelId"));
            hausmeisterButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsHausmeisterEnabled"));
            hausmeisterLayout.Children.Add(hausmeisterButton);
            detailsGrid.Children.Add(hausmeisterLayout);

            var schluesselLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(schluesselLayout, 3);
            Grid.SetColumn(schluesselLayout, 1);
            var schluesselText = new LabeledText();
            schluesselText.SetValue(LabeledText.LabelTextProperty, "Schlüssel-Nr.");
            schluesselText.SetBinding(LabeledText.TextProperty, new Binding("AnlageDetailsModel.Anlage.SchluesselNr"));
            schluesselText.HorizontalOptions = LayoutOptions.FillAndExpand;
            schluesselLayout.Children.Add(schluesselText);
            var schluesselQrButton = new BorderedImageButton();
            schluesselQrButton.SetValue(BorderedImageButton.SourceProperty, "schluessel.png");
            schluesselQrButton.Margin = new Thickness(6, 0, 0, 10);
            schluesselQrButton.SetBinding(BorderedImageButton.CommandProperty, new Binding("ShowSchluesselQrCommand"));
            schluesselQrButton.WidthRequest = 36;
            schluesselQrButton.MinimumWidthRequest = 36;
            schluesselQrButton.HeightRequest = 36;
            schluesselQrButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 20d);
            schluesselQrButton.VerticalOptions = LayoutOptions.End;
            schluesselQrButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("AnlageDetailsModel.Anlage.SchluesselNr", converter: stringNotNullOrEmptyBoolConverter));
            schluesselLayout.Children.Add(schluesselQrButton);
            detailsGrid.Children.Add(schluesselLayout);

            contentLayout.Children.Add(detailsGrid);

            contentLayout.Children.Add(new TileLabel { Text = "Bemerkung" });

            var infoTile = new Tile();
            infoTile.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode", converter: inverseBoolConverter));
            var infoLabel = new Label();
            infoLabel.SetBinding(Label.TextProperty, new Binding("AnlageDetailsModel.Info"));
            infoTile.Content = infoLabel;
            contentLayout.Children.Add(infoTile);

            var infoEditor = new BorderedEditor();
            infoEditor.SetBinding(BorderedEditor.TextProperty, new Binding("AnlageDetailsModel.Info"));
            infoEditor.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode"));
            infoEditor.HeightRequest = 200;
            contentLayout.Children.Add(infoEditor);

            contentLayout.Children.Add(new TileLabel { Text = "Zusatzfelder" });

            var zusatzTile = new Tile();
            var zusatzGrid = new Grid();
            zusatzGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            zusatzGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            zusatzGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            zusatzGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            zusatzGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var zusatz1Label = new Label { Text = "Zusatz 1", Margin = new Thickness(0, 0, 0, 10), VerticalTextAlignment = TextAlignment.Center };
            Grid.SetRow(zusatz1Label, 0);
            Grid.SetColumn(zusatz1Label, 0);
            zusatzGrid.Children.Add(zusatz1Label);

            var zusatz1Entry = new BorderedEntry();
            zusatz1Entry.SetBinding(BorderedEntry.TextProperty, new Binding("AnlageDetailsModel.Zusatz1"));
            zusatz1Entry.SetBinding(BorderedEntry.IsEnabledProperty, new Binding("IsEditMode"));
            Grid.SetRow(zusatz1Entry, 0);
            Grid.SetColumn(zusatz1Entry, 1);
            zusatz1Entry.SetValue(BorderedEntry.MaxLengthProperty, 30);
            zusatzGrid.Children.Add(zusatz1Entry);

            var zusatz2Label = new Label { Text = "Zusatz 2", Margin = new Thickness(0, 0, 0, 10), VerticalTextAlignment = TextAlignment.Center };
            Grid.SetRow(zusatz2Label, 1);
            Grid.SetColumn(zusatz2Label, 0);
            zusatzGrid.Children.Add(zusatz2Label);

            var zusatz2Entry = new BorderedEntry();
            zusatz2Entry.SetBinding(BorderedEntry.TextProperty, new Binding("AnlageDetailsModel.Zusatz2"));
            zusatz2Entry.SetBinding(BorderedEntry.IsEnabledProperty, new Binding("IsEditMode"));
            Grid.SetRow(zusatz2Entry, 1);
            Grid.SetColumn(zusatz2Entry, 1);
            zusatz2Entry.SetValue(BorderedEntry.MaxLengthProperty, 30);
            zusatzGrid.Children.Add(zusatz2Entry);

            var zusatz3Label = new Label { Text = "Zusatz 3", Margin = new Thickness(0, 0, 0, 3), VerticalTextAlignment = TextAlignment.Center };
            Grid.SetRow(zusatz3Label, 2);
            Grid.SetColumn(zusatz3Label, 0);
            zusatzGrid.Children.Add(zusatz3Label);

            var zusatz3Entry = new BorderedEntry();
            zusatz3Entry.SetBinding(BorderedEntry.TextProperty, new Binding("AnlageDetailsModel.Zusatz3"));
            zusatz3Entry.SetBinding(BorderedEntry.IsEnabledProperty, new Binding("IsEditMode"));
            Grid.SetRow(zusatz3Entry, 2);
            Grid.SetColumn(zusatz3Entry, 1);
            zusatz3Entry.Margin = new Thickness(0, 0, 0, 3);
            zusatz3Entry.SetValue(BorderedEntry.MaxLengthProperty, 30);
            zusatzGrid.Children.Add(zusatz3Entry);

            zusatzTile.Content = zusatzGrid;
            contentLayout.Children.Add(zusatzTile);

            scrollView.Content = contentLayout;
            baseModule.Content = scrollView;
            mainLayout.Children.Add(baseModule);

            // Bottom tool bar
            var toolBar = new ToolBar { VerticalOptions = LayoutOptions.End };
            toolBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditMode", converter: inverseBoolConverter));

            var karteikarteButton = new BarButton();
            karteikarteButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("kartei.png"));
            karteikarteButton.SetValue(BarButton.TextProperty, "Karteikarte");
            karteikarteButton.DisabledSource = ImageSource.FromFile("karteikarte_grau.png");
            karteikarteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsKarteikarteEnabled"));
            karteikarteButton.SetBinding(BarButton.CommandProperty, new Binding("ShowKarteikartenCommand"));
            karteikarteButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBar.Children.Add(karteikarteButton);

            var logbuchButton = new BarButton();
            logbuchButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("logbuch.png"));
            logbuchButton.SetValue(BarButton.TextProperty, "Logbuch");
            logbuchButton.DisabledSource = ImageSource.FromFile("logbuch_grau.png");
            logbuchButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsLogbuchEnabled"));
            logbuchButton.SetBinding(BarButton.CommandProperty, new Binding("ShowLogbuchCommand"));
            logbuchButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBar.Children.Add(logbuchButton);

            var wartungButton = new BarButton();
            wartungButton.SetBinding(BarButton.SourceProperty, new Binding("KalenderSource"));
            wartungButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsWartungstermineEnabled"));
            wartungButton.SetValue(BarButton.TextProperty, "Wartung");
            wartungButton.SetBinding(BarButton.CommandProperty, new Binding("ShowWartungstermineCommand"));
            wartungButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBar.Children.Add(wartungButton);

            mainLayout.Children.Add(toolBar);
            rootLayout.Children.Add(mainLayout);

            // Drop menu
            var dropMenu = new DropMenu();
            AbsoluteLayout.SetLayoutBounds(dropMenu, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(dropMenu, AbsoluteLayoutFlags.SizeProportional);
            dropMenu.SetBinding(DropMenu.ShowProperty, new Binding("IsDropMenuVisible"));
            var dropLayout = new StackLayout();

            var qrCodeDropButton = new DropButton();
            qrCodeDropButton.SetValue(DropButton.TextProperty, "Service Sticker zuweisen");
            qrCodeDropButton.SetValue(DropButton.SourceProperty, "qrcode.png");
            qrCodeDropButton.HorizontalOptions = LayoutOptions.Start;
            qrCodeDropButton.SetBinding(DropButton.CommandProperty, new Binding("QrCodeZuweisenCommand"));
            dropLayout.Children.Add(qrCodeDropButton);

            var wartungDropButton = new DropButton();
            wartungDropButton.SetBinding(DropButton.SourceProperty, new Binding("KalenderSource"));
            wartungDropButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsWartungstermineEnabled"));
            wartungDropButton.SetValue(DropButton.TextProperty, "Wartung");
            wartungDropButton.SetBinding(DropButton.CommandProperty, new Binding("ShowWartungstermineCommand"));
            wartungDropButton.HorizontalOptions = LayoutOptions.Start;
            dropLayout.Children.Add(wartungDropButton);

            dropMenu.Content = dropLayout;
            rootLayout.Children.Add(dropMenu);

            Content = rootLayout;
        }
    }
}
