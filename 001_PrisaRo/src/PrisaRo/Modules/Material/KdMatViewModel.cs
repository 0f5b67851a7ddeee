using System.Collections.Generic;
using Xamarin.Forms;
using LabelMobile.Logging;
using PrisaRo.Data;
using LabelMobile.BusinessLogic;
using LabelMobile.Views;
using PrisaRo.Modules.CrmViewer;
using LabelMobile.Views.Pages;
using LabelMobile.Views.Layout;
using PrisaRo.Modules.ModuleTemplate;
using static PrisaRo.Data.HttpHandler;
using LabelMobile.Localization;

namespace PrisaRo.Modules.Material
{
    public class KdMatViewModel : ModulePageViewModel
    {
        MatDokument Document { get; set; }

        public List<MatArt> Positions { get; private set; }

        public KdMatViewModel(int documentId) : base("Material")
        {
            Document = MatDokument.GetFromDbById(documentId);

            Positions = Document.GetArtikel();
        }


    }
}
