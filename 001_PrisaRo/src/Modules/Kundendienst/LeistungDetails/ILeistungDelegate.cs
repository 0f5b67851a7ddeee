/*
 * Receives a Leistung once it is finished.
 */
using PrisaRo.Data;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    public interface ILeistungDelegate
    {
        void LeistungFertig(Data.Leistung leistung);
    }
}
