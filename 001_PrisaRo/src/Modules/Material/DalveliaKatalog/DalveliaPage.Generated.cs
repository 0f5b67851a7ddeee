/*
 * Builds the page's controls in code and binds them by property name to the page's binding
 * context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Converters;
using PrisaRo.Controls;
using PrisaRo.Models;

namespace PrisaRo.Modules.Material.DalveliaKatalog {
    public partial class DalveliaPage : Modules.ModuleTemplate.ModulePage {
        
        private void InitializeComponent() {
            var inverseBoolConverter = new InverseBoolConverter();
            var stringNotNullOrEmptyBoolConverter = new StringNotNullOrEmptyBoolConverter();
            var stringIsEmptyBoolConverter = new StringIsEmptyBoolConverter();
            var collectionHasEntrysConverter = new CollectionHasEntrysConverter();

            var rootLayout = new StackLayout();
            var resources = new ResourceDictionary();
            resources.Add("InverseBoolConverter", inverseBoolConverter);
            resources.Add("StringNotNullOrEmptyBoolConverter", stringNotNullOrEmptyBoolConverter);
            resources.Add("StringIsEmptyBoolConverter", stringIsEmptyBoolConverter);
            resources.Add("CollectionHasEntrysConverter", collectionHasEntrysConverter);
            rootLayout.Resources = resources;

            var treffer = new ListView();

            var nameScope = global::Xamarin.Forms.Internals.NameScope.GetNameScope(this) ?? new global::Xamarin.Forms.Internals.NameScope();
            global::Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("DalveliaPageView", this);
            if (this.StyleId == null) {
                this.StyleId = "DalveliaPageView";
            }
            nameScope.RegisterName("lvTreffer", treffer);
            if (treffer.StyleId == null) {
                treffer.StyleId = "lvTreffer";
            }
            DalveliaPageView = this;
            lvTreffer = treffer;

            // Navigation bar
            var navigationButtons = new StackLayout { Orientation = StackOrientation.Horizontal };

            var abbrechenButton = new NavBarButton();
            abbrechenButton.SetValue(NavBarButton.TextProperty, "Abbrechen");
            abbrechenButton.HorizontalOptions = LayoutOptions.Start;
            abbrechenButton.SetBinding(NavBarButton.CommandProperty, new Binding("NavigateBackCommand"));
            navigationButtons.Children.Add(abbrechenButton);

            var uebernehmenButton = new NavBarButton();
            uebernehmenButton.SetValue(NavBarButton.TextProperty, "Übernehmen");
            uebernehmenButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            uebernehmenButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auswahl", converter: collectionHasEntrysConverter));
            uebernehmenButton.SetBinding(NavBarButton.CommandProperty, new Binding("AuswahlUebernehmenCommand"));
            uebernehmenButton.SetValue(NavBarButton.CommandParameterProperty, "0");
            navigationButtons.Children.Add(uebernehmenButton);

            var navigationBar = new NavigationBar();
            navigationBar.SetValue(ContentView.ContentProperty, navigationButtons);
            rootLayout.Children.Add(navigationBar);

            // Module content
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

            var suchbegriffeEntry = new BorderedEntry();
            suchbegriffeEntry.Margin = new Thickness(0, -2, 0, 5);
            Grid.SetRow(suchbegriffeEntry, 0);
            Grid.SetColumn(suchbegriffeEntry, 0);
            suchbegriffeEntry.SetValue(BorderedEntry.PlaceholderProperty, "Suchbegriff(e)");
            suchbegriffeEntry.SetBinding(BorderedEntry.TextProperty, new Binding("Suchbegriffe", BindingMode.TwoWay));
            suchbegriffeEntry.SetBinding(BorderedEntry.CompletedCommandProperty, new Binding("SearchCommand"));
            grid.Children.Add(suchbegriffeEntry);

            var katalogButton = new PickerButton();
            katalogButton.SetBinding(TextImageButton.TextProperty, new Binding("KatalogName"));
            katalogButton.SetBinding(TextImageButton.CommandProperty, new Binding("KatalogAuswaehlenCommand"));
            katalogButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("AreDalveliaArtikelVorhanden"));
            katalogButton.Margin = new Thickness(0, -2, 0, 5);
            Grid.SetRow(katalogButton, 0);
            Grid.SetColumn(katalogButton, 1);
            grid.Children.Add(katalogButton);

            var artNrEntry = new BorderedEntry();
            artNrEntry.Margin = new Thickness(0, -2, 0, 5);
            Grid.SetRow(artNrEntry, 1);
            Grid.SetColumn(artNrEntry, 0);
            artNrEntry.SetValue(BorderedEntry.PlaceholderProperty, "Artikelnummer(n)");
            artNrEntry.SetBinding(BorderedEntry.TextProperty, new Binding("SuchArtNr", BindingMode.TwoWay));
            artNrEntry.SetBinding(BorderedEntry.CompletedCommandProperty, new Binding("SearchCommand"));
            grid.Children.Add(artNrEntry);

            var suchenButton = new Controls.Button();
            suchenButton.Margin = new Thickness(0, 0, 0, 5);
            Grid.SetRow(suchenButton, 1);
            Grid.SetColumn(suchenButton, 1);
            suchenButton.SetValue(Controls.Button.TextProperty, "Suchen");
            suchenButton.SetBinding(Controls.Button.CommandProperty, new Binding("SearchCommand"));
            grid.Children.Add(suchenButton);

            var module = new Modules.ModuleTemplate.BaseModule();

            Grid.SetRow(treffer, 2);
            Grid.SetColumn(treffer, 0);
            Grid.SetColumnSpan(treffer, 2);
            treffer.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("Treffer"));
            treffer.HasUnevenRows = true;
            treffer.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColorFrame");
            treffer.SeparatorVisibility = SeparatorVisibility.Default;
            treffer.SeparatorColor = Color.Gray;
            var trefferTemplate = new DataTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)trefferTemplate).LoadTemplate = new DalveliaPage.pb {
                parentValues = new object[] { trefferTemplate, treffer, grid, module, rootLayout, this },
                root = this
            }.LoadDataTemplate;
            treffer.ItemTemplate = trefferTemplate;
            treffer.Behaviors.Add(new DeselectItemBehavior());
            grid.Children.Add(treffer);

            var loeschDialog = new YesNoDialogOverlay();
            Grid.SetRow(loeschDialog, 2);
            Grid.SetColumn(loeschDialog, 0);
            Grid.SetColumnSpan(loeschDialog, 2);
            loeschDialog.SetBinding(YesNoDialogOverlay.ShowProperty, new Binding("IsDeleteDialogShown", BindingMode.TwoWay));
            loeschDialog.SetValue(YesNoDialogOverlay.TitleProperty, "Artikelauswahl");
            loeschDialog.SetBinding(YesNoDialogOverlay.QuestionProperty, new Binding("LoeschfrageText"));
            loeschDialog.SetBinding(YesNoDialogOverlay.YesCommandProperty, new Binding("PosLoeschenCommand"));
            AbsoluteLayout.SetLayoutBounds(loeschDialog, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(loeschDialog, AbsoluteLayoutFlags.SizeProportional);
            grid.Children.Add(loeschDialog);

            var updateDialog = new YesNoDialogOverlay();
            Grid.SetRow(updateDialog, 2);
            Grid.SetColumn(updateDialog, 0);
            Grid.SetColumnSpan(updateDialog, 2);
            updateDialog.SetBinding(YesNoDialogOverlay.ShowProperty, new Binding("IsUpdateDialogShown"));
            updateDialog.SetValue(YesNoDialogOverlay.TitleProperty, "Artikel aktualisieren");
            updateDialog.SetValue(YesNoDialogOverlay.QuestionProperty, "Die Aktualisierung kann je nach Verbindungsqualität und Größe der Artikeldatenbank zeitaufwendig sein. Möchten Sie den Vorgang fortsetzen?");
            updateDialog.SetBinding(YesNoDialogOverlay.YesCommandProperty, new Binding("DownloadDalveliaArtikelCommand"));
            AbsoluteLayout.SetLayoutBounds(updateDialog, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(updateDialog, AbsoluteLayoutFlags.SizeProportional);
            grid.Children.Add(updateDialog);

            var formelOverlay = new FormelOverlay();
            Grid.SetRow(formelOverlay, 2);
            Grid.SetColumn(formelOverlay, 0);
            Grid.SetColumnSpan(formelOverlay, 2);
            formelOverlay.SetBinding(FormelOverlay.ShowProperty, new Binding("IsFormelOverlayShown", BindingMode.TwoWay));
            formelOverlay.SetBinding(FormelOverlay.FormelProperty, new Binding("Formel"));
            formelOverlay.SetBinding(FormelOverlay.ErgebnisProperty, new Binding("FormelErgebnis"));
            formelOverlay.SetBinding(FormelOverlay.CommittedCommandProperty, new Binding("FormelCommittedCommand"));
            AbsoluteLayout.SetLayoutBounds(formelOverlay, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(formelOverlay, AbsoluteLayoutFlags.SizeProportional);
            grid.Children.Add(formelOverlay);

            var auswahlLayout = new StackLayout();
            Grid.SetRow(auswahlLayout, 3);
            Grid.SetColumn(auswahlLayout, 0);
            Grid.SetColumnSpan(auswahlLayout, 2);
            auswahlLayout.Orientation = StackOrientation.Vertical;
            auswahlLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auswahl", converter: collectionHasEntrysConverter));

            var auswahlButton = new PickerButton();
            auswahlButton.SetBinding(TextImageButton.TextProperty, new Binding("Auswahltext"));
            auswahlButton.SetBinding(TextImageButton.CommandProperty, new Binding("ToggleAuswahllisteCommand"));
            auswahlButton.Margin = new Thickness(0, 10, 0, 0);
            auswahlLayout.Children.Add(auswahlButton);

            var auswahlListe = new ListView();
            auswahlListe.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAuswahllisteShown"));
            auswahlListe.HeightRequest = 100d;
            auswahlListe.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("Auswahl"));
            auswahlListe.ItemTapped += this.ListView_AuswahlItemTapped;
            var auswahlTemplate = new DataTemplate();
            ((global::Xamarin.Forms.Internals.IDataTemplate)auswahlTemplate).LoadTemplate = new DalveliaPage.pc {
                parentValues = new object[] { auswahlTemplate, auswahlListe, auswahlLayout, grid, module, rootLayout, this },
                root = this
            }.LoadDataTemplate;
            auswahlListe.ItemTemplate = auswahlTemplate;
            auswahlListe.Behaviors.Add(new DeselectItemBehavior());
            auswahlLayout.Children.Add(auswahlListe);
            grid.Children.Add(auswahlLayout);

            module.SetValue(ContentView.ContentProperty, grid);
            rootLayout.Children.Add(module);

            // Tool bar
            var toolBarLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            var toolBar = new ToolBar();

            var updateButton = new BarButton();
            updateButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsDownloading", converter: inverseBoolConverter));
            updateButton.SetValue(BarButton.SourceProperty, ImageSource.FromFile("refresh.png"));
            updateButton.DisabledSource = ImageSource.FromFile("refresh_grau.png");
            updateButton.SetValue(BarButton.TextProperty, "Mobilen Katalog aktualisieren");
            updateButton.Margin = new Thickness(10, 0, 0, 0);
            updateButton.SetBinding(BarButton.CommandProperty, new Binding("DalveliaUpdateCommand"));
            updateButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBar.Children.Add(updateButton);
            toolBarLayout.Children.Add(toolBar);
            rootLayout.Children.Add(toolBarLayout);

            this.Content = rootLayout;
        }
    }
}
