// Stand-in for Mono.Android's Android.App, AndroidX, Xamarin.Forms.Platform.Android and Plugin.CurrentActivity:
// activities are plain objects that the device drives through Perform*; LoadApplication runs the Xamarin.Forms
// application's lifecycle; renderers only hold their element (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Xamarin.Essentials;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string[] DataMimeTypes { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;
        public Window Window { get; } = new Window();
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public Application Application => (Application)global::Android.App.Application.Context;
        public bool IsFinishing { get; private set; }

        /// <summary>
        /// Always returns null in this stub, whatever the id. On Android the activity returns the
        /// view with that id from its content, so code that uses the result without a null check
        /// fails here.
        /// </summary>
        public virtual View FindViewById(int id) => null;
        // the activity's dialogs go with it
        public void Finish() { IsFinishing = true; AlertDialog.Showing.RemoveAll(d => d.Owner == this); }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        // how Android (here: the device) drives an activity
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformNewIntent(Intent intent) { Intent = intent; OnNewIntent(intent); }

        // another app answers: the device names the files picked (several separated by ';'), or nothing for "back"
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            var target = intent.Target ?? intent;
            Task.Run(async () =>
            {
                string answer = await DeviceHost.AskAsync(target.Action == Intent.ActionPick ? "pickphotos" : "pickfile", intent.Title ?? target.Type);
                Intent data = null;
                if (answer != null)
                {
                    var clip = new ClipData();
                    foreach (var path in answer.Split(';').Select(p => p.Trim()).Where(p => p != ""))
                        clip.Items.Add(new ClipData.Item { Uri = Android.Net.Uri.ForFile("device", System.IO.Path.GetFullPath(path)) });
                    data = new Intent { ClipData = clip };
                }
                MainThread.BeginInvokeOnMainThread(() => OnActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data));
            });
        }
    }

    public class AlertDialog
    {
        // the dialogs on screen, for the device to show
        public static List<AlertDialog> Showing { get; } = new List<AlertDialog>();
        public View View { get; private set; }
        public Context Owner { get; private set; }

        public void Show() => Showing.Add(this);
        public void Dismiss() => Showing.Remove(this);

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { dialog.Owner = context; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public AlertDialog Create() => dialog;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Ignores the context and the id and always returns a new blank drawable. The AndroidX
        /// call loads the drawable resource that the id names.
        /// </summary>
        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => new Android.Graphics.Drawables.Drawable();
    }

    public static class FileProvider
    {
        /// <summary>
        /// Builds the Uri straight from the authority and the absolute path. AndroidX FileProvider
        /// maps the file through the paths configured for that authority and throws when the file
        /// lies outside them.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) => Android.Net.Uri.ForFile(authority, file.AbsolutePath);
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat
    {
        /// <summary>
        /// Ignores res, id and theme and always returns a new blank drawable. AndroidX loads the
        /// resource that the id names.
        /// </summary>
        public static Android.Graphics.Drawables.Drawable GetDrawable(Android.Content.Res.Resources res, int id, object theme) => new Android.Graphics.Drawables.Drawable();
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        // permissions are granted (the device has no one to ask)
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            MainThread.BeginInvokeOnMainThread(() => activity.OnRequestPermissionsResult(requestCode, permissions,
                permissions.Select(p => Android.Content.PM.Permission.Granted).ToArray()));
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatImageView : Android.Widget.ImageView
    {
        public AppCompatImageView(Context context) : base(context) { }
        public AppCompatImageView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
        public AppCompatImageView(Context context, Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
        public Android.App.Activity Activity { get; set; }
        public void Init(Android.App.Activity activity, Bundle bundle) { Activity = activity; }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static IReadOnlyList<string> Flags { get; private set; } = new string[0];
        /// <summary>
        /// Only sets IsInitialized and ignores both arguments. Xamarin.Forms Init sets up the
        /// Android platform services.
        /// </summary>
        public static void Init(Context activity, Bundle bundle) { IsInitialized = true; }
        public static void SetFlags(params string[] flags) { Flags = flags; }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Xamarin.Forms.Color color) =>
            new global::Android.Graphics.Color((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int ToolbarResource { get; set; }
        public static int TabLayoutResource { get; set; }
        Xamarin.Forms.Application application;
        bool started, paused;

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            this.application = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !started) { started = true; application.SendStart(); }
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (application != null) { paused = true; application.SendSleep(); }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (application != null && paused) { paused = false; application.SendResume(); }
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement) { }
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }
        public TElement Element { get; private set; }

        public void SetElement(TElement element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context) { }
        public TNativeView Control { get; protected set; }
    }

    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer(Context context) : base(context) { }
    }

    public class ScrollViewRenderer : ViewGroup
    {
        public ScrollViewRenderer(Context context) : base(context) { }
        public VisualElement Element { get; private set; }

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new VisualElementChangedEventArgs(old, element));
        }

        protected virtual void OnElementChanged(VisualElementChangedEventArgs e) { }
    }

    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(Context context) : base(context) { Control = new global::Android.Widget.EditText(context); }
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(Context context) : base(context) { Control = new global::Android.Widget.TextView(context); }
    }

    public abstract class PlatformEffect : Effect
    {
        protected global::Android.Views.View Control { get; set; }
        protected abstract override void OnAttached();
        protected abstract override void OnDetached();
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer(Context context) : base(context) { }
    }
}
