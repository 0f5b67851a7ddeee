/*
 * Builds in code the list cell for one project entry, with each value bound to the row item and
 * page-level flags and the details command read from the page's BindingContext. CreateProjektCell
 * assembles a tile with a header, name, location and optional description and responsible-person
 * panels. Converters come through FindResource, which tries the page's resources before the
 * application's.
 */
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Projekte
{
    public partial class ProjektePage : ModulePage
    {
        private ViewCell CreateProjektCell()
        {
            var tile = new ImageArrowTile();
            // The icon comes from the item's Favorit value, passed through the converter
            // registered under that key.
            tile.SetBinding(ImageArrowTile.ImageSourceProperty, new Binding("Favorit", converter: FindResource<IValueConverter>("FavoritToImageSourceConverter")));
            // The cell's own BindingContext is the list item, so source: this routes the command
            // lookup to the page's view model, and LabelId becomes the command parameter.
            tile.SetBinding(ImageArrowTile.CommandProperty, new Binding("BindingContext.ShowProjektDetailsCommand", source: this));
            tile.SetBinding(ImageArrowTile.CommandParameterProperty, new Binding("LabelId"));

            var content = new StackLayout();
            AbsoluteLayout.SetLayoutBounds(content, new Rectangle(0, 0, 1, 1));
            // Only the size is proportional: width and height 1 fill an AbsoluteLayout parent,
            // while x and y 0 stay absolute.
            AbsoluteLayout.SetLayoutFlags(content, AbsoluteLayoutFlags.SizeProportional);

            var header = new StackLayout { Orientation = StackOrientation.Horizontal };

            var projektnrLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };
            projektnrLabel.SetBinding(Label.TextProperty, new Binding("Projektnr"));
            header.Children.Add(projektnrLabel);

            // EndAndExpand pushes the status to the far right of the horizontal header, across
            // from the bold project number.
            var statusLabel = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
            statusLabel.SetBinding(Label.TextProperty, new Binding("Status"));
            // Visibility combines the page's ShowStatus flag with the Status check through the
            // converter under that key, so one page-level switch can hide status on every row.
            var statusVisible = new MultiBinding { Converter = FindResource<IMultiValueConverter>("AllTrueMultiConverter") };
            statusVisible.Bindings.Add(new Binding("BindingContext.ShowStatus", source: this));
            statusVisible.Bindings.Add(new Binding("Status", converter: FindResource<IValueConverter>("ObjectNotNullBoolConverter")));
            statusLabel.SetBinding(VisualElement.IsVisibleProperty, statusVisible);
            header.Children.Add(statusLabel);

            content.Children.Add(header);

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            content.Children.Add(nameLabel);

            var ortLabel = new Label();
            ortLabel.SetBinding(Label.TextProperty, new Binding("OrtSuchwort"));
            // The location line's visibility follows the same OrtSuchwort value through a
            // string-check converter.
            ortLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("OrtSuchwort", converter: FindResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            content.Children.Add(ortLabel);

            // The top margin of 3 and the heading's bottom margin of -3 pull the heading and its
            // value together while separating the block from the lines above.
            var beschreibungPanel = new StackLayout { Margin = new Thickness(0, 3, 0, 0) };
            var beschreibungVisible = new MultiBinding { Converter = FindResource<IMultiValueConverter>("AllTrueMultiConverter") };
            beschreibungVisible.Bindings.Add(new Binding("BindingContext.ShowBeschreibung", source: this));
            beschreibungVisible.Bindings.Add(new Binding("Beschreibung", converter: FindResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            beschreibungPanel.SetBinding(VisualElement.IsVisibleProperty, beschreibungVisible);
            beschreibungPanel.Children.Add(new Label
            {
                Text = "Beschreibung:",
                FontAttributes = FontAttributes.Bold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, -3)
            });
            var beschreibungLabel = new Label();
            beschreibungLabel.SetBinding(Label.TextProperty, new Binding("Beschreibung"));
            beschreibungPanel.Children.Add(beschreibungLabel);
            content.Children.Add(beschreibungPanel);

            var verantwortlicherPanel = new StackLayout { Margin = new Thickness(0, 3, 0, 0) };
            var verantwortlicherVisible = new MultiBinding { Converter = FindResource<IMultiValueConverter>("AllTrueMultiConverter") };
            verantwortlicherVisible.Bindings.Add(new Binding("BindingContext.ShowVerantwortlicher", source: this));
            // The panel's visibility depends on the Verantwortlicher object itself, while the
            // label shows its Name property.
            verantwortlicherVisible.Bindings.Add(new Binding("Verantwortlicher", converter: FindResource<IValueConverter>("ObjectNotNullBoolConverter")));
            verantwortlicherPanel.SetBinding(VisualElement.IsVisibleProperty, verantwortlicherVisible);
            verantwortlicherPanel.Children.Add(new Label
            {
                Text = "Verantwortlicher:",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, -3)
            });
            var verantwortlicherLabel = new Label();
            verantwortlicherLabel.SetBinding(Label.TextProperty, new Binding("Verantwortlicher.Name"));
            verantwortlicherPanel.Children.Add(verantwortlicherLabel);
            content.Children.Add(verantwortlicherPanel);

            tile.Content = content;

            return new ViewCell { View = tile };
        }

        private T FindResource<T>(string key)
        {
            // Page-level resources are checked first, so a page can override an application-wide
            // converter under the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;
            // Falls back to the application dictionary; a key missing there makes the indexer
            // throw, and a value of another type fails the cast.
            return (T)Application.Current.Resources[key];
        }
    }
}
