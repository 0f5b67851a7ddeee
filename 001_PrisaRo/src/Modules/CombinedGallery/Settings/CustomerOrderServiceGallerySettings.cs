/*
 * Gallery configuration for a service booked on a customer order. Local images are keyed by the
 * service's Id, while remote images are matched by its BuchungArbeitszeitLabelId, which also
 * decides whether the remote group is visible. Adding local images is allowed only while the
 * service's own upload status is NotTried. Whether deleting is allowed is passed in by the caller,
 * and uploading from the gallery is always off.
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
    public class CustomerOrderServiceGallerySettings : GallerySettings
    {

        private Data.Leistung Service { get; set; }

        public CustomerOrderServiceGallerySettings(Data.Leistung service, bool isDeletingLocalImagesAllowed) : base()
        {
            Service = service;

            EntityType = FileEntityType.KDLeistung;
            SolriraReference = "";

            //Service.BuchungArbeitszeitLabelId is 0 if the checkin is not uploaded, yet
            IsSolriraGroupVisible = Service.BuchungArbeitszeitLabelId > 0;
            IsLocalGroupVisible = true;
            IsAddingToLocalGroupAllowed = Service.UploadStatus == UploadStatus.NotTried;
            IsDeletingLocalImagesAllowed = isDeletingLocalImagesAllowed;
            IsUploadAllowed = false;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            return (image) => image.BuchungArbeitszeitLabelId == Service.BuchungArbeitszeitLabelId;
        }

        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                // Filters by LeistungId rather than a label, so images stored before the service
                // has a label id are still found.
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.KDLeistung && x.LeistungId == Service.Id && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.KDLeistung;
            image.LeistungId = Service.Id;
            // The order is also recorded, with the service's KdLfdnr copied into KdAuftragLabelId.
            image.KdAuftragLabelId = Service.KdLfdnr;
            // Always false here, whatever the service's label state.
            image.IsUploadable = false;
        }

        public override void SetSolriraImageContext(LocalFile image)
        {
            image.BuchungArbeitszeitLabelId = Service.BuchungArbeitszeitLabelId;
        }
    }
}
