/*
 * Wraps any object with foreground and background colors and font settings, and displays as the
 * wrapped object's ToString text.
 */
using System;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class StyledObject
    {
        public object Object { get; set; }

        public Color Color { get; set; }

        public Color BackgroundColor { get; set; }

        public FontAttributes FontAttributes { get; set; }

        public double FontSize { get; set; }


        public override string ToString() => Object.ToString();
    }
}
