/*
 * Builds the documents page in code, sharing each data template between the resources and the
 * grouped list's item and group template selectors.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PrisaRo.Modules.Dokumente
{
    public partial class DokumentePage : ModulePage
    {
        private DokumentePage DokumenteModulePage;
        /// <summary>
        /// Holds the grouped list built in InitializeComponent, which also registers it by name and
        /// attaches DokumenteListView_ItemAppearing to it.
        /// </summary>
        private ListView DokumenteListView;

        private void InitializeComponent()
        {
            var rootLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            var resources = new ResourceDictionary();
            Resources = resources;

            DokumenteModulePage = this;

            var inverseBoolConverter = new InverseBoolConverter();
            var stringNotNullOrEmptyBoolConverter = new StringNotNullOrEmptyBoolConverter();
            var intNotZeroConverter = new IntNotZeroConverter();

            resources.Add("StringWithoutNewLiner", new StringWithoutNewLiner());
            resources.Add("DateTimeToDayDateAndTimeStringConverter", new DateTimeToDayDateAndTimeStringConverter());
            resources.Add("InverseBoolConverter", inverseBoolConverter);
            resources.Add("AllTrueMultiConverter", new AllTrueMultiConverter());
            resources.Add("StringNotNullOrEmptyBoolConverter", stringNotNullOrEmptyBoolConverter);
            resources.Add("IntNotZeroConverter", intNotZeroConverter);
            resources.Add("ObjectNotNullBoolConverter", new ObjectNotNullBoolConverter());

            var lokalTemplate = LoadDataTemplate();
            resources.Add("LokalTemplate", lokalTemplate);

            var lokalTemplateDatei = LoadDataTemplate();
            resources.Add("LokalTemplateDatei", lokalTemplateDatei);

            var labelTemplate = new DataTemplate(CreateDokumentCell);
            resources.Add("LabelTemplate", labelTemplate);

            var labelGroupTemplate = CreateGruppenHeaderTemplate();
            resources.Add("LabelGroupTemplate", labelGroupTemplate);

            var lokalGroupTemplate = CreateGruppenHeaderTemplate();
            resources.Add("LokalGroupTemplate", lokalGroupTemplate);

            var groupTemplateSelector = new DokumenteGroupTemplateSelector();
            groupTemplateSelector.LokalGroupTemplate = lokalGroupTemplate;
            groupTemplateSelector.LabelGroupTemplate = labelGroupTemplate;
            resources.Add("DokumenteGroupTemplateSelector", groupTemplateSelector);

            var itemTemplateSelector = new DokumenteItemTemplateSelector();
            itemTemplateSelector.LokalTemplate = lokalTemplate;
            itemTemplateSelector.LokalTemplateDatei = lokalTemplateDatei;
            itemTemplateSelector.LabelTemplate = labelTemplate;
            resources.Add("DokumenteItemTemplateSelector", itemTemplateSelector);

            // Navigation bar
            var navBar = new NavBar();
            navBar.SetBinding(NavBar.IsLoadingProperty, "IsLoading");

            var navLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            var backButton = new NavBarButton();
            backButton.SetValue(NavBarButton.SourceProperty, "navigate_left_purple.png");
            backButton.SetValue(NavBarButton.ImagePositionProperty, "Left");
            backButton.SetBinding(NavBarButton.TextProperty, "DokumenteModel.PreviousPageTitle");
            backButton.HorizontalOptions = LayoutOptions.Start;
            backButton.SetBinding(NavBarButton.CommandProperty, "NavigateBackCommand");
            navLayout.Children.Add(backButton);

            var addButton = new NavBarButton();
            addButton.SetBinding(VisualElement.IsVisibleProperty, "IsAddAllowed");
            addButton.SetValue(NavBarButton.SourceProperty, "plus.png");
            addButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            addButton.SetBinding(NavBarButton.CommandProperty, "AddLokalesDokumentCommand");
            navLayout.Children.Add(addButton);

            navBar.Content = navLayout;
            rootLayout.Children.Add(navBar);

            // Module content
            var baseModule = new BaseModule();
            var moduleLayout = new StackLayout();

            var titleLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetRow(titleLayout, 0);
            Grid.SetColumn(titleLayout, 0);

            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, "DokumenteModel.Title");
            titleLabel.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.Title", converter: stringNotNullOrEmptyBoolConverter);
            titleLabel.FontSize = 14d;
            titleLabel.FontAttributes = FontAttributes.Bold;
            titleLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            titleLabel.Margin = new Thickness(0, 0, 0, 5);
            titleLayout.Children.Add(titleLabel);

            var subtitleLabel = new Label();
            subtitleLabel.SetBinding(Label.TextProperty, "DokumenteModel.Subtitle");
            subtitleLabel.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.Subtitle", converter: stringNotNullOrEmptyBoolConverter);
            subtitleLabel.FontSize = 18d;
            subtitleLabel.FontAttributes = FontAttributes.Bold;
            subtitleLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            subtitleLabel.Margin = new Thickness(0, 0, 0, 8);
            titleLayout.Children.Add(subtitleLabel);

            moduleLayout.Children.Add(titleLayout);

            var warningFrame = new Frame();
            warningFrame.SetDynamicResource(Frame.BorderColorProperty, "BorderColorDisabledFrame");
            warningFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColorWarning");
            warningFrame.CornerRadius = 5f;
            warningFrame.Padding = new Thickness(5);
            warningFrame.Margin = new Thickness(0, 5, 0, 10);
            warningFrame.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.IsSolriraGroupVisible", converter: inverseBoolConverter);

            var warningLabel = new Label();
            warningLabel.Text = "Sobald Sie ein lokales Dokument an Solrira hochgeladen haben, können Sie nicht mehr darauf zugreifen, da Ihnen dafür die Rechte fehlen.";
            warningLabel.TextColor = Color.Black;
            warningLabel.HorizontalTextAlignment = TextAlignment.Center;
            warningFrame.Content = warningLabel;

            moduleLayout.Children.Add(warningFrame);

            var searchLayout = new StackLayout { Orientation = StackOrientation.Vertical };
            var searchInnerLayout = new StackLayout();

            var searchEntry = new BorderedEntry();
            searchEntry.HorizontalOptions = LayoutOptions.FillAndExpand;
            searchEntry.SetValue(BorderedEntry.PlaceholderProperty, "Suchen");
            searchEntry.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.IsSolriraGroupVisible");
            searchEntry.SetBinding(BorderedEntry.TextProperty, new Binding("BindingContext.Suchwort", source: this));
            searchEntry.SetBinding(BorderedEntry.CompletedCommandProperty, "SendRequestDokumenteCommand");
            searchEntry.SetValue(BorderedEntry.ShouldClearFireCompletedCommandProperty, true);
            searchInnerLayout.Children.Add(searchEntry);

            var adresseLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            adresseLayout.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.AdresseLabelId", converter: intNotZeroConverter);
            adresseLayout.Spacing = 30d;

            var objektadresseButton = new LabeledRadioButton();
            objektadresseButton.SetValue(LabeledRadioButton.LabelTextProperty, "Objektadresse");
            objektadresseButton.SetBinding(LabeledRadioButton.IsCheckedProperty, "DokumenteModel.IsObjektAdresseLabelId");
            objektadresseButton.SetBinding(LabeledRadioButton.ToggleCommandProperty, "SetObjektadresseCommand");
            objektadresseButton.SetBinding(VisualElement.IsEnabledProperty, "DokumenteModel.IsObjektAdresseLabelId", converter: inverseBoolConverter);
            adresseLayout.Children.Add(objektadresseButton);

            var anschreibeadresseButton = new LabeledRadioButton();
            anschreibeadresseButton.SetValue(LabeledRadioButton.LabelTextProperty, "Anschreibenadresse");
            anschreibeadresseButton.SetBinding(LabeledRadioButton.IsCheckedProperty, "DokumenteModel.IsAnschreibeAdresseLabelId");
            anschreibeadresseButton.SetBinding(LabeledRadioButton.ToggleCommandProperty, "SetAnschreibeadresseCommand");
            anschreibeadresseButton.SetBinding(VisualElement.IsEnabledProperty, "DokumenteModel.IsAnschreibeAdresseLabelId", converter: inverseBoolConverter);
            adresseLayout.Children.Add(anschreibeadresseButton);

            searchInnerLayout.Children.Add(adresseLayout);
            searchLayout.Children.Add(searchInnerLayout);
            moduleLayout.Children.Add(searchLayout);

            var listView = new ListView(ListViewCachingStrategy.RetainElement);
            DokumenteListView = listView;
            listView.SetBinding(ListView.ItemsSourceProperty, "DokumenteModel.Dokumente");
            listView.ItemAppearing += DokumenteListView_ItemAppearing;
            listView.SeparatorVisibility = SeparatorVisibility.None;
            listView.IsGroupingEnabled = true;
            listView.ItemTemplate = itemTemplateSelector;
            listView.GroupHeaderTemplate = groupTemplateSelector;
            listView.Behaviors.Add(new DeselectItemBehavior());

            var loadingMoreLabel = new Label();
            loadingMoreLabel.Text = "Weitere Dokumente werden geladen...";
            loadingMoreLabel.HorizontalTextAlignment = TextAlignment.Center;
            loadingMoreLabel.Margin = new Thickness(0, 10, 0, 15);
            loadingMoreLabel.SetDynamicResource(Label.TextColorProperty, "BorderColorTextInputFrame");
            loadingMoreLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsLoadingMore", source: this));
            listView.Footer = loadingMoreLabel;

            moduleLayout.Children.Add(listView);

            baseModule.Content = moduleLayout;
            rootLayout.Children.Add(baseModule);

            var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("DokumenteModulePage", this);
            if (StyleId == null)
            {
                StyleId = "DokumenteModulePage";
            }
            nameScope.RegisterName("DokumenteListView", listView);
            if (listView.StyleId == null)
            {
                listView.StyleId = "DokumenteListView";
            }

            Content = rootLayout;
        }
    }
}
