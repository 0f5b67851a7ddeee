/*
 * Model behind the "Mobiler Katalog" page. Update passes a non-null selection list to the optional
 * selection delegate and always returns an empty string.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrisaRo.Modules.Material.DalveliaKatalog
{
    public class DalveliaModel : BaseModel
    {
        public IDalveliaAuswahlDelegate DalveliaAuswahlDelegate { get; set; }

        public class DalveliaParameters : UpdateParameters
        {
            public List<DalveliaViewModel.AuswahlItem> Auswahl;
            public bool DalveliaUpdate { get; set; }
        }

        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            // The cast throws InvalidCastException if any other UpdateParameters subclass is
            // passed in.
            DalveliaParameters parameters = (DalveliaParameters)updateParameters;
            if (parameters.Auswahl != null)
            {
                DalveliaAuswahlDelegate?.OnArtikelAusgewaehlt(parameters.Auswahl);
            }
            return "";
        }

        public DalveliaModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Mobiler Katalog";
        }
    }
}
