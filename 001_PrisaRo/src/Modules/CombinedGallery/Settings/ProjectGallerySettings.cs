/*
 * Gallery configuration for a project; it is the only settings class here that enables all five
 * flags. Images are keyed by the project's LabelId. Both local and remote images also carry the
 * project's Projektnr.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PrisaRo.Modules.CombinedGallery.Settings
{
    public class ProjectGallerySettings : GallerySettings
    {
        private Projekt Project { get; set; }

        public ProjectGallerySettings(Projekt project) : base()
        {
            Project = project;

            EntityType = FileEntityType.Projekt;
            // The remote group is shown even when LabelId is 0; in that case the reference is the
            // string "0".
            SolriraReference = Project.LabelId.ToString();

            IsSolriraGroupVisible = true;
            IsLocalGroupVisible = true;
            IsAddingToLocalGroupAllowed = true;
            IsDeletingLocalImagesAllowed = true;
            IsUploadAllowed = true;
        }

        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.Projekt && x.ProjektLabelId == Project.LabelId && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.Projekt;
            image.ProjektLabelId = Project.LabelId;
            image.Projektnummer = Project.Projektnr;
            // Images become uploadable only once the project has a positive label.
            image.IsUploadable = Project.LabelId > 0;
        }

        /// <summary>
        /// Matches on the label alone, so any image carrying this ProjektLabelId qualifies whatever
        /// its EntityTypeSource. The project-service settings also set ProjektLabelId on the images
        /// they stamp.
        /// </summary>
        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            return (image) => image.ProjektLabelId == Project.LabelId;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            image.ProjektLabelId = Project.LabelId;
            image.Projektnummer = Project.Projektnr;
        }
    }
}
