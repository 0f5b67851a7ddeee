using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PrisaRo.Dependencies
{
    /// <summary>
    /// Bildfunktionen der Plattform (DependencyService.Get&lt;ImageTools&gt;()); die Plattform-Klasse leitet hiervon ab
    /// </summary>
    public abstract class ImageTools
    {
        /// <summary>
        /// Breite und Höhe der Bilddatei in Pixeln
        /// </summary>
        public abstract Size GetImageSize(string fileName);

        /// <summary>
        /// Verkleinert das Bild auf höchstens maxImageSize (0 = ohne Grenze) und gibt den Pfad der neuen Datei zurück,
        /// den ursprünglichen Pfad, wenn nichts zu tun ist
        /// </summary>
        public abstract Task<string> CreateResizedImage(LocalFile localFile, Size maxImageSize, double quality = 1, string outputDirectoryPath = "");

        /// <summary>
        /// Legt das Vordergrundbild (z. B. eine Zeichnung) über das Hintergrundbild und gibt den Pfad des Ergebnisses zurück ("" bei Fehler)
        /// </summary>
        public abstract string MergeImages(string backgroundPath, Stream foregroundStream);

        /// <summary>
        /// Maximale Bildgröße (0 = ohne Grenze) und Qualität (0..1) aus den Einstellungen
        /// </summary>
        public static (double width, double height, double compressionQuality) GetResizeSettings()
        {
            // Negative limits are clamped to 0, which GetScaledSize treats as no limit.
            double breite = Math.Max(0, Tools.Obj2Dbl(Einstellung.Lesen(Einstellung.Keys.MaxBildbreite)));
            double hoehe = Math.Max(0, Tools.Obj2Dbl(Einstellung.Lesen(Einstellung.Keys.MaxBildhoehe)));
            double qualitaet = Tools.Obj2Dbl(Einstellung.Lesen(Einstellung.Keys.Bildqualitaet));
            // A quality outside 1..100 falls back to the default. The result is a fraction, e.g.
            // 80 becomes 0.8.
            if (qualitaet <= 0 || qualitaet > 100)
                qualitaet = Tools.Obj2Dbl(Einstellung.Keys.Bildqualitaet.DefaultValue);
            return (breite, hoehe, qualitaet / 100.0);
        }

        /// <summary>
        /// Größe, auf die ein Bild unter Wahrung des Seitenverhältnisses verkleinert wird, damit es in maxSize passt;
        /// vergrößert wird nie, eine Grenze von 0 gilt als unbegrenzt
        /// </summary>
        public static Size GetScaledSize(Size originalSize, Size maxSize)
        {
            // Sizes without a positive width and height are returned unchanged, so no division by
            // zero happens below.
            if (originalSize.Width <= 0 || originalSize.Height <= 0)
                return originalSize;
            // The smaller ratio wins and is capped at 1. Example: 4000x3000 into 2000x1000 gives
            // min(0.5, 0.333) = 0.333, so 1333x1000.
            double faktor = 1;
            if (maxSize.Width > 0)
                faktor = Math.Min(faktor, maxSize.Width / originalSize.Width);
            if (maxSize.Height > 0)
                faktor = Math.Min(faktor, maxSize.Height / originalSize.Height);
            if (faktor >= 1)
                return originalSize;
            // Each side is rounded and kept at 1 pixel at least, even for very narrow images.
            return new Size(Math.Max(1, Math.Round(originalSize.Width * faktor)), Math.Max(1, Math.Round(originalSize.Height * faktor)));
        }
    }
}
