/*
 * Gallery configuration for a material article. Only local images are shown; they may be added and
 * deleted but not uploaded. There is no remote group, so both Solrira members throw
 * NotSupportedException on every call, matching IsSolriraGroupVisible being false.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PrisaRo.Modules.CombinedGallery.Settings
{
    public class ArticleGallerySettings : GallerySettings
    {
        private MatArt Article { get; set; }

        public ArticleGallerySettings(MatArt article) : base()
        {
            Article = article;

            EntityType = FileEntityType.Material;
            SolriraReference = "";

            IsSolriraGroupVisible = false;
            IsLocalGroupVisible = true;
            IsAddingToLocalGroupAllowed = true;
            IsDeletingLocalImagesAllowed = true;
            IsUploadAllowed = false;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads Article.Id inside the query, so Article must be non-null. Returns this article's
        /// material images that are not yet Done, with the highest TimeStampGuid first.
        /// </summary>
        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.Material && x.UploadStatus != FileUploadStatus.Done && x.ArtikelId == Article.Id)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.Material;
            // Unlike the label-based settings, this method leaves IsUploadable untouched.
            image.ArtikelId = Article.Id;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            throw new NotSupportedException();
        }
    }
}
