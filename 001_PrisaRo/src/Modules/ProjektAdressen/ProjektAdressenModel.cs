/*
 * Holds the address list for one project's address page. Its constructor sets the page title and
 * raises change notifications for the list, Count and Sent so that bound views read their initial
 * values.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System.Collections.Generic;

namespace PrisaRo.Modules.ProjektAdressen
{
    public class ProjektAdressenModel: BaseModel
    {
        public List<Adresse> AdressenList { get; set; }

        public int Count { get; set; }

        public int Sent { get; set; }

        public ProjektAdressenModel(string previousPageTitle, List<Adresse> adressenList) : base(previousPageTitle)
        {
            PageTitle = "Adressen";
            AdressenList = adressenList;
            NotifyPropertyChanged("AdressenList");
            NotifyPropertyChanged("Count");
            NotifyPropertyChanged("Sent");
        }
    }
}
