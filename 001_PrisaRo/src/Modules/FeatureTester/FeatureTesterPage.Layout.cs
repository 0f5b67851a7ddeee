/*
 * Builds the feature-tester page's view tree in code rather than XAML. It stacks a header that
 * navigates back when tapped, a save button and one row per view-model flag inside a scrollable
 * column. Each row pairs a label showing the flag's property name with a switch bound two-way to
 * that property. Every binding is a path resolved against the binding context the views inherit
 * from the page.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.FeatureTester
{
    public partial class FeatureTesterPage : ModulePage
    {
        /// <summary>
        /// Returns the finished root view, so the caller only has to assign it as page content.
        /// </summary>
        private View BuildLayout()
        {
            var header = new Label();
            // The path reaches through the FeatureTesterModel member, so the header shows the
            // nested PreviousPageTitle value.
            header.SetBinding(Label.TextProperty, new Binding("FeatureTesterModel.PreviousPageTitle", BindingMode.TwoWay));
            var backGesture = new TapGestureRecognizer();
            // A Label has no Command of its own, so tapping the header runs NavigateBackCommand
            // through a gesture recognizer.
            backGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(FeatureTesterViewModel.NavigateBackCommand), BindingMode.TwoWay));
            header.GestureRecognizers.Add(backGesture);

            var saveButton = new Button();
            // Xamarin.Forms enables or disables the button to match the bound command's
            // CanExecute.
            saveButton.SetBinding(Button.CommandProperty, nameof(FeatureTesterViewModel.SaveFeaturesCommand));

            // Children are shown top to bottom in the order they are added: header, save button,
            // then the rows in the listed order.
            var features = new StackLayout();
            features.Children.Add(header);
            features.Children.Add(saveButton);
            // Each row uses one property name as both its label text and its binding path, so
            // adding a flag means adding a view-model property and a line here.
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.AccessAdressen)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowAnlagen)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ChangeAnlagen)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowKarteikarte)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ChangeKarteikarte)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowDokumente)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.AccessAufgaben)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowAufgabenOfOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ChangeAufgabenOfOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.AccessKalender)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowTermineOfOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.AddTermineForOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ChangeTermineOfOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.AccessProjekte)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowEntireDatenblatt)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowAdressen)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowAnsprechpartner)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowProjektDokumente)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ProjekteNurFoto)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.AccessKundendienst)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.ShowAuftraegeOfOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.TakeAuftraegeFromOthers)));
            features.Children.Add(CreateFeatureRow(nameof(FeatureTesterViewModel.PassAuftraegeToOthers)));

            // The scroll view lets the user reach the rows that do not fit on the screen.
            return new ScrollView { Content = features };
        }

        /// <summary>
        /// Static, so each row depends only on the name passed in and on the inherited binding
        /// context.
        /// </summary>
        private static View CreateFeatureRow(string propertyName)
        {
            var label = new Label { Text = propertyName, VerticalOptions = LayoutOptions.Center };
            // Every label binds to the same LabelWidth, giving the labels one width so the
            // switches line up in a column.
            label.SetBinding(VisualElement.WidthRequestProperty, nameof(FeatureTesterViewModel.LabelWidth));

            var toggle = new Switch();
            // Two-way, so flipping the switch writes the flag back to the view model and
            // view-model changes move the switch.
            toggle.SetBinding(Switch.IsToggledProperty, new Binding(propertyName, BindingMode.TwoWay));

            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { label, toggle }
            };
        }
    }
}
