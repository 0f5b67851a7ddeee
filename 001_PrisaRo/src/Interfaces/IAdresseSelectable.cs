/*
 * Receives the Adresse chosen in a selection.
 */
using PrisaRo.Data;

namespace PrisaRo.Interfaces
{
    public interface IAdresseSelectable
    {
        void SelectAdresse(Adresse adresse);
    }
}
