using System;
using PrisaRo.Models;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Monat im MonatPicker; angezeigt wird der Monatsname
    /// </summary>
    public class SelectableMonat
    {
        public int Monat { get; set; }

        public override string ToString() => CalendarMonth.GetFromMonatszahl(DateTime.Today.Year, Monat)?.Monatstext ?? Monat.ToString();
    }
}
