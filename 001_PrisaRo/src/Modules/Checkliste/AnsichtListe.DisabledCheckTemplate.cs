/*
 * Builds the row template for check items that cannot be ticked: a disabled tile holding an
 * indented, grey label with the item's trimmed text. The converter for that text is looked up
 * first in this view's resources, then in the application's.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    public partial class AnsichtListe : ContentView
    {
        private DataTemplate CreateDisabledCheckTemplate ()
        {
            return new DataTemplate (() =>
            {
                var label = new Label
                {
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness (30, 0, 0, 0)
                };
                // If neither resource dictionary holds the converter key, FindResource returns
                // null and the binding shows the raw text.
                label.SetBinding (Label.TextProperty, new Binding (nameof (KDCheck.Leistungstext), converter: FindResource ("StringTrimWithoutNewLinerConverter") as IValueConverter));
                // A dynamic resource, unlike a one-time lookup, lets the colour follow later
                // changes to "TextColorDisabled".
                label.SetDynamicResource (Label.TextColorProperty, "TextColorDisabled");

                var tile = new Tile
                {
                    Margin = new Thickness (0, 0, 0, 5),
                    IsEnabled = false,
                    Content = label
                };

                return new ViewCell { View = tile };
            });
        }

        /// <summary>
        /// Local entries win over application-wide ones with the same key.
        /// </summary>
        private object FindResource (string key)
        {
            if (Resources != null && Resources.TryGetValue (key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue (key, out var appValue))
                return appValue;
            return null;
        }
    }
}
