/*
 * Builds this page's view tree in code, binding its parts to view-model properties by name.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Kundendienst.LeistungListe
{
	public partial class LeistungListePage : ModulePage 
	{
		private LeistungListePage LeistungListeModulePage;
		/// <summary>
		/// Set by InitializeComponent; null until it runs.
		/// </summary>
		private ListView LeistungListe;

		private void InitializeComponent() {
            INameScope namescope = NameScope.GetNameScope (this) ?? new NameScope ();
            NameScope.SetNameScope (this, namescope);
            namescope.RegisterName ("LeistungListeModulePage", this);
            if (StyleId == null)
                StyleId = "LeistungListeModulePage";
            LeistungListeModulePage = this;

            var resources = new ResourceDictionary ();
            resources.Add ("DateTimeToDayString", new DateTimeToDayString ());
            resources.Add ("DateTimeToDateStringConverter", new DateTimeToDateStringConverter ());
            resources.Add ("ObjectNotNullBoolConverter", new ObjectNotNullBoolConverter ());
            resources.Add ("ObjectNullBoolConverter", new ObjectNullBoolConverter ());
            resources.Add ("IntIsZeroConverter", new IntIsZeroConverter ());
            resources.Add ("IntNotZeroConverter", new IntNotZeroConverter ());
            resources.Add ("InverseBoolConverter", new InverseBoolConverter ());
            resources.Add ("IntGreaterZeroBoolConverter", new IntGreaterZeroBoolConverter ());
            resources.Add ("StringNotNullOrEmptyBoolConverter", new StringNotNullOrEmptyBoolConverter ());
            resources.Add ("StringIsEmptyBoolConverter", new StringIsEmptyBoolConverter ());
            resources.Add ("StringWithoutNewLiner", new StringWithoutNewLiner ());
            resources.Add ("DoubleToStringConverter", new DoubleToStringConverter ());
            resources.Add ("CollectionHasEntrysConverter", new CollectionHasEntrysConverter ());
            resources.Add ("CollectionNullOrEmptyBoolConverter", new CollectionNullOrEmptyBoolConverter ());
            resources.Add ("IEnumerableToNewlineSeparatedStringConverter", new IEnumerableToNewlineSeparatedStringConverter ());
            resources.Add ("AllTrueMultiConverter", new AllTrueMultiConverter ());

            var layout = new StackLayout ();
            Resources = resources;

            var navBar = new NavBar ();
            var navBarLayout = new StackLayout ();
            navBarLayout.Orientation = StackOrientation.Horizontal;
            var backButton = new NavBarButton ();
            backButton.SetValue (NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetValue (NavBarButton.ImagePositionProperty, "Left");
            backButton.SetBinding (NavBarButton.TextProperty, "PreviousPageTitle");
            backButton.HorizontalOptions = LayoutOptions.Start;
            backButton.SetBinding (NavBarButton.CommandProperty, "NavigateBackCommand");
            navBarLayout.Children.Add (backButton);
            var addButton = new NavBarButton ();
            addButton.SetValue (NavBarButton.SourceProperty, "plus.png");
            addButton.SetValue (NavBarButton.ImagePositionProperty, "Right");
            addButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            addButton.SetBinding (VisualElement.IsVisibleProperty, "IsAddLeistungVisible");
            addButton.SetBinding (NavBarButton.CommandProperty, "AddLeistungCommand");
            navBarLayout.Children.Add (addButton);
            navBar.SetValue (ContentView.ContentProperty, navBarLayout);
            layout.Children.Add (navBar);

            var auftragLayout = new StackLayout ();
            auftragLayout.SetBinding (VisualElement.IsVisibleProperty, new Binding ("Auftrag", converter: (IValueConverter)resources["ObjectNotNullBoolConverter"]));
            var auftragHeader = new Label ();
            auftragHeader.Text = "Ihre selbst erfassten Leistungen zum KD-Auftrag:";
            auftragHeader.FontSize = 14;
            auftragHeader.FontAttributes = FontAttributes.Bold;
            auftragHeader.HorizontalOptions = LayoutOptions.CenterAndExpand;
            auftragHeader.Margin = new Thickness (0, 0, 0, 5);
            auftragLayout.Children.Add (auftragHeader);
            var auftragNummer = new Label ();
            auftragNummer.SetBinding (Label.TextProperty, "Auftrag.Auftrnr");
            auftragNummer.FontSize = 18;
            auftragNummer.FontAttributes = FontAttributes.Bold;
            auftragNummer.HorizontalOptions = LayoutOptions.CenterAndExpand;
            auftragNummer.Margin = new Thickness (0, 0, 0, 8);
            auftragLayout.Children.Add (auftragNummer);
            layout.Children.Add (auftragLayout);

            var projektLayout = new StackLayout ();
            projektLayout.SetBinding (VisualElement.IsVisibleProperty, new Binding ("Auftrag", converter: (IValueConverter)resources["ObjectNullBoolConverter"]));
            var projektHeader = new Label ();
            projektHeader.Text = "Ihre selbst erfassten Leistungen zum Projekt:";
            projektHeader.FontSize = 14;
            projektHeader.FontAttributes = FontAttributes.Bold;
            projektHeader.HorizontalOptions = LayoutOptions.CenterAndExpand;
            projektHeader.HorizontalTextAlignment = TextAlignment.Center;
            projektHeader.Margin = new Thickness (10, 0, 10, 5);
            projektLayout.Children.Add (projektHeader);
            var projektName = new Label ();
            projektName.SetBinding (Label.TextProperty, "Projekt.Name");
            projektName.FontSize = 18;
            projektName.FontAttributes = FontAttributes.Bold;
            projektName.HorizontalOptions = LayoutOptions.CenterAndExpand;
            projektName.Margin = new Thickness (0, 0, 0, 8);
            projektLayout.Children.Add (projektName);
            layout.Children.Add (projektLayout);

            var module = new BaseModule ();
            var moduleLayout = new StackLayout ();

            var emptyHintLayout = new StackLayout ();
            emptyHintLayout.Orientation = StackOrientation.Horizontal;
            emptyHintLayout.VerticalOptions = LayoutOptions.FillAndExpand;
            emptyHintLayout.SetBinding (VisualElement.IsVisibleProperty, "IsCollectionEmptyAndPlusButtonShown");
            var emptyHintLabel = new Label ();
            emptyHintLabel.FontSize = 18;
            emptyHintLabel.SetDynamicResource (Label.TextColorProperty, "BorderColorTextInputFrame");
            emptyHintLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            emptyHintLabel.HorizontalTextAlignment = TextAlignment.Center;
            emptyHintLabel.VerticalOptions = LayoutOptions.FillAndExpand;
            emptyHintLabel.Margin = new Thickness (80, 20, 0, 0);
            emptyHintLabel.Text = "Klicken Sie auf „Plus“, um eine Leistung zu erfassen.";
            emptyHintLayout.Children.Add (emptyHintLabel);
            var emptyHintImage = new Image ();
            emptyHintImage.Source = ImageSource.FromFile ("hinweis_rechts_oben.png");
            emptyHintImage.VerticalOptions = LayoutOptions.Start;
            emptyHintImage.HorizontalOptions = LayoutOptions.End;
            emptyHintImage.WidthRequest = 60d;
            emptyHintImage.Margin = new Thickness (5, 10, 10, 0);
            emptyHintLayout.Children.Add (emptyHintImage);
            moduleLayout.Children.Add (emptyHintLayout);

            var messageLayout = new StackLayout ();
            messageLayout.SetBinding (VisualElement.IsVisibleProperty, new Binding ("CollectionEmptyAndPlusButtonInvisibleMessage", converter: (IValueConverter)resources["StringNotNullOrEmptyBoolConverter"]));
            var messageLabel = new Label ();
            messageLabel.SetBinding (Label.TextProperty, "CollectionEmptyAndPlusButtonInvisibleMessage");
            messageLabel.HorizontalTextAlignment = TextAlignment.Center;
            messageLabel.FontSize = 18;
            messageLabel.Margin = new Thickness (40, 0, 40, 0);
            messageLabel.SetDynamicResource (Label.TextColorProperty, "BorderColorTextInputFrame");
            messageLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            messageLayout.Children.Add (messageLabel);
            moduleLayout.Children.Add (messageLayout);

            var listView = new ListView ();
            LeistungListe = listView;
            listView.SetBinding (ItemsView<Cell>.ItemsSourceProperty, "Leistungen");
            listView.SeparatorVisibility = SeparatorVisibility.None;
            listView.SetBinding (VisualElement.IsVisibleProperty, new Binding ("LeistungCollectionEmpty", converter: (IValueConverter)resources["InverseBoolConverter"]));
            var itemTemplate = CreateLeistungItemTemplate ();
            listView.ItemTemplate = itemTemplate;
            listView.Behaviors.Add (new DeselectItemBehavior ());
            moduleLayout.Children.Add (listView);
            module.SetValue (ContentView.ContentProperty, moduleLayout);
            layout.Children.Add (module);

            var toolBar = new ToolBar ();
            var buchungenButton = new BarButton ();
            buchungenButton.SetValue (BarButton.TextProperty, "Zeitbuchungen");
            buchungenButton.SetValue (BarButton.SourceProperty, ImageSource.FromFile ("buchungen.png"));
            buchungenButton.SetBinding (BarButton.CommandProperty, "ShowBuchungenCommand");
            buchungenButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            toolBar.Children.Add (buchungenButton);
            var uploadButton = new CircleBarButton ();
            uploadButton.SetValue (CircleBarButton.SourceProperty, ImageSource.FromFile ("cloud.png"));
            uploadButton.SetValue (CircleBarButton.DisabledSourceProperty, ImageSource.FromFile ("cloud_grau.png"));
            uploadButton.SetValue (CircleBarButton.TextProperty, "Alle hochladen");
            uploadButton.HorizontalOptions = LayoutOptions.CenterAndExpand;
            uploadButton.SetBinding (VisualElement.IsEnabledProperty, new Binding ("NumberUploadableObjects", converter: (IValueConverter)resources["IntNotZeroConverter"]));
            uploadButton.SetBinding (CircleBarButton.CircleNumberProperty, "NumberUploadableObjects");
            uploadButton.SetBinding (CircleBarButton.CommandProperty, "HochladenCommand");
            toolBar.Children.Add (uploadButton);
            layout.Children.Add (toolBar);

            SetValue (ContentPage.ContentProperty, layout);
		}
	}
}
