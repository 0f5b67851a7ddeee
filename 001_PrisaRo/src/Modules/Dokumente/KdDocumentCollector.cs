/*
 * Counts and lists the locally stored MatDokument rows that belong to one KdAuftragId, as one
 * concrete DocumentCollector. Two KundendienstFeatures flags, read once at construction, decide
 * whether UpdateNumberDocuments keeps the passed count.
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
    public class KdDocumentCollector : DocumentCollector
    {
        private int KdLabelId { get; set; }

        public override void UpdateNumberDocuments(int numberSolriraDocuments)
        {
            // If neither flag is set, any passed count is replaced by 0, so the total is only the
            // local count: 0 plus 3 local rows gives 3.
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

        public KdDocumentCollector(int kdLabelId)
        {
            KdLabelId = kdLabelId;
            IsSolriraGroupVisible = KundendienstFeatures.ShowFreigegebeneDokumente.IsSet() || KundendienstFeatures.ShowAlleDokumente.IsSet();
        }
        
        public override System.Linq.Expressions.Expression<Func<MatDokument, bool>> GetLocalDocumentExpression()
        {
            // DokumentTyp.KDMat rows are excluded from the local count and list. The two upload
            // queries below do not apply this exclusion.
            return d => d.DokTyp != DokumentTyp.KDMat && d.KdAuftragId == KdLabelId;
        }
        
        public override List<MatDokument> GetUploadableFileDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                // Returns the uploadable AnderesDokument rows of this id, and
                // GetUploadablePositionDocuments returns the uploadable rows of every other type.
                return db.MatDokumente.Where(d => d.KdAuftragId == KdLabelId).Where(d => d.DokTyp == DokumentTyp.AnderesDokument && d.IsUploadable).ToList();
            }
        }
        
        public override List<MatDokument> GetUploadablePositionDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.MatDokumente.Where(d => d.KdAuftragId == KdLabelId).Where(d => d.DokTyp != DokumentTyp.AnderesDokument && d.IsUploadable).ToList();
            }
        }
    }
}
