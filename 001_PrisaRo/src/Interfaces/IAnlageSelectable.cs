/*
 * Receives the Anlage chosen in a selection.
 */
using PrisaRo.Data;

namespace PrisaRo.Interfaces
{
    public interface IAnlageSelectable
    {
        void SelectAnlage(Anlage anlage);
    }
}
