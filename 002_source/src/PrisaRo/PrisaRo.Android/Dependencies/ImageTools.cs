/*
 * Android image operations for shared code, built on BitmapFactory and Canvas. GetImageSize reads
 * only the image bounds. CreateResizedImage uses those bounds, the base class's GetScaledSize and
 * ImageHelpers to write a scaled, upright JPEG copy unless the source can be used as is.
 * MergeImages center-crops a foreground picture to the background's aspect ratio and draws it over
 * the background into a new JPEG. The methods return paths, with an empty string marking a failed
 * merge.
 */
using PrisaRo.Data.FileSystem;
using Android.Content;
using Android.OS;
using Android.Graphics;
using System.IO;
using Xamarin.Forms;
using System.Threading.Tasks;
using PrisaRo.Enums;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.ImageTools))]
namespace PrisaRo.Droid
{
    /// <summary>
    /// Nutzt nur Android-Klassen.
    /// </summary>
    public class ImageTools : PrisaRo.Dependencies.ImageTools
    {
        public override Size GetImageSize(string fileName)
        {
            //----- da ein Bitmap zur Ermittlung der Größe uninteressant ist, muss -> true gesetzt werden.
            BitmapFactory.Options options = new BitmapFactory.Options() { InJustDecodeBounds = true };
            BitmapFactory.DecodeFile(fileName, options);
            return new Size(options.OutWidth, options.OutHeight);
        }

        /// <summary>
        /// gibt den Dateipfad zur Bilddatei ohne Exif-Daten zurück.
        /// ist das Bild bereits kleiner, wird der ursprüngliche Pfad zurück gegeben.
        /// </summary>
        public override Task<string> CreateResizedImage(LocalFile localFile,
                                                        Size maxImageSize,
                                                        double quality = 1,
                                                        string outputDirectoryPath = "")
        {
            Size originalImageSize = GetImageSize(localFile.Path);
            Size scaledImageSize = GetScaledSize(originalImageSize, maxImageSize);

            int rotation = ImageHelpers.GetRotation(localFile.Path);

            // The original file is reused only at full quality, with a JPEG content type, no
            // downscaling and no EXIF rotation. Anything else, such as a correctly sized PNG, is
            // re-encoded as JPEG.
            if (quality == 1 &&
                (localFile.ContentType == "image/jpeg" || localFile.ContentType == "image/jpg") &&
                originalImageSize == scaledImageSize &&
                rotation == 0)
            {
                return Task.FromResult(localFile.Path);
            }

            // Quality is a fraction turned into a JPEG percentage, so 0.8 gives 80; RotateImage
            // reads the EXIF rotation again by itself.
            var imageBytes = ImageHelpers.RotateImage(localFile.Path,
                                                      scaledImageSize,
                                                      (int)(quality * 100));
            // When decoding or scaling fails, the caller gets the original path back, just as in
            // the no-change case.
            if (imageBytes == null)
            {
                return Task.FromResult(localFile.Path);
            }

            if (outputDirectoryPath == "")
            {
                outputDirectoryPath = localFile.DirectoryPath;
            }

            // A name from Tools.GenerateGuid with a .jpg extension leaves the source file
            // untouched.
            string outputFilePath = System.IO.Path.Combine(outputDirectoryPath,
                                                           Tools.GenerateGuid() + ".jpg");


            File.WriteAllBytes(outputFilePath, imageBytes);
            return Task.FromResult(outputFilePath);
        }

        public override string MergeImages(string backgroundPath, Stream foregroundStream)
        {
            Bitmap foreImage = BitmapFactory.DecodeStream(foregroundStream);
            if (foreImage == null)
            {
                return "";
            }
            // Density 0 means no density scaling, so drawing works in raw pixel sizes.
            foreImage.Density = 0;

            Bitmap backImage = BitmapFactory.DecodeFile(backgroundPath);
            if (backImage == null)
            {
                foreImage.Dispose();
                return "";
            }
            backImage.Density = 0;

            var ratioOriginal = (double)foreImage.Width / (double)foreImage.Height;
            var ratioNew = (double)backImage.Width / (double)backImage.Height;

            // Crops the foreground around its center to the background's ratio. For example, a
            // 1000x1000 foreground (ratio 1) over a 2000x1000 background (ratio 2) gives offset
            // (1000 - 1000/2)/2 = 250, which keeps rows 250 to 750, a 1000x500 image.
            if (ratioNew > ratioOriginal)
            {
                double offset = (foreImage.Height-foreImage.Width / ratioNew) / 2.0;
                foreImage = Bitmap.CreateBitmap(foreImage, 0, (int)offset, foreImage.Width, (int)(foreImage.Height - 2 * offset));
            }
            else
            {
                // For example, a 1000x500 foreground (ratio 2) over a 1000x1000 background (ratio
                // 1) gives offset (1000 - 500*1)/2 = 250, which keeps a 500x500 image starting at
                // column 250.
                double offset = (foreImage.Width - foreImage.Height * ratioNew) / 2.0;
                foreImage = Bitmap.CreateBitmap(foreImage, (int)offset, 0, (int)(foreImage.Width - 2 * offset), foreImage.Height);
            }

            var merged = Bitmap.CreateBitmap(backImage.Width, backImage.Height, Bitmap.Config.Rgb565);
            if (merged == null)
            {
                backImage.Dispose();
                foreImage.Dispose();
                return "";
            }

            Canvas canvas = new Canvas(merged);

            //----- für präzisere Skalierung ggf. die Matrix-Klasse nutzen.
            canvas.DrawBitmap(backImage, new Android.Graphics.Rect(0, 0, backImage.Width, backImage.Height), 
                                         new Android.Graphics.Rect(0, 0, backImage.Width, backImage.Height), null);
            // The cropped foreground is stretched over the whole background. Because its ratio now
            // matches, the stretch is uniform, and the background shows only where the foreground
            // is transparent.
            canvas.DrawBitmap(foreImage, new Android.Graphics.Rect(0, 0, foreImage.Width, foreImage.Height),
                                         new Android.Graphics.Rect(0, 0, backImage.Width, backImage.Height), null);

            // Saved as JPEG at quality 60 to a path that FileHelper gives for images.
            var outputPath = FileHelper.GetOutputPath(MediaFileType.Image);
            Stream stream = new FileStream(outputPath, FileMode.Create);
            merged.Compress(Bitmap.CompressFormat.Jpeg, 60, stream);
            stream.Close();
            backImage.Dispose();
            foreImage.Dispose();
            return outputPath;
        }
    }
}
