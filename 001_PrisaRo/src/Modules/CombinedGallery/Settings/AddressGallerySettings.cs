/*
 * Gallery configuration for an address label. Only the remote (Solrira) group is shown, and
 * adding, deleting and uploading local images are all disabled. The label id filters the remote
 * images, is stamped onto images and is passed as SolriraReference.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PrisaRo.Modules.CombinedGallery.Settings
{
    public class AddressGallerySettings : GallerySettings
    {
        private int AddressLabelId { get; set; }

        public AddressGallerySettings(int addressLabelId) : base()
        {
            AddressLabelId = addressLabelId;

            EntityType = FileEntityType.Adresse;
            SolriraReference = AddressLabelId.ToString();

            IsSolriraGroupVisible = true;
            IsLocalGroupVisible = false;
            IsAddingToLocalGroupAllowed = false;
            IsDeletingLocalImagesAllowed = false;
            IsUploadAllowed = false;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            return (image) => image.AdresseLabelId == AddressLabelId;
        }

        /// <summary>
        /// Opens a new database connection for each call. Returns the address images for this label
        /// whose upload is not Done, ordered by TimeStampGuid descending.
        /// </summary>
        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.Adresse && x.AdresseLabelId == AddressLabelId && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.Adresse;
            image.AdresseLabelId = AddressLabelId;
            // A label id of 0 or less leaves the image marked as not uploadable.
            image.IsUploadable = AddressLabelId > 0;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            image.AdresseLabelId = AddressLabelId;
        }
    }
}
