/*
 * Builds the Xamarin.Forms cell templates for the checklist list in code. Each factory returns a
 * DataTemplate whose lambda creates new controls for every cell it realizes. Check rows bind
 * Leistungstext through a converter looked up by resource key, group headers bind Title, and the
 * footer is an empty 50-unit spacer.
 */
namespace PrisaRo.Modules.Checkliste {
    using Xamarin.Forms;
    using PrisaRo.Controls;
    using PrisaRo.Data;
    using PrisaRo.Models;

    public partial class AnsichtListe : ContentView {

        private DataTemplate CreateCheckItemTemplate() {
            return new DataTemplate(() => {
                var anmerkungLabel = new Label {
                    Text = "Anmerkung",
                    FontAttributes = FontAttributes.Bold
                };

                var leistungstextLabel = new Label {
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Margin = new Thickness(0)
                };
                // When the key is not found, FindStaticResource returns null, the as-cast gives
                // null, and the binding shows Leistungstext without any conversion.
                leistungstextLabel.SetBinding(Label.TextProperty, new Binding(nameof(KDCheck.Leistungstext),
                    converter: FindStaticResource("StringTrimWithoutNewLinerConverter") as IValueConverter));

                var stack = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(30, 0, 0, 0)
                };
                // The fixed "Anmerkung" caption comes first, so it sits to the left of the bound
                // text in this row, which is indented 30 units.
                stack.Children.Add(anmerkungLabel);
                stack.Children.Add(leistungstextLabel);

                var tile = new Tile {
                    Margin = new Thickness(0, 0, 0, 5),
                    Content = stack
                };

                return new ViewCell { View = tile };
            });
        }

        private DataTemplate CreateGroupHeaderTemplate() {
            return new DataTemplate(() => {
                var titleLabel = new Label {
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold
                };
                titleLabel.SetBinding(Label.TextProperty, nameof(KDCheckGroup.Title));

                var stack = new StackLayout {
                    Margin = new Thickness(5, 10, 5, 5)
                };
                stack.Children.Add(titleLabel);

                return new ViewCell { View = stack };
            });
        }

        private DataTemplate CreateFooterTemplate() {
            // Setting both the requested and the minimum height to 50 keeps the blank footer's
            // space from shrinking.
            return new DataTemplate(() => new ContentView {
                HeightRequest = 50,
                MinimumHeightRequest = 50
            });
        }

        /// <summary>
        /// The view's own Resources are checked before the application's, so a key defined here
        /// shadows an application-wide one. Returns null when neither dictionary has the key.
        /// </summary>
        private object FindStaticResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
