/*
 * Loads an image file, scales it to a requested size, rotates it by its EXIF orientation so it
 * appears upright, and returns JPEG bytes. GetRotation supplies the angle from the EXIF tag.
 * RotateImage returns null when decoding, scaling or rotating fails, after releasing the bitmaps
 * it created.
 */
using System;
using Android.Graphics;
using Android.Media;
using Size = Xamarin.Forms.Size;

namespace PrisaRo.Droid
{
    /// <summary>
    /// dient zum drehen von Bildern beim Verkleinern.
    /// </summary>
    public static class ImageHelpers
    {
        public static Byte[] RotateImage(string path, Size? newSize = null, int quality = 90)
        {
            var bmp = BitmapFactory.DecodeFile(path);
            if (bmp == null)
            {
                return null;
            }

            int rotation = GetRotation(path);

            var size = newSize == null ? new Size(bmp.Width, bmp.Height) : newSize.Value;

            // Scaling happens before rotation, so newSize is in the stored orientation: a
            // 4000x3000 file tagged Rotate90 with newSize 2000x1500 comes out 1500x2000.
            var result = Bitmap.CreateScaledBitmap(bmp, (int)size.Width, (int)size.Height, true);
            if (result == null)
            {
                bmp.Dispose();
                return null;
            }

            Bitmap rotatedResult = result; ;
            if (rotation != 0)
            {
                var matrix = new Matrix();
                matrix.PostRotate(rotation);
                rotatedResult = Bitmap.CreateBitmap(result, 0, 0, result.Width, result.Height, matrix, true);
                if (rotatedResult == null)
                {
                    bmp.Dispose();
                    result.Dispose();
                    return null;
                }

                // Only the intermediate scaled bitmap is freed here. With no rotation,
                // rotatedResult is that same bitmap and must stay alive for Compress.
                result.Recycle();
                result.Dispose();
            }

            using (var stream = new System.IO.MemoryStream())
            {
                rotatedResult.Compress(Bitmap.CompressFormat.Jpeg, quality, stream);

                bmp?.Dispose();
                rotatedResult?.Dispose();
                GC.Collect();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// gibt die EXIF-Gradangabe zurück nach der das Bild gedreht erscheint, wenn es im üblichen Querformat angezeigt wird.
        /// </summary>
        public static int GetRotation(string filePath)
        {
            // A missing file counts as no rotation.
            if (!System.IO.File.Exists(filePath))
            {
                return 0;
            }

            using (ExifInterface exif = new ExifInterface(filePath))
            {
                // A missing tag defaults to Normal, and mirrored or transposed orientations also
                // fall to the default case and give 0.
                Orientation rotation = (Orientation)exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Orientation.Normal);
                switch (rotation)
                {
                    case Orientation.Rotate90:
                        return 90;
                    case Orientation.Rotate180:
                        return 180;
                    case Orientation.Rotate270:
                        return 270;
                    default:
                        return 0;
                }
            }
        }
    }
}
