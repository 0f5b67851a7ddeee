/*
 * An image view that acts as a spinner by playing a looping frame animation as its background.
 * Initialize runs from every constructor and reads an optional tint color list from the
 * ActivityIndicatorView styleable. CreateAnimation then copies twelve progress drawables,
 * multiplies each by the tint color and adds them as 60 ms frames. The loaded drawables are kept
 * in frames, so they are only fetched once per view.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using AndroidX.Core.Content;

namespace PrisaRo.Droid
{
    public class ActivityIndicatorView : AndroidX.AppCompat.Widget.AppCompatImageView
    {
        /// <summary>
        /// Stays null when the view is built from code without attributes, which tints the frames
        /// with white.
        /// </summary>
        private ColorStateList tint;
        private Context context;
        private List<Drawable> frames = new List<Drawable>();

        public ActivityIndicatorView(Context context) : base(context)
        {
            Initialize(context, null, 0);
        }

        public ActivityIndicatorView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize(context, attrs, 0);
        }

        public ActivityIndicatorView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize(context, attrs, defStyle);
        }

        private void Initialize(Context mContext, IAttributeSet attrs, int defStyle)
        {
            context = mContext;

            if (attrs != null)
            {
                var array = context.ObtainStyledAttributes(attrs, Resource.Styleable.ActivityIndicatorView, defStyle, 0);
                tint = array.GetColorStateList(0); //setting tint ColorStateList
                array.Recycle();
            }

            // With a tint, the color for the current drawable state is used, falling back to 0 if
            // the list has none for that state. Without a tint the fallback is opaque white, so
            // the frames keep their own colors under Multiply.
            var animationDrawable = CreateAnimation(new Color(tint?.GetColorForState(GetDrawableState(), new Color(0)) ?? Color.White.ToArgb()));
            Background = animationDrawable;
            ((AnimationDrawable)Background).Start();
        }

        //Creating animation drawable from those frames
        AnimationDrawable CreateAnimation(Color tintColor)
        {
            if (frames.Count < 1)
            {
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_01));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_02));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_05));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_06));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_07));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_08));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_09));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_10));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_11));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_12));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_03));
                frames.Add(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_progress_04));
            }

            AnimationDrawable animationDrawable = new AnimationDrawable();

            List<Drawable> tintedDrawables = new List<Drawable>();

            foreach (var drawable in frames)
            {
                // A fresh mutable copy per frame keeps the color filter from changing the cached
                // resource drawable or other views that share it.
                var tintedDrawable = drawable.GetConstantState().NewDrawable().Mutate();
                tintedDrawable.SetColorFilter(tintColor, PorterDuff.Mode.Multiply);
                tintedDrawables.Add(tintedDrawable);
            }

            // Twelve frames at 60 ms each make one 720 ms cycle. Frames play in the order they
            // were added, and the animation repeats because it is not one-shot.
            foreach (var drawable in tintedDrawables)
                animationDrawable.AddFrame(drawable, 60);

            return animationDrawable;
        }
    }
}
