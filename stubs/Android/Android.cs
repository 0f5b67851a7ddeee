// Stand-in for Mono.Android (Android.*, Java.*): the members the Android head (002_source) calls. No Android runs here:
// activities live in this process, files are plain files, content URIs name local files, bitmaps are SkiaSharp bitmaps,
// and what Android would hand to another app (a viewer, a map, a file picker) goes to the device through DeviceHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Views;
using SkiaSharp;
using Xamarin.Essentials;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ManageExternalStorage = "android.permission.MANAGE_EXTERNAL_STORAGE";
            public const string ReadMediaImages = "android.permission.READ_MEDIA_IMAGES";
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public object GetParcelable(string key) => values.TryGetValue(key, out var v) ? v : null;
        public void Put(string key, object value) => values[key] = value;
    }

    public enum BuildVersionCodes { O = 26, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API level 33 in this stub, unlike Android, where SdkInt reports the running
            /// device's level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        // The shared storage of the phone: a folder "storage" under PRISARO_DATA.
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            var path = System.IO.Path.Combine(FileSystem.AppDataDirectory, "storage", type);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public string Scheme => text.Contains(':') ? text.Substring(0, text.IndexOf(':')) : null;
        public override string ToString() => text;

        // content://authority/<escaped path> names a local file; how the device and FileProvider hand files over
        public static Uri ForFile(string authority, string path) => new Uri("content://" + authority + "/" + System.Uri.EscapeDataString(path));
        public string LocalPath => Scheme == "content" ? System.Uri.UnescapeDataString(text.Substring(text.IndexOf('/', 10) + 1)) : null;
    }

    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    public class NetworkInfo
    {
        /// <summary>
        /// Always connected over Wi-Fi in this stub, unlike Android, where NetworkInfo reports the
        /// actual state and transport of the active network.
        /// </summary>
        public bool IsConnected => true;
        public ConnectivityType Type => ConnectivityType.Wifi;
        public ConnectivityType Subtype => ConnectivityType.Wifi;
    }

    public class ConnectivityManager
    {
        // the machine's own network: connected while an interface is up
        public NetworkInfo ActiveNetworkInfo =>
            System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up) ? new NetworkInfo() : null;
    }
}

namespace Android.Telephony
{
    public enum NetworkType { Unknown, Gprs, Edge, Umts, Cdma, Hspa, Hspap, Lte, Gsm }

    public class TelephonyManager
    {
        public static TelephonyManager FromContext(Context context) => new TelephonyManager();
        /// <summary>
        /// Always Unknown in this stub, unlike Android, which reports the current cellular data
        /// network type.
        /// </summary>
        public NetworkType NetworkType => NetworkType.Unknown;
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class Images
        {
            public static class ImageColumns
            {
                public const string Data = "_data";
                public const string Id = "_id";
            }

            public static class Media
            {
                public static Android.Net.Uri InternalContentUri => Android.Net.Uri.Parse("content://media/internal/images/media");
                public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/images/media");
            }
        }
    }

    public static class DocumentsContract
    {
        /// <summary>
        /// Gives "file:" plus the local path in this stub, unlike Android, where the document
        /// provider assigns the document ID.
        /// </summary>
        public static string GetDocumentId(Android.Net.Uri uri) => "file:" + uri.LocalPath;
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        void Close();
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000, NewDocument = 0x80000, GrantReadUriPermission = 1 }

    public class Context
    {
        public virtual string PackageName => Manifest.Attribute("package") ?? "de.prisaro.labelmobile";
        public PackageManager PackageManager { get; } = new PackageManager();
        public Resources Resources { get; } = new Resources();
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// Only "connectivity" gives a service in this stub; any other name gives null, unlike
        /// Android, which serves many system services by name.
        /// </summary>
        public object GetSystemService(string name) => name == "connectivity" ? new Android.Net.ConnectivityManager() : null;
        public object GetSystemService(Java.Lang.Class serviceClass) =>
            serviceClass.Type == typeof(Android.Views.Autofill.AutofillManager) ? new Android.Views.Autofill.AutofillManager() : null;

        /// <summary>
        /// The attribute set, the requested attributes and the style arguments are ignored in this
        /// stub, unlike Android, which resolves them against the theme.
        /// </summary>
        public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs, int defStyleAttr, int defStyleRes) => new TypedArray();

