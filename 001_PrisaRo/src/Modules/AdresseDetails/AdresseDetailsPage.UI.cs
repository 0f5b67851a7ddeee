/*
 * Builds the address details page in code: a navigation bar, toolbars and detail tiles, with a
 * full-size drop menu layered on top, all bound by property path to the page's BindingContext.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ImageButton = PrisaRo.Controls.ImageButton;
using ScrollView = Xamarin.Forms.ScrollView;

namespace PrisaRo.Modules.AdresseDetails
{
    public partial class AdresseDetailsPage : ModuleTemplate.ModulePage, IThemeChangedDelegate
    {
        AdresseDetailsPage AdresseDetailsModulePage;

        private void InitializeComponent()
        {
            var stringNotNullOrEmptyBoolConverter = new StringNotNullOrEmptyBoolConverter();
            var objectNotNullBoolConverter = new ObjectNotNullBoolConverter();
            var inverseBoolConverter = new InverseBoolConverter();
            var collectionHasEntrysConverter = new CollectionHasEntrysConverter();

            StyleId = "AdresseDetailsModulePage";
            AdresseDetailsModulePage = this;

            var rootLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            rootLayout.Resources = new ResourceDictionary();
            rootLayout.Resources.Add("StringNotNullOrEmptyBoolConverter", stringNotNullOrEmptyBoolConverter);
            rootLayout.Resources.Add("ObjectNotNullBoolConverter", objectNotNullBoolConverter);
            rootLayout.Resources.Add("InverseBoolConverter", inverseBoolConverter);
            rootLayout.Resources.Add("CollectionHasEntrysConverter", collectionHasEntrysConverter);

            var mainLayout = new StackLayout();
            AbsoluteLayout.SetLayoutBounds(mainLayout, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainLayout, AbsoluteLayoutFlags.SizeProportional);

            // Navigation bar
            var backButton = new NavBarButton { HorizontalOptions = LayoutOptions.Start };
            backButton.SetValue(NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetValue(NavBarButton.ImagePositionProperty, "Left");
            backButton.SetBinding(NavBarButton.TextProperty, "AdresseDetailsModel.PreviousPageTitle");
            backButton.SetBinding(NavBarButton.CommandProperty, "NavigateBackCommand");
            var navigationBar = new NavigationBar { Margin = new Thickness(0) };
            navigationBar.SetValue(NavigationBar.IsBottomLineVisibleProperty, false);
            navigationBar.Content = backButton;
            mainLayout.Children.Add(navigationBar);

            // Top toolbar
            var toolBarTop = new ToolBarTop();
            toolBarTop.SetBinding(VisualElement.IsVisibleProperty, "IsAdresseFeatureSet");

            var fotosButton = new CircleBarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            fotosButton.SetValue(CircleBarButton.TextProperty, "Fotos");
            fotosButton.SetBinding(VisualElement.IsEnabledProperty, "IsGalleryButtonEnabled");
            fotosButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("fotos.png"));
            fotosButton.SetValue(CircleBarButton.DisabledSourceProperty, ImageSource.FromFile("fotos_grau.png"));
            fotosButton.SetBinding(CircleBarButton.CircleTextProperty, "FotosButtonText");
            fotosButton.SetBinding(CircleBarButton.CommandProperty, "ShowExistingFotosCommand");
            fotosButton.SetBinding(VisualElement.IsVisibleProperty, "IsNewGalleryFeatureSupported");
            toolBarTop.Children.Add(fotosButton);

            var dokumenteButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            dokumenteButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("toolbar_document.png"));
            dokumenteButton.DisabledSource = ImageSource.FromFile("dokumente_grau.png");
            dokumenteButton.SetValue(BarButton.TextProperty, "Dokumente");
            dokumenteButton.SetBinding(BarButton.CommandProperty, "ShowDokumenteForObjektadresseCommand");
            dokumenteButton.SetBinding(VisualElement.IsEnabledProperty, "IsDokumenteFeatureSet");
            toolBarTop.Children.Add(dokumenteButton);

            var aufgabenButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            aufgabenButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("aufgaben.png"));
            aufgabenButton.SetValue(BarButton.TextProperty, "Aufgaben");
            aufgabenButton.SetBinding(BarButton.CommandProperty, "ShowAufgabenCommand");
            toolBarTop.Children.Add(aufgabenButton);

            var anlagenButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            anlagenButton.SetValue(BarButton.TextProperty, "Anlagen");
            anlagenButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("anlage.png"));
            anlagenButton.SetBinding(BarButton.CommandProperty, "ShowAnlagenCommand");
            toolBarTop.Children.Add(anlagenButton);

            mainLayout.Children.Add(toolBarTop);

            // Module content
            var baseModule = new ModuleTemplate.BaseModule { VerticalOptions = LayoutOptions.FillAndExpand };
            var moduleLayout = new StackLayout();
            var scrollView = new ScrollView { Padding = new Thickness(0, 10, 0, 0) };
            var contentLayout = new StackLayout { Orientation = StackOrientation.Vertical };

            // Name
            var nameLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            var anredeLabel = new Label();
            anredeLabel.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Anrede");
            nameLayout.Children.Add(anredeLabel);
            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Name");
            nameLayout.Children.Add(nameLabel);
            var name2Label = new Label();
            name2Label.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Name2");
            name2Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.Name2", converter: stringNotNullOrEmptyBoolConverter));
            nameLayout.Children.Add(name2Label);
            var nameTile = new Tile { Content = nameLayout };
            contentLayout.Children.Add(nameTile);

            // Location
            var standortLayout = new StackLayout();
            standortLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.StrPlzOrt", converter: stringNotNullOrEmptyBoolConverter));
            var standortTileLabel = new TileLabel { Text = "Standort" };
            standortLayout.Children.Add(standortTileLabel);
            var standortRow = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10 };
            var addressLabel = new Label { VerticalOptions = LayoutOptions.Center };
            var formattedAddress = new FormattedString();
            var strasseSpan = new Span();
            strasseSpan.SetBinding(Span.TextProperty, "AdresseDetailsModel.Adresse.Strasse");
            formattedAddress.Spans.Add(strasseSpan);
            formattedAddress.Spans.Add(new Span { Text = "\n" });
            var plzOrtSpan = new Span();
            plzOrtSpan.SetBinding(Span.TextProperty, "AdresseDetailsModel.Adresse.PlzOrt");
            formattedAddress.Spans.Add(plzOrtSpan);
            addressLabel.FormattedText = formattedAddress;
            var addressTile = new Tile { HorizontalOptions = LayoutOptions.FillAndExpand, Content = addressLabel };
            standortRow.Children.Add(addressTile);
            var mapsButton = new ImageButton
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 10)
            };
            mapsButton.SetValue(ImageButton.SourceProperty, "location_pin.png");
            mapsButton.SetBinding(ImageButton.CommandProperty, "ShowMaps");
            mapsButton.SetBinding(ImageButton.CommandParameterProperty, "AdresseDetailsModel.Adresse.StrPlzOrt");
            standortRow.Children.Add(mapsButton);
            standortLayout.Children.Add(standortRow);
            contentLayout.Children.Add(standortLayout);

            // Phone
            var telefonLayout = new StackLayout();
            telefonLayout.SetBinding(VisualElement.IsVisibleProperty, "AdresseDetailsModel.Adresse.HasTels");
            var telefonTileLabel = new TileLabel { Text = "Telefon" };
            telefonLayout.Children.Add(telefonTileLabel);
            var telefonRow = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10 };
            var telNumbersLayout = new StackLayout();
            var tel1Label = new Label();
            tel1Label.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Tel1");
            tel1Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.Tel1", converter: stringNotNullOrEmptyBoolConverter));
            telNumbersLayout.Children.Add(tel1Label);
            var tel2Label = new Label();
            tel2Label.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Tel2");
            tel2Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.Tel2", converter: stringNotNullOrEmptyBoolConverter));
            telNumbersLayout.Children.Add(tel2Label);
            var tel3Label = new Label();
            tel3Label.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Tel3");
            tel3Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.Tel3", converter: stringNotNullOrEmptyBoolConverter));
            telNumbersLayout.Children.Add(tel3Label);
            var telTile = new Tile { HorizontalOptions = LayoutOptions.FillAndExpand, Content = telNumbersLayout };
            telefonRow.Children.Add(telTile);
            var phoneButton = new ImageButton
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 10)
            };
            phoneButton.SetValue(ImageButton.SourceProperty, "user_telephone_purple.png");
            phoneButton.SetBinding(ImageButton.CommandProperty, "ShowPhonePickerCommand");
            telefonRow.Children.Add(phoneButton);
            telefonLayout.Children.Add(telefonRow);
            contentLayout.Children.Add(telefonLayout);

            // E-mail
            var emailLayout = new StackLayout();
            emailLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.Email", converter: stringNotNullOrEmptyBoolConverter));
            var emailTileLabel = new TileLabel { Text = "E-Mail" };
            emailLayout.Children.Add(emailTileLabel);
            var emailRow = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10 };
            var emailLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };
            emailLabel.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Email");
            var emailTile = new Tile { HorizontalOptions = LayoutOptions.FillAndExpand, Content = emailLabel };
            emailRow.Children.Add(emailTile);
            var mailButton = new ImageButton
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 10)
            };
            mailButton.SetValue(ImageButton.SourceProperty, "mail.png");
            mailButton.SetBinding(ImageButton.CommandProperty, "SendMailCommand");
            mailButton.SetBinding(ImageButton.CommandParameterProperty, "AdresseDetailsModel.Adresse.Email");
            emailRow.Children.Add(mailButton);
            emailLayout.Children.Add(emailRow);
            contentLayout.Children.Add(emailLayout);

            // Customer numbers
            var numbersGrid = new Grid();
            numbersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            numbersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            numbersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var debitorText = new LabeledText { HorizontalOptions = LayoutOptions.FillAndExpand };
            Grid.SetColumn(debitorText, 0);
            debitorText.SetValue(LabeledText.LabelTextProperty, "Debitorennummer");
            debitorText.SetBinding(LabeledText.TextProperty, "AdresseDetailsModel.Adresse.DebitorenNummer");
            debitorText.SetBinding(VisualElement.IsVisibleProperty, new Binding("AdresseDetailsModel.Adresse.DebitorenNummer", converter: objectNotNullBoolConverter));
            numbersGrid.Children.Add(debitorText);
            var kundennummerText = new LabeledText { HorizontalOptions = LayoutOptions.FillAndExpand };
            Grid.SetColumn(kundennummerText, 1);
            kundennummerText.SetValue(LabeledText.LabelTextProperty, "Eigene Kundennummer");
            kundennummerText.SetBinding(LabeledText.TextProperty, "AdresseDetailsModel.Adresse.EigeneKundennummer");
            numbersGrid.Children.Add(kundennummerText);
            contentLayout.Children.Add(numbersGrid);

            // Info
            var infoLayout = new StackLayout();
            infoLayout.SetBinding(VisualElement.IsVisibleProperty, "IsInfoVisible");
            var infoTileLabel = new TileLabel { Text = "Info" };
            infoLayout.Children.Add(infoTileLabel);
            var infoLabel = new Label();
            infoLabel.SetBinding(Label.TextProperty, "AdresseDetailsModel.Adresse.Info");
            var infoTile = new Tile { Content = infoLabel };
            infoLayout.Children.Add(infoTile);
            contentLayout.Children.Add(infoLayout);

            scrollView.Content = contentLayout;
            moduleLayout.Children.Add(scrollView);
            baseModule.Content = moduleLayout;
            mainLayout.Children.Add(baseModule);

            // Bottom toolbar
            var toolBar = new ToolBar();

            var kontakteButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            kontakteButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("user_telephone_purple.png"));
            kontakteButton.SetValue(BarButton.TextProperty, "Kontakte");
            kontakteButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("AdresseDetailsModel.Adresse.Contacts", converter: collectionHasEntrysConverter));
            kontakteButton.DisabledSource = ImageSource.FromFile("user_telephone_grau.png");
            kontakteButton.SetBinding(BarButton.CommandProperty, "ShowAnsprechpartnerCommand");
            toolBar.Children.Add(kontakteButton);

            var hinweiseButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            hinweiseButton.SetValue(BarButton.TextProperty, "Hinweise");
            hinweiseButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("notizen.png"));
            hinweiseButton.SetBinding(VisualElement.IsVisibleProperty, "IsAdresseFeatureSet");
            hinweiseButton.SetBinding(BarButton.CommandProperty, "ShowHinweiseCommand");
            toolBar.Children.Add(hinweiseButton);

            var logbuchButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            logbuchButton.SetValue(BarButton.TextProperty, "Logbuch");
            logbuchButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("logbuch.png"));
            logbuchButton.DisabledSource = ImageSource.FromFile("logbuch_grau.png");
            logbuchButton.SetBinding(VisualElement.IsEnabledProperty, "IsLogbuchEnabled");
            logbuchButton.SetBinding(BarButton.CommandProperty, "ShowLogbuchCommand");
            toolBar.Children.Add(logbuchButton);

            var favoritButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            favoritButton.SetValue(BarButton.TextProperty, "Favorit");
            favoritButton.SetBinding(BarButton.SourceProperty, "FavoritenIcon");
            favoritButton.SetBinding(BarButton.CommandProperty, "ToggleFavoritenCommand");
            toolBar.Children.Add(favoritButton);

            mainLayout.Children.Add(toolBar);
            rootLayout.Children.Add(mainLayout);

            // Drop menu
            var dropMenu = new DropMenu();
            AbsoluteLayout.SetLayoutBounds(dropMenu, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(dropMenu, AbsoluteLayoutFlags.SizeProportional);
            dropMenu.SetBinding(DropMenu.ShowProperty, "IsDropMenuVisible");
            var dropMenuLayout = new StackLayout();
            var qrCodeButton = new DropButton();
            qrCodeButton.SetValue(DropButton.TextProperty, "Service Sticker zuweisen");
            qrCodeButton.SetValue(DropButton.SourceProperty, "qrcode.png");
            qrCodeButton.SetBinding(DropButton.CommandProperty, "QrCodeZuweisenCommand");
            dropMenuLayout.Children.Add(qrCodeButton);
            var dropFotosButton = new DropButton();
            dropFotosButton.SetValue(DropButton.TextProperty, "Fotos");
            dropFotosButton.SetValue(DropButton.SourceProperty, "fotos.png");
            dropFotosButton.SetBinding(DropButton.CommandProperty, "ShowExistingFotosCommand");
            dropMenuLayout.Children.Add(dropFotosButton);
            dropMenu.Content = dropMenuLayout;
            rootLayout.Children.Add(dropMenu);

            Content = rootLayout;
        }
    }
}
