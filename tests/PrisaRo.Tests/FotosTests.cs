/*
 * Drives the photo features of an order on the simulated phone, then checks the backend's picture
 * table and its stored image files. AuftragOeffnen sets the Foto package, opens order 24001, and
 * retries while the app says the order is still updating. The version that Version stores decides
 * whether photos open in the gallery or on the legacy page. Foto writes the single-colour JPEG a
 * camera answer points to, and Groesse and Punkt decode saved images to check scaling and drawn
 * pixels. Version overwrites the stored server version, so the test that lowers it restores the
 * live server's values in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using PrisaRo.Models;
using SkiaSharp;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Job 34: photos of an object in the gallery (servers from 5.99 of 08.02.2023) or on the legacy page; the order's photos are
    // reached past the package check, which the test sets itself (Foto package: the order view shows its photo button).
    public class FotosTests
    {
        // a person waits for what they want to tap; the app refuses a second push within half a second
        static void Tippe(Phone phone, string label)
        {
            // Waits until the label is on screen, pauses past the push guard, then taps; this
            // Tippe hides the one in Harness and does not wait for a loading overlay.
            Warten(phone, () => phone.Show().Contains("[" + label + "]"));
            Thread.Sleep(550);
            phone.Settle();
            phone.Tap(label);
        }

        // what the camera hands over: a photo in one colour
        static string Foto(int breite, int hoehe)
        {
            // A new GUID per file keeps photos apart, and the blue fill means any red pixel found
            // later must come from drawing.
            var pfad = Path.Combine(Harness.Root, "kamera-" + Guid.NewGuid().ToString("N") + ".jpg");
            using (var bild = new SKBitmap(breite, hoehe))
            {
                bild.Erase(new SKColor(40, 60, 200));
                // Encodes the bitmap as JPEG at quality 90 and writes it to the path the camera
                // answer will name.
                using (var daten = SKImage.FromBitmap(bild).Encode(SKEncodedImageFormat.Jpeg, 90))
                using (var datei = File.Create(pfad))
                    daten.SaveTo(datei);
            }
            return pfad;
        }

        // order 24001 opened (once the list has updated it), its photos shown
        static void AuftragOeffnen(Phone phone)
        {
            Tippe(phone, "Kundendienst");
            Feature.Paket = Feature.Pakete.Foto;
            do
            {
                // If the app refuses because the order is updating, the popup is dismissed, the
                // list is awaited until the order shows and is no longer updating, and the tap is
                // repeated.
                if (phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist.")) phone.Tap("Ok");
                Warten(phone, () => !phone.Show().Contains("Aktualisiere Auftrag") && phone.Show().Contains("[24001]"));
                Tippe(phone, "24001");
            } while (phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist."));
            // Opening the order shows the StempeluhrPopup first; after it is closed, "!" opens the
            // photos.
            Warten(phone, () => phone.Show().Contains("== StempeluhrPopup =="));
            Tippe(phone, "Schließen");
            Tippe(phone, "!");
        }

        static Phone FotosDesAuftrags()
        {
            var phone = Harness.LoggedIn();
            AuftragOeffnen(phone);
            return phone;
        }

        static XElement[] Bilder() => Harness.Server.State.Element("bilder").Elements().ToArray();

        /// <summary>
        /// The one local file of order label 1 not yet uploaded; Single fails if there are none or
        /// several.
        /// </summary>
        static LocalFile LokalesFoto()
        {
            using (var db = new SqliteDB())
                return db.LocalFiles.Single(f => f.KdAuftragLabelId == 1 && f.UploadStatus != FileUploadStatus.Done);
        }

        /// <summary>
        /// Builds a server answer in XML and passes its two nodes to the reader, so the app stores
        /// that version and date as if the server had sent them.
        /// </summary>
        static void Version(string version, string datum)
        {
            var antwort = new XmlDocument();
            antwort.LoadXml($"<content><solriraversion>{version}</solriraversion><solriradatum>{datum}</solriradatum></content>");
            LabelVersion.ReadLabelVersionInformationFromXmlResponse(antwort.SelectSingleNode("content/solriraversion"), antwort.SelectSingleNode("content/solriradatum"));
        }

        /// <summary>
        /// The pixel, like the size in Groesse, is read before the decoded bitmap is disposed.
        /// </summary>
        static SKColor Punkt(string pfad, int x, int y)
        {
            using (var bitmap = SKBitmap.Decode(pfad))
                return bitmap.GetPixel(x, y);
        }

        static (int, int) Groesse(string pfad)
        {
            using (var bitmap = SKBitmap.Decode(pfad))
                return (bitmap.Width, bitmap.Height);
        }

        [Fact]
        public void Job34_FotoZumAuftrag_Aufnehmen_Bemalen_UndHochladen()
        {
            var phone = FotosDesAuftrags();
            Assert.Contains("== CombinedGalleryPage ==", phone.Show());
            // Max width 800: a 3000x2000 photo becomes 800 wide and 2000 * 800 / 3000 = 533.3
            // high, stored as 533.
            Einstellung.Schreiben(Einstellung.Keys.MaxBildbreite, "800");
            int vorher = Bilder().Length;

            phone.WillAnswer(Foto(3000, 2000));
            Tippe(phone, "Kamera");
            Assert.Contains("[1]", phone.Show());
            Assert.Equal((800, 533), Groesse(LokalesFoto().Path));

            // one red stroke across the middle of the drawing pad
            Tippe(phone, "Frame");
            Assert.Contains("== FotosPage ==", phone.Show());
            Tippe(phone, "Bearbeiten");
            // The drawing answer is one line from the left edge to the right edge at half the
            // pad's height, in scaled screen units.
            var pad = Xamarin.Forms.Device.Info.ScaledScreenSize;
            phone.WillAnswer($"0,{pad.Height / 2} {pad.Width},{pad.Height / 2}");
            Tippe(phone, "unterschrift");
            Tippe(phone, "Fertig");
            Assert.Contains("== FotosPage ==", phone.Show());
            phone.Back();
            // Tapping "1" uploads the local photo: one more server picture, and the "[1]" badge
            // goes away.
            Tippe(phone, "1");

            Assert.Equal(vorher + 1, Bilder().Length);
            var bild = Bilder().Last();
            // The picture must belong to order 1, with no project or task, and to employee 1, the
            // logged-in identnr.
            Assert.Equal(("1", "0", "0", "1"), ((string)bild.Attribute("kda"), (string)bild.Attribute("prj"), (string)bild.Attribute("aufgabe"), (string)bild.Attribute("persnr")));
            var datei = Path.Combine(Harness.Server.DataDir, "files", (string)bild.Attribute("datei"));
            Assert.Equal((800, 533), Groesse(datei));
            // Pixel (400,266) lies on the middle line of the 800x533 image and must be red;
            // (20,20) lies away from the stroke and must stay blue.
            var mitte = Punkt(datei, 400, 266);
            var ecke = Punkt(datei, 20, 20);
            Assert.True(mitte.Red > 150 && mitte.Blue < 100, "gezeichnet: " + mitte);
            Assert.True(ecke.Blue > 150 && ecke.Red < 100, "Foto: " + ecke);
            Assert.DoesNotContain("[1]", phone.Show());
        }

        [Fact]
        public void Job34_AeltererServer_ZeigtDieFotosAufDerLegacySeite()
        {
            var phone = Harness.LoggedIn();
            // the answer of a server older than 5.99 of 08.02.2023, stored the way the app stores the server's answer
            Version("5.98", "01.06.2022 00:00");
            try
            {
                // With the older version stored, the photos open on the legacy page listing the
                // one server photo; tapping its caption shows the long-text overlay.
                AuftragOeffnen(phone);
                Assert.Contains("== FotosLegacyPage ==", phone.Show());
                Assert.Contains("[Solrira-Fotos (1/1)]", phone.Show());
                Tippe(phone, "Typenschild des Kessels");
                Assert.Contains("== LongtextOverlay ==", phone.Show());
                Assert.Contains("[Schließen]", phone.Show());
            }
            finally { Version(LabelServer.Server.SolriraVersion, LabelServer.Server.SolriraDatum); }
        }

        [Fact]
        public void Bildgroesse_FolgtDenEinstellungen()
        {
            // Only a started app is needed, without login; each Skaliert call stores both limits
            // and scales a 4000x3000 original.
            Harness.FreshInstall();
            Harness.StartPhone();
            var original = new Xamarin.Forms.Size(4000, 3000);
            (double, double) Skaliert(string breite, string hoehe)
            {
                Einstellung.Schreiben(Einstellung.Keys.MaxBildbreite, breite);
                Einstellung.Schreiben(Einstellung.Keys.MaxBildhoehe, hoehe);
                var (b, h, _) = Dependencies.ImageTools.GetResizeSettings();
                var groesse = Dependencies.ImageTools.GetScaledSize(original, new Xamarin.Forms.Size(b, h));
                return (groesse.Width, groesse.Height);
            }

            // Empty or zero limits change nothing; width 1000 gives 1000x750; height 600 gives
            // 800x600; with both set the tighter one wins; limits above the original or negative
            // leave it unchanged.
            Assert.Equal((4000.0, 3000.0), Skaliert("", ""));
            Assert.Equal((1000.0, 750.0), Skaliert("1000", "0"));
            Assert.Equal((800.0, 600.0), Skaliert("0", "600"));
            Assert.Equal((800.0, 600.0), Skaliert("1000", "600"));
            Assert.Equal((4000.0, 3000.0), Skaliert("5000", "5000"));
            Assert.Equal((4000.0, 3000.0), Skaliert("-100", "-1"));

            // Quality 85 becomes 0.85, while 150 is out of range and falls back to 0.6.
            Einstellung.Schreiben(Einstellung.Keys.Bildqualitaet, "85");
            Assert.Equal(0.85, Dependencies.ImageTools.GetResizeSettings().compressionQuality);
            Einstellung.Schreiben(Einstellung.Keys.Bildqualitaet, "150");
            Assert.Equal(0.6, Dependencies.ImageTools.GetResizeSettings().compressionQuality);
        }

        [Fact]
        public void Hochladen_VerknuepftDasFotoMitSeinemObjekt()
        {
            var phone = Harness.LoggedIn();
            int vorher = Bilder().Length;
            // One gallery context per object kind: customer order label 5, project label 2 and
            // task 2.
            var objekte = new Modules.CombinedGallery.Settings.GallerySettings[]
            {
                new Modules.CombinedGallery.Settings.CustomerOrderGallerySettings(new KDAuftr { LabelId = 5 }),
                new Modules.CombinedGallery.Settings.ProjectGallerySettings(new Projekt { LabelId = 2, Projektnr = "P-24021" }),
                new Modules.CombinedGallery.Settings.TaskGallerySettings(2, true),
            };
            var fotos = objekte.Select(einstellungen =>
            {
                // Each photo is an outstanding local image whose Guid is its file name;
                // SetLocalImageContext links it to its object before it is saved.
                var foto = new LocalFile(Foto(40, 30)) { Type = Enums.MediaFileType.Image, UploadStatus = FileUploadStatus.Outstanding, TimeStampGuid = LocalFile.GetUniqueTimestampGuid() };
                foto.Guid = foto.Filename;
                einstellungen.SetLocalImageContext(foto);
                foto.SaveToDb();
                return foto;
            }).ToList();

            // The loop is pumped until the upload task completes, for up to 30 seconds.
            var task = new ImageFilesUploader(fotos, null).Upload();
            Xamarin.Forms.Internals.MainLoop.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(30));

            // The result must be empty, and the new rows must name each object alone, in the order
            // the photos were passed.
            Assert.Empty(task.Result);
            var neu = Bilder().Skip(vorher).Select(b => ((string)b.Attribute("kda"), (string)b.Attribute("prj"), (string)b.Attribute("aufgabe"))).ToList();
            Assert.Equal(new[] { ("5", "0", "0"), ("0", "2", "0"), ("0", "0", "2") }, neu);
        }
    }
}
