/*
 * Loads one material document by id from the local database when the model is built and exposes
 * its article positions to the page titled "Material".
 */
using System.Collections.Generic;
using Xamarin.Forms;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using static PrisaRo.Data.HttpHandler;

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
