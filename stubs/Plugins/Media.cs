// Stand-in for Plugin.Media (Xam.Plugin.Media): the camera is the device, which names an image file; the photo is copied
// (resized and compressed as the options ask, with SkiaSharp) into the app's folder.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;
using Xamarin.Essentials;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public bool SaveToAlbum { get; set; }
        public bool RotateImage { get; set; } = true;
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public int CustomPhotoSize { get; set; } = 100;
        public int? MaxWidthHeight { get; set; }
        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile : IDisposable
    {
        readonly Func<Stream> streamGetter;

        public MediaFile(string path, Func<Stream> streamGetter, string albumPath = null)
        {
            Path = path;
            AlbumPath = albumPath;
            this.streamGetter = streamGetter;
        }

        public string Path { get; }
        public string AlbumPath { get; }

        public Stream GetStream() => streamGetter();

        public void Dispose() { }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new DeviceCamera();
    }

    class DeviceCamera : IMedia
    {
        public Task<bool> Initialize() => Task.FromResult(true);

        /// <summary>
        /// Both answers are fixed at true in this stub. Plugin.Media checks whether the device
        /// actually has a camera.
        /// </summary>
        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
        {
            options ??= new StoreCameraMediaOptions();
            var source = await DeviceHost.AskAsync("photo", "Foto aufnehmen");
            if (source == null || token.IsCancellationRequested)
                return null;
            source = Path.GetFullPath(source);
            if (!File.Exists(source))
                throw new FileNotFoundException("Die Datei wurde nicht gefunden: " + source, source);

            var name = string.IsNullOrWhiteSpace(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
            var path = FreePath(Path.Combine(FileSystem.AppDataDirectory, "Camera", options.Directory ?? ""), name);
            Store(source, path, options);

            string albumPath = null;
            if (options.SaveToAlbum)
            {
                // The album copy lands in the app's own data folder. Plugin.Media saves to the
                // device's public photo gallery.
                albumPath = FreePath(Path.Combine(FileSystem.AppDataDirectory, "Album", options.Directory ?? ""), name);
                File.Copy(path, albumPath);
            }
            return new MediaFile(path, () => File.OpenRead(path), albumPath);
        }

        static string FreePath(string directory, string name)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, name);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(directory, Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name));
            return path;
        }

        /// <summary>
        /// options.RotateImage is never read, so the photo keeps the orientation of the source
        /// file. Plugin.Media rotates it by its EXIF orientation when RotateImage is true.
        /// </summary>
        static void Store(string source, string target, StoreCameraMediaOptions options)
        {
            using var bitmap = SKBitmap.Decode(source) ?? throw new InvalidDataException("Keine Bilddatei: " + source);
            double scale = options.PhotoSize switch
            {
                PhotoSize.Small => 0.25,
                PhotoSize.Medium => 0.5,
                PhotoSize.Large => 0.75,
                PhotoSize.Custom => Math.Clamp(options.CustomPhotoSize, 1, 100) / 100.0,
                PhotoSize.MaxWidthHeight when options.MaxWidthHeight > 0 =>
                    Math.Min(1.0, options.MaxWidthHeight.Value / (double)Math.Max(bitmap.Width, bitmap.Height)),
                _ => 1.0
            };
            int quality = Math.Clamp(options.CompressionQuality, 0, 100);
            string ext = Path.GetExtension(source).ToLowerInvariant();
            if (scale >= 1.0 && quality == 100 && (ext == ".jpg" || ext == ".jpeg"))
            {
                File.Copy(source, target);
                return;
            }
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
            using var sized = scale >= 1.0 ? bitmap.Copy() : bitmap.Resize(info, SKFilterQuality.High);
            using var image = SKImage.FromBitmap(sized);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            using var stream = File.Create(target);
            data.SaveTo(stream);
        }
    }
}
