/*
 * Drives a page that either captures a signature or lets the user draw over a supplied picture,
 * and hands the result to listeners through events. Callers configure it and request saving
 * through Update with an UnterschriftParameters object; a non-empty Hintergrundbild switches the
 * model into picture mode, and the mode decides what a later Save produces. In signature mode the
 * pad is exported as a PNG on white and raised as bytes with UnterschriftFertig; in picture mode
 * BildErstellen exports only the strokes, merges them with the picture through a platform
 * ImageTools service and raises BemalenFertig with the file path. The pad view must be assigned to
 * signaturePadView before any Save request.
 */
using SkiaSharp;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using PrisaRo.Modules.ModuleTemplate;
using SignaturePad.Forms;
using System.IO;
using PrisaRo.Enums;

namespace PrisaRo.Modules.Unterschrift
{
    public class UnterschriftModel : BaseModel
    {
        /// <summary>
        /// Holds the last non-empty Kontext from Update and is passed back unchanged in
        /// UnterschriftFertig, so listeners can tell which request the signature answers.
        /// </summary>
        public string _kontext;
        private string _hintergrundbild = "";

        public int PopCount { get; set; }

        /// <summary>
        /// Added so modes should be auto applied if background supplied
        /// </summary>
        public Modi Modus { get; protected set; }

        public ImageSource Hintergrund { get; set; }

        public bool Editierbar { get; set; }

        /// <summary>
        /// Pen colour used for every export; blue for signatures, switched to red once a background
        /// picture is supplied.
        /// </summary>
        public Color Stiftfarbe { get; set; }

        public enum Modi
        {
            Unterschrift = 0,
            Bild = 1,
        }

        public event EventHandler<UnterschriftEventArgs> UnterschriftFertig;
        public class UnterschriftEventArgs : System.EventArgs
        {
            public byte[] Unterschrift;
            public string Kontext;
        }

        public UnterschriftModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Unterschrift";
            Editierbar = true;
            Modus = Modi.Unterschrift;
            Stiftfarbe = Color.Blue;
            PopCount = 1;
        }

        public event EventHandler<BemalenEventArgs> BemalenFertig;
        public class BemalenEventArgs : System.EventArgs
        {
            public string Bildpfad;

        }

        public SignaturePadView signaturePadView { get; set; }

        /// <summary>
        /// Empty PageTitle or Kontext and a null Hintergrundbild or Unterschrift leave current
        /// values unchanged, but Editierbar is copied on each Update, so leaving it out re-enables
        /// editing.
        /// </summary>
        public class UnterschriftParameters : UpdateParameters
        {
            public byte[] Unterschrift = null;
            public bool Save = false;
            public string Hintergrundbild = null;
            public string PageTitle = "";
            public string Kontext = "";
            public bool Editierbar = true;
        }

        /// <summary>
        /// Applies the parameters in a fixed order and, when Save is set, exports the pad; returns
        /// an empty string on success or the user-facing error message from BildErstellen.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            UnterschriftParameters upData = (UnterschriftParameters)updateParameters;
            string message;

            if (!string.IsNullOrEmpty(upData.PageTitle))
            {
                PageTitle = upData.PageTitle;
            }

            // A Kontext resets PageTitle to Unterschrift after the PageTitle step, so a title
            // passed together with a Kontext is discarded; only the two known values set a
            // SubPageTitle.
            if (!string.IsNullOrEmpty(upData.Kontext))
            {
                _kontext = upData.Kontext;
                PageTitle = "Unterschrift";
                if (_kontext == "Mitarbeiter")
                {
                    SubPageTitle = "Mitarbeiter";
                }
                else if (_kontext == "Kunde")
                {
                    SubPageTitle = "Kunde";
                }
            }

            Editierbar = upData.Editierbar;

            // Showing an existing signature forces read-only mode, overriding the Editierbar value
            // applied just before.
            if (upData.Unterschrift != null && upData.Unterschrift.Length > 0)
            {
                Editierbar = false;
                Stream ms = new MemoryStream(upData.Unterschrift);
                Hintergrund = ImageSource.FromStream(() => { return ms; });
                NotifyPropertyChanged("Hintergrund");
            }

            // Checked after the signature bytes, so when both are given the picture becomes the
            // displayed background; nothing in this class sets Modus back to Unterschrift.
            if (!string.IsNullOrEmpty(upData.Hintergrundbild))
            {
                Modus = Modi.Bild;
                Stiftfarbe = Color.Red;
                _hintergrundbild = upData.Hintergrundbild;
                Hintergrund = ImageSource.FromFile(_hintergrundbild);
                NotifyPropertyChanged("Hintergrund");
            }