        // Android hands the intent to another app: here the device is told what was opened.
        public virtual void StartActivity(Intent intent) => DeviceHost.Tell("activity", intent.Describe());
    }

    // the app's AndroidManifest.xml, copied beside the program
    static class Manifest
    {
        static XElement root;
        public static string Attribute(string name)
        {
            if (root == null)
            {
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
                root = File.Exists(path) ? XElement.Load(path) : new XElement("manifest");
            }
            XNamespace android = "http://schemas.android.com/apk/res/android";
            return (string)root.Attribute(name) ?? (string)root.Attribute(android + name);
        }
    }

    public class ActivityNotFoundException : Exception { }

    public class ClipData
    {
        public class Item
        {
            public Android.Net.Uri Uri { get; set; }
        }

        public List<Item> Items { get; } = new List<Item>();
        public int ItemCount => Items.Count;
        public Item GetItemAt(int index) => Items[index];
    }

    public class Intent
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public string Action { get; set; }
        public string Type { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ClipData ClipData { get; set; }
        public Android.OS.Bundle Extras { get; set; }
        public ActivityFlags Flags { get; private set; }
        public string Title { get; private set; }
        public Intent Target { get; private set; }

        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent PutExtra(string name, bool value) { (Extras ??= new Android.OS.Bundle()).Put(name, value); return this; }
        public Intent PutExtra(string name, Android.Net.Uri value) { (Extras ??= new Android.OS.Bundle()).Put(name, value); return this; }
        public static Intent CreateChooser(Intent target, string title) => new Intent("android.intent.action.CHOOSER") { Target = target, Title = title };

        internal string Describe() => string.Join(" ", new[] { Action, Data?.LocalPath ?? Data?.ToString(), Type }.Where(s => !string.IsNullOrEmpty(s)));
    }

    public class ContentResolver
    {
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            string path = uri.LocalPath;
            if (path == null && selectionArgs?.Length == 1 && selectionArgs[0].StartsWith("/"))
                path = selectionArgs[0];
            return new FileCursor(path != null && File.Exists(path) ? path : null);
        }

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.LocalPath);

        public string GetType(Android.Net.Uri uri)
        {
            switch (System.IO.Path.GetExtension(uri.LocalPath ?? "").ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".pdf": return "application/pdf";
                case ".txt": return "text/plain";
                default: return null;
            }
        }

        class FileCursor : Android.Database.ICursor
        {
            static readonly string[] columns = { "_display_name", "_data", "_id" };
            readonly string path;
            public FileCursor(string path) { this.path = path; }
            public int Count => path == null ? 0 : 1;
            public bool MoveToFirst() => path != null;
            public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
            public int GetColumnIndexOrThrow(string columnName) =>
                GetColumnIndex(columnName) >= 0 ? GetColumnIndex(columnName) : throw new ArgumentException(columnName);
            public string GetString(int columnIndex) => columnIndex == 0 ? System.IO.Path.GetFileName(path) : columnIndex == 1 ? path : "1";
            public void Close() { }
            public void Dispose() { }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400, UiMode = 0x200 }
    public enum LaunchMode { Standard, SingleTop, SingleTask, SingleInstance }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageInfo
    {
        public string VersionName { get; set; }
        public long VersionCode { get; set; }
    }

    public class PackageManager
    {
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo
        {
            VersionName = Manifest.Attribute("versionName") ?? "1.0",
            VersionCode = long.TryParse(Manifest.Attribute("versionCode"), out var code) ? code : 1
        };
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode { NightNo = 0x10, NightYes = 0x20 }

    public class Configuration
    {
        /// <summary>
        /// Stays NightNo unless set in this stub, unlike Android, where it follows the device's
        /// night mode.
        /// </summary>
        public UiMode UiMode { get; set; } = UiMode.NightNo;
    }

    public class Resources
    {
        public Configuration Configuration { get; } = new Configuration();
    }

    public class ColorStateList
    {
        /// <summary>
        /// The state set is ignored and the default colour is always returned in this stub, unlike
        /// Android, which picks the colour that matches the state.
        /// </summary>
        public int GetColorForState(int[] stateSet, Color defaultColor) => defaultColor.ToArgb();
    }

    public class TypedArray
    {
        public ColorStateList GetColorStateList(int index) => new ColorStateList();
        public void Recycle() { }
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public Color(byte r, byte g, byte b, byte a) { argb = (a << 24) | (r << 16) | (g << 8) | b; }
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public int ToArgb() => argb;
        public static implicit operator int(Color color) => color.argb;
    }

    public class PorterDuff
    {
        public enum Mode { Multiply }
    }

    public class Rect
    {
        public Rect(int left, int top, int right, int bottom) { Value = new SKRect(left, top, right, bottom); }
        internal SKRect Value { get; }
    }

    public class Matrix
    {
        internal float Degrees { get; private set; }
        /// <summary>
        /// Only sums the degrees in this stub, unlike Android, which multiplies a full rotation
        /// into the matrix; the rotating CreateBitmap below reads only this sum.
        /// </summary>
        public bool PostRotate(float degrees) { Degrees += degrees; return true; }
    }

    public class Paint { }

    public sealed class Bitmap : IDisposable
    {
        public enum Config { Rgb565, Argb8888 }
        public enum CompressFormat { Jpeg, Png }

        internal SKBitmap Sk { get; private set; }
        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public int Width => Sk.Width;
        public int Height => Sk.Height;
        public int Density { get; set; }

        /// <summary>
        /// The config is ignored in this stub, so Rgb565 gets the same SkiaSharp default pixel
        /// format as Argb8888, unlike Android.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new SKBitmap(width, height));

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            var target = new SKBitmap(width, height);
            // Gives null when the rectangle does not fit the source in this stub, unlike Android,
            // which throws IllegalArgumentException.
            return source.Sk.ExtractSubset(target, SKRectI.Create(x, y, width, height)) ? new Bitmap(target.Copy()) : null;
        }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var part = CreateBitmap(source, x, y, width, height);
            if (part == null || m == null || m.Degrees % 360 == 0)
                return part;
            bool quarter = Math.Abs(m.Degrees % 180) == 90;
            // The size is swapped only for quarter turns, unlike Android, which fits any angle
            // into its bounding box; for example, 45 degrees on 100x50 stays 100x50 here.
            var rotated = new SKBitmap(quarter ? height : width, quarter ? width : height);
            using (var canvas = new SKCanvas(rotated))
            {
                canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                canvas.RotateDegrees(m.Degrees);
                canvas.Translate(-width / 2f, -height / 2f);
                canvas.DrawBitmap(part.Sk, 0, 0);
            }
            return new Bitmap(rotated);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var scaled = src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None);
            return scaled == null ? null : new Bitmap(scaled);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var image = SKImage.FromBitmap(Sk))
            using (var data = image.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
            {
                data.SaveTo(stream);
            }
            // Returns true whatever the encoder produced in this stub, unlike Android, which
            // reports whether compression succeeded.
            return true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Android, which frees the pixel memory; only Dispose
        /// releases the SkiaSharp bitmap here.
        /// </summary>
        public void Recycle() { }
        public void Dispose() { Sk?.Dispose(); Sk = null; }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? Wrap(SKBitmap.Decode(pathName)) : null;

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            using (var codec = File.Exists(pathName) ? SKCodec.Create(pathName) : null)
            {
                opts.OutWidth = codec?.Info.Width ?? -1;
                opts.OutHeight = codec?.Info.Height ?? -1;
            }
            return opts.InJustDecodeBounds ? null : DecodeFile(pathName);
        }

        public static Bitmap DecodeStream(Stream stream) => Wrap(SKBitmap.Decode(stream));

        static Bitmap Wrap(SKBitmap sk) => sk == null ? null : new Bitmap(sk);
    }

    public class Canvas
    {
        readonly Bitmap target;
        public Canvas(Bitmap bitmap) { target = bitmap; }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            using (var canvas = new SKCanvas(target.Sk))
                canvas.DrawBitmap(bitmap.Sk, src.Value, dst.Value);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
        public class ConstantState
        {
            public Drawable NewDrawable() => new Drawable();
        }

        public ConstantState GetConstantState() => new ConstantState();
        public Drawable Mutate() => this;
        /// <summary>
        /// Does nothing in this stub, unlike Android, which tints the drawable.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
    }

    public class AnimationDrawable : Drawable
    {
        public List<Drawable> Frames { get; } = new List<Drawable>();
        public void AddFrame(Drawable frame, int duration) => Frames.Add(frame);
        /// <summary>
        /// Does nothing in this stub, unlike Android, which starts cycling through the frames.
        /// </summary>
        public void Start() { }
    }
}

