using System.Linq;
using FFImageLoading.Config;
using FFImageLoading.Work;
using Xamarin.Forms;
using FFImageLoading.Cache;

namespace FFImageLoading.Forms.Platform
{
    /// <summary>
    /// Cached Image Renderer base implementation. To be inherited from every platform except iOS which has a different hierarchy.
    /// </summary>
    public abstract partial class CachedImageRenderer<TXFormsImage, TXImageController, TPlatformImage, TImageView, TImageLoader> 
    {
        /// <summary>
        /// Sets the animation (FadeAnimation)
        /// </summary>
        /// <param name="animate">If set to <c>true</c> animate.</param>
        public void SetAnimation(bool animate)
        {
            // Fade runs only when both this call and the global Config allow it; passing true
            // cannot turn on a fade that Config disables.
            _imageLoader.WithConfiguration((config) => { config.FadeAnimationEnabled = animate && Config.FadeAnimationEnabled; });
        }

        /// <summary>
        /// Sets the aspect ratio.
        /// </summary>
        /// <param name="keepAspectRatio">If set to <c>true</c> keep aspect ratio.</param>
        public void SetAspectRatio(bool keepAspectRatio)
        {
            // Downsample sizes are read as device-independent units.
            _imageLoader.WithConfiguration((config) => { config.DownsampleUseDipUnits = true; });
        }
    }
}
