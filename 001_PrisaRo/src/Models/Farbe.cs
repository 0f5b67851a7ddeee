/*
 * Pairs an integer id with a Xamarin.Forms color. AufgabenColors holds five shared entries with
 * ids 0 to 4, where id 0 is a light grey.
 */
using Xamarin.Forms;

using System.Collections.Generic;

namespace PrisaRo.Models
{
    public class Farbe
    {
        public int LabelId { get; set; }

        public Color Wert { get; set; }

        /// <summary>
        /// This is a public static mutable list, so any change to it is visible to every user.
        /// </summary>
        public static List<Farbe> AufgabenColors = new List<Farbe>()
        {
            new Farbe(){LabelId = 0, Wert = Color.FromRgb(220, 220, 220)},
            new Farbe(){LabelId = 1, Wert = Color.Red},
            new Farbe(){LabelId = 2, Wert = Color.Lime},
            new Farbe(){LabelId = 3, Wert = Color.Blue},
            new Farbe(){LabelId = 4, Wert = Color.FromRgb(192, 0, 192)},
        };
    }
}
