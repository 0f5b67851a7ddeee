/*
 * Receives the LabelKatalogItem selected in the catalog.
 */
namespace PrisaRo.Modules.Material.LabelKatalog
{
    public interface ILabelKatalogDelegate
    {
        void OnArtikelSelected(LabelKatalogItem artikel);
    }
}
