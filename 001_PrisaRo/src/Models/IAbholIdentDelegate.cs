/*
 * Notified with the AbholIdentData instance after Solrira changes its data.
 */
namespace PrisaRo.Models
{
    public interface IAbholIdentDelegate
    {
        void OnDataChangedBySolrira(AbholIdentData abholidentData);
    }
}
