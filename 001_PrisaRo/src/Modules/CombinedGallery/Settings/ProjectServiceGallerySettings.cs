/*
 * Gallery configuration for a service booked on a project. Local images are keyed by the service
 * Id and also stamped with the project's label and number. Remote images are matched by
 * BuchungArbeitszeitLabelId. Adding and deleting local images are both allowed only while the
 * service's upload status is NotTried, and uploading from the gallery is off.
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
    public class ProjectServiceGallerySettings : GallerySettings
    {
        private Data.Leistung Service { get; set; }

        public ProjectServiceGallerySettings(Data.Leistung service) : base()
        {
            Service = service;

            EntityType = FileEntityType.Projektleistung;
            SolriraReference = "";

            //Service.BuchungArbeitszeitLabelId is 0 if the checkin is not uploaded, yet
            IsSolriraGroupVisible = Service.BuchungArbeitszeitLabelId > 0;
            IsLocalGroupVisible = true;
            IsAddingToLocalGroupAllowed = Service.UploadStatus == UploadStatus.NotTried;
            IsDeletingLocalImagesAllowed = Service.UploadStatus == UploadStatus.NotTried;
            IsUploadAllowed = false;
        }

        public override Expression<System.Func<LocalFile, bool>> GetSolriraGroupImageExpression()
        {
            // When BuchungArbeitszeitLabelId is 0 the group is hidden, but this filter would still
            // match any image carrying label 0.
            return (image) => image.BuchungArbeitszeitLabelId == Service.BuchungArbeitszeitLabelId;
        }

        public override List<LocalFile> GetLocalGroupImages()
        {
            using (SqliteDB db = new SqliteDB())
            {
                // Returns project-service images for this service Id that are not Done, with the
                // highest TimeStampGuid first.
                return db.LocalFiles
                    .Where(x => x.EntityTypeSource == FileEntityType.Projektleistung && x.LeistungId == Service.Id && x.UploadStatus != FileUploadStatus.Done)
                    .OrderByDescending(x => x.TimeStampGuid)
                    .ToList();
            }
        }

        public override void SetLocalImageContext(LocalFile image)
        {
            image.EntityTypeSource = FileEntityType.Projektleistung;
            image.LeistungId = Service.Id;
            image.ProjektLabelId = Service.ProjektLabelId;
            image.IsUploadable = false;
            // Projekt may be null, in which case Projektnummer keeps whatever value it already
            // had.
            if (Service.Projekt != null)
            {
                image.Projektnummer = Service.Projekt.Projektnr;
            }
        }

        /// <summary>
        /// Stamps no context on remote images; every call throws NotSupportedException.
        /// </summary>
        public override void SetSolriraImageContext(LocalFile image)
        {
            throw new NotSupportedException();
        }
    }
}
