/*
 * Counts and lists the locally stored MatDokument rows tied to one AufgabeLabelId, as one concrete
 * DocumentCollector. The constructor fixes the id and reads two CustomFeatures flags once, and
 * UpdateNumberDocuments uses the result to decide whether the passed count enters the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaRo.Data;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using Xamarin.Forms;

namespace PrisaRo.Modules.Dokumente
{
    public class AufgabeDocumentCollector: DocumentCollector
    {
        private int AufgabeLabelId { get; set; }

        public override void UpdateNumberDocuments(int numberSolriraDocuments)
        {
            // If neither flag was set at construction, the passed count is dropped: with 4 passed
            // and 2 local rows, NumberSolriraDocuments becomes 0 and NumberDocuments becomes 2.
            if (IsSolriraGroupVisible)
            {
                NumberSolriraDocuments = numberSolriraDocuments;
            }
            else
            {
                NumberSolriraDocuments = 0;
            }

            NumberDocuments = GetNumberDocuments();
        }

        public AufgabeDocumentCollector(int aufgabeLabelId)
        {
            AufgabeLabelId = aufgabeLabelId;
            IsSolriraGroupVisible = CustomFeatures.ShowFreigegebeneDokumente.IsSet() || CustomFeatures.ShowAlleDokumente.IsSet();
        }
        
        public override List<MatDokument> GetUploadableFileDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                // This keeps only uploadable AnderesDokument rows, and
                // GetUploadablePositionDocuments keeps every other type, so together they return
                // all uploadable rows of the id.
                return db.MatDokumente.Where(d => d.AufgabeLabelId == AufgabeLabelId).Where(d => d.DokTyp == DokumentTyp.AnderesDokument && d.IsUploadable).ToList();
            }
        }
        
        public override List<MatDokument> GetUploadablePositionDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.MatDokumente.Where(d => d.AufgabeLabelId == AufgabeLabelId).Where(d => d.DokTyp != DokumentTyp.AnderesDokument && d.IsUploadable).ToList();
            }
        }

        public override System.Linq.Expressions.Expression<Func<MatDokument, bool>> GetLocalDocumentExpression()
        {
            return d => d.AufgabeLabelId == AufgabeLabelId;
        }
    }
}
