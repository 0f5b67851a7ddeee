/*
 * Hosts the Xamarin.Forms app on Android. The activity initialises the scanner, image-cache,
 * Essentials and Forms libraries, then builds the App with a database path and the shared photo
 * picker. It applies the theme and changes orientation when the signature page sends messages. On
 * resume or on a new intent, it takes a document shared by another app from a content URI, copies
 * it to a GUID-named local file, uploads it through UploadHandling and deletes the copy.
 * PhotosPicker opens a multi-select image chooser and completes a pending task once the activity
 * forwards the matching result. Three renderers adjust frame shadows and corners, snap a scroll
 * view to whole pages, and make overlay frames transparent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using PrisaRo.Dependencies;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PrisaRo.Droid;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.HttpHandling;
using System.Collections.ObjectModel;
using Plugin.CurrentActivity;
using PrisaRo.Overlays;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;
using PrisaRo.Modules.Unterschrift;
using PrisaRo.Controls;
using System.Linq;
using ZXing.Net.Mobile.Forms.Android;
using ZXing.Mobile;
using PrisaRo.Data;
using PrisaRo.Enums;
using PrisaRo.Models;
using PrisaRo.Themes;
using Path = System.IO.Path;

namespace PrisaRo.Droid
{
    /// <summary>
    /// Not a launcher entry. SingleTask keeps one instance, so later intents reach OnNewIntent.
    /// Orientation, screen-size and UI-mode changes go to OnConfigurationChanged instead of
    /// recreating the activity.
    /// </summary>
    [Activity(
        Label = "Label Mobile",
        Icon = "@drawable/ic_launcher",
        RoundIcon = "@drawable/ic_launcher_round",
        Theme = "@style/MainTheme",
        MainLauncher = false,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.UiMode,
        LaunchMode = Android.Content.PM.LaunchMode.SingleTask,
        Exported = true
        )]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Reassigned on each OnCreate, so it refers to the most recently created instance and is
        /// null before the first one.
        /// </summary>
        private static MainActivity instance;

        /// <summary>
        /// Static access for code outside the activity; returns null if OnCreate has not run yet.
        /// </summary>
        public static MainActivity GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Builds a new ThemeChanger on each call and applies the app's current theme mode. Runs
        /// after LoadApplication and again on every configuration change.
        /// </summary>
        private void SetAppTheme()
        {
            ThemeChanger changer = new ThemeChanger();
            changer.SetTheme(PrisaRo.Themes.Theme.CurrentThemeMode);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Stored first so static callers can reach this activity while the rest of
            // initialisation runs.
            instance = this;

            FormsAppCompatActivity.ToolbarResource = Resource.Layout.toolbar;
            MobileBarcodeScanner.Initialize(Application);

            base.OnCreate(savedInstanceState);
            string[] experimentalFlags = { "SwipeView_Experimental" };
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            FFImageLoading.Forms.Platform.CachedImageRenderer.Init(true);
            TabLayoutResource = Resource.Layout.mytablayout;

            // SetFlags has to run before Forms.Init so that the experimental SwipeView control is
            // enabled.
            Forms.SetFlags(experimentalFlags);
            Forms.Init(this, savedInstanceState);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            // Uses the same database file name as ShareActivity, which builds its base path from
            // the Personal special folder instead.
            var dataDirectoryPath = PrisaRo.Data.FileSystem.LocalDirectory.DataDirectoryPath;
            var dbPath = Path.Combine(dataDirectoryPath, "LabelMobile.db");

            // Must precede LoadApplication, because PhotosPicker reaches the activity and its
            // ContentResolver through CrossCurrentActivity.
            CrossCurrentActivity.Current.Init(this, savedInstanceState);

            // The app receives the database path and the singleton picker, which it can await
            // through IPhotosPicker.
            LoadApplication(new PrisaRo.App(dbPath, PhotosPicker.SharedInstance));

            SetAppTheme();

            // The signature page sends ForceLandscape to lock landscape and AllowAll to release
            // it. Unspecified hands orientation back to the system. Both subscriptions use this
            // activity as subscriber.
            MessagingCenter.Subscribe<UnterschriftPage>(this, "ForceLandscape", (sender) =>
            {
                this.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
            });

            MessagingCenter.Subscribe<UnterschriftPage>(this, "AllowAll", (sender) =>
            {
                this.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
            });
        }

        /// <summary>
        /// Because UiMode is in ConfigurationChanges, a dark-mode switch arrives here instead of
        /// recreating the activity, so the theme has to be applied again.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            SetAppTheme();
        }

        public bool IsNightmode()
        {
            // True when the current configuration's UI mode carries the night flag.
            return Resources.Configuration.UiMode.HasFlag(Android.Content.Res.UiMode.NightYes);
        }

        public void SetStatusBarColor()
        {
            // Throws if the app resources lack BackgroundColorFrame or hold a non-Color value
            // under that key.
            Xamarin.Forms.Color color = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["BackgroundColorFrame"];
            Window.SetStatusBarColor(color.ToAndroid());
        }

        async void HandleIntent(Intent intent)
        {
            if (intent == null || intent.Type == null || intent.Action == null || intent.Extras == null)
                return;

            List<string> typeList = new();
            typeList.Add("application/pdf");
            typeList.Add("application/msword");
            typeList.Add("application/vnd.openxmlformats-officedocument.wordprocessingml.document");
            typeList.Add("application/vnd.oasis.opendocument.text");
            typeList.Add("application/msexcel");
            typeList.Add("application/vnd.ms-excel");
            typeList.Add("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            typeList.Add("application/vnd.oasis.opendocument.spreadsheet");
            typeList.Add("application/mspowerpoint");
            typeList.Add("application/vnd.ms-powerpoint");
            typeList.Add("application/vnd.openxmlformats-officedocument.presentationml.presentation");
            typeList.Add("application/vnd.oasis.opendocument.presentation");
            typeList.Add("text/richtext");
            typeList.Add("text/rtf");
            typeList.Add("application/rtf");
            typeList.Add("text/plain");
            typeList.Add("text/csv");
            typeList.Add("text/comma-separated-values");
            typeList.Add("application/csv");
            // Substring match, so a type such as "text/plain; charset=utf-8" passes because it
            // contains "text/plain".
            if (!typeList.Any(s => intent.Type.Contains(s)))
                return;

            if (intent.Action != Intent.ActionSend)
                return;
            if (!intent.Extras.ContainsKey(Intent.ExtraStream))
                return;


            // The shared file arrives as a parcelable URI in the EXTRA_STREAM extra.
            Android.Net.Uri uri = (Android.Net.Uri)intent.Extras.GetParcelable(Intent.ExtraStream);
            // Only content URIs continue, since the name lookup and the stream both go through the
            // ContentResolver.
            if (uri == null || uri.Scheme != "content")
                return;

            // Defaults kept when the provider returns no row: empty original name and a pdf
            // extension.
            string originalName = "";
            string extension = "pdf";
            var cursor = ContentResolver.Query(uri, null, null, null, null);
            try
            {
                if (cursor != null && cursor.MoveToFirst())
                {
                    // For a display name "report.docx" this gives originalName "report" and
                    // extension "docx". A name with no extension keeps the pdf default.
                    string displayName = cursor.GetString(cursor.GetColumnIndex("_display_name"));
                    originalName = Path.GetFileNameWithoutExtension(displayName);
                    string displayExtension = Path.GetExtension(displayName);
                    if (!string.IsNullOrEmpty(displayExtension))
                        extension = displayExtension.TrimStart('.');
                }
            }
            finally
            {
                cursor?.Close();
            }

            // The whole file is read into memory before it is written to local storage.
            var stream = ContentResolver.OpenInputStream(uri);
            byte[] array;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                array = ms.ToArray();
            } 

            // A fresh GUID names the local copy so repeated shares do not overwrite each other.
            // The user's file name travels separately in OriginalName.
            var guid = Guid.NewGuid().ToString();
            var fileName = guid + "." + extension;
            var filePath = BaseFile.GetFullPath(fileName);
            var relativePath = LocalFile.GetRelativePath(filePath);

            string errorMsg = "";
            // A write failure becomes a popup message instead of an exception, and the upload is
            // skipped.
            try
            {
                System.IO.File.WriteAllBytes(filePath, array);
            }
            catch (Exception e)
            {
                errorMsg = "Beim Laden der Datei ist ein Fehler aufgetreten: " + e.Message;
            }
            if (errorMsg != "")
            {
                Popup.Show(text: errorMsg, cancelButtonText: "Ok");
                return;
            }

            // UploadHandling is built here with its parameterless constructor. ShareActivity
            // instead passes request settings taken from the stored user data.
            LocalFile file = new LocalFile(filePath) { Guid = guid, OriginalName = originalName };
            UploadHandling upload = new UploadHandling();
            upload.Files = new List<LocalFile>() { file };
            // An empty string means success; any other text is the error to show.
            errorMsg = await upload.UploadFiles();
            // The local copy is deleted whether or not the upload succeeded.
            if (File.Exists(filePath))
                File.Delete(filePath);

            if (errorMsg != "")
            {
                Popup.Show(text: errorMsg, cancelButtonText: "Ok");
                return;
            }
            else
                PrisaRo.Overlays.Toast.Show("Die Datei wurde erfolgreich übertragen.");
        }

        /// <summary>
        /// With SingleTask, a running instance receives later intents here.
        /// </summary>
        protected async override void OnNewIntent(Intent intent)
        {
            HandleIntent(intent);
        }

        /// <summary>
        /// Each resume sets German culture on the current thread, processes the launch intent, then
        /// replaces it with an empty one.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            HandleIntent(this.Intent);
            // The empty Intent has no type, so the next HandleIntent call returns at its first
            // check and the same file is not uploaded twice.
            this.Intent = new Intent();
        }

        /// <summary>
        /// One-shot handler: set before a permission request and cleared once its result has been
        /// forwarded.
        /// </summary>
        public PermissionChecker PermissionChecker { get; set; }

        /// <summary>
        /// When a checker is set, only it gets the result; otherwise Essentials and the base class
        /// receive it.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            if (this.PermissionChecker != null)
            {
                this.PermissionChecker.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                this.PermissionChecker = null;
            }
            else
            {
                Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        /// <summary>
        /// Every activity result is passed to the picker, which ignores request codes other than
        /// its own.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The picker's querying, rotating and file writing run on a thread-pool thread, so its
            // events are raised there, not on the UI thread.
            await Task.Run(() =>
            {
                PhotosPicker.SharedInstance.OnActivityResult(requestCode, resultCode, data);
            });
        }
    }

    /// <summary>
    /// Frames with HasShadow get elevation 8, translation Z 10 and the ShadowColor resource as both
    /// outline shadow colours. Every frame's corner radius is then set to 5.
    /// </summary>
    public class MaterialFrameRenderer : Xamarin.Forms.Platform.Android.FrameRenderer { 
        public MaterialFrameRenderer (Android.Content.Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            var materialFrame = e.NewElement as Frame;
            if (materialFrame == null)
                return;

            if (materialFrame.HasShadow)
            {
                this.Elevation = 8f;
                this.TranslationZ = 10f;
                // Outline shadow colour setters are platform calls available from Android 9 (API
                // 28).
                this.SetOutlineSpotShadowColor(((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["ShadowColor"]).ToAndroid());
                this.SetOutlineAmbientShadowColor(((Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["ShadowColor"]).ToAndroid());
            }
            // Writes to the Forms element, so the shared Frame's CornerRadius changes, not just
            // the native view.
            base.Element.CornerRadius = (float) 5.0;
        }
    }

    /// <summary>
    /// Singleton with a private constructor. Each pick request stores one TaskCompletionSource,
    /// which OnActivityResult completes.
    /// </summary>
    public class PhotosPicker : IPhotosPicker
    {
        public static PhotosPicker SharedInstance = new PhotosPicker();
        /// <summary>
        /// Used both to start the chooser and to recognise its result; OnActivityResult ignores any
        /// other code.
        /// </summary>
        public static int MultiPickerRequestCode = 9793;
        TaskCompletionSource<IList<LocalFile>> mediaPickedTcs;
        private PhotosPicker() { }
        public event EventHandler<LocalFile> OnMediaPicked;
        public event EventHandler<IList<LocalFile>> OnMediaPickedCompleted;
        public event EventHandler<int> OnMediaPickedStarted;
        /// <summary>
        /// Cancel or any non-Ok result completes the task with null. Ok with no data gives an empty
        /// list and raises no Completed event. Ok with data gives the accepted files. Multiple
        /// selections come in ClipData, a single pick in Data.
        /// </summary>
        public void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            ObservableCollection<LocalFile> results = null;
            if (requestCode == MultiPickerRequestCode)
            {
                if (resultCode == Result.Ok)
                {
                    results = new ObservableCollection<LocalFile>();
                    if (data != null)
                    {
                        ClipData clipData = data.ClipData;
                        if (clipData != null)
                        {
                            // Started reports how many items were selected before any are
                            // converted. Picked then fires once for each item accepted, so
                            // rejected items leave the counts unequal.
                            OnMediaPickedStarted?.Invoke(this, clipData.ItemCount);
                            for (int i = 0; i < clipData.ItemCount; i++)
                            {
                                var uri = clipData.GetItemAt(i).Uri;
                                var item = CreateLocalFileFromUri(uri);
                                if (item != null)
                                {
                                    results.Add(item);
                                    OnMediaPicked?.Invoke(this, item);
                                }
                            }
                        }
                        else
                        {
                            var uri = data.Data;
                            var item = CreateLocalFileFromUri(uri);
                            if (item != null)
                            {
                                results.Add(item);
                                OnMediaPicked?.Invoke(this, item);
                            }
                        }
                        // Completed is raised only when the result carried data.
                        OnMediaPickedCompleted?.Invoke(this, results);
                    }
                }
                // TrySetResult does not throw if the task was already completed.
                mediaPickedTcs?.TrySetResult(results);
            }
        }
        /// <summary>
        /// Returns null for non-image types and for URIs with no existing file path. Otherwise it
        /// writes the rotated image bytes into the temp media directory under a generated name.
        /// </summary>
        private LocalFile CreateLocalFileFromUri(Android.Net.Uri uri)
        {
            LocalFile result = null;
            var resolver = CrossCurrentActivity.Current.Activity.ContentResolver;
            var streamType = resolver.GetType(uri);

            // Checks the MIME prefix against the enum name "Image", ignoring case, so "image/jpeg"
            // passes. A null type from the resolver is let through.
            if (streamType != null && !streamType.StartsWith(Enum.GetName(typeof(MediaFileType), MediaFileType.Image), StringComparison.CurrentCultureIgnoreCase))
                return null;

            var path = GetRealPathFromURI(uri);
            if (path == null || !File.Exists(path))
                return null;

            var originalName = Path.GetFileNameWithoutExtension(path);
            string originalFileExtension = Path.GetExtension(path) ?? string.Empty;
            // The bytes from ImageHelpers.RotateImage are stored, not the original file.
            byte[] rotatedFile = ImageHelpers.RotateImage(path);

            // The generated name serves as the LocalFile Guid, with the source extension added for
            // the file name.
            string temporaryOutputFileName = Tools.GenerateGuid();
            string temporaryOutputFile = FileHelper.GetOutputPath(MediaFileType.Image, LocalFile.GetTempMediaDirectoryPath(), temporaryOutputFileName + originalFileExtension);
            File.WriteAllBytes(temporaryOutputFile, rotatedFile);

            if (!String.IsNullOrEmpty(temporaryOutputFile))
                result = new LocalFile(temporaryOutputFile) { Type = MediaFileType.Image, Guid = temporaryOutputFileName, OriginalName = originalName };
            return result;
        }

        /// <summary>
        /// Resolves a content URI to a file path through the MediaStore data column. If the first
        /// query exposes that column, its value is returned. Otherwise the URI is treated as a
        /// document URI with an ID like "image:42", and that number is looked up first in internal,
        /// then in external image storage. An exception is logged and gives null, as does an ID
        /// whose prefix is not "image".
        /// </summary>
        public static string GetRealPathFromURI(Android.Net.Uri contentURI)
        {
            ICursor cursor = null;
            try
            {
                string path = string.Empty;
                cursor = CrossCurrentActivity.Current.Activity.ContentResolver.Query(contentURI, null, null, null, null);
                cursor.MoveToFirst();
                int index = cursor.GetColumnIndex(Android.Provider.MediaStore.Images.ImageColumns.Data);
                if (index != -1)
                {
                    var streamType = CrossCurrentActivity.Current.Activity.ContentResolver.GetType(contentURI);
                    var idIndex = cursor.GetColumnIndex(Android.Provider.MediaStore.Images.ImageColumns.Id);
                    path = cursor.GetString(index);
                }
                else
                {
                    var documentId = Android.Provider.DocumentsContract.GetDocumentId(contentURI);
                    // For "image:42", split[0] is "image" and split[1] is "42".
                    var split = documentId.Split(':');
                    var id = split[1];
                    string selectImage = Android.Provider.MediaStore.Images.ImageColumns.Id + "=?";
                    string imagePath = Android.Provider.MediaStore.Images.ImageColumns.Data;
                    string[] projection = { imagePath };
                    Android.Net.Uri internalUri = Android.Provider.MediaStore.Images.Media.InternalContentUri;
                    Android.Net.Uri externalUri = Android.Provider.MediaStore.Images.Media.ExternalContentUri;

                    if (split[0] != "image")
                        return null;

                    selectImage = Android.Provider.MediaStore.Images.ImageColumns.Id + "=?";
                    projection = new string[] { imagePath };
                    cursor = CrossCurrentActivity.Current.Activity.ContentResolver.Query(internalUri, projection, selectImage, new string[] { id }, null);

                    // Falls back to external storage when internal storage has no row for the ID.
                    if (cursor.Count == 0)
                    {
                        cursor = CrossCurrentActivity.Current.Activity.ContentResolver.Query(externalUri, projection, selectImage, new string[] { id }, null);
                    }
                    int colIndex = cursor.GetColumnIndexOrThrow(imagePath);
                    cursor.MoveToFirst();
                    path = cursor.GetString(colIndex);
                }
                return path;
            }
            catch (Exception eee)
            {
                System.Console.WriteLine(eee.Message);
            }
            finally
            {
                if (cursor != null)
                {
                    cursor.Close();
                    cursor.Dispose();
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes the temp media directory recursively, including files returned by earlier picks.
        /// Does nothing if the directory is missing.
        /// </summary>
        public void Clean()
        {
            string imagesPath = LocalFile.GetTempMediaDirectoryPath();
            if (Directory.Exists(imagesPath))
            {
                Directory.Delete(imagesPath, true);
            }
        }

        public async Task<IList<LocalFile>> PickPhotosAsync()
        {
            return await PickMediaAsync("image/*", "Bilder auswählen", MultiPickerRequestCode);
        }

        /// <summary>
        /// Replaces the pending task, then opens a chooser for ActionPick with multiple selection
        /// allowed. The returned task completes only when the matching result reaches
        /// OnActivityResult.
        /// </summary>
        async Task<IList<LocalFile>> PickMediaAsync(string type, string title, int requestCode)
        {
            mediaPickedTcs = new TaskCompletionSource<IList<LocalFile>>();
            var intent = new Intent(Intent.ActionPick);
            intent.SetType(type);
            intent.PutExtra(Intent.ExtraAllowMultiple, true);
            // The result goes to the activity that CrossCurrentActivity reports as current;
            // MainActivity forwards it to this picker.
            CrossCurrentActivity.Current.Activity.StartActivityForResult(Intent.CreateChooser(intent, title), requestCode);
            return await mediaPickedTcs.Task;
        }
    }

    /// <summary>
    /// When a touch is released, snaps the horizontal scroll to a whole multiple of the view width
    /// and stores the page index in the element's Position.
    /// </summary>
    public class MyScrollViewRenderer : ScrollViewRenderer
    {
        public MyScrollViewRenderer(Android.Content.Context context) : base(context) {
            IsScrollEnabled = true;
        }

        protected override void OnElementChanged(VisualElementChangedEventArgs e)
        {
            base.OnElementChanged(e);
        }

        double PreviousX { get; set; }

        public override bool OnInterceptTouchEvent(Android.Views.MotionEvent ev)
        {
            // Throws InvalidCastException if the element is not a MyScrollView.
            var scrollView = (MyScrollView)this.Element;
            
            System.Console.WriteLine($"OnInterceptTouchEvent: {ev.Action.ToString()}, X={scrollView.ScrollX.ToString()}");
            return (!IsScrollEnabled || base.OnInterceptTouchEvent(ev));
        }

        private bool IsScrollEnabled { get; set; }

        public override bool OnTouchEvent(Android.Views.MotionEvent e)
        {
            var scrollView = (MyScrollView)this.Element;
            System.Console.WriteLine($"OnTouchEvent: {e.Action.ToString()}, X={scrollView.ScrollX.ToString()}");
            // On finger up, it computes the nearest page, starts an animated scroll there without
            // awaiting it, and sets Position.
            if (e.Action == Android.Views.MotionEventActions.Up)
            {
                IsScrollEnabled = true;
                var scrollPosition = GetScrollPosition(scrollView.Width, scrollView.ScrollX);
                scrollView.ScrollToAsync(scrollPosition.ScrollX, 0, true);
                scrollView.Position = scrollPosition.Position;
            }

            if (!IsScrollEnabled)
                return false;
            return base.OnTouchEvent(e);
        }

        /// <summary>
        /// Width 300 and scrollX 470 give 1.57, rounded to page 2 with ScrollX 600. scrollX 440
        /// gives 1.47, so page 1 and 300. Math.Round uses banker's rounding, so 1.5 goes to 2 and
        /// 2.5 also to 2.
        /// </summary>
        ScrollData GetScrollPosition(double imageWidth, double scrollX)
        {
            //calculate the difference
            var difference = System.Math.Round(scrollX / imageWidth);
            var page = (int)difference;
            var x = page * imageWidth;

            return new ScrollData
            {
                Position = page,
                ScrollX = x
            };
        }

        protected class ScrollData
        {
            public double ScrollX { get; set; }
            public int Position { get; set; }
        }
    }

    /// <summary>
    /// Whenever a new element is attached, sets the transparent drawable as the native frame's
    /// background, replacing the drawable the AppCompat renderer set up.
    /// </summary>
    public class OverlayFrameRenderer : Xamarin.Forms.Platform.Android.AppCompat.FrameRenderer
    {
        public OverlayFrameRenderer (Android.Content.Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);
            if(e.NewElement != null) {
                SetBackgroundResource(Resource.Drawable.transparent);
            }
        }
    }
}
