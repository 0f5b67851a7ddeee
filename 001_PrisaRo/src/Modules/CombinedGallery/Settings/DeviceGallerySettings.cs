/*
 * Gallery configuration for a plant (Anlage) label. Only the remote group is shown, and adding,
 * deleting and uploading local images are disabled. The device label id filters the remote images,
 * is stamped onto images and is passed as SolriraReference.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PrisaRo.Modules.CombinedGallery.Settings
{
    public class DeviceGallerySettings : GallerySettings
    {
        private int DeviceLabelId { get; set; }

        public DeviceGallerySettings(int deviceLabelId) : base()
        {
            DeviceLabelId = deviceLabelId;

            EntityType = FileEntityType.Anlage;
            SolriraReference = DeviceLabelId.ToString();

            IsSolriraGroupVisible = true;
            IsLocalGroupVisible = false;
            IsAddingToLocalGroupAllowed = false;
            IsDeletingLocalImagesAllowed = false;
            IsUploadAllowed = false;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            return (image) => image.AnlageLabelId == DeviceLabelId;
        }

        /// <summary>
        /// Still returns results even though the local group is hidden: the Anlage images for this
        /// label that are not Done, with the highest TimeStampGuid first.
        /// </summary>
        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.Anlage && x.AnlageLabelId == DeviceLabelId && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.Anlage;
            image.AnlageLabelId = DeviceLabelId;
            // True only for a positive label id.
            image.IsUploadable = DeviceLabelId > 0;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            image.AnlageLabelId = DeviceLabelId;
        }
    }
}
