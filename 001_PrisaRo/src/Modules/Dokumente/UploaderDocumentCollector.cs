/*
 * Covers every MatDokument row instead of one id. Its local filter accepts all rows, so the count
 * includes each row with Quelle == 1, and the upload queries split all uploadable rows by type.
 * UpdateNumberDocuments is not overridden, so the passed count is always kept.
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
    public class UploaderDocumentCollector: DocumentCollector
    {
        public override System.Linq.Expressions.Expression<Func<MatDokument, bool>> GetLocalDocumentExpression()
        {
            return d => true;
        }
        
        public override List<MatDokument> GetUploadableFileDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.MatDokumente.Where(d => d.DokTyp == DokumentTyp.AnderesDokument && d.IsUploadable).ToList();
            }
        }
        
        public override List<MatDokument> GetUploadablePositionDocuments()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.MatDokumente.Where(d => d.DokTyp != DokumentTyp.AnderesDokument && d.IsUploadable).ToList();
            }
        }
    }
}
