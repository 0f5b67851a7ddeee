/*
 * Gallery configuration for a customer order, keyed by the order's LabelId. The remote group and
 * uploads are enabled only when LabelId is positive; otherwise both flags keep their default of
 * false. The local group always allows adding and deleting.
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
    public class CustomerOrderGallerySettings : GallerySettings
    {

        private KDAuftr CustomerOrder { get; set; }

        public CustomerOrderGallerySettings(KDAuftr customerOrder) : base()
        {
            CustomerOrder = customerOrder;

            EntityType = FileEntityType.KD;
            // customerOrder must be non-null. With LabelId 0 the reference becomes the string "0".
            SolriraReference = customerOrder.LabelId.ToString();
            if (CustomerOrder.LabelId > 0)
            {
                IsSolriraGroupVisible = true;
                IsUploadAllowed = true;
            }

            IsLocalGroupVisible = true;
            IsAddingToLocalGroupAllowed = true;
            IsDeletingLocalImagesAllowed = true;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            return (image) => image.KdAuftragLabelId == CustomerOrder.LabelId;
        }

        /// <summary>
        /// Returns this order's local images whose upload is not Done. With LabelId 0 it matches
        /// images that SetLocalImageContext stamped with 0.
        /// </summary>
        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.KD && x.KdAuftragLabelId == CustomerOrder.LabelId && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.KD;
            image.KdAuftragLabelId = CustomerOrder.LabelId;
            // Images taken while the order has no positive label are marked not uploadable.
            image.IsUploadable = CustomerOrder.LabelId > 0;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            image.KdAuftragLabelId = CustomerOrder.LabelId;
        }
    }
}
