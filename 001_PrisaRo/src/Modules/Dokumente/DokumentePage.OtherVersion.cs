/*
 * Builds the documents page layout in code and binds its controls by property-path strings to the
 * view model in BindingContext, so those paths must match its properties.
 */
using PrisaRo.Helpers;
using PrisaRo.Models;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using static PrisaRo.Helpers.Constants;
using static PrisaRo.Modules.Dokumente.DokumenteViewModel;

namespace PrisaRo.Modules.Dokumente
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DokumentePage : ModulePage
    {
        /// <summary>
        /// The getter casts BindingContext, so a context of any other type throws here.
        /// </summary>
        public DokumenteViewModel vm
        {
            get => (DokumenteViewModel)BindingContext;
            set => BindingContext = value;
        }

        /// <summary>
        /// Stores this page in DokumenteModulePage before building the controls.
        /// </summary>
        private void InitializeComponent()
        {
            DokumenteModulePage = this;
            this.SetBinding(IsBusyProperty, "IsLoading");

            var backButton = new Button();
            backButton.SetBinding(Button.TextProperty, "DokumenteModel.PreviousPageTitle");
            backButton.SetBinding(Button.CommandProperty, "NavigateBackCommand");

            var addButton = new Button { Text = "+" };
            addButton.SetBinding(VisualElement.IsVisibleProperty, "IsAddAllowed");
            addButton.SetBinding(Button.CommandProperty, "AddLokalesDokumentCommand");

            var titleLabel = new Label { FontAttributes = FontAttributes.Bold };
            titleLabel.SetBinding(Label.TextProperty, "DokumenteModel.Title");

            var subtitleLabel = new Label();
            subtitleLabel.SetBinding(Label.TextProperty, "DokumenteModel.Subtitle");

            var groupTitleLabel = new Label { FontAttributes = FontAttributes.Bold };
            groupTitleLabel.SetBinding(Label.TextProperty, "DokumenteModel.Title");

            var groupSubtitleLabel = new Label();
            groupSubtitleLabel.SetBinding(Label.TextProperty, "DokumenteModel.Subtitle");

            var sendRequestButton = new Button { Text = "Dokumente anfordern" };
            sendRequestButton.SetBinding(Button.CommandProperty, "SendRequestDokumenteCommand");
            sendRequestButton.SetBinding(Button.CommandParameterProperty, "DokumenteModel.AdresseLabelId");

            var objektCheckBox = new CheckBox();
            objektCheckBox.SetBinding(CheckBox.IsCheckedProperty, "DokumenteModel.IsObjektAdresseLabelId");
            var objektButton = new Button { Text = "Objektadresse" };
            objektButton.SetBinding(Button.CommandProperty, "SetObjektadresseCommand");
            var objektIndicator = new BoxView { HeightRequest = 2, Color = Color.Accent };
            objektIndicator.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.IsObjektAdresseLabelId");

            var anschreibeCheckBox = new CheckBox();
            anschreibeCheckBox.SetBinding(CheckBox.IsCheckedProperty, "DokumenteModel.IsAnschreibeAdresseLabelId");
            var anschreibeButton = new Button { Text = "Anschreibeadresse" };
            anschreibeButton.SetBinding(Button.CommandProperty, "SetAnschreibeadresseCommand");
            var anschreibeIndicator = new BoxView { HeightRequest = 2, Color = Color.Accent };
            anschreibeIndicator.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.IsAnschreibeAdresseLabelId");

            var solriraGroup = new StackLayout
            {
                Children =
                {
                    groupTitleLabel,
                    groupSubtitleLabel,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { objektCheckBox, objektButton } },
                    objektIndicator,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { anschreibeCheckBox, anschreibeButton } },
                    anschreibeIndicator,
                    sendRequestButton
                }
            };
            solriraGroup.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.IsSolriraGroupVisible");

            var separator = new BoxView { HeightRequest = 1, Color = Color.LightGray };
            separator.SetBinding(VisualElement.IsVisibleProperty, "DokumenteModel.IsSolriraGroupVisible");

            DokumenteListView = new ListView();
            DokumenteListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "DokumenteModel.Dokumente");

            Content = new StackLayout
            {
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { backButton, addButton } },
                    titleLabel,
                    subtitleLabel,
                    solriraGroup,
                    separator,
                    DokumenteListView
                }
            };
        }
    }
}
