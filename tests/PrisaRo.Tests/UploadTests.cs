using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using PrisaRo.Models;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Job 6: "Hochladen" on the start screen with the Uploader, and what the server makes of it.
    public class UploadTests
    {
        static T Run<T>(Func<Task<T>> work)
        {
            var task = work();
            MainLoop.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(30));
            return task.GetAwaiter().GetResult();
        }

        /// <summary>The screen line of "Hochladen": its badge (the number over the label) or, without one, the label itself.</summary>
        static string HochladenZeile(Phone phone)
        {
            var lines = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            int i = lines.IndexOf("Hochladen");
            return i > 0 ? lines[i - 1] : lines.First(l => l.EndsWith("[Hochladen]"));
        }

        static string Badge(Phone phone) => HochladenZeile(phone).EndsWith("[Hochladen]") ? "" : HochladenZeile(phone).Split('[')[1].TrimEnd(']');

        static void TapHochladen(Phone phone) => phone.Do("tap " + HochladenZeile(phone).Split(')')[0]);

        static Leistung NeueLeistung(int kd, int projekt, string text, int monteur = 0)
        {
            var leistung = new Leistung { KdLfdnr = kd, ProjektLabelId = projekt, Datum = DateTime.Today, VonZeit = new TimeSpan(8, 0, 0), BisZeit = new TimeSpan(9, 30, 0),
                Arbeitstext = text, IsFertig = 1, MonteurId = monteur, StundenartLabelId = 1 };
            using (var db = new SqliteDB())
            {
                db.Leistungen.Add(leistung);
                db.SaveChanges();
            }
            return leistung;
        }

        static XElement Row(string table, string key, int id) => Harness.Server.State.Element(table).Elements().First(e => (int)e.Attribute(key) == id);

        [Fact]
        public void Hochladen_SendsWaitingRecordsOfSeveralKinds_AndTheBadgeGoesToZero()
        {
            Harness.LoggedIn();
            // a completed order with a checked checklist row and its service
            var (auftrag, fehler) = Run(() => KDAuftr.GetFromSolrira(6));
            Assert.Equal("", fehler);
            var (liste, listenfehler) = Run(() => Checkliste.GetFromSolrira(auftrag));
            Assert.Equal("", listenfehler);
            using (var db = new SqliteDB())
            {
                var zeile = db.Checklisten.Single(c => c.KdAuftragId == 6 && c.LabelId == 8);
                zeile.OK = true;
                zeile.Bemerkung = "dicht";
                zeile.Bearbeitet = true;
                db.SaveChanges();
            }
            NeueLeistung(6, 0, "Wärmepumpe in Betrieb genommen", 3);
            auftrag.AbschlussStatus = KDAuftr.AbschlussStati.Erledigt;
            auftrag.IsHochladbar = 1;
            auftrag.SaveToDb();
            // a service on a project, a changed installation and its record card
            NeueLeistung(0, 2, "Vorwandinstallation Bad OG", 3);
            var anlage = new Anlage { LabelId = 4 };
            Assert.Equal("", Run(anlage.UpdateFromSolrira));
            anlage = Anlage.GetFromDb(4);
            anlage.Info = "Pufferspeicher 200 l";
            anlage.ModifiedInApp = 1;
            anlage.SaveToDb();
            var karte = new Models.Karteikarte(4);
            Run(karte.UpdateFromSolrira);
            var eintrag = karte.Eintraege.Single(e => e.LabelId == 5);
            eintrag.OldWert = eintrag.Wert;
            eintrag.Wert = "R290, 1,2 kg";
            eintrag.ModifiedInApp = 1;
            karte.SaveToDb();
            // and a photo of the installation
            var foto = new LocalFile(LocalFile.GetPicturesDirectoryPath(), "typenschild.png", Guid.NewGuid().ToString("N"))
                { AnlageLabelId = 4, Title = "Typenschild Wärmepumpe", Type = Enums.MediaFileType.Image, IsUploadable = true, TimeStampGuid = LocalFile.GetUniqueTimestampGuid() };
            using (var bitmap = new SkiaSharp.SKBitmap(40, 30))
            using (var png = System.IO.File.Create(foto.Path))
                bitmap.Encode(png, SkiaSharp.SKEncodedImageFormat.Png, 100);
            LocalFile.SaveListToDb(new System.Collections.Generic.List<LocalFile> { foto });

            var phone = Harness.StartPhone();
            Assert.Equal("5", Badge(phone));
            TapHochladen(phone);

            Assert.Contains("[Die Daten wurden erfolgreich hochgeladen.]", phone.Show());
            phone.Tap("Ok");
            Assert.Equal("", Badge(phone));
            var kd = Row("kds", "id", 6);
            Assert.Equal("300", (string)kd.Attribute("statusneu"));
            Assert.Equal("Wärmepumpe in Betrieb genommen", (string)kd.Attribute("erledigttext"));
            Assert.Equal("1", (string)Row("checklisten", "lfdnr", 8).Attribute("ok"));
            Assert.Equal("dicht", (string)Row("checklisten", "lfdnr", 8).Attribute("bemerkung"));
            Assert.Single(Harness.Server.State.Element("buchungen").Elements(), b => (string)b.Attribute("arbeit") == "Vorwandinstallation Bad OG" && (int)b.Attribute("prj") == 2);
            Assert.Equal("Pufferspeicher 200 l", (string)Row("anlagen", "id", 4).Attribute("info"));
            Assert.Equal("R290, 1,2 kg", Row("anlagen", "id", 4).Elements("eintrag").Single().Value);
            Assert.Single(Harness.Server.State.Element("bilder").Elements(), b => (string)b.Attribute("beschreibung") == "Typenschild Wärmepumpe" && (int)b.Attribute("anlage") == 4);
            using (var db = new SqliteDB())
            {
                Assert.Empty(db.KDAuftraege.Where(o => o.LabelId == 6));
                Assert.All(db.Leistungen.Where(l => l.LabelId == 0).ToList(), l => Assert.True(l.UploadStatus == UploadStatus.Uploaded && l.BuchungArbeitszeitLabelId > 0));
            }
        }

        [Fact]
        public void Hochladen_RefusedRecord_StaysWaitingWithTheServersMessage()
        {
            Harness.LoggedIn();
            // the project is closed: Solrira takes no more time on it
            var leistung = NeueLeistung(0, 3, "Nacharbeit Altbau");

            var phone = Harness.StartPhone();
            TapHochladen(phone);

            Assert.Contains("Auf dieses Projekt können keine Zeiten gebucht werden. (65)", phone.Show());
            phone.Tap("Ok");
            Assert.Equal("1", Badge(phone));
            using (var db = new SqliteDB())
                Assert.Equal(UploadStatus.Failed, db.Leistungen.Single(l => l.Id == leistung.Id).UploadStatus);
        }

        [Fact]
        public void Hochladen_ServerUnreachable_KeepsEverythingAndSaysSo()
        {
            Harness.LoggedIn();
            var leistung = NeueLeistung(0, 2, "Estrich geprüft");
            var phone = Harness.StartPhone();
            phone.Settle();
            // from now on nothing answers at the server's addresses
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Einstellung.Schreiben(Einstellung.Keys.AnfrageDomain, $"http://127.0.0.1:{port}/api/label.php");
            // the admin server is gone too, so the connectivity check (pointed at it) finds no network
            var admin = System.Environment.GetEnvironmentVariable("PRISARO_ADMIN_URL");
            System.Environment.SetEnvironmentVariable("PRISARO_ADMIN_URL", $"http://127.0.0.1:{port}/api/index.php");
            try { TapHochladen(phone); }
            finally { System.Environment.SetEnvironmentVariable("PRISARO_ADMIN_URL", admin); }

            Assert.Contains("Sie sind offline", phone.Show());
            phone.Tap("Ok");
            Assert.Equal("1", Badge(phone));
            using (var db = new SqliteDB())
                Assert.Equal(UploadStatus.NotTried, db.Leistungen.Single(l => l.Id == leistung.Id).UploadStatus);
        }

        [Fact]
        public void UploadableRecords_AreCountedByTheirRules()
        {
            Harness.FreshInstall();
            Harness.StartPhone();
            NeueLeistung(0, 2, "fertig");
            NeueLeistung(0, 2, "nicht fertig");
            using (var db = new SqliteDB())
            {
                db.Leistungen.Single(l => l.Arbeitstext == "nicht fertig").IsFertig = 0;
                db.SaveChanges();
            }
            NeueLeistung(0, 2, "hochgeladen");
            NeueLeistung(-1, 0, "zu einem Entwurf");
            NeueLeistung(6, 0, "zum abgeschlossenen Auftrag");
            using (var db = new SqliteDB())
            {
                db.Leistungen.Single(l => l.Arbeitstext == "hochgeladen").UploadStatus = UploadStatus.Uploaded;
                db.KDAuftraege.Add(new KDAuftr(6) { Auftrnr = "24005", IsHochladbar = 1 });
                db.KDAuftraege.Add(new KDAuftr(1) { Auftrnr = "24001" });
                db.Anlagen.Add(new Anlage { LabelId = 4, ModifiedInApp = 1 });
                db.Anlagen.Add(new Anlage { LabelId = 3 });
                db.Karteieintraege.Add(new Karteieintrag(5, 4, 1, "Kältemittel", "T", "R290", 0, 1));
                db.Karteieintraege.Add(new Karteieintrag(6, 4, 2, "Füllmenge", "T", "1,2 kg", 0, 1));
                db.Karteieintraege.Add(new Karteieintrag(4, 3, 1, "Salzverbrauch", "T", "ca. 5 kg/Monat", 0, 0));
                db.SaveChanges();
            }

            using (var uploader = new Uploader())
                // the finished service, the completed order with its service, the installation, one record card
                Assert.Equal((4, true), uploader.GetNumberUploadableObjects());
        }
    }
}
