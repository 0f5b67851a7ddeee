/*
 * Counts and lists the locally stored MatDokument rows of one ProjektId that have KdAuftragId 0,
 * as one concrete DocumentCollector. At construction it reads the same two CustomFeatures flags as
 * AufgabeDocumentCollector, and these decide whether UpdateNumberDocuments keeps the passed count.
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
    public class ProjectDocumentCollector : DocumentCollector
    {
        private int ProjectLabelId { get; set; }

        public override void UpdateNumberDocuments(int numberSolriraDocuments)
        {
            // With a flag set, a passed 5 and 2 local rows give NumberDocuments 7. Without a flag
            // set, the same call gives 2.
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

        public ProjectDocumentCollector(int projectLabelId)
        {
            ProjectLabelId = projectLabelId;
            IsSolriraGroupVisible = CustomFeatures.ShowFreigegebeneDokumente.IsSet() || CustomFeatures.ShowAlleDokumente.IsSet();
        }
        
        public override System.Linq.Expressions.Expression<Func<MatDokument, bool>> GetLocalDocumentExpression()
        {
            // Rows with a nonzero KdAuftragId are left out even when their ProjektId matches, so a
            // row with ProjektId 7 and KdAuftragId 12 is not counted for project 7.
            return d => d.ProjektId == ProjectLabelId && d.KdAuftragId == 0;
        }
        
        public override List<MatDokument> GetUploadableFileDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                // The project filter from GetLocalDocumentExpression is repeated inline here and
                // in the next method, so a change to it must be made in all three places.
                return db.MatDokumente.Where(d => d.ProjektId == ProjectLabelId && d.KdAuftragId == 0).Where(d => d.DokTyp == DokumentTyp.AnderesDokument && d.IsUploadable)
                    .ToList();
            }
        }
        
        public override List<MatDokument> GetUploadablePositionDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.MatDokumente.Where(d => d.ProjektId == ProjectLabelId && d.KdAuftragId == 0).Where(d => d.DokTyp != DokumentTyp.AnderesDokument && d.IsUploadable)
                    .ToList();
            }
        }
    }
}
