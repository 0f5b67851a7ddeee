/*
 * Tile whose content is a 40-unit icon beside a text label in a fixed-height row. Source and Text
 * bind to the inner image and label with the tile as source; the row is placed as Content, so
 * Tile's template shows it inside the frame, and tapping goes through Tile's Command.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Antippbare Kachel mit Symbol und Text (Modulauswahl)
    /// </summary>
    public class TileButton : Tile
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TileButton));
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(TileButton));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        public TileButton()
        {
            var image = new Image { HeightRequest = 40, WidthRequest = 40, VerticalOptions = LayoutOptions.Center };
            image.SetBinding(Image.SourceProperty, new Binding(nameof(Source), source: this));
            var label = new Label { FontSize = 17, VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            // HeightRequest 50 gives every button the same row height, taller than the 40-unit
            // icon.
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10, HeightRequest = 50, Children = { image, label } };
        }
    }
}
