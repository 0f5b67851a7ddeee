/*
 * Backs a photo gallery that shows locally captured or picked images next to Solrira images, which
 * are paged in from a server by descending label id. The constructor fills AllImages from the
 * local group and from Solrira images already stored in the database. InitializeGallery loads the
 * first page through ExtendTheList. After that, OnScrollEvent loads more pages near the bottom and
 * requests thumbnails around the centred tile. AllImages is changed on the main thread and read by
 * thread-pool tasks, so it is guarded by the static SolriraListLock. LeastLabelId and
 * IsFetchingLabelIdsAllowed carry the paging position and gate between calls.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Dependencies;
using PrisaRo.Enums;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Fotos;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using PrisaRo.Models;

namespace PrisaRo.Modules.CombinedGallery
{
    public class CombinedGalleryViewModel : ModulePageViewModel
    {
        #region MemberVariables


        /// <summary>
        /// Backing field for IsGalleryInitialized.
        /// </summary>
        private bool _IsGalleryInitialized;

        #endregion

        #region Properties

        public ICommand ShowFotoDetails { get; set; }

        /// <summary>
        /// Entity type copied from the gallery settings. It is stamped on camera images and sent as
        /// the reftyp parameter when pages are requested.
        /// </summary>
        private FileEntityType Quelle { get; set; }

        /// <summary>
        /// Computed from AllImages on every read, so it raises no change event itself; callers that
        /// add or upload images notify "UnUploadedImagesCount" explicitly.
        /// </summary>
        public int UnUploadedImagesCount => AllImages.Count(x => x.UploadStatus != FileUploadStatus.Done);

        public ICommand TakeImageFromCameraCommand { get; set; }
        public ICommand UploadImages { get; set; }

        public ICommand GetFotosFromGalleryCommand { get; protected set; }

        public ObservableCollection<LocalFile> AllImages { get; set; }

        /// <summary>
        /// Page size for ExtendTheList and the stop count for the outward thumbnail search; it
        /// stays zero until CalcAndSetScreenSizeDependentProperties sets it.
        /// </summary>
        public int NumberLabelIdsToFetch { get; set; }

        /// <summary>
        /// Replaced on every scroll event, so only the most recent delayed thumbnail request can
        /// still go ahead.
        /// </summary>
        internal CancellationTokenSource ThumbnailCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Sets the width of the thumbnail search window and is sent as thumbnail_limit with each
        /// page request.
        /// </summary>
        private int NumberThumbnailsToFetch { get; set; }

        /// <summary>
        /// Static, so one lock is shared by every instance of this view model; it guards reads and
        /// inserts on AllImages that can come from different threads.
        /// </summary>
        private static readonly object SolriraListLock = new object();
        public GallerySettings GallerySettings { get; private set; }

        public ScrollHandler ScrollHandler { get; private set; }

        /// <summary>
        /// Running total of entries returned by page requests; while it is zero, scroll events are
        /// ignored.
        /// </summary>
        private int NumberLabelIdsFetchedFromSolrira { get; set; }

        /// <summary>
        /// Gate for ExtendTheList. It is cleared when a request starts and set again only after an
        /// error or after a page that came back full.
        /// </summary>
        private bool IsFetchingLabelIdsAllowed { get; set; }

        /// <summary>
        /// Lowest label id seen so far, sent as ab_labelid so each page continues below the
        /// previous one; it starts at int.MaxValue so the first request has no lower bound from
        /// earlier pages.
        /// </summary>
        private int LeastLabelId { get; set; }

        public bool ShowHomeButtonOnSidebar { get; }

        public bool IsGalleryInitialized
        {
            get => _IsGalleryInitialized;
            // Raises the change notification on every assignment, even when the value is
            // unchanged.
            set
            {
                _IsGalleryInitialized = value;
                NotifyPropertyChanged("IsGalleryInitialized");
            }
        }

        #endregion

        #region Constructors

        public CombinedGalleryViewModel(GallerySettings gallerySettings, string previousPageTitle,
            bool showHomeButtonOnSidebar)
            : base(previousPageTitle, "Fotos")
        {
            GallerySettings = gallerySettings;
            ShowHomeButtonOnSidebar = showHomeButtonOnSidebar;

            // All setup runs here, so commands, AllImages and ScrollHandler exist before the page
            // binds to them.
            InitializeViewModel();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Local group images come first, followed by the stored Solrira images. Both groups are
        /// merged into one AllImages collection, and ScrollHandler is sized from its starting
        /// count.
        /// </summary>
        void InitializeViewModel()
        {
            // Runs before the database queries below.
            LocalFile.DeleteFilesThatHaveNotBeenAccessedForAMonth();

            Quelle = GallerySettings.EntityType;
           
            IsFetchingLabelIdsAllowed = true;
            // int.MaxValue makes the first page request start from the top of the label id range.
            LeastLabelId = int.MaxValue;

            ShowFotoDetails = new Command(ShowFoto);

            GetFotosFromGalleryCommand = new Command(StartPickingImagesFromGalleryIntention);
            TakeImageFromCameraCommand = new Command(StartTakingImageFromCameraIntention);
            UploadImages = new Command(UploadAllImages);

            var collection = new List<LocalFile>();
            if (GallerySettings.IsLocalGroupVisible) collection.AddRange(GallerySettings.GetLocalGroupImages());
            if (GallerySettings.IsSolriraGroupVisible)
                collection.AddRange(GetSolriraImagesThatAreSavedLocally());

            AllImages = new ObservableCollection<LocalFile>(collection);


            ScrollHandler = new ScrollHandler(AllImages.Count);
        }

        public override bool IsHomebuttonVisible()
        {
            return ShowHomeButtonOnSidebar;
        }

        /// <summary>
        /// Before initialisation, both fetch counts are two screens' worth of tiles: with 3 tiles
        /// per row, a view height of 800 and a tile height of 120, that is 3 * 6 * 2 = 36. Once
        /// initialised, fixed row counts apply: 3 * 30 = 90 label ids and 3 * 15 = 45 thumbnails.
        /// </summary>
        public void CalcAndSetScreenSizeDependentProperties(double viewHeight)
        {
            // Runs first so that NumberTilesPerRow and TileHeight reflect the new height before
            // they are used below.
            ScrollHandler.UpdateScreenSizeDependentProperties(viewHeight);
            if (IsGalleryInitialized)
            {
                NumberLabelIdsToFetch = ScrollHandler.NumberTilesPerRow * 30;
                NumberThumbnailsToFetch = ScrollHandler.NumberTilesPerRow * 15;
            }
            else
            {
                NumberLabelIdsToFetch = ScrollHandler.NumberTilesPerRow * (int)(viewHeight / ScrollHandler.TileHeight) * 2;
                NumberThumbnailsToFetch = ScrollHandler.NumberTilesPerRow * (int)(viewHeight / ScrollHandler.TileHeight) * 2;
            }
        }

        /// <summary>
        /// The detail page gets the shared AllImages collection and the tapped image's index, so it
        /// pages through the same order as the grid.
        /// </summary>
        private async void ShowFoto(object image)
        {
            var foto = image as LocalFile;
            var position = AllImages.IndexOf(foto);

            await ModulePage.PushAsync(new FotosPage(new FotosViewModel(PageTitle, AllImages, position,
                this, ShowHomeButtonOnSidebar)), true);
        }

        /// <summary>
        /// On Android, the permission checker runs the capture in a callback and NewItemAdded is
        /// raised afterwards. Other platforms ask for camera and then storage permission, stop if
        /// either is refused, and raise no NewItemAdded.
        /// </summary>
        private async void StartTakingImageFromCameraIntention()
        {
            if (Device.RuntimePlatform == "Android")
            {
                var checker = DependencyService.Get<IPermissionChecker>();
                checker.CheckCameraPermission(async () =>
                {
                    await TakeImageFromCamera();
                    OnNewItemAdded();
                    NotifyPropertyChanged("AllImages");
                });
            }
            else
            {
                if (!await Tools.CheckCameraPermissionAsync("Bestätigen Sie die Kamera-Zugriffsberechtigung.")) return;
                if (!await Tools.CheckStoragePermissionAsync("Bitte bestätigen Sie die Speicher-Zugriffsberechtigung!"))
                    return;
                await TakeImageFromCamera();
                NotifyPropertyChanged("AllImages");
            }
        }

        /// <summary>
        /// Captures a photo and writes a resized copy into the pictures directory, replacing the
        /// camera file. It then builds a LocalFile marked as downloaded but not yet uploaded, puts
        /// it at the front of AllImages and stores it in the database.
        /// </summary>
        private async Task TakeImageFromCamera()
        {
            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await Application.Current.MainPage.DisplayAlert("Keine Kamera", "Keine Kamera verfügbar", "OK");
                return;
            }

            // If the setting is missing or not a boolean, TryParse leaves save false and the photo
            // is not added to the device album.
            bool.TryParse(Einstellung.Lesen(Einstellung.Keys.InGalerieSpeichern), out var save);
            (double width, double height, double compressionQuality) imageSettings = ImageTools.GetResizeSettings();
            var width = imageSettings.width;
            var height = imageSettings.height;
            var quality = imageSettings.compressionQuality;

            Plugin.Media.Abstractions.MediaFile file = null;
            try
            {
                file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    SaveToAlbum = save,
                    RotateImage = false,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.Custom
                });
            }
            catch (Exception)
            {
                Popup.Show("Das Foto konnte nicht aufgenommen werden. Bitte prüfen Sie die Kamera- und Speicherberechtigung für Label Mobile in den Systemeinstellungen und versuchen Sie es erneut.");
            }

            // Reached with null when the user cancels or when the capture threw and the popup was
            // shown.
            if (file == null)
                return;

            var destinationPath = await DependencyService.Get<ImageTools>().CreateResizedImage(
                new LocalFile(file.Path), new Size(width, height), quality, LocalFile.GetPicturesDirectoryPath());

            var originalFilename = Path.GetFileNameWithoutExtension(file.Path);

            // The same path coming back means no resized copy was written. The camera file is then
            // moved into the pictures directory under a new GUID name; otherwise the camera
            // original is deleted and only the resized copy is kept.
            if (destinationPath == file.Path)
            {
                
                string guidFilename = Tools.GenerateGuid();
                destinationPath = Path.Combine(LocalFile.GetPicturesDirectoryPath(), $"{guidFilename}.jpg");
                File.Move(file.Path, destinationPath);
            }
            else
            {
                File.Delete(file.Path);
            }

            var newFoto = new LocalFile(destinationPath);
            newFoto.OriginalName = originalFilename;
            newFoto.EntityTypeSource = Quelle;
            // The GUID is the file name, which for a moved file is the generated GUID.
            newFoto.Guid = newFoto.Filename;
            newFoto.LastAccessedDate = DateTime.Now;
            newFoto.TimeStampGuid = LocalFile.GetUniqueTimestampGuid();
            newFoto.Type = MediaFileType.Image;
            newFoto.DownloadStatus = FileDownloadStatus.Done;
            // Outstanding makes the photo count in UnUploadedImagesCount and, presumably via
            // IsUploadable, appear in uploads.
            newFoto.UploadStatus = FileUploadStatus.Outstanding;

            GallerySettings.SetLocalImageContext(newFoto);
            await newFoto.CreateAndSetThumbnailFromPath();
            
            // Index 0 keeps the newest capture first in the grid.
            AllImages.Insert(0, newFoto);

            newFoto.SaveToDb();
            
            NotifyPropertyChanged("UnUploadedImagesCount");
        }

        /// <summary>
        /// Takes a snapshot of the uploaded entries under the lock, so background callers can scan
        /// it while AllImages changes. It then collects label ids without a thumbnail in a window
        /// around centeredTileIndex, an index into that snapshot. With NumberThumbnailsToFetch =
        /// 45, radius = (int)(22.5 + 1) = 23, so indices centre-23 to centre+23 are scanned,
        /// clamped to the list.
        /// </summary>
        public List<string> GetLabelIdsWithoutThumbnails(int centeredTileIndex)
        {
            IReadOnlyList<LocalFile> readOnlySolriraGroup;
            lock (SolriraListLock)
                readOnlySolriraGroup = AllImages.Where(x => x.UploadStatus == FileUploadStatus.Done)
                    .ToImmutableList();

            var radius = (int)(NumberThumbnailsToFetch / 2.0 + 1);

            var floorIndex = Math.Max(0, centeredTileIndex - radius);
            // With an empty snapshot, upperIndex is -1, the loop is skipped and an empty list is
            // returned.
            var upperIndex = Math.Min(readOnlySolriraGroup.Count - 1, centeredTileIndex + radius);
            var labelIds = new List<string>();
            for (var i = floorIndex; i <= upperIndex; i++)
            {
                if (readOnlySolriraGroup[i].ThumbnailRelativePath == null)
                    labelIds.Add(readOnlySolriraGroup[i].LabelId.ToString());
            }

            // If the window had nothing missing, or already holds a full batch, no further search
            // is needed.
            if (labelIds.Count == 0 || labelIds.Count >= NumberThumbnailsToFetch)
                return labelIds;

            // spread search to left and right
            var innerRadius = radius + 1;
            var outerRadius = 2 * radius;
            do
            {
                // Once the left side runs past index 0, only the right side can supply more ids,
                // so the rest of the search is handed to the right-only helper.
                if (centeredTileIndex - innerRadius < 0)
                    return GetLabelIdsWithoutThumbnailsPlusRadius(centeredTileIndex, innerRadius, outerRadius, labelIds, readOnlySolriraGroup);
                
                // The left index was checked just above, so the left-only helper always starts on
                // a valid index.
                if (centeredTileIndex + innerRadius >= readOnlySolriraGroup.Count)
                    return GetLabelIdsWithoutThumbnailsMinusRadius(centeredTileIndex, innerRadius, outerRadius, labelIds, readOnlySolriraGroup);

                if (readOnlySolriraGroup[centeredTileIndex + innerRadius].ThumbnailRelativePath == null)
                {
                    labelIds.Add(readOnlySolriraGroup[centeredTileIndex + innerRadius].LabelId.ToString());
                    if (labelIds.Count >= NumberLabelIdsToFetch)
                        break;
                }

                if (readOnlySolriraGroup[centeredTileIndex - innerRadius].ThumbnailRelativePath == null)
                {
                    labelIds.Add(readOnlySolriraGroup[centeredTileIndex - innerRadius].LabelId.ToString());
                    if (labelIds.Count >= NumberLabelIdsToFetch)
                        break;
                }

                innerRadius++;
            } while (innerRadius <= outerRadius);

            return labelIds;
        }

        /// <summary>
        /// Continues the outward search to the right only. It stops at the end of the snapshot,
        /// after outerRadius, or when NumberLabelIdsToFetch ids are collected, and returns the same
        /// list it was given after adding to it.
        /// </summary>
        List<string> GetLabelIdsWithoutThumbnailsPlusRadius(int centeredTileIndex, int radius, int outerRadius, List<string> labelIds, IReadOnlyList<LocalFile> readOnlySolriraGroup)
        {
            while (radius <= outerRadius)
            {
                if (centeredTileIndex + radius >= readOnlySolriraGroup.Count)
                    break;
                if (readOnlySolriraGroup[centeredTileIndex + radius].ThumbnailRelativePath == null)
                {
                    labelIds.Add(readOnlySolriraGroup[centeredTileIndex + radius].LabelId.ToString());
                    if (labelIds.Count >= NumberLabelIdsToFetch)
                        break;
                }
                radius++;
            }

            return labelIds;
        }

        /// <summary>
        /// Continues the outward search to the left only. Its first read is in range because the
        /// caller has checked centeredTileIndex - radius &gt;= 0. It checks the bound after each
        /// step, so it stops before reading a negative index.
        /// </summary>
        List<string> GetLabelIdsWithoutThumbnailsMinusRadius(int centeredTileIndex, int radius, int outerRadius, List<string> labelIds, IReadOnlyList<LocalFile> readOnlySolriraGroup)
        {
            while (radius <= outerRadius)
            {
                if (readOnlySolriraGroup[centeredTileIndex - radius].ThumbnailRelativePath == null)
                {
                    labelIds.Add(readOnlySolriraGroup[centeredTileIndex - radius].LabelId.ToString());
                    if (labelIds.Count >= NumberLabelIdsToFetch)
                        break;
                }
                radius++;

                if (centeredTileIndex - radius < 0)
                    break;

            }

            return labelIds;
        }

        /// <summary>
        /// Follows the same platform split as the camera path. On Android, NewItemAdded is raised
        /// after the permission callback; elsewhere only storage permission is checked and no event
        /// is raised.
        /// </summary>
        public async void StartPickingImagesFromGalleryIntention()
        {
            if (Device.RuntimePlatform == "Android")
            {
                var checker = DependencyService.Get<IPermissionChecker>();
                checker.CheckGalleryPermission(async () =>
                {
                    await PickImagesFromGallery();
                    OnNewItemAdded();
                    NotifyPropertyChanged("AllImages");
                });
            }
            else
            {
                // Supposition: If Storage Permissions are enabled, Gallery permissions are also enabled
                if (await Tools.CheckStoragePermissionAsync("Bitte bestätigen Sie die Speicher-Zugriffsberechtigung!"))
                {
                    await PickImagesFromGallery();
                    NotifyPropertyChanged("AllImages");
                }
            }
        }

        public event EventHandler NewItemAdded;

        protected virtual void OnNewItemAdded()
        {
            this.NewItemAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each picked image is resized, given a thumbnail and context, and saved. It is then
        /// inserted at index 0, so the last picked image ends up first in the grid.
        /// </summary>
        private async Task PickImagesFromGallery()
        {
            IList<LocalFile> selectedImages = await App.PhotosPicker.PickPhotosAsync();
            if (selectedImages == null || selectedImages.Count == 0)
                return;

            // Taken once per batch so the picked images get consecutive values: with a start of
            // 1000, three images get 1000, 1001 and 1002.
            var startTimestampGuid = LocalFile.GetUniqueTimestampGuid();

            (double width, double height, double compressionQuality) imageSettings = ImageTools.GetResizeSettings();
            var width = imageSettings.width;
            var height = imageSettings.height;
            var quality = imageSettings.compressionQuality;
            var size = new Size(width, height);

            for (var i = 0; i < selectedImages.Count; i++)
            {
                LocalFile image = selectedImages[i];

                var destinationPath = await DependencyService.Get<ImageTools>().CreateResizedImage(image, size, quality, "");

                // When a resized copy was written, the picked file is deleted if it still exists
                // and the entry is repointed to the copy.
                if (destinationPath != image.Path)
                {
                    if (File.Exists(image.Path))
                        File.Delete(image.Path);

                    image.UpdatePath(destinationPath);
                }

                image.LastAccessedDate = DateTime.Now;
                image.DownloadStatus = FileDownloadStatus.Done;
                image.TimeStampGuid = startTimestampGuid + i;

                await image.CreateAndSetThumbnailFromPath();
                GallerySettings.SetLocalImageContext(image);
                image.SaveToDb();
                
                AllImages.Insert(0, image);

                // Raised per image so the count updates while a long batch is still being
                // processed.
                NotifyPropertyChanged("UnUploadedImagesCount");
            }
        }

        /// <summary>
        /// Runs on the thread pool. The delay gives OnScrollEvent a debounce: a newer scroll
        /// cancels this token during the wait, and the request is dropped. The token is checked
        /// only once, after the delay, so a request already sent is not cancelled.
        /// </summary>
        public Task GetSolriRaThumbnails(List<string> labelIds, CancellationToken cancellationToken, int millisecondsDelay = 0)
        {
            return Task.Run(async () =>
            {
                if (millisecondsDelay > 0)
                    await Task.Delay(millisecondsDelay);

                if (cancellationToken.IsCancellationRequested)
                    return;

                if (!DependencyService.Get<ConnectionStatus>().IsConnected())
                    return;

                // The ids are joined with ", ", so ["12","7"] is sent as "12, 7".
                IDictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "ids", string.Join(", ", labelIds) }
                };

                XmlNode generalXmlNode;
                using (var httpHandler = new HttpHandler())
                {
                    httpHandler.PrepareRequestXml(HttpHandler.Request.Thumbnails, parameters);
                    var error = await httpHandler.SendRequestAndValidateResponse(true);

                    if (error != "")
                    {
                        Popup.ShowOnMainThread(error, "");
                        return;
                    }

                    generalXmlNode = httpHandler.ResponseXml.SelectSingleNode("labelmobile/content/thumbnails");
                }

                // The response's thumbnails are ordered by descending label id before they are
                // matched.
                var sortedThumbnailsList = generalXmlNode.SelectNodes("thumbnail").Cast<XmlNode>()
                    .Select(x => new
                    {
                        LabelId = int.Parse(x.Attributes.GetNamedItem("id").Value),
                        Base64Data = x.InnerText
                    })
                    .OrderByDescending(x => x.LabelId)
                    .ToList();

                var localListToSave = new List<LocalFile>();
                foreach (var entry in sortedThumbnailsList)
                {
                    var base64Data = entry.Base64Data ?? "";
                    var labelId = entry.LabelId;

                    LocalFile fileEntry;
                    // Only the lookup is locked; the thumbnail is set on the found entry outside
                    // the lock.
                    lock (SolriraListLock)
                        fileEntry = AllImages.FirstOrDefault(f => f.LabelId == labelId);
                    
                    fileEntry.SetThumbnailFromBase64(base64Data, "bmp");
                    fileEntry.LastAccessedDate = DateTime.Now;
                    // Only entries that actually got a thumbnail file are collected for the batch
                    // database save.
                    if (! string.IsNullOrEmpty(fileEntry.ThumbnailPath))
                        localListToSave.Add(fileEntry);
                }

                LocalFile.SaveListToDb(localListToSave);
            });
        }

        #region Upload

        /// <summary>
        /// Shows a popup and stops when nothing is uploadable or the device is offline. Otherwise
        /// the uploadable images are uploaded behind an overlay, and the errors are shown after the
        /// overlay has faded out.
        /// </summary>
        public async void UploadAllImages()
        {
            List<LocalFile> uploadableImages = AllImages
                .Where(f => f.IsUploadable)
                .ToList();

            if (uploadableImages.Count == 0)
            {
                Popup.Show("Es stehen keine Bilder zum Hochladen zur Verfügung.");
                return;
            }

            if (! DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                Popup.Show("Sie sind offline. Derzeit können keine Bilder hochgeladen werden.");
                return;
            }

            // The last argument is true only when more than one image is uploaded.
            var loadingOverlay = new LoadingOverlay("", "Fotos hochladen", uploadableImages.Count > 1);
            
            await loadingOverlay.Show();

            var uploader = new ImageFilesUploader(
                AllImages
                    .Where(x => x.IsUploadable)
                    .ToList(), loadingOverlay);

            var errorList = await uploader.Upload();

            // Each error is followed by two line breaks, so ["a","b"] becomes "a", blank line,
            // "b", blank line; with no errors the result is empty and no popup is shown.
            string errorMessage = errorList
                .Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine);

            await loadingOverlay.FadeOutAndPop();
            // The upload changes upload statuses, so the derived count is refreshed here.
            NotifyPropertyChanged("UnUploadedImagesCount");
            if (errorMessage != string.Empty)
                Popup.Show(errorMessage);
        }
        #endregion

        /// <summary>
        /// Does nothing unless the Solrira group is visible and at least one page has been loaded.
        /// Otherwise it cancels the pending thumbnail request and updates the scroll position. It
        /// requests another page when few rows remain below the view, then asks for missing
        /// thumbnails with a 200 ms delay.
        /// </summary>
        public void OnScrollEvent(double verticalOffset, double collectionViewHeight)
        {
            if (! GallerySettings.IsSolriraGroupVisible)
                return;

            if (NumberLabelIdsFetchedFromSolrira == 0)
                return;

            // Cancelling before replacing the source stops a delayed GetSolriRaThumbnails call
            // from an earlier scroll.
            ThumbnailCancellationTokenSource.Cancel();
            ThumbnailCancellationTokenSource.Dispose();
            ThumbnailCancellationTokenSource = new CancellationTokenSource();

            lock (SolriraListLock)
            {
                // Locked because it reads AllImages.Count, which background page loads can change.
                ScrollHandler.Update(AllImages.Count, verticalOffset, collectionViewHeight);
            }

            // Not awaited; ExtendTheList has its own gate, so repeated scroll events start at most
            // one request at a time.
            if (ScrollHandler.NumberOfRows - ScrollHandler.LastVisibleRow <= 20)
                ExtendTheList();

            var labelIds
                = GetLabelIdsWithoutThumbnails(ScrollHandler.CenteredTileIndex);
            if (labelIds.Count == 0)
                return;

            GetSolriRaThumbnails(labelIds, ThumbnailCancellationTokenSource.Token, 200);
        }

        /// <summary>
        /// Loads the next page of Solrira entries below LeastLabelId. The gate is cleared before
        /// the task starts, so overlapping calls return a completed task at once. Entries already
        /// in AllImages are updated in place; others come from the database or are created from the
        /// response, then inserted in label-id order on the main thread.
        /// </summary>
        public Task ExtendTheList()
        {
            if (! IsFetchingLabelIdsAllowed)
                return Task.CompletedTask;

            if (! DependencyService.Get<ConnectionStatus>().IsConnected())
                return Task.CompletedTask;

            IsFetchingLabelIdsAllowed = false;

            return Task.Run(async () =>
            {
                IsLoading = true;

                // Copied so the completeness check below compares with the count actually
                // requested, even if the screen size changes meanwhile.
                var numberLabelIdsToFetch = NumberLabelIdsToFetch;


                IDictionary<string, string> parameters = new Dictionary<string, string>(6);
                parameters.Add("reftyp", Quelle.ToLabelReferenceTypeString());
                parameters.Add("ref", GallerySettings.SolriraReference);
                parameters.Add("thumbnail_limit", NumberThumbnailsToFetch.ToString());
                parameters.Add("ab_labelid", LeastLabelId.ToString());
                parameters.Add("anz", numberLabelIdsToFetch.ToString());
                parameters.Add("order_by", "lfdnr desc");

                XmlDocument responseXml;
                string error;
                using (var httpHandler = new HttpHandler())
                {
                    httpHandler.PrepareRequestXml(HttpHandler.Request.BilderListe, parameters);
                    error = await httpHandler.SendRequestAndValidateResponse(true);
                    responseXml = httpHandler.ResponseXml;
                }

                // After an error the gate is opened again so a later scroll can retry.
                if (error != "")
                {
                    IsLoading = false;
                    Popup.ShowOnMainThread(error, "");
                    IsFetchingLabelIdsAllowed = true;
                    return;
                }

                var bilder = responseXml.SelectSingleNode("labelmobile/content/bilder");

                // No bilder node leaves the gate closed, so no further pages are requested.
                if (bilder == null)
                {
                    IsLoading = false;
                    return;
                }

                var fotoList = bilder.SelectNodes("bild");

                // Title and description are read from the response only when this check passes;
                // otherwise they stay null and existing values are not overwritten.
                var versionRequirementFulfilled = LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2024, 1, 26));

                var list = new List<LocalFile>();
                foreach (XmlNode node in fotoList)
                {
                    var labelId = int.Parse(node.Attributes.GetNamedItem("id").Value);
                    // Lowering LeastLabelId per entry makes the next request start from the
                    // smallest id in this page.
                    if (labelId < LeastLabelId)
                        LeastLabelId = labelId;

                    var guid = node.SelectSingleNode("hash").InnerText;

                    string title = null;
                    string description = null;
                    if (versionRequirementFulfilled)
                    {
                        title = node.SelectSingleNode("beschreibung").InnerText;
                        description = node.SelectSingleNode("langtext").InnerText;
                    }

                    var extension = node.SelectSingleNode("typ").InnerText.ToLower();
                    var date = DateTime.Parse(node.SelectSingleNode("datum").InnerText);

                    // The lookup may reorder AllImages, so it runs on the main thread and under
                    // the lock.
                    var fileEntry = await Device.InvokeOnMainThreadAsync(() =>
                    {
                        lock (SolriraListLock)
                            return FindSolriraImageInGroupsAndUpdate(labelId, guid);
                    });
                    if (fileEntry != null)
                    {
                        if (versionRequirementFulfilled)
                        {
                            fileEntry.Title = title;
                            fileEntry.Description = description;
                        }
                        fileEntry.SaveToDb();
                    }
                    else
                    {
                        // Entries not in AllImages but stored in the database are reused and given
                        // fresh context, so they are not recreated.
                        fileEntry = LocalFile.GetFromDb(labelId);
                        if (fileEntry != null)
                        {
                            GallerySettings.SetSolriraImageContext(fileEntry);
                            fileEntry.LastAccessedDate = DateTime.Now;
                            if (versionRequirementFulfilled)
                            {
                                fileEntry.Title = title;
                                fileEntry.Description = description;
                            }
                            fileEntry.SaveToDb();
                        }
                        else
                        {
                            // New entries take their thumbnail from the page response. They are
                            // saved only when a thumbnail file was produced, but are added to the
                            // list either way.
                            fileEntry = LocalFile.CreateFromSolrira(labelId, guid, extension);
                            fileEntry.Type = MediaFileType.Image;
                            GallerySettings.SetSolriraImageContext(fileEntry);
                            if (versionRequirementFulfilled)
                            {
                                fileEntry.Title = title;
                                fileEntry.Description = description;
                            }

                            XmlNode thumbnailNode = node.SelectSingleNode("thumbnail");
                            if (thumbnailNode != null)
                                fileEntry.SetThumbnailFromBase64(thumbnailNode.InnerText, "bmp");

                            if (! string.IsNullOrEmpty(fileEntry.ThumbnailPath))
                            {
                                fileEntry.LastAccessedDate = DateTime.Now;
                                fileEntry.SaveToDb();
                            }
                        }
                        list.Add(fileEntry);
                    }
                }

                // Inserts happen on the main thread under the lock, because AllImages drives the
                // UI and is read by thumbnail tasks.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    lock (SolriraListLock)
                    {
                        foreach (var entry in list)
                        {
                            InsertSolriraImageInCorrectPosition(entry, entry.LabelId);
                        }

                        NumberLabelIdsFetchedFromSolrira += fotoList.Count;

                        // A page shorter than requested ends paging: the gate stays closed. A full
                        // page, for example 90 of 90, opens it again.
                        if (fotoList.Count == numberLabelIdsToFetch)
                            IsFetchingLabelIdsAllowed = true;
                    }
                });


                IsLoading = false;

            });
        }

        /// <summary>
        /// Marks the gallery initialised without any request when the Solrira group is hidden, when
        /// the entity type is Projektleistung or KDLeistung, or when offline. Otherwise it waits
        /// for the first page. After it becomes true, later calls to
        /// CalcAndSetScreenSizeDependentProperties use the fixed 30- and 15-row counts.
        /// </summary>
        public async Task InitializeGallery()
        {
            if (!GallerySettings.IsSolriraGroupVisible)
            {
                IsGalleryInitialized = true;
                return;
            }
            if (GallerySettings.EntityType == FileEntityType.Projektleistung || GallerySettings.EntityType == FileEntityType.KDLeistung)
            {
                IsGalleryInitialized = true;
                return;
            }

            if (! DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                IsGalleryInitialized = true;
                return;
            }

            await ExtendTheList();
            if (Device.RuntimePlatform == "Android")
                OnNewItemAdded();
            NotifyPropertyChanged("AllImages");
            IsGalleryInitialized = true;
        }

        /// <summary>
        /// Finds the AllImages entry for a server entry and updates its access date, or returns
        /// null. Without a guid, only the label id can match. With a guid, a local entry that has
        /// label id 0 and the same Guid also matches; it takes the server label id and is moved
        /// into sorted position.
        /// </summary>
        private LocalFile FindSolriraImageInGroupsAndUpdate(int labelId, string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                LocalFile image = AllImages.FirstOrDefault(f => f.LabelId == labelId);
                if (image != null)
                {
                    image.LastAccessedDate = DateTime.Now;
                    return image;
                }
                return null;
            }

            // IndexOf with a predicate is the Xamarin.Forms.Internals extension and returns -1
            // when nothing matches.
            int index = AllImages.IndexOf(f => f.LabelId == labelId || (f.LabelId == 0 && f.Guid == guid));
            if (index >= 0)
            {
                LocalFile image = AllImages[index];
                if (image.LabelId == 0)
                {
                    image.LabelId = labelId;
                    MoveSolriraImageToCorrectPosition(image, labelId, index);
                }

                image.LastAccessedDate = DateTime.Now;
                return image;
            }
            return null;
        }

        /// <summary>
        /// Moves an entry to just before the first entry with a positive label id smaller than its
        /// own, which keeps ids descending. The entry already has its new id, so it cannot match
        /// itself. If nothing matches, it is moved to the end.
        /// </summary>
        private void MoveSolriraImageToCorrectPosition(LocalFile image, int labelId, int currentIndex)
        {
            int newIndex = AllImages.IndexOf(f => f.LabelId > 0 && f.LabelId < labelId);
            if (newIndex == currentIndex)
                return;

            // Removing the entry first shifts later entries left by one: with currentIndex 2 and
            // newIndex 5, the target is index 4 after removal.
            if (currentIndex < newIndex)
                newIndex--;

            if (newIndex == currentIndex)
                return;

            AllImages.RemoveAt(currentIndex);
            if (newIndex >= 0) AllImages.Insert(newIndex, image);
            else AllImages.Add(image);
        }

        /// <summary>
        /// Before the first push, it creates thumbnails for every stored file behind an overlay,
        /// then saves the setting "true" so this runs only once.
        /// </summary>
        public static async Task PushGalleryPage(GallerySettings gallerySettings, string previousPageTitle, bool showHomeSidebarButton = true)
        {
            bool haveThumbnailsBeenCreatedForMigratedImages = Convert.ToBoolean(Einstellung.Lesen(Einstellung.Keys.HaveThumbnailsForMigratedImagesBeenCreated));
            if (! haveThumbnailsBeenCreatedForMigratedImages)
            {
                var loadingOverlay = new LoadingOverlay("", "");
                await loadingOverlay.Show();
                await UpdateMigratedImagesThumbnail();
                Einstellung.Schreiben(Einstellung.Keys.HaveThumbnailsForMigratedImagesBeenCreated, "true");
                await loadingOverlay.FadeOutAndPop();
            }

            await ModulePage.PushAsync(new CombinedGalleryPage(gallerySettings, previousPageTitle, showHomeSidebarButton), true);
        }

        /// <summary>
        /// Creates a thumbnail for every LocalFile in the database, one after another, then saves
        /// all changes with a single SaveChangesAsync call after the loop.
        /// </summary>
        public static async Task UpdateMigratedImagesThumbnail()
        {
            using (var context = new SqliteDB())
            {
                var localFiles = context.LocalFiles.ToList();
                foreach (var localFile in localFiles)
                {
                    await localFile.CreateAndSetThumbnailFromPath();
                }
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Inserts before the first entry with a positive label id below labelId, so ids stay
        /// descending and zero-id local entries are skipped. With ids [0, 90, 70, 50], inserting 60
        /// goes to index 3; if no smaller id exists, the entry is appended.
        /// </summary>
        private void InsertSolriraImageInCorrectPosition(LocalFile image, int labelId)
        {
            var index = AllImages.IndexOf(f => f.LabelId > 0 && f.LabelId < labelId);
            if (index >= 0) AllImages.Insert(index, image);
            else AllImages.Add(image);
        }

        /// <summary>
        /// Loads uploaded images of this gallery's Solrira group from the database, newest label id
        /// first, with entries whose label id is 0 moved to the front.
        /// </summary>
        private ItemObservableCollection<LocalFile> GetSolriraImagesThatAreSavedLocally()
        {
            Expression<Func<LocalFile, bool>> isUsedExpression = x => x.Type == MediaFileType.Image && x.UploadStatus == FileUploadStatus.Done;
            Expression<Func<LocalFile, bool>> groupImageExpression = GallerySettings.GetSolriraGroupImageExpression();
            using (var db = new SqliteDB())
            {
                var newGroup = db
                    .LocalFiles
                    .Where(isUsedExpression)
                    .Where(groupImageExpression)
                    .OrderByDescending(x => x.LabelId)
                    .ToList();

                // Move local images to the front of the solrira gallery
                var localItemsWithZeroId = newGroup.Where(x => x.LabelId == 0).ToList();
                // After the descending sort, all zero-id entries sit next to each other, so one
                // block move is enough: [90, 70, 0, 0] becomes [0, 0, 90, 70].
                if (localItemsWithZeroId.Any())
                {
                    newGroup.RemoveRange(newGroup.IndexOf(localItemsWithZeroId.First()), localItemsWithZeroId.Count);
                    newGroup.InsertRange(0, localItemsWithZeroId);
                }

                return new ItemObservableCollection<LocalFile>(newGroup);
            }
        }

        #endregion
    }
}
