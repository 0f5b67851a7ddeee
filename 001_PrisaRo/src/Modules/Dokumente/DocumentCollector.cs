/*
 * Keeps a combined document count for a view: an externally supplied count plus the number of
 * MatDokument rows that have Quelle == 1 and match a filter each subclass supplies. Both setters
 * raise property change notifications so that bound views update. NumberDocuments is computed on
 * first read and is refreshed by UpdateNumberDocuments, UpdateNumberLocalDocuments or
 * GetLocalDocumentsFromDb. Each database query opens and disposes its own SqliteDB.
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
    public abstract class DocumentCollector: BaseNotifyPropertyChanged
    {
        private int _NumberSolriraDocuments = 0;
        /// <summary>
        /// Null means not yet computed; the first read of NumberDocuments fills it from the
        /// database without raising a notification.
        /// </summary>
        private int? _NumberDocuments = null;

        public int NumberSolriraDocuments
        {
            get => _NumberSolriraDocuments;
            protected set
            {
                _NumberSolriraDocuments = value;
                NotifyPropertyChanged(nameof(NumberSolriraDocuments));
            }
        }

        public int NumberDocuments
        {
            get
            {
                if (_NumberDocuments == null)
                {
                    _NumberDocuments = GetNumberDocuments();
                }

                return _NumberDocuments.Value;
            }
            protected set
            {
                _NumberDocuments = value;
                NotifyPropertyChanged(nameof(NumberDocuments));
            }
        }
        
        public bool IsSolriraGroupVisible { get; protected set; }
        
        public abstract System.Linq.Expressions.Expression<Func<MatDokument, bool>> GetLocalDocumentExpression();

        public virtual void UpdateNumberDocuments(int numberSolriraDocuments) {
            // The external count must be stored before GetNumberDocuments runs, because the total
            // adds it: with 3 passed and 5 local rows, the total becomes 8.
            NumberSolriraDocuments = numberSolriraDocuments;
            NumberDocuments = GetNumberDocuments();
        }
        
        public void UpdateNumberLocalDocuments() {
            NumberDocuments = GetNumberDocuments();
        }

        public List<MatDokument> GetLocalDocumentsFromDb()
        {
            using (SqliteDB db = new SqliteDB())
            {
                // NumberDocuments is set from the loaded list's size instead of a second count
                // query, so the total matches what is returned.
                List<MatDokument> localDokumente = db.MatDokumente.Where(d => d.Quelle == 1).Where(GetLocalDocumentExpression()).OrderBy(d => d.Id)
                    .ToList();

                NumberDocuments = NumberSolriraDocuments + localDokumente.Count;

                return localDokumente;
            }
        }

        protected int GetNumberDocuments()
        {
            return NumberSolriraDocuments + GetLocalDocumentsCount();
        }
        
        protected int GetLocalDocumentsCount()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.MatDokumente.Where(d => d.Quelle == 1).Where(GetLocalDocumentExpression()).Count();
            }
        }

        public abstract List<MatDokument> GetUploadableFileDocuments();

        public abstract List<MatDokument> GetUploadablePositionDocuments();
    }
}
