// Stand-in for SignaturePad.Forms: strokes come from the device (a tap on the pad asks it for "x,y x,y;x,y ..."), and
// GetImageStreamAsync draws them with SkiaSharp into a real PNG/JPEG.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png, Jpeg }

    public class SignaturePadView : ContentView
    {
        public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SignaturePadView), Color.Black);
        /// <summary>
        /// StrokeWidth is read only as the pen width in GetImageStreamAsync, and StrokeColor is not
        /// read at all, because the stub draws nothing on screen.
        /// </summary>
        public static readonly BindableProperty StrokeWidthProperty = BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(SignaturePadView), 2f);
        public static readonly BindableProperty BackgroundImageProperty = BindableProperty.Create(nameof(BackgroundImage), typeof(ImageSource), typeof(SignaturePadView), null);
        public static readonly BindableProperty CaptionTextProperty = BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView), "Unterschrift");
        public static readonly BindableProperty PromptTextProperty = BindableProperty.Create(nameof(PromptText), typeof(string), typeof(SignaturePadView), "X");
        public static readonly BindableProperty ClearTextProperty = BindableProperty.Create(nameof(ClearText), typeof(string), typeof(SignaturePadView), "clear");
        public static readonly BindableProperty ClearTextColorProperty = BindableProperty.Create(nameof(ClearTextColor), typeof(Color), typeof(SignaturePadView), Color.Default);
        public static readonly BindableProperty ClearFontSizeProperty = BindableProperty.Create(nameof(ClearFontSize), typeof(double), typeof(SignaturePadView), 14.0);
        /// <summary>
        /// SignatureLineWidth is only stored in this stub. No signature line is drawn, either on
        /// the pad or in the exported image.
        /// </summary>
        public static readonly BindableProperty SignatureLineWidthProperty = BindableProperty.Create(nameof(SignatureLineWidth), typeof(double), typeof(SignaturePadView), 1.0);

        readonly List<List<Point>> strokes = new List<List<Point>>();
        readonly Label clearLabel;

        public SignaturePadView()
        {
            var background = new Image();
            background.SetBinding(Image.SourceProperty, new Binding(nameof(BackgroundImage), source: this));
            var caption = new Label();
            caption.SetBinding(Label.TextProperty, new Binding(nameof(CaptionText), source: this));
            var prompt = new Label();
            prompt.SetBinding(Label.TextProperty, new Binding(nameof(PromptText), source: this));
            clearLabel = new Label { IsVisible = false };
            clearLabel.SetBinding(Label.TextProperty, new Binding(nameof(ClearText), source: this));
            clearLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(ClearTextColor), source: this));
            clearLabel.SetBinding(Label.FontSizeProperty, new Binding(nameof(ClearFontSize), source: this));
            var clearTap = new TapGestureRecognizer();
            clearTap.Tapped += (s, e) => { if (IsEnabled) Clear(); };
            clearLabel.GestureRecognizers.Add(clearTap);
            Content = new StackLayout { Children = { background, prompt, caption, clearLabel } };

            var padTap = new TapGestureRecognizer();
            padTap.Tapped += async (s, e) => { if (IsEnabled) await AskDeviceAsync(); };
            GestureRecognizers.Add(padTap);
        }

        public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }
        public float StrokeWidth { get => (float)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
        public ImageSource BackgroundImage { get => (ImageSource)GetValue(BackgroundImageProperty); set => SetValue(BackgroundImageProperty, value); }
        public string CaptionText { get => (string)GetValue(CaptionTextProperty); set => SetValue(CaptionTextProperty, value); }
        public string PromptText { get => (string)GetValue(PromptTextProperty); set => SetValue(PromptTextProperty, value); }
        public string ClearText { get => (string)GetValue(ClearTextProperty); set => SetValue(ClearTextProperty, value); }
        public Color ClearTextColor { get => (Color)GetValue(ClearTextColorProperty); set => SetValue(ClearTextColorProperty, value); }
        public double ClearFontSize { get => (double)GetValue(ClearFontSizeProperty); set => SetValue(ClearFontSizeProperty, value); }
        public double SignatureLineWidth { get => (double)GetValue(SignatureLineWidthProperty); set => SetValue(SignatureLineWidthProperty, value); }

        public bool IsBlank => strokes.Count == 0;

        public IEnumerable<IEnumerable<Point>> Strokes => strokes.Select(s => s.AsEnumerable());

        public void AddStroke(IEnumerable<Point> points)
        {
            var stroke = points.ToList();
            if (stroke.Count == 0)
                return;
            strokes.Add(stroke);
            clearLabel.IsVisible = true;
        }

        // "x,y x,y;x,y x,y": strokes split by ';' or new lines, points by blanks, invariant decimals.
        public void AddStrokes(string text)
        {
            foreach (var stroke in text.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                AddStroke(stroke.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(p =>
                {
                    var xy = p.Split(',');
                    if (xy.Length != 2)
                        throw new FormatException("Punkt \"" + p + "\" ist nicht x,y");
                    return new Point(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture));
                }));
        }

        public async Task<bool> AskDeviceAsync()
        {
            var answer = await DeviceHost.AskAsync("signature", "Unterschrift: Striche \"x,y x,y;x,y ...\"");
            if (answer == null)
                return false;
            AddStrokes(answer);
            return true;
        }

        public void Clear()
        {
            strokes.Clear();
            clearLabel.IsVisible = false;
        }

        // Without cropping the image has the pad's size (or, before layout, the extent of the strokes).
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            // keepAspectRatio is never read in this stub, and the image size comes only from the
            // strokes, the pen width and the pad size.
            if (IsBlank)
                return Task.FromResult<Stream>(null);
            float pen = Math.Max(1f, StrokeWidth);
            var all = strokes.SelectMany(s => s).ToList();
            float left = 0, top = 0, right, bottom;
            if (shouldCrop)
            {
                left = (float)all.Min(p => p.X) - pen;
                top = (float)all.Min(p => p.Y) - pen;
                right = (float)all.Max(p => p.X) + pen;
                bottom = (float)all.Max(p => p.Y) + pen;
            }
            else
            {
                right = Width > 0 ? (float)Width : (float)all.Max(p => p.X) + pen;
                bottom = Height > 0 ? (float)Height : (float)all.Max(p => p.Y) + pen;
            }
            int width = Math.Max(1, (int)Math.Ceiling(right - left)), height = Math.Max(1, (int)Math.Ceiling(bottom - top));

            using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            var canvas = surface.Canvas;
            canvas.Clear(ToSkia(fillColor, SKColors.Transparent));
            canvas.Translate(-left, -top);
            using var paint = new SKPaint
            {
                Color = ToSkia(strokeColor, SKColors.Black), StrokeWidth = pen, IsAntialias = true,
                Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round
            };
            foreach (var stroke in strokes)
            {
                using var path = new SKPath();
                path.MoveTo((float)stroke[0].X, (float)stroke[0].Y);
                foreach (var p in stroke.Skip(1))
                    path.LineTo((float)p.X, (float)p.Y);
                if (stroke.Count == 1)
                    path.LineTo((float)stroke[0].X, (float)stroke[0].Y);
                canvas.DrawPath(path, paint);
            }
            using var image = surface.Snapshot();
            using var data = image.Encode(format == SignatureImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 100);
            return Task.FromResult<Stream>(new MemoryStream(data.ToArray()));
        }

        static SKColor ToSkia(Color color, SKColor fallback) => color.A < 0 ? fallback :
            new SKColor((byte)Math.Round(color.R * 255), (byte)Math.Round(color.G * 255), (byte)Math.Round(color.B * 255), (byte)Math.Round(color.A * 255));
    }
}
