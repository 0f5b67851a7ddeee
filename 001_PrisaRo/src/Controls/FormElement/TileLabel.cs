using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Beschriftung über einer Kachel; die Farbe kommt aus dem Theme (Style für TileLabel)
    /// </summary>
    public class TileLabel : Label
    {
        public TileLabel()
        {
            // Fixed size with a 2-unit gap below. The colour is left to the style.
            FontSize = 13;
            Margin = new Thickness(0, 0, 0, 2);
        }
    }
}
