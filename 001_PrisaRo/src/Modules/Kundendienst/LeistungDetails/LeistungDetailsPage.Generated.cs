/*
 * Builds, in code, a horizontal row template for Erfassungskontrolle items: a bold caption label
 * and a text label whose text and color are bound to the item. Converters are looked up by key,
 * first in the page's resources, then in the application's.
 */
using Xamarin.Forms;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails {
    public partial class LeistungDetailsPage : ModuleTemplate.ModulePage {

        private sealed class ErfassungskontrolleTemplate {
            /// <summary>
            /// While null, converter lookup skips the page and goes straight to application
            /// resources.
            /// </summary>
            internal LeistungDetailsPage root;

            public ErfassungskontrolleTemplate() {
            }

            internal object LoadDataTemplate() {
                var layout = new StackLayout {
                    Orientation = StackOrientation.Horizontal
                };

                var beschriftungLabel = new Label {
                    FontAttributes = FontAttributes.Bold
                };
                beschriftungLabel.SetBinding(Label.TextProperty, nameof(Erfassungskontrolle.Beschriftung));
                // Visibility comes from the same caption property, passed through the converter
                // found by key; a null converter means no conversion is applied.
                beschriftungLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding(nameof(Erfassungskontrolle.Beschriftung), converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
                layout.Children.Add(beschriftungLabel);

                var textLabel = new Label();
                textLabel.SetBinding(Label.TextProperty, nameof(Erfassungskontrolle.Text));
                textLabel.SetBinding(Label.TextColorProperty, nameof(Erfassungskontrolle.TextColor));
                layout.Children.Add(textLabel);

                return layout;
            }

            private IValueConverter FindConverter(string key) {
                object value;
                if (root?.Resources != null && root.Resources.TryGetValue(key, out value)) {
                    // A page resource under this key that is not an IValueConverter yields null
                    // here, and application resources are not consulted.
                    return value as IValueConverter;
                }

                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value)) {
                    return value as IValueConverter;
                }

                return null;
            }
        }
    }
}
