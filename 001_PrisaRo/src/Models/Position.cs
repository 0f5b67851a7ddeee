/*
 * One line item held as display values, with a hidden flag that picks its text color.
 */
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class Position
    {
        public int LabelId { get; set; }
        public string Positionsnummer { get; set; }
        public double Menge { get; set; }
        public string Artikelnummer { get; set; }
        public string Gesamtpreis { get; set; }
        public string Einzelpreis { get; set; }
        public string Kurztext { get; set; }
        public string Einheit { get; set; }
        public bool Verborgen { get; set; }

        /// <summary>
        /// Looked up from the application resources on every read: TextColorDisabled when Verborgen
        /// is true, otherwise TextColorDefault, so the color follows the current resource values.
        /// </summary>
        public Color Farbe
        {
            get
            {
                Application.Current.Resources.TryGetValue("TextColorDefault", out object colorTextDefault);
                Application.Current.Resources.TryGetValue("TextColorDisabled", out object colorTextDisabled);

                if (Verborgen) return (Color)colorTextDisabled;
                return (Color)colorTextDefault;
            }
        }
    }
}
