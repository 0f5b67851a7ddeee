// Stand-in for FFImageLoading.Forms: CachedImage is an Image that reports the loaded picture (Success, with its size read by SkiaSharp).
using System;
using System.IO;
using SkiaSharp;
using Xamarin.Forms;
using FFImageLoading.Cache;
using FFImageLoading.Work;

namespace FFImageLoading.Cache
{
    public enum CacheType { Memory, Disk, All, None }
}

namespace FFImageLoading.Work
{
    public class ImageInformation
    {
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
        public string FilePath { get; set; }
    }
}

namespace FFImageLoading.Forms
{
    public static class CachedImageEvents
    {
        public class SuccessEventArgs : EventArgs
        {
            public SuccessEventArgs(ImageInformation imageInformation) { ImageInformation = imageInformation; }
            public ImageInformation ImageInformation { get; }
        }
    }

    public class CachedImage : Image
    {
        /// <summary>
        /// CacheType, DownsampleToViewSize and FadeAnimationEnabled are only stored in this stub.
        /// The FFImageLoading control uses them for caching, downsampling and the fade-in.
        /// </summary>
        public static readonly BindableProperty CacheTypeProperty = BindableProperty.Create(nameof(CacheType), typeof(CacheType), typeof(CachedImage), CacheType.All);
        public static readonly BindableProperty DownsampleToViewSizeProperty = BindableProperty.Create(nameof(DownsampleToViewSize), typeof(bool), typeof(CachedImage), false);
        public static readonly BindableProperty FadeAnimationEnabledProperty = BindableProperty.Create(nameof(FadeAnimationEnabled), typeof(bool), typeof(CachedImage), true);

        public CacheType CacheType { get => (CacheType)GetValue(CacheTypeProperty); set => SetValue(CacheTypeProperty, value); }
        public bool DownsampleToViewSize { get => (bool)GetValue(DownsampleToViewSizeProperty); set => SetValue(DownsampleToViewSizeProperty, value); }
        public bool FadeAnimationEnabled { get => (bool)GetValue(FadeAnimationEnabledProperty); set => SetValue(FadeAnimationEnabledProperty, value); }

        public event EventHandler<CachedImageEvents.SuccessEventArgs> Success;

        // A file source that decodes is "loaded": Success is raised on the main loop with its size.
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName != SourceProperty.PropertyName || !(Source is FileImageSource file) || !File.Exists(file.File))
                return;
            using var codec = SKCodec.Create(file.File);
            if (codec == null)
                return;
            var info = new ImageInformation { OriginalWidth = codec.Info.Width, OriginalHeight = codec.Info.Height, FilePath = file.File };
            Device.BeginInvokeOnMainThread(() => Success?.Invoke(this, new CachedImageEvents.SuccessEventArgs(info)));
        }
    }
}

namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        /// <summary>
        /// Has an empty body in this stub. FFImageLoading's Init sets up its renderer.
        /// </summary>
        public static void Init(bool? enableFastRenderer) { }
    }
}
