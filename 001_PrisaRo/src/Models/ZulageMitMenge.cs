/*
 * Pairs a Zulage with a quantity and renders them as one line of text with the number in German
 * format.
 */
using PrisaRo.Data;

namespace PrisaRo.Models
{
    /// <summary>
    /// Zulage einer Leistung mit ihrer Menge
    /// </summary>
    public class ZulageMitMenge
    {
        public Zulage Zulage { get; set; }
        public double Menge { get; set; }

        public override string ToString()
        {
            // "0.##" keeps at most two decimals and drops trailing zeros, so 2.5 becomes "2,5" and
            // 3 becomes "3". A null Zulage leaves only the number and a space.
            return Menge.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " " + Zulage?.AnzeigeText;
        }
    }
}