            if (upData.Save)
            {
                switch (Modus)
                {
                    case Modi.Unterschrift:
                        // A blank pad raises no event, and Update still returns an empty string.
                        if (!signaturePadView.IsBlank)
                        {
                            Stream img = await signaturePadView.GetImageStreamAsync(SignatureImageFormat.Png, Stiftfarbe, Color.White, false, true);

                            var memoryStream = new MemoryStream();
                            img.CopyTo(memoryStream);
                            var bytes = memoryStream.ToArray();

                            UnterschriftFertig?.Invoke(this, new UnterschriftEventArgs { Unterschrift = bytes, Kontext = _kontext });

                        }
                        break;
                    // Only a failure in BildErstellen ends Update early, which skips the
                    // Stiftfarbe and Editierbar notifications below.
                    case Modi.Bild:
                        if (!signaturePadView.IsBlank)
                        {
                            message = await BildErstellen();
                            if (message != "")
                            {
                                return message;
                            }
                        }
                        break;
                }
            }


            NotifyPropertyChanged("Stiftfarbe");
            NotifyPropertyChanged("Editierbar");
            return "";
        }

        /// <summary>
        /// An empty path from the merge service becomes the returned error text and no event is
        /// raised; otherwise BemalenFertig carries the merged file's path.
        /// </summary>
        public async Task<string> BildErstellen()
        {
          

            // Generiere das Bild mit Transparenter Hintergrundfarbe, damit später das Bild über das andere gelegt werden kann
            Stream img = await signaturePadView.GetImageStreamAsync(SignatureImageFormat.Png, Stiftfarbe, Color.Transparent, false, true);


            string bildpfad =  DependencyService.Get<Dependencies.ImageTools>().MergeImages(_hintergrundbild, img);
            if (bildpfad == "")
            {
                return "Das Bild konnte nicht erstellt werden. Möglicherweise gab es ein Problem beim Zeichnen oder das Bildformat wird nicht unterstützt.";
            }


            BemalenFertig?.Invoke(this, new BemalenEventArgs { Bildpfad = bildpfad });

            return "";
        }



        /// <summary>
        /// Stretches the drawing over the background picture after cropping it to the background's
        /// aspect ratio, saves the result as a JPEG at quality 60 and returns its path, or an empty
        /// string if either image cannot be decoded.
        /// </summary>
        private string MergeImages(string backgroundPath, Stream foregroundStream)
        {
            var foregroundImage = SKBitmap.Decode(foregroundStream);

            if (foregroundImage == null)
            {
                /// Signatur wurde ggf. nicht korrekt erstellt
                return "";
            }

            var backgroundImage = SKBitmap.Decode(backgroundPath);

            if (backgroundImage == null)
            {
                foregroundImage.Dispose();
                // Aufruf nicht korrekt erfolgt.
                return "";
            }

            var ratioForeground = (double)foregroundImage.Width / (double)foregroundImage.Height;
            var ratioBackground = (double)backgroundImage.Width / (double)backgroundImage.Height;

            var finalImage = new SKBitmap(backgroundImage.Width, backgroundImage.Height);
            using (var canvas = new SKCanvas(finalImage))
            {
                canvas.Clear();
                canvas.DrawBitmap(backgroundImage, 0, 0);

                double diff;

                // Background wider than the drawing: rows are cut evenly from top and bottom.
                // Example: drawing 1000x1000, background 2000x1000 gives diff = (1000 - 1000 / 2)
                // / 2 = 250, so rows 250 to 750 are stretched to 2000x1000.
                if (ratioBackground > ratioForeground)
                {
                    // die Vergrößerung der x-Achse im background ist größer als die Vergrößerung der y-Achse im foreground
                    diff = (foregroundImage.Height - foregroundImage.Width / ratioBackground) / 2;
                    canvas.DrawBitmap(foregroundImage, new SKRect(0, (int)diff, foregroundImage.Width, (int)(foregroundImage.Height - diff)), new SKRect(0, 0, backgroundImage.Width, backgroundImage.Height));
                }
                else
                {
                    // die Vergrößerung der x-Achse im foreground ist größer als die Vergrößerung der y-Achse im background
                    diff = (foregroundImage.Width - foregroundImage.Height * ratioBackground) / 2;
                    // Otherwise columns are cut evenly from left and right. Example: drawing
                    // 1000x500, background 1000x1000 gives diff = (1000 - 500 * 1) / 2 = 250, so
                    // columns 250 to 750 fill the 1000x1000 target.
                    canvas.DrawBitmap(foregroundImage, new SKRect((int)diff, 0, (int)(foregroundImage.Width - diff), foregroundImage.Height), new SKRect(0, 0, backgroundImage.Width, backgroundImage.Height));
                }
            }
           
            var finalPath = FileHelper.GetOutputPath(MediaFileType.Image, string.Empty, string.Empty);

            using (var image = SKImage.FromBitmap(finalImage))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 60))
            using (var stream = File.OpenWrite(finalPath))
                data.SaveTo(stream);


            // The bitmaps are released only after the JPEG is written, because the encoded image
            // is built from finalImage.
            backgroundImage.Dispose();
            foregroundImage.Dispose();
            finalImage.Dispose();

            return finalPath;
        }
    }
}