namespace Android.Media
{
    public enum Orientation { Normal = 1, Rotate180 = 3, Rotate90 = 6, Rotate270 = 8 }

    // reads the EXIF orientation through SkiaSharp's codec
    public class ExifInterface : IDisposable
    {
        public const string TagOrientation = "Orientation";
        readonly string path;
        public ExifInterface(string filename) { path = filename; }

        public int GetAttributeInt(string tag, int defaultValue)
        {
            using (var codec = SKCodec.Create(path))
                return codec == null || codec.EncodedOrigin == SKEncodedOrigin.Default ? defaultValue : (int)codec.EncodedOrigin;
        }

        public void Dispose() { }
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum ImportantForAutofill { Auto = 0, Yes = 1, No = 2 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public class MotionEvent
    {
        public MotionEventActions Action { get; set; }
    }

    public class View
    {
        public const string AutofillHintUsername = "username";
        public const string AutofillHintPassword = "password";

        public View() { }
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public Resources Resources => Context?.Resources ?? new Resources();
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public float Rotation { get; set; }
        public float Elevation { get; set; }
        public float TranslationZ { get; set; }
        public bool Focusable { get; set; }
        public Android.Graphics.Drawables.Drawable Background { get; set; }
        public List<View> Children { get; } = new List<View>();

        public View FindViewById(int id) => Id == id ? this : Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        /// <summary>
        /// These shadow, background and padding setters do nothing in this stub, unlike Android,
        /// which applies them to the view.
        /// </summary>
        public void SetOutlineSpotShadowColor(int color) { }
        public void SetOutlineAmbientShadowColor(int color) { }
        public void SetBackgroundResource(int resid) { }
        public void SetBackground(Android.Graphics.Drawables.Drawable background) { Background = background; }
        public void SetPadding(int left, int top, int right, int bottom) { }
        /// <summary>
        /// Always empty in this stub, unlike Android, which returns the view's current state flags.
        /// </summary>
        protected int[] GetDrawableState() => new int[0];
        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
        public virtual bool OnTouchEvent(MotionEvent e) => false;
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }
    }

