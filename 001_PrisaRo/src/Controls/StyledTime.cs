using PrisaRo.Models;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Stunde oder Minute im Zeitwähler: ein StyledObject, dessen Objekt die Zahl ist
    /// </summary>
    public class StyledTime : StyledObject
    {
        /// <summary>
        /// Anything in Object that is not an int reads as 0, null included.
        /// </summary>
        public int Time { get => Object is int zahl ? zahl : 0; set => Object = value; }
    }
}
