/*
 * Gallery configuration for a task label. The remote group and uploads are enabled only for a
 * positive label id. Showing the local group and adding to it depend on the caller's
 * isEditingAllowed. Deleting local images stays disabled, because IsDeletingLocalImagesAllowed is
 * never set and keeps its default of false.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PrisaRo.Modules.CombinedGallery.Settings
{
    public class TaskGallerySettings : GallerySettings
    {
        private int TaskLabelId { get; set; }

        public TaskGallerySettings(int taskLabelId, bool isEditingAllowed) : base()
        {
            TaskLabelId = taskLabelId;

            EntityType = FileEntityType.Aufgabe;
            SolriraReference = taskLabelId.ToString();

            if (taskLabelId > 0)
            {
                IsSolriraGroupVisible = true;
                IsUploadAllowed = true;
            }
            IsLocalGroupVisible = isEditingAllowed;
            IsAddingToLocalGroupAllowed = isEditingAllowed;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            // Unlike the other label filters, this one also requires EntityTypeSource Aufgabe, so
            // images of other types carrying the same AufgabeLabelId are excluded.
            return (image) => image.AufgabeLabelId == TaskLabelId && image.EntityTypeSource == FileEntityType.Aufgabe;
        }

        /// <summary>
        /// Opens a connection for this call. Returns the task images for this label that are not
        /// Done, with the highest TimeStampGuid first.
        /// </summary>
        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.Aufgabe && x.AufgabeLabelId == TaskLabelId && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.Aufgabe;
            image.AufgabeLabelId = TaskLabelId;
            // Images taken for a task without a positive label are marked not uploadable.
            image.IsUploadable = TaskLabelId > 0;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            image.AufgabeLabelId = TaskLabelId;
        }
    }
}
