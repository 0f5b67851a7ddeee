/*
 * Receives the Farbe chosen in a selection.
 */
using PrisaRo.Models;

namespace PrisaRo.Interfaces
{
    public interface IFarbeSelectable
    {
        void SelectFarbe(Farbe farbe);
    }
}
