/*
 * Abstract base describing one gallery context. It records which entity type images belong to, the
 * reference passed for remote images, which groups show and which actions are allowed. Subclasses
 * also define how local images are loaded and how new images are stamped. All flags default to
 * false until a subclass constructor sets them.
 */
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PrisaRo.Modules.CombinedGallery.Settings
{
    public abstract class GallerySettings
    {
        public FileEntityType EntityType { get; protected set; }
        public string SolriraReference { get; protected set; }

        public bool IsSolriraGroupVisible { get; protected set; }
        public bool IsLocalGroupVisible { get; protected set; }
        public bool IsAddingToLocalGroupAllowed { get; protected set; }
        public bool IsUploadAllowed { get; protected set; }
        public bool IsDeletingLocalImagesAllowed { get; protected set; }

        protected GallerySettings() { }
        public abstract List<LocalFile> GetLocalGroupImages();
        public abstract void SetLocalImageContext(LocalFile image);
        public abstract void SetSolriraImageContext(LocalFile image);
        /// <summary>
        /// Returned as an expression tree rather than a delegate, so it can be handed to a LINQ
        /// query provider.
        /// </summary>
        public abstract Expression<Func<LocalFile, bool>> GetSolriraGroupImageExpression();
    }
}
