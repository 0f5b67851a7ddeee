// Stand-in for ZXing.Net.Mobile (+ .Forms): the scanner returns the text the device types, or decodes the image file it
// names ("image:/path.png") with the served ZXing.Net; ZXingBarcodeImageView encodes with ZXing.Net and renders a PNG (SkiaSharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Common;

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MobileBarcodeScanningOptions
    {
        public bool? TryHarder { get; set; }
        public bool? AutoRotate { get; set; }
        public bool UseNativeScanning { get; set; }
        public bool DisableAutofocus { get; set; }
        public bool? UseCode39ExtendedMode { get; set; }
        public Func<List<CameraResolution>, CameraResolution> CameraResolutionSelector { get; set; }
    }

    public class MobileBarcodeScanner
    {
        /// <summary>
        /// The body is empty, so the application passed in is ignored.
        /// </summary>
        public static void Initialize(object application) { }

        public string TopText { get; set; }
        public string BottomText { get; set; }

        // No answer = the user left the scanner (null), as does an image in which no code is found.
        public async Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            // Only TopText reaches the device prompt; BottomText and the camera options (native
            // scanning, autofocus, resolution selector) are never read.
            var answer = await DeviceHost.AskAsync("scan", TopText);
            if (answer == null)
                return null;
            // Typed text is always reported as QR_CODE with no raw bytes or result points,
            // whatever code it came from.
            if (!answer.StartsWith("image:", StringComparison.OrdinalIgnoreCase))
                return new Result(answer, null, null, BarcodeFormat.QR_CODE);
            return Decode(answer.Substring("image:".Length).Trim(), options ?? new MobileBarcodeScanningOptions());
        }

        static Result Decode(string path, MobileBarcodeScanningOptions options)
        {
            // A file that cannot be decoded as an image throws FileNotFoundException rather than
            // returning null.
            using var bitmap = SKBitmap.Decode(path) ?? throw new FileNotFoundException("Kein lesbares Bild: " + path, path);
            using var bgra = bitmap.Copy(SKColorType.Bgra8888);
            var reader = new BarcodeReaderGeneric { AutoRotate = options.AutoRotate ?? false };
            reader.Options.TryHarder = options.TryHarder ?? false;
            reader.Options.UseCode39ExtendedMode = options.UseCode39ExtendedMode ?? false;
            return reader.Decode(new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
        }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    // The barcode is encoded when asked for (Matrix/Png) from the current value, format and options; Source shows the PNG.
    public class ZXingBarcodeImageView : Image
    {
        public static readonly BindableProperty BarcodeFormatProperty = BindableProperty.Create(nameof(BarcodeFormat),
            typeof(BarcodeFormat), typeof(ZXingBarcodeImageView), BarcodeFormat.QR_CODE, propertyChanged: Changed);

        public static readonly BindableProperty BarcodeValueProperty = BindableProperty.Create(nameof(BarcodeValue),
            typeof(string), typeof(ZXingBarcodeImageView), null, propertyChanged: Changed);

        public static readonly BindableProperty BarcodeOptionsProperty = BindableProperty.Create(nameof(BarcodeOptions),
            typeof(EncodingOptions), typeof(ZXingBarcodeImageView), null, propertyChanged: Changed);

        BitMatrix matrix;
        byte[] png;

        public BarcodeFormat BarcodeFormat
        {
            get => (BarcodeFormat)GetValue(BarcodeFormatProperty);
            set => SetValue(BarcodeFormatProperty, value);
        }

        public string BarcodeValue
        {
            get => (string)GetValue(BarcodeValueProperty);
            set => SetValue(BarcodeValueProperty, value);
        }

        public EncodingOptions BarcodeOptions
        {
            get => (EncodingOptions)GetValue(BarcodeOptionsProperty);
            set => SetValue(BarcodeOptionsProperty, value);
        }

        public BitMatrix Matrix
        {
            get
            {
                // Encoded once and cached; stays null while BarcodeValue is null or empty.
                if (matrix == null && !string.IsNullOrEmpty(BarcodeValue))
                    matrix = new BarcodeWriterGeneric { Format = BarcodeFormat, Options = BarcodeOptions ?? new EncodingOptions() }.Encode(BarcodeValue);
                return matrix;
            }
        }

        public byte[] Png
        {
            get
            {
                var m = Matrix;
                if (png != null || m == null)
                    return png;
                var pixels = new SKColor[m.Width * m.Height];
                for (int y = 0; y < m.Height; y++)
                    for (int x = 0; x < m.Width; x++)
                        pixels[y * m.Width + x] = m[x, y] ? SKColors.Black : SKColors.White;
                using var bitmap = new SKBitmap(m.Width, m.Height, SKColorType.Rgba8888, SKAlphaType.Premul) { Pixels = pixels };
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                return png = data.ToArray();
            }
        }

        static void Changed(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (ZXingBarcodeImageView)bindable;
            view.matrix = null;
            view.png = null;
            view.Source = string.IsNullOrEmpty(view.BarcodeValue) ? null : ImageSource.FromStream(() => new MemoryStream(view.Png));
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init() { }
    }
}
