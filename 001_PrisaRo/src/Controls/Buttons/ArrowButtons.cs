namespace PrisaRo.Controls
{
    /// <summary>
    /// Auswahlfeld: zeigt den gewählten Wert, ein Tipp öffnet die Auswahl
    /// </summary>
    public class PickerButton : TextImageButton
    {
        /// <summary>
        /// The image set here is only a default; a later assignment, for example from XAML,
        /// replaces it.
        /// </summary>
        public PickerButton()
        {
            ImageSource = "navigate_down_purple.png";
        }
    }

    /// <summary>
    /// Text-Knopf mit Pfeil nach rechts (öffnet eine Unterseite)
    /// </summary>
    public class TextArrowButton : TextImageButton
    {
        public TextArrowButton()
        {
            ImageSource = "navigate_right_purple.png";
        }
    }

    /// <summary>
    /// Pfeil nach rechts als Bild-Knopf
    /// </summary>
    public class ArrowButton : ImageButton
    {
        public ArrowButton()
        {
            Source = "navigate_right_purple.png";
            HeightRequest = 30;
        }
    }
}
