/*
 * Tile whose frame shows the content on the left and, in an auto-width column on the right, a
 * bindable image stacked above a fixed right arrow. The image is created when Tile builds its
 * frame; until then ImageSource changes are only stored and are picked up at creation.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Kachel mit Pfeil nach rechts und einem Bild darüber (z. B. Favoriten-Stern)
    /// </summary>
    public class ImageArrowTile : Tile
    {
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ImageArrowTile), null,
                propertyChanged: (b, o, n) => { if (((ImageArrowTile)b).image != null) ((ImageArrowTile)b).image.Source = (ImageSource)n; });

        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }

        Image image;

        protected override View CreateFrameContent(ContentPresenter contentPresenter)
        {
            image = new Image { Source = ImageSource, HeightRequest = 20, VerticalOptions = LayoutOptions.Start };
            // Star column for the content, auto column sized by the images.
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } } };
            grid.Children.Add(contentPresenter, 0, 0);
            grid.Children.Add(new StackLayout
            {
                Children = { image, new Image { Source = "navigate_right_purple.png", HeightRequest = 23, VerticalOptions = LayoutOptions.CenterAndExpand } }
            }, 1, 0);
            return grid;
        }
    }
}
