/*
 * Database entity for a photo or file on the device that may also exist on the server, tracked by
 * its LabelId, download status and upload status. The database methods open their own SqliteDB
 * contexts to query, insert, reassign or bulk-delete rows, and each deletion removes the file and
 * its thumbnail from disk before the row. GetImagesFromSolrira builds a list from a server
 * response, reusing stored rows by LabelId or creating placeholders with status Outstanding.
 * Download later fetches the full image, sets the path and saves. Thumbnails are written to the
 * thumbnail directory and kept as a relative path whose setter raises change notifications for
 * image bindings.
 */
using PrisaRo.Data.RestClient;
using PrisaRo.Enums;
using PrisaRo.Interfaces;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Data.FileSystem
{
    /// <summary>
    /// Foto oder Datei auf dem Gerät, mit Zuordnung zu Projekt, Leistung, Auftrag, Aufgabe, Artikel, Adresse oder Anlage
    /// </summary>
    public class LocalFile : BaseFile
    {
        /// <summary>
        /// Longest thumbnail edge in pixels. Larger photos are scaled down so their longer side
        /// matches it; smaller ones keep their size.
        /// </summary>
        private const int ThumbnailGroesse = 200;

        /// <summary>
        /// Shared lock for GetUniqueTimestampGuid, so only one thread at a time generates and
        /// checks a candidate.
        /// </summary>
        private static readonly object GuidLock = new object();

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int TimeStampGuid { get; set; }
        public MediaFileType Type { get; set; }
        public FileEntityType EntityTypeSource { get; set; }
        public int ProjektLabelId { get; set; }
        public string Projektnummer { get; set; }
        public int LeistungId { get; set; }
        public int BuchungArbeitszeitLabelId { get; set; }
        public int AufgabeLabelId { get; set; }
        public int ArtikelId { get; set; }
        public int AdresseLabelId { get; set; }
        public int AnlageLabelId { get; set; }
        public int KdAuftragLabelId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime LastAccessedDate { get; set; }
        /// <summary>
        /// Done means the file is at Path. Outstanding marks a server-only entry from
        /// CreateFromSolrira until Download succeeds.
        /// </summary>
        public FileDownloadStatus DownloadStatus { get; set; }

        private string _ThumbnailRelativePath;
        public string ThumbnailRelativePath
        {
            get => _ThumbnailRelativePath;
            set
            {
                _ThumbnailRelativePath = value;
                // Both notifications are raised because ThumbnailPath and ThumbnailImageSource are
                // computed from this value; without them, image bindings would not refresh.
                NotifyPropertyChanged(nameof(ThumbnailRelativePath));
                NotifyPropertyChanged(nameof(ThumbnailImageSource));
            }
        }

        /// <summary>
        /// An empty relative path yields an empty string, which in turn makes ThumbnailImageSource
        /// null.
        /// </summary>
        [NotMapped]
        public string ThumbnailPath => string.IsNullOrEmpty(ThumbnailRelativePath) ? "" : GetFullPath(ThumbnailRelativePath);

        [NotMapped]
        public ImageSource ThumbnailImageSource => string.IsNullOrEmpty(ThumbnailPath) ? null : ImageSource.FromFile(ThumbnailPath);

        /// <summary>
        /// Null unless the download finished and the file still exists, so a missing or pending
        /// file shows nothing instead of failing to load.
        /// </summary>
        [NotMapped]
        public ImageSource FullResolutionImageSource => DownloadStatus == FileDownloadStatus.Done && System.IO.File.Exists(Path) ? ImageSource.FromFile(Path) : null;

        private LocalFile()
        { }

        public LocalFile(string path) : base(path)
        {
            LastAccessedDate = DateTime.Now;
            // A file built from a path is already on the device, so it counts as downloaded.
            DownloadStatus = FileDownloadStatus.Done;
        }

        public LocalFile(string directoryPath, string file, string guid) : this(System.IO.Path.Combine(directoryPath, file))
        {
            Guid = guid;
            // OriginalName keeps the file name without its extension; GenerateShareFilename falls
            // back to it when no Title is set.
            OriginalName = System.IO.Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>
        /// Eintrag für ein Foto, das (noch) nur in Solrira liegt
        /// </summary>
        public static LocalFile CreateFromSolrira(int labelId, string guid, string extension)
        {
            // No path is set here. The extension is stored without a leading dot, so ".jpg"
            // becomes "jpg" and null becomes empty. IsUploadable false and UploadStatus Done keep
            // the entry out of upload queries.
            return new LocalFile
            {
                LabelId = labelId,
                Guid = guid,
                Extension = (extension ?? "").TrimStart('.'),
                DownloadStatus = FileDownloadStatus.Outstanding,
                UploadStatus = FileUploadStatus.Done,
                IsUploadable = false,
                LastAccessedDate = DateTime.Now
            };
        }

        #region Verzeichnisse

        public static string GetTempMediaDirectoryPath() => LocalDirectory.GetTempMediaDirectory().DirectoryPath;

        public static string GetPicturesDirectoryPath() => LocalDirectory.GetPicturesDirectory().DirectoryPath;

        public static string GetDatabaseBackupDirectoryPath() => LocalDirectory.GetDatabaseBackupDirectory().DirectoryPath;

        public static string GetExportDirectoryPath() => LocalDirectory.GetExportDirectory().DirectoryPath;

        public static string GetBackupExportDirectoryPath() => LocalDirectory.GetBackupExportDirectory().DirectoryPath;

        #endregion

        #region Datenbank

        /// <summary>
        /// Zeitstempel-Guid, den noch keine Datei hat
        /// </summary>
        public static int GetUniqueTimestampGuid()
        {
            lock (GuidLock)
            {
                using (var db = new SqliteDB())
                {
                    // Keeps drawing timestamp values until one is not used by any stored row; the
                    // loop ends only when a free value comes up.
                    int guid = Tools.GetTimestampGuid();
                    while (db.LocalFiles.Any(f => f.TimeStampGuid == guid))
                        guid = Tools.GetTimestampGuid();
                    return guid;
                }
            }
        }

        public static LocalFile GetFromDb(int labelId)
        {
            using (var db = new SqliteDB())
            {
                // The labelId > 0 condition makes 0 or negative ids return null instead of
                // matching placeholder rows whose LabelId is 0.
                return db.LocalFiles.FirstOrDefault(f => f.LabelId == labelId && labelId > 0);
            }
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                if (Id == 0)
                    db.LocalFiles.Add(this);
                else
                    db.LocalFiles.Update(this);
                db.SaveChanges();
            }
        }

        public static void SaveListToDb(List<LocalFile> files)
        {
            using (var db = new SqliteDB())
            {
                // Insert or update is decided per file, and all changes go out in one SaveChanges
                // at the end.
                foreach (var file in files)
                {
                    if (file.Id == 0)
                        db.LocalFiles.Add(file);
                    else
                        db.LocalFiles.Update(file);
                }
                db.SaveChanges();
            }
        }

        public void Delete()
        {
            // Disk files are deleted first, so even an unsaved object (Id 0) loses its file and
            // thumbnail. The row is then looked up by Id and removed if it is still present.
            DeleteFileFromFileSystem();
            if (Id == 0)
                return;
            using (var db = new SqliteDB())
            {
                var vorhanden = db.LocalFiles.FirstOrDefault(f => f.Id == Id);
                if (vorhanden != null)
                {
                    db.LocalFiles.Remove(vorhanden);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Löscht Datei und Vorschaubild vom Gerät
        /// </summary>
        public void DeleteFileFromFileSystem()
        {
            TryToDelete(Path);
            TryToDelete(ThumbnailPath);
        }

        public static void TryToDelete(string path)
        {
            // Delete failures are swallowed, so a locked or missing file doesn't stop the database
            // cleanup that follows.
            try
            {
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Löscht die Fotos des Auftrags mit dieser Datenbank-Id
        /// </summary>
        public static void DeleteFotosByAuftragId(int auftragId)
        {
            using (var db = new SqliteDB())
            {
                // Photos refer to the order by its LabelId, so the database Id is translated
                // first. A result of 0 means no matching order was found, and nothing is deleted.
                int labelId = db.KDAuftraege.Where(a => a.Id == auftragId).Select(a => a.LabelId).FirstOrDefault();
                if (labelId == 0)
                    return;
                var fotos = db.LocalFiles.Where(f => f.KdAuftragLabelId == labelId).ToList();
                foreach (var foto in fotos)
                    foto.DeleteFileFromFileSystem();
                db.LocalFiles.RemoveRange(fotos);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Räumt heruntergeladene Solrira-Fotos auf, die einen Monat nicht mehr angesehen wurden; eigene, nicht hochgeladene Fotos bleiben
        /// </summary>
        public static void DeleteFilesThatHaveNotBeenAccessedForAMonth()
        {
            var grenze = DateTime.Now.AddMonths(-1);
            using (var db = new SqliteDB())
            {
                // A row is only a candidate if it has a server LabelId and is uploaded, so local
                // photos still waiting for upload are kept whatever their age.
                var alte = db.LocalFiles.Where(f => f.LabelId > 0 && f.UploadStatus == FileUploadStatus.Done && f.LastAccessedDate < grenze).ToList();
                foreach (var datei in alte)
                    datei.DeleteFileFromFileSystem();
                db.LocalFiles.RemoveRange(alte);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Löscht Artikelfotos, deren Artikel nicht (mehr) gespeichert ist
        /// </summary>
        public static Task DeleteOrphanedArtikelImages()
        {
            return Task.Run(() =>
            {
                using (var db = new SqliteDB())
                {
                    // All Artikel ids are loaded into memory, and the Material files are read with
                    // ToList before filtering, so the Contains check and the ArtikelId 0 test run
                    // in memory. A photo with ArtikelId 0 also counts as orphaned.
                    var artikelIds = db.MatArtikel.Select(a => a.Id).ToList();
                    var verwaist = db.LocalFiles.Where(f => f.EntityTypeSource == FileEntityType.Material).ToList()
                        .Where(f => f.ArtikelId == 0 || !artikelIds.Contains(f.ArtikelId)).ToList();
                    foreach (var datei in verwaist)
                        datei.DeleteFileFromFileSystem();
                    db.LocalFiles.RemoveRange(verwaist);
                    db.SaveChanges();
                }
            });
        }

        /// <summary>
        /// Ordnet die Fotos, die für einen neuen Artikel (noch ohne Id) aufgenommen wurden, dem gespeicherten Artikel zu
        /// </summary>
        public static void UpdateArtikelIdForNewlyAddedArtikel(int artikelId)
        {
            using (var db = new SqliteDB())
            {
                // Every Material photo still at ArtikelId 0 gets the new id. The entities are
                // tracked by this context, so changing the property in the loop is enough for
                // SaveChanges.
                foreach (var datei in db.LocalFiles.Where(f => f.EntityTypeSource == FileEntityType.Material && f.ArtikelId == 0))
                    datei.ArtikelId = artikelId;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Ordnet die Fotos einer neu angelegten Aufgabe ihrer LabelId zu und lädt die offenen Fotos der Aufgabe hoch
        /// </summary>
        public static async Task<string> UpdateNewlyCreatedAufgabeImages(int aufgabeLabelId, bool isNeueAufgabe, ILoader loader = null)
        {
            List<LocalFile> fotos;
            using (var db = new SqliteDB())
            {
                // For a new task, photos taken before it had a LabelId (AufgabeLabelId 0, not yet
                // uploaded) are attached to it and marked uploadable before the upload query runs.
                if (isNeueAufgabe)
                {
                    foreach (var datei in db.LocalFiles.Where(f => f.EntityTypeSource == FileEntityType.Aufgabe && f.AufgabeLabelId == 0 && f.UploadStatus != FileUploadStatus.Done))
                    {
                        datei.AufgabeLabelId = aufgabeLabelId;
                        datei.IsUploadable = true;
                    }
                    db.SaveChanges();
                }
                // This query runs after SaveChanges, so the photos just assigned are included.
                fotos = db.LocalFiles.Where(f => f.EntityTypeSource == FileEntityType.Aufgabe && f.AufgabeLabelId == aufgabeLabelId
                    && f.UploadStatus != FileUploadStatus.Done && f.IsUploadable).ToList();
            }

            // With no photos, or a task LabelId of 0, nothing is uploaded and an empty string,
            // meaning no error, is returned.
            if (fotos.Count == 0 || aufgabeLabelId == 0)
                return "";

            var fehler = await new ImageFilesUploader(fotos, loader).Upload();
            // Non-empty error messages from the uploader are joined line by line; an empty result
            // means no error.
            return string.Join(Environment.NewLine, fehler.Where(f => !string.IsNullOrEmpty(f)));
        }

        #endregion

        #region Solrira

        /// <summary>
        /// Fotoliste eines Eintrags aus Solrira (bilder_liste), mit Vorschaubildern
        /// </summary>
        public static async Task<List<LocalFile>> GetImagesFromSolrira(string referenzTyp, string referenz)
        {
            var parameters = new Dictionary<string, string>
            {
                { "reftyp", referenzTyp },
                { "ref", referenz },
                { "thumbnail_limit", "100" },
                { "ab_labelid", int.MaxValue.ToString() },
                { "anz", "100" },
                { "order_by", "lfdnr desc" }
            };

            XmlDocument responseXml;
            using (var httpHandler = new HttpHandler())
            {
                httpHandler.PrepareRequestXml(HttpHandler.Request.BilderListe, parameters);
                // Any non-empty result from SendRequestAndValidateResponse counts as failure and
                // yields an empty list, so callers can't tell an error from an empty photo list.
                if (await httpHandler.SendRequestAndValidateResponse(true) != "")
                    return new List<LocalFile>();
                responseXml = httpHandler.ResponseXml;
            }

            var list = new List<LocalFile>();
            var bildNodes = responseXml.SelectNodes("labelmobile/content/bilder/bild");
            if (bildNodes == null)
                return list;

            foreach (XmlNode node in bildNodes)
            {
                int labelId = Tools.Obj2Int(node.Attributes.GetNamedItem("id")?.Value);
                // Stored rows are reused so their local path, download status and thumbnail are
                // kept. GetFromDb returns null for a LabelId of 0 or below, so such nodes always
                // get a new placeholder.
                var datei = GetFromDb(labelId) ?? CreateFromSolrira(labelId, node.SelectSingleNode("hash")?.InnerText, node.SelectSingleNode("typ")?.InnerText);
                datei.Type = MediaFileType.Image;
                // Title and Description change only when the node carries the element; otherwise
                // the current values stay.
                datei.Title = node.SelectSingleNode("beschreibung")?.InnerText ?? datei.Title;
                datei.Description = node.SelectSingleNode("langtext")?.InnerText ?? datei.Description;
                var thumbnailNode = node.SelectSingleNode("thumbnail");
                // A thumbnail is written only when none exists yet, so reopening the list doesn't
                // create more thumbnail files.
                if (thumbnailNode != null && string.IsNullOrEmpty(datei.ThumbnailPath))
                    datei.SetThumbnailFromBase64(thumbnailNode.InnerText, "bmp");
                datei.LastAccessedDate = DateTime.Now;
                list.Add(datei);
            }
            // Nothing here is saved to the database, including new placeholders and the updated
            // LastAccessedDate.
            return list;
        }

        /// <summary>
        /// Lädt das Foto in voller Auflösung herunter
        /// </summary>
        public async Task<string> Download(ILoader loader = null)
        {
            FileDownloadResult result;
            using (var downloader = FileDownloader.CreateImageDownloader(LabelId, loader))
            {
                result = await downloader.Download();
            }
            // An error message is returned as is. A canceled download returns an empty string and
            // leaves the object's state unchanged.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
                return result.ErrorMessage;
            if (result.WasDownloadCanceled)
                return "";

            // After a successful download, the new path, the result's metadata (falling back to
            // current values) and status Done are stored in one save.
            UpdatePath(result.OutputPath);
            Title = result.Title ?? Title;
            Description = result.Description ?? Description;
            DownloadStatus = FileDownloadStatus.Done;
            LastAccessedDate = DateTime.Now;
            SaveToDb();
            return "";
        }

        #endregion

        #region Vorschaubild und Anzeige

        public void SetThumbnailFromBase64(string base64, string extension)
        {
            // Empty input leaves the thumbnail unchanged. Invalid Base64 throws in
            // FromBase64String before any file is written and is caught, so that also leaves it
            // unchanged.
            if (string.IsNullOrEmpty(base64))
                return;
            try
            {
                string path = System.IO.Path.Combine(LocalDirectory.GetThumbnailDirectory().DirectoryPath, Tools.GenerateGuid() + "." + extension);
                System.IO.File.WriteAllBytes(path, Convert.FromBase64String(base64));
                ThumbnailRelativePath = GetRelativePath(path);
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Erzeugt aus dem Foto ein verkleinertes Vorschaubild
        /// </summary>
        public Task CreateAndSetThumbnailFromPath()
        {
            return Task.Run(() =>
            {
                // Runs on a worker thread. Non-images, missing files and files that Decode can't
                // read (null) get no thumbnail.
                if (Type != MediaFileType.Image || !System.IO.File.Exists(Path))
                    return;
                using (var original = SKBitmap.Decode(Path))
                {
                    if (original == null)
                        return;
                    // The scale factor fits the longer side into 200 px and is capped at 1 so
                    // small images are not enlarged. For example, 4000×3000 gives 0.05 and a
                    // 200×150 thumbnail, while 100×50 stays 100×50.
                    double faktor = Math.Min(1.0, (double)ThumbnailGroesse / Math.Max(original.Width, original.Height));
                    // Math.Max(1, …) keeps each side at least one pixel: 4000×10 gives 200×0.5,
                    // truncated to 0, so the result is 200×1.
                    var info = new SKImageInfo(Math.Max(1, (int)(original.Width * faktor)), Math.Max(1, (int)(original.Height * faktor)));
                    using (var klein = original.Resize(info, SKFilterQuality.Medium))
                    using (var image = SKImage.FromBitmap(klein ?? original))
                    using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 80))
                    {
                        string path = System.IO.Path.Combine(LocalDirectory.GetThumbnailDirectory().DirectoryPath, Tools.GenerateGuid() + ".jpg");
                        using (var stream = System.IO.File.OpenWrite(path))
                            data.SaveTo(stream);
                        // The property is set on the worker thread, so its change notifications
                        // are raised there too.
                        ThumbnailRelativePath = GetRelativePath(path);
                    }
                }
            });
        }

        public string CalculateSHA256Checksum()
        {
            // Returns an empty string for a missing file; otherwise the hash as 64 lowercase hex
            // characters without separators.
            if (!System.IO.File.Exists(Path))
                return "";
            using (var sha = SHA256.Create())
            using (var stream = System.IO.File.OpenRead(Path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Dateiname ohne Endung zum Teilen: Titel, sonst Originalname, sonst Guid
        /// </summary>
        public string GenerateShareFilename()
        {
            // Fallback chain: a non-blank Title, else OriginalName, else Guid, else Filename when
            // Guid is null. Every invalid file-name character then becomes an underscore.
            string name = !string.IsNullOrWhiteSpace(Title) ? Title : !string.IsNullOrWhiteSpace(OriginalName) ? OriginalName : (Guid ?? Filename);
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        public async Task ShowFile()
        {
            // LastAccessedDate is changed only in memory and not saved here, so it affects the
            // month-based cleanup only once the object is saved elsewhere.
            LastAccessedDate = DateTime.Now;
            await Launcher.OpenAsync(new OpenFileRequest { Title = GenerateShareFilename(), File = new ReadOnlyFile(Path) });
        }

        #endregion
    }
}
