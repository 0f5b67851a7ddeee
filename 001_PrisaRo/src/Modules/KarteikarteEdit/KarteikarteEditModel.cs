/*
 * Model for the card edit page: it passes the previous page's title to BaseModel, sets its own
 * fixed title, and carries the entry list.
 */
using PrisaRo.Data;
using PrisaRo.Modules.Karteikarten;
using PrisaRo.Modules.ModuleTemplate;
using System.Collections.Generic;
using Xamarin.Forms;

namespace PrisaRo.Modules.KarteikarteEdit
{
    public class KarteikarteEditModel : BaseModel
    {
        public KarteikarteEditModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Karteikarte";
        }

        /// <summary>
        /// Null until a caller assigns it.
        /// </summary>
        public List<Karteieintrag> Karteikarte { get; set; }
    }
}
