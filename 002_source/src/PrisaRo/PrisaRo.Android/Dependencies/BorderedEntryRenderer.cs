/*
 * Entry renderer that gives the native field zero padding and the entry_line drawable as its
 * background, reapplied each time a Forms Entry is attached.
 */
using Android.Content;
using AndroidX.Core.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace PrisaRo.Droid
{
    public class BorderedEntryRenderer : EntryRenderer
    {
        public BorderedEntryRenderer(Context context) : base(context)
        {
            //----- für Tastatureingabe nötig
            Focusable = true;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            // Control is only set once the base renderer has created the native view.
            if (Control != null)
            {
                Control.SetPadding(0, 0, 0, 0);
                Control.SetBackground(AndroidX.Core.Content.Resources.ResourcesCompat.GetDrawable(Resources, Resource.Drawable.entry_line, null));
            }
        }
    }
}