    public class Window
    {
        public int StatusBarColor { get; private set; }
        public void SetStatusBarColor(int color) { StatusBarColor = color; }
    }

    // builds the views of a layout file (Resources/layout/NAME.xml beside the program): element name = widget class,
    // android:id="@+id/x" = the field x of the app's generated Resource.Id class
    public class LayoutInflater
    {
        readonly Context context;
        public LayoutInflater(Context context) { this.context = context; }

        static IEnumerable<System.Reflection.FieldInfo> ResourceFields(string kind) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
            .Where(t => t.Name == kind && t.DeclaringType?.Name == "Resource").SelectMany(t => t.GetFields());

        public View Inflate(int resource, ViewGroup root)
        {
            string name = ResourceFields("Layout").First(f => (int)f.GetValue(null) == resource).Name;
            return Build(XElement.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml")));
        }

        View Build(XElement element)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetTypes().FirstOrDefault(t =>
                typeof(View).IsAssignableFrom(t) && (t.FullName == element.Name.LocalName || t.Name == element.Name.LocalName))).FirstOrDefault(t => t != null)
                ?? typeof(ViewGroup);
            var attrs = new XmlAttributeSet(element);
            var view = (View)(type.GetConstructor(new[] { typeof(Context), typeof(Android.Util.IAttributeSet) }) != null
                ? Activator.CreateInstance(type, context, attrs) : Activator.CreateInstance(type, context));
            var id = (string)element.Attribute(android + "id");
            if (id != null)
                view.Id = (int)ResourceFields("Id").First(f => f.Name == id.Substring(id.IndexOf('/') + 1)).GetValue(null);
            foreach (var child in element.Elements())
                view.Children.Add(Build(child));
            return view;
        }
    }
}

namespace Android.Util
{
    public class XmlAttributeSet : IAttributeSet
    {
        public XmlAttributeSet(XElement element) { Element = element; }
        public XElement Element { get; }
    }
}

namespace Android.Views.Autofill
{
    public class AutofillManager
    {
        public int Commits { get; private set; }
        /// <summary>
        /// Only counts calls in this stub, unlike Android, which ends the autofill session and may
        /// offer to save the data.
        /// </summary>
        public void Commit() { Commits++; }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public Android.Views.ImportantForAutofill ImportantForAutofill { get; set; }
        public string[] AutofillHints { get; private set; }
        public void SetAutofillHints(params string[] autofillHints) { AutofillHints = autofillHints; }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context) { }
        /// <summary>
        /// The attribute set is ignored in this stub, unlike Android, which applies the XML
        /// attributes to the view.
        /// </summary>
        public ImageView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        public ImageView(Context context, Android.Util.IAttributeSet attrs, int defStyle) : base(context) { }
        public int ImageResource { get; private set; }
        public void SetImageResource(int resId) { ImageResource = resId; }
        /// <summary>
        /// Both colour-filter calls do nothing in this stub, unlike Android, which tints or untints
        /// the image.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
        public void ClearColorFilter() { }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }
}

namespace Java.Lang
{
    public class Class
    {
        public System.Type Type { get; private set; }
        public static Class FromType(System.Type type) => new Class { Type = type };
    }
}
