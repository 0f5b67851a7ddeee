/*
 * Builds the page's layout in code, binding its controls by path to properties and commands of its
 * binding context.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using ScrollView = Xamarin.Forms.ScrollView;

namespace PrisaRo.Modules.Kundendienst.Ausfuehrung
{
    public partial class KDAusfuehrungPage : ModulePage
    {
        /// <summary>
        /// The drop menu is added to the root AbsoluteLayout after mainLayout, so it is drawn above
        /// the page content.
        /// </summary>
        private void InitializeComponent()
        {
            var inverseBoolConverter = new InverseBoolConverter();
            var intNotZeroConverter = new ValueConverterGroup();
            intNotZeroConverter.Add(new IntIsZeroConverter());
            intNotZeroConverter.Add(new InverseBoolConverter());
            var stringNotEmptyBoolConverter = new ValueConverterGroup();
            stringNotEmptyBoolConverter.Add(new StringIsEmptyBoolConverter());
            stringNotEmptyBoolConverter.Add(new InverseBoolConverter());
            var objectNotNullConverter = new ObjectNotNullBoolConverter();

            var resources = new ResourceDictionary();
            resources.Add("InverseBoolConverter", inverseBoolConverter);
            resources.Add("IntNotZeroConverter", intNotZeroConverter);
            resources.Add("StringNotEmptyBoolConverter", stringNotEmptyBoolConverter);
            resources.Add("ObjectNotNullConverter", objectNotNullConverter);

            var rootLayout = new AbsoluteLayout { Resources = resources };

            var mainLayout = new StackLayout();
            AbsoluteLayout.SetLayoutBounds(mainLayout, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainLayout, AbsoluteLayoutFlags.SizeProportional);

            // Navigation bar
            var backButton = new NavBarButton { HorizontalOptions = LayoutOptions.Start };
            backButton.SetValue(NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetValue(NavBarButton.ImagePositionProperty, "Left");
            backButton.SetValue(NavBarButton.TextProperty, "Zurück");
            backButton.SetBinding(NavBarButton.CommandProperty, "NavigateBackCommand");

            var abschlussButton = new NavBarButton { HorizontalOptions = LayoutOptions.EndAndExpand };
            abschlussButton.SetValue(NavBarButton.ImagePositionProperty, "Right");
            abschlussButton.SetValue(NavBarButton.TextProperty, "Abschließen");
            abschlussButton.SetBinding(VisualElement.IsVisibleProperty, "IsAbschlussVisible");
            abschlussButton.SetBinding(NavBarButton.CommandProperty, "ShowAbschlussOverlayCommand");

            var navBarContent = new StackLayout { Orientation = StackOrientation.Horizontal };
            navBarContent.Children.Add(backButton);
            navBarContent.Children.Add(abschlussButton);

            var navBar = new NavBar { Margin = new Thickness(0) };
            navBar.SetValue(NavBar.IsBottomLineVisibleProperty, false);
            navBar.SetValue(ContentView.ContentProperty, navBarContent);
            mainLayout.Children.Add(navBar);

            // Top toolbar
            var toolBarTop = new ToolBarTop();
            toolBarTop.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFotoApp", converter: inverseBoolConverter));

            var fotosButton = new CircleBarButton
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 110
            };
            fotosButton.SetValue(CircleBarButton.TextProperty, "Fotos");
            fotosButton.SetBinding(CircleBarButton.CommandProperty, "ShowExistingFotosCommand");
            fotosButton.SetBinding(CircleBarButton.CircleTextProperty, "FotosText");
            fotosButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("fotos.png"));
            toolBarTop.Children.Add(fotosButton);

            var materialButton = new BarButton
            {
                WidthRequest = 110,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            materialButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("material.png"));
            materialButton.DisabledSource = ImageSource.FromFile("material_grau.png");
            materialButton.SetValue(BarButton.TextProperty, "Material");
            materialButton.SetBinding(BarButton.CommandProperty, "ShowMaterialArtikelCommand");
            materialButton.SetBinding(VisualElement.IsEnabledProperty, "IsMaterialEnabled");
            toolBarTop.Children.Add(materialButton);

            var dokumenteButton = new CircleBarButton
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 110
            };
            dokumenteButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("toolbar_document.png"));
            dokumenteButton.SetValue(CircleBarButton.TextProperty, "Dokumente");
            dokumenteButton.SetBinding(CircleBarButton.CircleNumberProperty, "DocumentCollector.NumberDocuments");
            dokumenteButton.SetBinding(CircleBarButton.CommandProperty, "ShowDokumenteCommand");
            toolBarTop.Children.Add(dokumenteButton);

            var anlageButton = new BarButton
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 110
            };
            anlageButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("anlage.png"));
            anlageButton.SetValue(BarButton.TextProperty, "Anlage");
            anlageButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("Auftrag.Anlage", converter: objectNotNullConverter));
            anlageButton.DisabledSource = ImageSource.FromFile("anlage_grau.png");
            anlageButton.SetBinding(BarButton.CommandProperty, "ShowAnlageCommand");
            anlageButton.SetBinding(BarButton.CommandParameterProperty, "Auftrag.Anlage.LabelId");
            toolBarTop.Children.Add(anlageButton);

            mainLayout.Children.Add(toolBarTop);

            // Module content
            var moduleLayout = new StackLayout();

            var hinweisLabel = new Label
            {
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center
            };
            hinweisLabel.SetBinding(Label.TextProperty, "IsSealedHinweisText");

            var hinweisFrame = new Frame
            {
                CornerRadius = 5f,
                Padding = new Thickness(5),
                Margin = new Thickness(0, 5, 0, 10),
                Content = hinweisLabel
            };
            hinweisFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSealedHinweisText", converter: stringNotEmptyBoolConverter));
            hinweisFrame.SetDynamicResource(Frame.BorderColorProperty, "BorderColorDisabledFrame");
            hinweisFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColorWarning");
            moduleLayout.Children.Add(hinweisFrame);

            var scrollView = new ScrollView { Padding = new Thickness(0, 10, 0, 0) };
            var scrollContent = new StackLayout();

            // Auftrag
            scrollContent.Children.Add(new TileLabel { Text = "Auftrag" });

            var auftragsnummerButton = new TextImageButton { HorizontalOptions = LayoutOptions.FillAndExpand };
            auftragsnummerButton.SetBinding(TextImageButton.TextProperty, "Auftrag.Auftrnr");
            auftragsnummerButton.SetValue(TextImageButton.ImageSourceProperty, "kopieren.png");
            auftragsnummerButton.SetBinding(TextImageButton.CommandProperty, "KopiereAuftragsnummerCommand");
            scrollContent.Children.Add(auftragsnummerButton);

            // Arbeit
            scrollContent.Children.Add(new TileLabel { Text = "Arbeit" });

            var auftragstextGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            var auftragstextLabel = new Label { MinimumHeightRequest = 54 };
            auftragstextLabel.SetBinding(Label.TextProperty, "Auftrag.Auftragtext");
            var auftragstextTile = new Tile();
            auftragstextTile.SetValue(ContentView.ContentProperty, auftragstextLabel);
            Grid.SetColumn(auftragstextTile, 0);
            auftragstextGrid.Children.Add(auftragstextTile);

            var translateButton = new BorderedImageButton
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 54,
                HeightRequest = 54,
                MinimumHeightRequest = 54,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetColumn(translateButton, 1);
            translateButton.SetValue(BorderedImageButton.SourceProperty, "translate.png");
            translateButton.SetBinding(VisualElement.IsVisibleProperty, "IsKIUebersetzenEnabled");
            translateButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("Auftrag.Auftragtext", converter: stringNotEmptyBoolConverter));
            translateButton.SetBinding(BorderedImageButton.CommandProperty, "TranslateCommand");
            translateButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 38d);
            auftragstextGrid.Children.Add(translateButton);

            scrollContent.Children.Add(auftragstextGrid);

            // Checkliste
            var checklisteLayout = new StackLayout();
            checklisteLayout.SetBinding(VisualElement.IsVisibleProperty, "IsChecklisteEnabled");
            checklisteLayout.Children.Add(new TileLabel { Text = "Checkliste" });

            var checklisteLabel = new Label();
            checklisteLabel.SetBinding(Label.TextProperty, "ChecklisteText");
            var checklisteTile = new ArrowTile();
            checklisteTile.SetBinding(ImageTile.CommandProperty, "ShowChecklisteCommand");
            checklisteTile.SetValue(ContentView.ContentProperty, checklisteLabel);
            checklisteLayout.Children.Add(checklisteTile);

            scrollContent.Children.Add(checklisteLayout);

            // Material
            var materialLayout = new StackLayout();
            materialLayout.SetBinding(VisualElement.IsVisibleProperty, "IsMaterialerfassungVisible");
            materialLayout.Children.Add(new TileLabel { Text = "Material" });

            var materialRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 6
            };

            var materialLabel = new Label();
            materialLabel.SetBinding(Label.TextProperty, "MaterialText");
            var materialTile = new ArrowTile { HorizontalOptions = LayoutOptions.FillAndExpand };
            materialTile.SetBinding(ImageTile.CommandProperty, "ShowMaterialCommand");
            materialTile.SetValue(ContentView.ContentProperty, materialLabel);
            materialRow.Children.Add(materialTile);

            var deleteMaterialButton = new BorderedImageButton
            {
                WidthRequest = 36,
                MinimumWidthRequest = 36,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 0, 0, 10)
            };
            deleteMaterialButton.SetValue(BorderedImageButton.SourceProperty, "muelleimer.png");
            deleteMaterialButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 30d);
            deleteMaterialButton.SetBinding(BorderedImageButton.CommandProperty, "DeleteMaterialCommand");
            deleteMaterialButton.SetBinding(VisualElement.IsVisibleProperty, "IsMaterialOrphaned");
            materialRow.Children.Add(deleteMaterialButton);

            var uploadMaterialButton = new BorderedImageButton
            {
                WidthRequest = 36,
                MinimumWidthRequest = 36,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 0, 0, 10)
            };
            uploadMaterialButton.SetValue(BorderedImageButton.SourceProperty, "cloud.png");
            uploadMaterialButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 30d);
            uploadMaterialButton.SetBinding(BorderedImageButton.CommandProperty, "UploadMaterialCommand");
            uploadMaterialButton.SetBinding(VisualElement.IsVisibleProperty, "IsMaterialOrphaned");
            materialRow.Children.Add(uploadMaterialButton);

            materialLayout.Children.Add(materialRow);
            scrollContent.Children.Add(materialLayout);

            // Leistungserfassung
            scrollContent.Children.Add(new TileLabel { Text = "Leistungserfassung" });

            var leistungRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10
            };

            var leistungListeButton = new TextArrowButton { HorizontalOptions = LayoutOptions.FillAndExpand };
            leistungListeButton.SetBinding(TextImageButton.TextProperty, "LeistungserfassungText");
            leistungListeButton.SetBinding(TextImageButton.CommandProperty, "ShowLeistungListeCommand");
            leistungRow.Children.Add(leistungListeButton);

            var uploadLeistungenButton = new CircleBarButton { HorizontalOptions = LayoutOptions.End };
            uploadLeistungenButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("cloud.png"));
            uploadLeistungenButton.SetValue(CircleBarButton.DisabledSourceProperty, ImageSource.FromFile("cloud_grau.png"));
            uploadLeistungenButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("NumberUploadableLeistungen", converter: intNotZeroConverter));
            uploadLeistungenButton.SetBinding(CircleBarButton.CircleNumberProperty, "NumberUploadableLeistungen");
            uploadLeistungenButton.SetBinding(CircleBarButton.CommandProperty, "UploadLeistungenCommand");
            leistungRow.Children.Add(uploadLeistungenButton);

            var addLeistungButton = new PrisaRo.Controls.ImageButton { HorizontalOptions = LayoutOptions.End };
            addLeistungButton.SetValue(PrisaRo.Controls.ImageButton.SourceProperty, "plus.png");
            addLeistungButton.SetBinding(VisualElement.IsVisibleProperty, "IsAddLeistungVisible");
            addLeistungButton.SetBinding(PrisaRo.Controls.ImageButton.CommandProperty, "AddLeistungCommand");
            leistungRow.Children.Add(addLeistungButton);

            scrollContent.Children.Add(leistungRow);

            // Abschluss-Checkliste
            var abschlusschecklisteLayout = new StackLayout();
            abschlusschecklisteLayout.SetBinding(VisualElement.IsVisibleProperty, "IsAbschlusschecklisteVisible");
            abschlusschecklisteLayout.Children.Add(new TileLabel { Text = "Abschluss-Checkliste" });

            var abschlusschecklisteButton = new TextArrowButton();
            abschlusschecklisteButton.SetBinding(TextImageButton.TextProperty, "AbschlusschecklisteText");
            abschlusschecklisteButton.SetBinding(TextImageButton.CommandProperty, "ShowAbschlusschecklisteCommand");
            abschlusschecklisteButton.SetBinding(VisualElement.IsEnabledProperty, "IsAbschlusschecklisteEnabled");
            abschlusschecklisteLayout.Children.Add(abschlusschecklisteButton);

            scrollContent.Children.Add(abschlusschecklisteLayout);

            // Unterschrift Mitarbeiter
            var unterschriftTechnikerLayout = new StackLayout();
            unterschriftTechnikerLayout.SetBinding(VisualElement.IsVisibleProperty, "IsUnterschriftTechnikerVisible");
            unterschriftTechnikerLayout.Children.Add(new TileLabel { Text = "Unterschrift Mitarbeiter" });

            var unterschriftTechnikerButton = new TextArrowButton();
            unterschriftTechnikerButton.SetBinding(TextImageButton.CommandProperty, "ShowUnterschriftTechnikerCommand");
            unterschriftTechnikerButton.SetBinding(TextImageButton.TextProperty, "UnterschriftTechnikerText");
            unterschriftTechnikerButton.SetBinding(VisualElement.IsEnabledProperty, "IsUnterschriftTechnikerEnabled");
            unterschriftTechnikerLayout.Children.Add(unterschriftTechnikerButton);

            scrollContent.Children.Add(unterschriftTechnikerLayout);

            // Unterschrift Kunde
            var unterschriftKundeLayout = new StackLayout();
            unterschriftKundeLayout.SetBinding(VisualElement.IsVisibleProperty, "IsUnterschriftKundeVisible");
            unterschriftKundeLayout.Children.Add(new TileLabel { Text = "Unterschrift Kunde" });

            var unterschriftKundeRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10
            };

            var unterschriftKundeButton = new TextArrowButton { HorizontalOptions = LayoutOptions.FillAndExpand };
            unterschriftKundeButton.SetBinding(TextImageButton.CommandProperty, "ShowAuftragsinformationenOrUnterschriftKundeCommand");
            unterschriftKundeButton.SetBinding(TextImageButton.TextProperty, "UnterschriftKundeText");
            unterschriftKundeButton.SetBinding(VisualElement.IsEnabledProperty, "IsUnterschriftKundeEnabled");
            unterschriftKundeRow.Children.Add(unterschriftKundeButton);

            var deleteKundenunterschriftButton = new PrisaRo.Controls.ImageButton
            {
                WidthRequest = 32,
                MinimumWidthRequest = 32,
                HorizontalOptions = LayoutOptions.End
            };
            deleteKundenunterschriftButton.SetValue(PrisaRo.Controls.ImageButton.SourceProperty, "muelleimer.png");
            deleteKundenunterschriftButton.SetBinding(PrisaRo.Controls.ImageButton.CommandProperty, "DeleteKundenunterschriftCommand");
            deleteKundenunterschriftButton.SetBinding(VisualElement.IsVisibleProperty, "IsUnterschriftKundeMuelleimerVisible");
            unterschriftKundeRow.Children.Add(deleteKundenunterschriftButton);

            var kundennameButton = new PrisaRo.Controls.ImageButton
            {
                WidthRequest = 36,
                MinimumWidthRequest = 36,
                HorizontalOptions = LayoutOptions.End
            };
            kundennameButton.SetBinding(PrisaRo.Controls.ImageButton.SourceProperty, "UnterschriftKundeTextIcon");
            kundennameButton.SetBinding(PrisaRo.Controls.ImageButton.CommandProperty, "EnterKundenunterschriftCommand");
            kundennameButton.SetBinding(VisualElement.IsVisibleProperty, "IsKundennameButtonVisible");
            unterschriftKundeRow.Children.Add(kundennameButton);

            unterschriftKundeLayout.Children.Add(unterschriftKundeRow);
            scrollContent.Children.Add(unterschriftKundeLayout);

            scrollView.Content = scrollContent;
            moduleLayout.Children.Add(scrollView);

            var baseModule = new BaseModule();
            baseModule.SetValue(ContentView.ContentProperty, moduleLayout);
            mainLayout.Children.Add(baseModule);

            // Bottom toolbar
            var toolBar = new ToolBar { VerticalOptions = LayoutOptions.End };
            toolBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFotoApp", converter: inverseBoolConverter));

            var neueFotosButton = new CircleBarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            neueFotosButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("kamera.png"));
            neueFotosButton.SetValue(CircleBarButton.TextProperty, "Neue Fotos");
            neueFotosButton.SetBinding(CircleBarButton.CircleNumberProperty, "LocalImagesCount");
            neueFotosButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsNewGalleryFeatureSupported", converter: inverseBoolConverter));
            neueFotosButton.SetBinding(CircleBarButton.CommandProperty, "ShowLocalImagesCommand");
            toolBar.Children.Add(neueFotosButton);

            var logbuchButton = new BarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            logbuchButton.SetValue(BarButton.TextProperty, "Logbuch");
            logbuchButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("Auftrag.Anlage.LabelId", converter: intNotZeroConverter));
            logbuchButton.DisabledSource = ImageSource.FromFile("logbuch_grau.png");
            logbuchButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("logbuch.png"));
            logbuchButton.SetBinding(BarButton.CommandProperty, "ShowLogbuchCommand");
            toolBar.Children.Add(logbuchButton);

            var bueroinfoButton = new CircleBarButton { HorizontalOptions = LayoutOptions.CenterAndExpand };
            bueroinfoButton.SetValue(CircleBarButton.TextProperty, "Büroinfo");
            bueroinfoButton.SetBinding(CircleBarButton.CircleTextProperty, "BueroinfoHinterlegtText");
            bueroinfoButton.SetValue(CircleBarButton.DisabledSourceProperty, ImageSource.FromFile("notizen_grau.png"));
            bueroinfoButton.SetValue(CircleBarButton.SourceProperty, ImageSource.FromFile("notizen.png"));
            bueroinfoButton.SetBinding(CircleBarButton.CommandProperty, "ShowBueroInfoCommand");
            toolBar.Children.Add(bueroinfoButton);

            mainLayout.Children.Add(toolBar);

            rootLayout.Children.Add(mainLayout);

            // Drop menu
            var bueroinfoDropButton = new DropButton();
            bueroinfoDropButton.SetValue(DropButton.TextProperty, "Büroinfo");
            bueroinfoDropButton.SetValue(DropButton.SourceProperty, "search_black.png");
            bueroinfoDropButton.SetBinding(DropButton.CommandProperty, "ShowBueroInfoCommand");

            var dropMenuContent = new StackLayout();
            dropMenuContent.Children.Add(bueroinfoDropButton);

            var dropMenu = new DropMenu();
            dropMenu.SetValue(ContentView.ContentProperty, dropMenuContent);
            rootLayout.Children.Add(dropMenu);

            Content = rootLayout;
        }
    }
}
