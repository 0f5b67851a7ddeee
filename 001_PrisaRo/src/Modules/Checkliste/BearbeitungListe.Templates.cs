/*
 * Builds the list's cells in code instead of XAML. One cell is a zero-height placeholder. The
 * other shows a row's text inside a disabled tile, with an image button that passes the row to a
 * command on the view's own binding context. FindConverter supplies the text converter, looking
 * first in the view's resources and then in the application's.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using Xamarin.Forms;
using ImageButton = PrisaRo.Controls.ImageButton;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    public partial class BearbeitungListe : ContentView
    {
        private object LoadEmptyTemplate()
        {
            var label = new Label
            {
                HeightRequest = 0.0
            };

            // The label's zero height request lets rows using this cell take up as little space as
            // possible.
            return new ViewCell { View = label };
        }

        private object LoadCheckTemplate()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tile = new Tile
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 5.0),
                IsEnabled = false
            };
            // The tile spans both columns, so the button in column 1 sits on top of its right
            // edge. The label's right margin of 31 keeps the text out from under the button.
            Grid.SetColumnSpan(tile, 2);

            var label = new Label();
            label.SetBinding(Label.TextProperty, new Binding(nameof(KDCheck.Leistungstext), converter: FindConverter("StringTrimWithoutNewLinerConverter")));
            label.SetDynamicResource(Label.TextColorProperty, "TextColorDisabled");
            label.HorizontalOptions = LayoutOptions.FillAndExpand;
            label.FontSize = 16;
            label.Margin = new Thickness(0.0, 0.0, 31.0, 2.0);
            tile.Content = label;
            grid.Children.Add(tile);

            var button = new ImageButton
            {
                Source = ImageSource.FromFile("anzeigen.png"),
                BackgroundColor = Color.Transparent,
                HeightRequest = 25.0,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0.0, 8.2, 11.0, 0.0),
                Padding = new Thickness(0.0)
            };
            Grid.SetColumn(button, 1);
            // Binding to this view means the command comes from the view's BindingContext, not
            // from the row's item.
            button.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.ToggleAktivCommand", source: this));
            // The "." path passes the row's item itself as the command parameter.
            button.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
            grid.Children.Add(button);

            return new ViewCell { View = grid };
        }

        private IValueConverter FindConverter(string key)
        {
            // A match in the view's resources wins. If that entry is not an IValueConverter, the
            // method returns null without checking the application resources.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as IValueConverter;

            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;

            return null;
        }
    }
}
