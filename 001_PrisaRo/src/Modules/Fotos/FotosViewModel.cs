/*
 * Drives a full-screen photo viewer over a list of LocalFile images that is passed in together
 * with a CombinedGalleryViewModel, and exposes the position, image sources, zoom and offsets for
 * binding; platform-compatibility warning CA1416 is switched off for the whole file. A swipe
 * cancels the previous token, moves the position and, for uploaded images, starts a debounced
 * full-resolution download and asks the gallery for more thumbnails. DownloadImage runs one
 * download at a time: a lock plus OutstandingImageLabelId and IsStillDownloading make sure that,
 * after a running download, only the most recently requested image is fetched next. Images that
 * are not yet uploaded can be rotated, drawn on, deleted or uploaded; each action rewrites the
 * file, thumbnail or database entry and then selects an image again. Sharing uses the
 * Xamarin.Essentials share sheet, except on macOS and WPF.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Dependencies;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.Unterschrift;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;

using SkiaSharp;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.Fotos
{
    public class FotosViewModel : ModulePageViewModel
    {
        private ObservableCollection<LocalFile> _Images;
        public ObservableCollection<LocalFile> Images
        {
            get => _Images;
            set => _Images = value;
        }

        public ICommand DeleteFotoCommand { get; protected set; }
        public ICommand EditFotoCommand { get; protected set; }

        public ICommand UploadImageCommand { get; protected set; }

        public ICommand SwipeCommand { get; protected set; }

        public IAsyncCommand ShowImageInfoCommand { get; protected set; }
        public IAsyncCommand RotateImageCommand { get; protected set; }

        /// <summary>
        /// Index into Images of the photo on screen; the setter raises a notification only when the
        /// value really changes.
        /// </summary>
        private int _Position;
        public int Position
        {
            get => _Position;
            set
            {
                if (value != _Position)
                {
                    _Position = value;
                    NotifyPropertyChanged("Position");
                }
            }
        }

        private LocalFile _CurrentImage;

        public LocalFile CurrentImage
        {
            get => _CurrentImage;
            // Private so that the shown image changes only through UpdateCurrentImage, and the
            // derived button states and info badge are notified with it.
            private set
            {
                _CurrentImage = value;
                NotifyPropertyChanged("CurrentImage");
                NotifyPropertyChanged("IsEditingAllowed");
                NotifyPropertyChanged("IsDeletingAllowed");
                NotifyPropertyChanged("InfoButtonCircleText");
            }
        }

        private ImageSource _CurrentThumbnailImageSource;

        public ImageSource CurrentThumbnailImageSource
        {
            get => _CurrentThumbnailImageSource;
            set
            {
                _CurrentThumbnailImageSource = value;
                NotifyPropertyChanged("CurrentThumbnailImageSource");
            }
        }

        private ImageSource _CurrentImageSource;

        public ImageSource CurrentImageSource
        {
            get => _CurrentImageSource;
            set
            {
                _CurrentImageSource = value;
                // Reads CurrentImage.Path, so CurrentImage must be assigned before this setter
                // runs, as UpdateCurrentImage and RotateImage do.
                IsSidebarButtonIndicatorVisible = !string.IsNullOrEmpty(CurrentImage.Path);
                NotifyPropertyChanged("CurrentImageSource");
            }
        }

        /// <summary>
        /// Zoom factor set by the view; Swipe ignores gestures while it is above 1, so a zoomed
        /// image can be panned without paging.
        /// </summary>
        private double _CurrentScale = 0.0;

        public double CurrentScale
        {
            get => _CurrentScale;
            set
            {
                _CurrentScale = value;
                NotifyPropertyChanged("CurrentScale");
            }
        }

        private double _OffsetX = 0.0;

        public double OffsetX
        {
            get => _OffsetX;
            set
            {
                _OffsetX = value;
                NotifyPropertyChanged("OffsetX");
            }
        }

        private double _OffsetY = 0.0;

        public double OffsetY
        {
            get => _OffsetY;
            set
            {
                _OffsetY = value;
                NotifyPropertyChanged("OffsetY");
            }
        }

        /// <summary>
        /// Set and cleared inside the FetchThumbnails task so that IncrementPosition does not start
        /// a second thumbnail fetch while one is running.
        /// </summary>
        private bool IsFetchingThumbnails { get; set; } = false;
        /// <summary>
        /// Moves by increment (-1 or +1 from Swipe) and silently ignores moves past either end; for
        /// example, with 10 images at position 9, +1 is dropped.
        /// </summary>
        public void IncrementPosition(int increment)
        {
            if (Position + increment < 0 || Position + increment >= Images.Count)
            {
                return;
            }

            UpdatePosition(Position + increment);

            // Images that are not uploaded yet are local files, so they need no download and no
            // thumbnail fetch.
            if (CurrentImage.UploadStatus != FileUploadStatus.Done)
            {
                return;
            }

            // The current token is the one Swipe just renewed, so a later swipe cancels this
            // download during its 500 ms wait.
            if (CurrentImage.DownloadStatus == FileDownloadStatus.Outstanding)
            {
                // download new full resolution image
                DownloadImage(CurrentImage, tokenSource.Token);
            }
                
            // Fetch more thumbnails when 20 images left
            if (Images.Count - Position < 20)
            {
                // Extend thumbnail list
                CombinedGalleryViewModel.ExtendTheList();
            }
            else
            {
                if (IsFetchingThumbnails)
                {
                    return;
                }
                // Asks the gallery which label IDs near the new position still lack thumbnails; an
                // empty list means there is nothing to fetch.
                List<string> labelIds =
                    CombinedGalleryViewModel.GetLabelIdsWithoutThumbnails(Position);
                if (labelIds.Count == 0)
                {
                    return;
                }

                FetchThumbnails(labelIds);
            }
        }

        /// <summary>
        /// Runs the gallery thumbnail request on the thread pool and clears the busy flag when it
        /// finishes; the call uses CancellationToken.None, so swiping does not cancel it.
        /// </summary>
        private Task FetchThumbnails(List<string> labelIds)
        {
            return Task.Run(async () =>
            {
                IsFetchingThumbnails = true;
                await CombinedGalleryViewModel.GetSolriRaThumbnails(
                    labelIds,
                    CancellationToken.None
                );
                IsFetchingThumbnails = false;
            });
        }

        private Thickness _iOSSafeArea;

        public Thickness iOSSafeArea
        {
            get => _iOSSafeArea;
            set
            {
                _iOSSafeArea = value;

                NotifyPropertyChanged("IsFrameVisible");
                NotifyPropertyChanged("FrameLayoutBounds");
            }
        }

        /// <summary>
        /// Thin strip above the content whose height grows with the top safe-area inset; for Top =
        /// 44, y is -(0.044 + 0.011) = -0.055 and height is 0.055, at full page width.
        /// </summary>
        public Rectangle FrameLayoutBounds
        {
            get
            {
                return new Rectangle(
                    1,
                    -1 * (iOSSafeArea.Top / 1000 + 0.011),
                    (int)Application.Current.MainPage.Width,
                    iOSSafeArea.Top / 1000 + 0.011
                );
            }
        }

        public bool IsFrameVisible
        {
            // The strip is shown only when there is a top safe-area inset, which is zero on most
            // platforms.
            get => iOSSafeArea.Top > 0;
        }

        public Color FrameBackgroundColor
        {
            get
            {
                return App.AppTheme == App.Theme.Light
                        ? Color.White : Color.FromHex("#111111");
            }
        }

        public ICommand ExportImageCommand
        {
            // Builds a new Command on each read, which shares the image on screen at the time it
            // runs.
            get => new Command(async () =>
            {
                await ExportFile(CurrentImage, "Bild von Label Mobile");
            });
        }

        private async Task ExportFile(LocalFile file, string title)
        {
            // Sharing is refused on macOS and WPF with a message, before any ShareFileRequest is
            // built.
            if (Device.RuntimePlatform == Device.macOS)
            {
                Popup.Show(
                    "Das Teilen von Dokumenten wird momentan unter macOS nicht unterstützt."
                );
                return;
            }
            else if (Device.RuntimePlatform == Device.WPF)
            {
                Popup.Show(
                    "Das Teilen von Dokumenten wird momentan unter WPF nicht unterstützt."
                );
                return;
            }

            ShareFileRequest shareFileRequest = new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(file.Path)
                {
                    FileName = file.GenerateShareFilename() + "." + file.Extension
                }
            };

            await Share.RequestAsync(shareFileRequest);
        }

        public string InfoButtonCircleText
        {
            get
            {
                // The info button shows "!" when the image has a title or a description, so the
                // user can see there is text behind it.
                if (!string.IsNullOrEmpty(CurrentImage.Title) || !string.IsNullOrEmpty(CurrentImage.Description))
                {
                    return "!";
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Holds a boxed int, 0 meaning no request is waiting; every read casts it back with (int),
        /// so only ints may be stored here.
        /// </summary>
        private object _OutstandingImageLabelId = 0;
        public object OutstandingImageLabelId
        {
            get => _OutstandingImageLabelId;
            set => _OutstandingImageLabelId = value;
        }

        /// <summary>
        /// True while a DownloadImage task is past the queueing step and has not finished; it is
        /// read and written under _OutstandingImageLock.
        /// </summary>
        public bool IsStillDownloading { get; set; } = false;

        private readonly object _OutstandingImageLock = new object();

        /// <summary>
        /// Downloads the full-resolution file for image in the background, then, if another label
        /// was requested meanwhile, downloads that one next by calling itself.
        /// </summary>
        public Task DownloadImage(LocalFile image, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                // simple debounce
                await Task.Delay(500);
                // Swipe cancels the token, so a download requested for an image the user has
                // already swiped past ends here after the delay.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (image.DownloadStatus == FileDownloadStatus.Done)
                {
                    return;
                }
                lock (_OutstandingImageLock)
                {
                    // If another label's download is running, this request only records its label
                    // and returns; the running task picks it up at the end. For example, with 7
                    // downloading, swiping to 9 stores 9, and when 7 finishes it downloads 9.
                    if ((int)OutstandingImageLabelId > 0
                                && (int)OutstandingImageLabelId != image.LabelId
                                && IsStillDownloading)
                    {
                        OutstandingImageLabelId = image.LabelId;
                        return;
                    }
                    IsStillDownloading = true;
                    OutstandingImageLabelId = image.LabelId;
                }
                
                IsLoading = true;
                FileDownloadResult result;
                using (FileDownloader fileDownloader =
                                        FileDownloader.CreateImageDownloader(image.LabelId))
                {
                    result = await fileDownloader.Download();
                }

                // On failure the error is shown only if this label is still the latest request;
                // otherwise the code falls through so that the recorded label is downloaded next.
                if (result.ErrorMessage != string.Empty)
                {
                    IsLoading = false;
                    lock (_OutstandingImageLock)
                    {
                        if ((int)OutstandingImageLabelId == image.LabelId)
                        {
                            Popup.ShowOnMainThread(result.ErrorMessage);
                            IsStillDownloading = false;
                            OutstandingImageLabelId = 0;
                            return;
                        }
                    }
                }
                else
                {
                    // Title and description come with the download, so the info badge is notified
                    // again.
                    image.Title = result.Title;
                    image.Description = result.Description;
                    this.NotifyPropertyChanged("InfoButtonCircleText");

                    // The new path, Done status and database save are made before the image source
                    // is set below, so a later visit uses the local copy.
                    image.UpdatePath(result.OutputPath);
                    image.DownloadStatus = FileDownloadStatus.Done;
                    image.SaveToDb();
                }
                int outstandingImageDownload;
                lock (_OutstandingImageLock)
                {
                    // The full image is shown only if the user is still on it; a finished download
                    // for an image already swiped past updates only that image's data.
                    if (image == CurrentImage)
                    {
                        CurrentImageSource = image.FullResolutionImageSource;
                    }

                    IsLoading = false;
                    IsStillDownloading = false;
                    // This label was the last one requested, so the queue is cleared and the chain
                    // stops here.
                    if ((int)OutstandingImageLabelId == image.LabelId)
                    {
                        OutstandingImageLabelId = 0;
                        return;
                    }
                    // Another label was recorded while this download ran; it is copied out under
                    // the lock and downloaded after the lock is released.
                    outstandingImageDownload = (int)OutstandingImageLabelId;
                }       
                await DownloadImage(Images.FirstOrDefault(x => x.LabelId == outstandingImageDownload), tokenSource.Token);
            });
        }

        private CombinedGalleryViewModel CombinedGalleryViewModel { get; set; }

        /// <summary>
        /// Public and replaced by Swipe on each swipe after the old one is cancelled and disposed,
        /// so each token covers the downloads started for one position.
        /// </summary>
        public CancellationTokenSource tokenSource = new CancellationTokenSource();

        public FotosViewModel(string previousPageTitle,
                                ObservableCollection<LocalFile> images,
                                int position,
                                CombinedGalleryViewModel combinedGalleryViewModel,
                                bool showHomeButton)
        {
            CombinedGalleryViewModel = combinedGalleryViewModel;
            DeleteFotoCommand = new Command(DeleteFoto);
            EditFotoCommand = new Command(EditFoto);
            UploadImageCommand = new Command(UploadImage);
            SwipeCommand = new Command((obj) => Swipe(obj));
            ShowImageInfoCommand = new AsyncCommand(ShowImageInfo);
            RotateImageCommand = new AsyncCommand((obj) => RotateImage(obj));
            PreviousPageTitle = previousPageTitle;
            // Images must be set before UpdatePosition, which indexes into it; position has to be
            // a valid index or the indexer throws.
            Images = images;
            ShowHomeButton = showHomeButton;

            UpdatePosition(position);

            PageTitle = "Fotos";
        }

        public bool ShowHomeButton { get; set; } = false;
        public override bool IsHomebuttonVisible()
        {
            return ShowHomeButton;
        }

        private async Task ShowImageInfo()
        {
            // The popup gets a callback so the "!" badge is recomputed after the title or
            // description is edited.
            Task toAwait = Popup.ShowAsync(
                                new ImageInfoPopup(CurrentImage,
                                                    () => { NotifyPropertyChanged("InfoButtonCircleText"); }
                                )
                            );
            await toAwait;
        }

        private async Task<bool> IsLeftMouseButtonReleased()
        {
            // Clears the service's released flag, yields for 1 ms, and then returns whatever the
            // service reports, so on UWP a swipe counts only when the service marks the button as
            // released again.
            IMouseService mouseService = DependencyService.Get<IMouseService>();
            mouseService.SetIsLeftMouseButtonReleasedToFalse();
            await Task.Delay(1);
            return mouseService.IsLeftMouseButtonReleased();
        }

        /// <summary>
        /// Size of the box that holds an image rotated by degree: for 100×50 at 30°, cos ≈ 0.866
        /// and sin = 0.5, giving (int)(86.6 + 25) = 111 by (int)(43.3 + 50) = 93.
        /// </summary>
        private (int Width, int Height) CalculateRotatedImageWidthAndHeight(int degree,
                                                                            int oldWidth,
                                                                            int oldHeight)
        {
            // transform degree into radians
            double degreeToRotate = degree * Math.PI / 180;

            double cos = Math.Abs(Math.Cos(degreeToRotate));
            double sin = Math.Abs(Math.Sin(degreeToRotate));

            int newWidth = (int)(oldWidth * cos + oldHeight * sin);
            int newHeight = (int)(oldHeight * cos + oldWidth * sin);

            return (newWidth, newHeight);
        }

        private async Task RotateImage(object degreeToRotate)
        {
            // The rotated copy goes to a new GUID-named JPEG in the temp media folder, so the
            // original file is still intact while it is read.
            string newPath = Path.Combine(
                                LocalFile.GetTempMediaDirectoryPath(),
                                $"{Tools.GenerateGuid()}.jpeg"
                            );
            LoadingOverlay loading = new LoadingOverlay("", "");
            await loading.Show();
            await Task.Run(() =>
            {
                SKBitmap image;
                using (Stream stream = File.OpenRead(CurrentImage.Path))
                {
                    image = SKBitmap.Decode(stream);
                }

                // Sized for 90°, which also fits -90 because only absolute sine and cosine are
                // used; a 4000×3000 image gives 3000×4000.
                var wH = CalculateRotatedImageWidthAndHeight(90, image.Width, image.Height);
                int newWidth = wH.Width;
                int newHeight = wH.Height;

                SKBitmap bigImage = new SKBitmap(newWidth, newHeight);
                using (SKCanvas canvas = new SKCanvas(bigImage))
                {
                    canvas.Clear(SKColors.Transparent);
                    // Moves the origin to the centre of the new bitmap, rotates, and then shifts
                    // back by half the old size, so the old image is drawn centred and turned.
                    canvas.Translate(bigImage.Width / 2, bigImage.Height / 2);
                    // degreeToRotate arrives as the boxed int CommandParameter (90 or -90) from
                    // the sidebar, which this cast requires.
                    canvas.RotateDegrees((int)degreeToRotate);
                    canvas.Translate(-image.Width / 2, -image.Height / 2);

                    canvas.DrawBitmap(image, 0, 0);
                }
                using (SKImage img = SKImage.FromBitmap(bigImage))
                {
                    // Encoded as JPEG at quality 95; the transparent clear colour has no alpha in
                    // JPEG.
                    using (SKData p = img.Encode(SKEncodedImageFormat.Jpeg, 95))
                    {
                        using (Stream stream = File.OpenWrite(newPath))
                        {
                            p.SaveTo(stream);
                        }
                    }
                }
            });

            // The old file is deleted only after the new one is written, and the path, thumbnail
            // and database entry then point to the new file.
            CurrentImage.DeleteFileFromFileSystem();
            CurrentImage.UpdatePath(newPath);
            await CurrentImage.CreateAndSetThumbnailFromPath();

            // Setting the source to null first makes the image view drop the old picture before it
            // loads the new file.
            CurrentImageSource = null;
            CurrentThumbnailImageSource = ImageSource.FromFile(CurrentImage.ThumbnailPath);
            CurrentImageSource = ImageSource.FromFile(newPath);
            CurrentImage.SaveToDb();
            await loading.FadeOutAndPop();
        }

        /// <summary>
        /// async void because it is the handler for the swipe command; "Right" goes back one image
        /// and any other value goes forward.
        /// </summary>
        private async void Swipe(object obj)
        {
            if (Device.RuntimePlatform == "UWP")
            {
                if (await IsLeftMouseButtonReleased() == false)
                {
                    return;
                }
            }

            // Cancelling here stops any download still in its 500 ms delay for the image being
            // left, before the position changes.
            tokenSource.Cancel();
            tokenSource.Dispose();
            tokenSource = new CancellationTokenSource();

            string direction = (string)obj;
            // A zoomed image ignores swipes, but the token has already been renewed by this point.
            if (CurrentScale > 1)
            {
                return;
            }

            int increment;
            if (direction == "Right")
            {
                increment = -1;
            }
            else
            {
                increment = 1;
            }
            IncrementPosition(increment);

            NotifyPropertyChanged("IsEditingAllowed");
            NotifyPropertyChanged("IsDeletingAllowed");
        }

        /// <summary>
        /// Position must be a valid index in Images; callers check the bounds first.
        /// </summary>
        void UpdatePosition(int position)
        {
            Position = position;
            UpdateCurrentImage(Images[position]);
        }

        private void UpdateCurrentImage(LocalFile image)
        {
            CurrentImage = image;

            // Both sources are cleared first, so an image without a full-resolution source shows
            // only its thumbnail rather than the previous image.
            CurrentThumbnailImageSource = null;
            CurrentImageSource = null;

            CurrentThumbnailImageSource = CurrentImage.ThumbnailImageSource;
            if (CurrentImage.FullResolutionImageSource != null)
            {
                CurrentImageSource = CurrentImage.FullResolutionImageSource;
            }
        }

        public bool Initialized { get; set; } = false;

        /// <summary>
        /// Builds the sidebar for the image on screen: upload and rotate entries only for
        /// uploadable images, sharing only when a local file exists; the "Bild-Funktionen" group is
        /// always added, even when it is empty.
        /// </summary>
        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            List<SidebarContentGroup> result = new List<SidebarContentGroup>();
            SidebarContentGroup Bildfunktionen = new SidebarContentGroup("Bild-Funktionen");

            if (Images[Position].IsUploadable)
            {
                result.Add(new SidebarContentGroup("Hochladen")
                {
                    new SidebarContent()
                    {
                        Text = "Dieses Foto hochladen",
                        Command = UploadImageCommand,
                        Source = "cloud.png"
                    }
                });

                Bildfunktionen.Add(new SidebarContent()
                {
                    Text = "Um 90° nach rechts",
                    Command = RotateImageCommand,
                    CommandParameter = 90,
                    Source = "rotate_right.png"
                });

                Bildfunktionen.Add(new SidebarContent()
                {
                    Text = "Um 90° nach links",
                    Command = RotateImageCommand,
                    CommandParameter = -90,
                    Source = "rotate_left.png"
                });
            }

            if (!string.IsNullOrEmpty(CurrentImage.Path))
            {
                Bildfunktionen.Add(new SidebarContent()
                {
                    Text = "Bild teilen",
                    Command = ExportImageCommand,
                    Source = "share.png",
                    DisabledSource = "share_grau.png"
                });
            }

            result.Add(Bildfunktionen);
            return result;
        }

        public bool IsEditingAllowed
        {
            // Only images whose upload is still outstanding may be edited; for downloaded images
            // the drawing and rotate tools stay disabled.
            get => CurrentImage.UploadStatus == FileUploadStatus.Outstanding;
        }

        public bool IsDeletingAllowed
        {
            // Deleting needs both the gallery setting and a not-yet-uploaded image.
            get => CombinedGalleryViewModel.GallerySettings.IsDeletingLocalImagesAllowed
                    && CurrentImage.UploadStatus == FileUploadStatus.Outstanding;
        }

        private async void EditFoto()
        {
            // Opens the drawing page with the current file as its background; when drawing ends,
            // BemalenFertig hands back the new file path to SwapFoto.
            LocalFile currentImage = Images[Position];
            DependencyService.Get<ImageTools>().GetImageSize(currentImage.Path);

            string orientationMsg = "ForcePortrait";

            UnterschriftModel unterschriftModel = new UnterschriftModel(this.PageTitle);
            unterschriftModel.BemalenFertig += this.UnterschriftModel_BemalenFertig;
            UnterschriftModel.UnterschriftParameters uparam = new UnterschriftModel.UnterschriftParameters
            {
                PageTitle = "Zeichnen",
                Hintergrundbild = currentImage.Path
            };
            // The page is created only if UpdateModel succeeds; otherwise the factory returns
            // null.
            await ModulePage.PushAsync(async () =>
            {
                if (await UpdateModel(unterschriftModel, uparam))
                    return new UnterschriftPage(unterschriftModel, orientationMsg);
                return null;
            }
            , true);
        }

        private async void UnterschriftModel_BemalenFertig(object sender, UnterschriftModel.BemalenEventArgs e)
        {
            await SwapFoto(e.Bildpfad);
        }

        /// <summary>
        /// After a removal the same index already points at the next image; for 5 images at
        /// position 4, deleting leaves 4, which is not below 4, so the result is 3. It returns -1
        /// for an empty list and 0 when Position is -1.
        /// </summary>
        private int GetNextAvailablePosition()
        {
            if (Images.Count == 0)
            {
                return -1;
            }

            if (Position == -1)
            {
                return 0;
            }

            if (Position < Images.Count)
            {
                return Position;
            }

            return Images.Count - 1;
        }

        private void DeleteFoto()
        {
            // Asks for confirmation first; only the "Ja" callback deletes the file, removes the
            // entry and moves on.
            Popup.Show(
                "Soll das Bild wirklich gelöscht werden?",
                "Bild löschen",
                false,
                "Ja",
                null,
                async () =>
                {
                    Images[Position].Delete();
                    Images.RemoveAt(Position);
                    CombinedGalleryViewModel.NotifyPropertyChanged("UnUploadedImagesCount");
                    // Pops the page when the last image has been deleted, and otherwise shows the
                    // image now at the same index.
                    await MoveToNextAvailableImageOrPop();
                },
                "Abbrechen"
            );
        }

        private async void UploadImage()
        {
            string errorMessage = string.Empty;

            LoadingOverlay loadingOverlay = new LoadingOverlay("", "Foto hochladen");
            await loadingOverlay.Show();

            ImageFilesUploader imageFilesUploader = new ImageFilesUploader(Images[Position], loadingOverlay);
            List<string> errorMessages = await imageFilesUploader.Upload();
            // Joins the errors with a blank line after each, so ["a","b"] becomes "a\n\nb\n\n"; an
            // empty list gives "" and counts as success.
            errorMessage = errorMessages.Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine);

            await loadingOverlay.FadeOutAndPop();

            // On failure the page stays on the image and refreshes the edit and delete flags,
            // since the upload status may have changed.
            if (errorMessage != "")
            {
                Popup.Show(errorMessage);
                NotifyPropertyChanged("IsEditingAllowed");
                NotifyPropertyChanged("IsDeletingAllowed");
                return;
            }
            if (CombinedGalleryViewModel.GallerySettings.IsSolriraGroupVisible)
            {
                int lastIndex = DbHelper.LastIndexOf(CombinedGalleryViewModel.AllImages,
                                            x => x.IsUploadable);
                if (lastIndex > -1)
                {
                    CombinedGalleryViewModel.AllImages.Insert(lastIndex + 1, Images[Position]);
                    CombinedGalleryViewModel.AllImages.RemoveAt(Position);
                }
                NotifyPropertyChanged("AllImages");
            }

            CombinedGalleryViewModel.NotifyPropertyChanged("UnUploadedImagesCount");

            // With images left, this selects the current index again, so the CurrentImage setter
            // refreshes the edit and delete flags for the new upload status.
            await MoveToNextAvailableImageOrPop();
        }

        /// <summary>
        /// An empty list closes this page; otherwise it selects the next available index, which is
        /// never -1 here because the list is not empty.
        /// </summary>
        private async Task MoveToNextAvailableImageOrPop()
        {
            if (Images.Count == 0)
            {
                await ModulePage.PopAsync(true, 1);
            }
            else
            {
                int nextAvailablePosition = GetNextAvailablePosition();
                Position = nextAvailablePosition;
                UpdateCurrentImage(Images[Position]);
            }
        }

        private async Task SwapFoto(string fullPath)
        {
            // The drawn file replaces the image's file in place; UpdateCurrentImage is called
            // before the new thumbnail is created, and the entry is saved last.
            LocalFile imageToReplace = Images[Position];
            imageToReplace.DeleteFileFromFileSystem();
            imageToReplace.UpdatePath(fullPath);

            UpdateCurrentImage(imageToReplace);
            await imageToReplace.CreateAndSetThumbnailFromPath();
            imageToReplace.SaveToDb();
        }
    }
}
