/*
 * Receives the list of AuswahlItem entries picked from the Dalvelia catalog.
 */
using System.Collections.Generic;

namespace PrisaRo.Modules.Material.DalveliaKatalog
{
    public interface IDalveliaAuswahlDelegate
    {
        void OnArtikelAusgewaehlt(List<DalveliaViewModel.AuswahlItem> artikelauswahl);
    }
}
