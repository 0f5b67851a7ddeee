/*
 * Drives the app's document screens on a simulated phone against the test backend, then checks the
 * screen text, the backend's XML state and its stored files. Each test starts from a fresh login,
 * either through Harness.LoggedIn or through BeckerDokumente. It then moves between pages only
 * with the Tippe and Suche helpers, which pace taps past the half-second push guard and wait for
 * loading overlays to clear. Geoeffnet reads the phone's last report to find the local file the
 * app handed to a viewer, and ServerDokument with ServerDatei look up what an upload left on the
 * server. One backend serves the whole run, so tests that bend its settings restore them in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.Viewers.MSGViewer;
using Xamarin.Forms.Internals;
using Xunit;
using PrisaRo.Models;

namespace PrisaRo.Tests
{
    // Documents (jobs 31-33): list and open, send an edited one back, create and upload a local one.
    public class DokumenteTests : IDisposable
    {
        /// <summary>
        /// Runs after each test: it waits past the push guard, then drains the main loop so work
        /// queued by this test has run before the next test starts.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        // a person takes a moment between taps (ModulePage.PushAsync ignores a second push within half a second)
        static void Tippe(Phone phone, string label)
        {
            // The 600 ms sleep is just over the 500 ms push guard, so a tap right after a
            // navigation is not dropped; Settle lets the app process pending work before the label
            // is looked up.
            System.Threading.Thread.Sleep(600);
            phone.Settle();
            phone.Tap(label);
            // downloads and uploads show their overlay until the server's answer is in
            MainLoop.RunUntil(() => !phone.Show().Contains("== LoadingOverlay =="), TimeSpan.FromSeconds(30));
        }

        // the page's search entry, empty or holding the last search
        static void Suche(Phone phone, string wort)
        {
            // The screen dump prefixes each element with its number and a parenthesis, so a line
            // such as "7) entry: Heizung" yields n = "7".
            var zeile = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") entry: "));
            string n = zeile.Substring(0, zeile.IndexOf(')'));
            // Enter is pressed on the entry whose line now ends with the typed word; Number fails
            // the test if no such line is on screen.
            phone.Do("type " + n + " " + wort);
            phone.Do("enter " + phone.Number("entry: " + wort));
        }

        /// <summary>
        /// Logs in fresh, searches the addresses, opens the seeded customer and taps its documents,
        /// so every test using it starts on the same document list.
        /// </summary>
        static Phone BeckerDokumente()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Adressen");
            Suche(phone, "Becker");
            Tippe(phone, "BECKER");
            Tippe(phone, "Dokumente");
            return phone;
        }

        // "opened openfile: /path" or "opened activity: android.intent.action.VIEW /path mime"
        static string Geoeffnet(Phone phone)
        {
            // Only the last report is read, so this must be called right after the tap that opened
            // the file.
            string r = phone.Reports.Last();
            if (r.StartsWith("openfile: ")) return r.Substring("openfile: ".Length);
            // Any report that is neither an openfile nor a VIEW activity fails here instead of
            // yielding a wrong path.
            Assert.StartsWith("activity: android.intent.action.VIEW /", r);
            r = r.Substring("activity: android.intent.action.VIEW ".Length);
            // Cuts off the trailing mime type at the last space: "activity:
            // android.intent.action.VIEW /a/b c.pdf application/pdf" gives "/a/b c.pdf", so spaces
            // inside the path survive.
            return r.Substring(0, r.LastIndexOf(' '));
        }

        /// <summary>
        /// Last with a predicate picks the newest matching entry, so a fresh upload wins over older
        /// rows with the same name; it throws if nothing matches.
        /// </summary>
        static XElement ServerDokument(Func<XElement, bool> wo) => Harness.Server.State.Element("dokumente").Elements().Last(wo);

        /// <summary>
        /// Reads the bytes the server stored under the file name in the document's datei attribute.
        /// </summary>
        static byte[] ServerDatei(XElement dok) => File.ReadAllBytes(Path.Combine(Harness.Root, "server", "files", (string)dok.Attribute("datei")));

        [Fact]
        public void Dokumente_DerAdresse_NachObjektOderAnschreibeadresse_SucheUndPdfAnsehen()
        {
            var phone = BeckerDokumente();

            // By default the list holds only the object address's documents: two, an offer and an
            // e-mail, without the maintenance document.
            var screen = phone.Show();
            Assert.Contains("[Angebot]", screen);
            Assert.Contains("[E-Mail]", screen);
            Assert.Contains("(2)", screen);
            Assert.DoesNotContain("Wartung Ferienwohnung", screen);

            // Switching to the letter address widens the list to three and brings in the
            // maintenance document.
            Tippe(phone, "Anschreibenadresse");
            Assert.Contains("Wartung Ferienwohnung", phone.Show());
            Assert.Contains("(3)", phone.Show());

            // A search with no hits shows a count of zero and an empty list.
            Suche(phone, "Kaminofen");
            Assert.Contains("(0)", phone.Show());
            Assert.DoesNotContain("[Angebot]", phone.Show());

            // a search the server answers with an error leaves the list searchable
            string kdnr = Harness.Server.Kdnr;
            // With kdnr set to "0" the server rejects the search, and the error text is checked
            // below. The finally restores the real number even if Suche throws, since later tests
            // share this server.
            Harness.Server.State.SetAttributeValue("kdnr", "0");
            try { Suche(phone, "Heizung"); }
            finally { Harness.Server.State.SetAttributeValue("kdnr", kdnr); }
            Assert.Contains("Die Kundennummer ist unbekannt.", phone.Show());

            // Narrowing the search to the offer hides the e-mail; the view icon then downloads the
            // PDF, and Geoeffnet gives its local path.
            Suche(phone, "Heizkörpertausch");
            Assert.Contains("[Angebot]", phone.Show());
            Assert.DoesNotContain("[E-Mail]", phone.Show());
            Tippe(phone, "anzeigen.png");
            // Latin1 maps every byte to one char, so the raw PDF can be searched for its header
            // and content strings.
            var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Geoeffnet(phone)));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("Angebot AN-24-1451", pdf);
            Assert.Contains("Summe netto: 417,60 EUR", pdf);

            // Tapping the offer's label, not its icon, opens the details page, whose positions tab
            // and filter are checked next.
            Tippe(phone, "Angebot");
            Assert.Contains("== DokumentDetailsPage ==", phone.Show());
            Assert.Contains("AN-24-1451", phone.Show());
            Tippe(phone, "Positionen");
            Assert.Contains("Thermostatventil", phone.Show());
            // Filtering by "heizk" keeps the row with article HK-22-600 and drops the valve row.
            phone.TypeInto("Filtern", "heizk");
            Assert.Contains("HK-22-600", phone.Show());
            Assert.DoesNotContain("Thermostatventil", phone.Show());
        }

        [Fact]
        public void EMail_ZeigtKopfdatenTextUndAnhang_DerAnhangOeffnetSich()
        {
            var phone = BeckerDokumente();
            // Tapping the e-mail's view icon opens it in the app's own MSG viewer, not through a
            // report to the phone.
            Suche(phone, "Rückfrage");

            Tippe(phone, "anzeigen.png");
            // the first e-mail the server writes takes a moment
            MainLoop.RunUntil(() => phone.Show().Contains("== MSGViewerPage =="), TimeSpan.FromSeconds(30));

            // Checks the sender, recipient and copy addresses, the subject, one body line and the
            // attachment count.
            var screen = phone.Show();
            Assert.Contains("== MSGViewerPage ==", screen);
            Assert.Contains("anna.becker@example.org", screen);
            Assert.Contains("buero@prisaro.example", screen);
            Assert.Contains("max.monteur@prisaro.example", screen);
            Assert.Contains("Rückfrage zum Angebot AN-24-1451", screen);
            Assert.Contains("passen die Heizkörper auch in die Nische im Bad?", screen);
            Assert.Contains("Anhänge (1 Stück)", screen);
            // Tapping the attachment name hands it to the phone as a file, whose text must match
            // the seeded content exactly.
            Tippe(phone, "Skizze Bad.txt");
            Assert.Equal("Nische Bad: Breite 1050 mm, Höhe 650 mm", File.ReadAllText(Geoeffnet(phone)));
        }

        [Fact]
        public void EmlDatei_LiestKopfdatenUndAnhaenge()
        {
            // Only a logged-in app is needed; the viewer model is built straight from a file on
            // disk, without the UI.
            Harness.LoggedIn();
            string eml = Path.Combine(Harness.AppData, "Anfrage.eml");
            // A minimal multipart message with CRLF line ends: one HTML part and one text/plain
            // attachment, split by boundary b1 and closed by "--b1--".
            File.WriteAllText(eml, "From: Anna Becker <anna.becker@example.org>\r\nTo: buero@prisaro.example\r\nCc: max.monteur@prisaro.example\r\n"
                + "Subject: Termin Wartung\r\nDate: Tue, 08 Dec 2026 09:30:00 +0100\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n"
                + "--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Passt Montag?</p>\r\n"
                + "--b1\r\nContent-Type: text/plain; name=\"Plan.txt\"\r\nContent-Disposition: attachment; filename=\"Plan.txt\"\r\n\r\nMontag 8 Uhr\r\n--b1--\r\n");

            // The properties are read right after construction, without running the main loop.
            var mail = new MSGViewerViewModel("Dokumente", new LocalFile(eml));

            Assert.Contains("anna.becker@example.org", mail.Sender);
            Assert.Contains("buero@prisaro.example", mail.Empfaenger);
            Assert.Contains("max.monteur@prisaro.example", mail.Kopie);
            Assert.Equal("Termin Wartung", mail.EmailSubject);
            Assert.Contains("Passt Montag?", mail.HtmlEmailBody.Html);
            Assert.Equal("Plan.txt", mail.Attachments.Single().FileName);
            // Trim allows for line ends left around the attachment body.
            Assert.Equal("Montag 8 Uhr", Encoding.UTF8.GetString(mail.Attachments.Single().Data).Trim());
        }

        [Fact]
        public void Download_InVielenBloecken_ErgibtDieselbeDatei_InEinerNeuenDatei()
        {
            var phone = BeckerDokumente();
            Suche(phone, "Heizkörpertausch");
            Tippe(phone, "anzeigen.png");
            // The first download runs at the server's normal block size.
            string erste = Geoeffnet(phone);

            // With 64-byte blocks the same file arrives in many requests. The finally sets the
            // block size back to 100000, so later tests get files in one block.
            Harness.Server.DownloadBlockSize = 64;
            try { Tippe(phone, "anzeigen.png"); }
            finally { Harness.Server.DownloadBlockSize = 100000; }

            string zweite = Geoeffnet(phone);
            // The second download must land at a new path, not over the first one.
            Assert.NotEqual(erste, zweite);
            // More than 640 bytes means at least eleven 64-byte blocks were joined, so the byte
            // comparison tests reassembly.
            Assert.True(new FileInfo(zweite).Length > 64 * 10);
            Assert.Equal(File.ReadAllBytes(erste), File.ReadAllBytes(zweite));
        }

        [Fact]
        public void BearbeitetesDokument_WirdNachDerVorschauHochgeladen()
        {
            var phone = BeckerDokumente();
            Suche(phone, "Heizkörpertausch");
            Tippe(phone, "anzeigen.png");
            string datei = Geoeffnet(phone);

            // Leaving and resuming without touching the file must not offer an upload.
            phone.Home();
            phone.Resume();
            Assert.DoesNotContain("Datei an Solrira übertragen?", phone.Show());

            // Each view downloads to a new path, so datei is read again before the file is
            // changed.
            Tippe(phone, "anzeigen.png");
            datei = Geoeffnet(phone);
            // Appending a PDF comment line changes the bytes; after the resume the app asks
            // whether to upload.
            File.AppendAllText(datei, "% Notiz: Heizkörper passen in die Nische\n", Encoding.Latin1);
            phone.Home();
            phone.Resume();
            Assert.Contains("Datei an Solrira übertragen?", phone.Show());
            Tippe(phone, "Hochladen");

            Assert.Contains("Die Datei wurde erfolgreich an Solrira übertragen.", phone.Show());
            // The server entry is found by its original name, which equals the local file name;
            // its bytes must equal the edited file.
            var dok = ServerDokument(d => (string)d.Attribute("orgname") == Path.GetFileName(datei));
            Assert.Equal(File.ReadAllBytes(datei), ServerDatei(dok));
            Assert.Equal("pdf", (string)dok.Attribute("dateityp"));
        }

        [Fact]
        public void BearbeitetesDokument_BleibtAufDemGeraet_WennDasHochladenScheitert()
        {
            var phone = BeckerDokumente();
            Suche(phone, "Heizkörpertausch");
            Tippe(phone, "anzeigen.png");
            string datei = Geoeffnet(phone);
            File.AppendAllText(datei, "% Notiz\n", Encoding.Latin1);
            phone.Home();
            phone.Resume();
            // the session ran out meanwhile
            Einstellung.Schreiben(Einstellung.Keys.Authkey, "abgelaufen");

            // The stored auth key is invalid, so the upload fails and the app reports that the
            // file was kept on the device.
            Tippe(phone, "Hochladen");

            Assert.Contains("wurde daher auf dem Gerät gespeichert", phone.Show());
            // No server document carries the file's name, and the local database still lists the
            // file under its path.
            Assert.DoesNotContain(Harness.Server.State.Element("dokumente").Elements(), d => (string)d.Attribute("orgname") == Path.GetFileName(datei));
            using (var db = new SqliteDB())
                Assert.Contains(db.LocalFiles.ToList(), f => f.Path == datei);
        }

        [Fact]
        public void LokalesDateidokument_ZurAufgabe_WirdHochgeladen()
        {
            var phone = Harness.LoggedIn();
            // Applies the task list's filter choices, then opens the seeded task.
            Tippe(phone, "Aufgaben");
            Tippe(phone, "Bis Termin inkl. ohne Fälligkeit");
            Tippe(phone, "Keine");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "MUELLER");
            // The documents button sits on the line just above the "Dokumente" text, so its number
            // is read from that line and tapped with Tippe's pause but without the overlay wait.
            var zeilen = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            string knopf = zeilen[zeilen.IndexOf("Dokumente") - 1];
            System.Threading.Thread.Sleep(600);
            phone.Settle();
            phone.Do("tap " + knopf.Substring(0, knopf.IndexOf(')')));
            // Adds a document of type "Sonst. Dokument (Datei)" through the type picker.
            Tippe(phone, "plus.png");
            Tippe(phone, "Angebot");
            Tippe(phone, "Sonst. Dokument (Datei)");
            Tippe(phone, "Übernehmen");

            // the picker closed without a file: nothing is attached
            phone.WillAnswer("");
            // An empty picker answer leaves the StackLayout placeholder in place.
            Tippe(phone, "StackLayout");
            Assert.Contains("[StackLayout]", phone.Show());

            // Answering with a real file replaces the placeholder with the file's name.
            string aufmass = Path.Combine(Harness.Root, "Aufmass Bad.txt");
            File.WriteAllText(aufmass, "Aufmaß Bad Becker: Nische 1050 x 650 mm");
            phone.WillAnswer(aufmass);
            Tippe(phone, "StackLayout");
            Assert.Contains("[Aufmass Bad.txt]", phone.Show());
            // The new document is listed as local with type txt until the cloud button uploads it.
            Tippe(phone, "Dokumente");
            Assert.Contains("Lokale Dokumente", phone.Show());
            Assert.Contains("[txt]", phone.Show());

            Tippe(phone, "cloud.png");

            Assert.Contains("Die Dokumente wurden erfolgreich hochgeladen.", phone.Show());
            // The upload must be linked to task 1 and hold the same bytes, and no document with
            // Quelle 1 may be left in the database.
            var dok = ServerDokument(d => (string)d.Attribute("orgname") == "Aufmass Bad.txt");
            Assert.Equal("1", (string)dok.Attribute("aufgabe"));
            Assert.Equal(File.ReadAllBytes(aufmass), ServerDatei(dok));
            using (var db = new SqliteDB())
                Assert.Empty(db.MatDokumente.Where(d => d.Quelle == 1).ToList());
        }

        [Fact]
        public void Sammler_FiltertDieLokalenDokumenteJeObjekt()
        {
            Harness.LoggedIn();
            // Saves a document with Quelle 1, the given type, order, project and task ids, and
            // uploadable flag, and returns it with its new Id.
            MatDokument Dok(DokumentTyp typ, int kd, int projekt, int aufgabe, bool hochladbar)
            {
                var d = new MatDokument { Quelle = 1, DokTyp = typ, KdAuftragId = kd, ProjektId = projekt, AufgabeLabelId = aufgabe, IsUploadable = hochladbar };
                d.SaveToDb();
                return d;
            }
            // Eight rows: three for order 7 (two also carrying project 5), one for order 8, two
            // for project 5 alone and two for task 3; the project's delivery slip and the task's
            // file are not uploadable.
            var kdDatei = Dok(DokumentTyp.AnderesDokument, 7, 5, 0, true);
            var kdMat = Dok(DokumentTyp.KDMat, 7, 5, 0, true);
            var kdAngebot = Dok(DokumentTyp.Angebot, 7, 0, 0, true);
            var anderesKd = Dok(DokumentTyp.AnderesDokument, 8, 0, 0, true);
            var projektDatei = Dok(DokumentTyp.AnderesDokument, 0, 5, 0, true);
            var projektLeer = Dok(DokumentTyp.Lieferschein, 0, 5, 0, false);
            var aufgabeDatei = Dok(DokumentTyp.AnderesDokument, 0, 0, 3, false);
            var aufgabeAngebot = Dok(DokumentTyp.Angebot, 0, 0, 3, true);
            // Sorting the ids keeps the comparisons independent of the order the collectors
            // return.
            int[] Ids(System.Collections.Generic.List<MatDokument> liste) => liste.Select(d => d.Id).OrderBy(i => i).ToArray();

            // Order 7: the local list leaves out the KDMat row, file uploads take only the
            // AnderesDokument row, and position uploads take the KDMat row and the offer.
            var kd = new KdDocumentCollector(7);
            Assert.Equal(new[] { kdDatei.Id, kdAngebot.Id }, Ids(kd.GetLocalDocumentsFromDb()));
            Assert.Equal(new[] { kdDatei.Id }, Ids(kd.GetUploadableFileDocuments()));
            Assert.Equal(new[] { kdMat.Id, kdAngebot.Id }, Ids(kd.GetUploadablePositionDocuments()));

            // Project 5 lists neither kdDatei nor kdMat, though both carry project 5. Its delivery
            // slip is not uploadable, so no position document remains.
            var projekt = new ProjectDocumentCollector(5);
            Assert.Equal(new[] { projektDatei.Id, projektLeer.Id }, Ids(projekt.GetLocalDocumentsFromDb()));
            Assert.Equal(new[] { projektDatei.Id }, Ids(projekt.GetUploadableFileDocuments()));
            Assert.Empty(projekt.GetUploadablePositionDocuments());

            // Task 3: its file is not uploadable, which leaves the offer as its only upload.
            var aufgabe = new AufgabeDocumentCollector(3);
            Assert.Equal(new[] { aufgabeDatei.Id, aufgabeAngebot.Id }, Ids(aufgabe.GetLocalDocumentsFromDb()));
            Assert.Empty(aufgabe.GetUploadableFileDocuments());
            Assert.Equal(new[] { aufgabeAngebot.Id }, Ids(aufgabe.GetUploadablePositionDocuments()));

            // With no owner the collector sees all eight rows and uploads every uploadable
            // AnderesDokument, whatever object it belongs to.
            var alle = new UploaderDocumentCollector();
            Assert.Equal(new[] { kdDatei.Id, anderesKd.Id, projektDatei.Id }, Ids(alle.GetUploadableFileDocuments()));
            Assert.Equal(8, alle.GetLocalDocumentsFromDb().Count);
        }

        // Documents: job 33's material slip (MatDokPage -> MatListePage -> material_upload) and job 31's load more.

        [Fact]
        public void Materialschein_MitPositionen_WirdVonDenDokumentenHochgeladen()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Projekte");
            // The Projekt package is set before a project is opened.
            Feature.Paket = Feature.Pakete.Projekt;
            // Searches the projects for "Schule" through the page's entry, the same steps Suche
            // takes.
            var feld = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") entry: "));
            phone.Do("type " + feld.Substring(0, feld.IndexOf(')')) + " Schule");
            phone.Do("enter " + feld.Substring(0, feld.IndexOf(')')));
            Tippe(phone, "P-24017");
            Tippe(phone, "Schließen");
            Tippe(phone, "Dokumente");
            // Creates a delivery slip: new document, type picker, Lieferschein.
            Tippe(phone, "plus.png");
            Tippe(phone, "Angebot");
            Tippe(phone, "Lieferschein");
            Tippe(phone, "Übernehmen");
            // Takes every line of the template, then adds a special article SO-147 in metres; two
            // taps on plus give the quantity 2,00 expected below.
            Tippe(phone, "Positionen");
            Tippe(phone, "Vorlage");
            Tippe(phone, "Alles auswählen");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "Sonderartikel");
            phone.Do("type 11 SO-147");
            phone.Do("type 9 m");
            Tippe(phone, "plus.png");
            Tippe(phone, "plus.png");
            // The grid opens the special article's short text, whose entry is found by its empty
            // "()" text.
            Tippe(phone, "Grid");
            phone.Do("type " + phone.Number("text: ()") + " Kupferrohr 15 mm");
            Tippe(phone, "Übernehmen");
            // Two taps on Fertig close the position list and the slip, back to the documents with
            // the slip listed locally.
            Tippe(phone, "Fertig");
            Tippe(phone, "Fertig");
            Assert.Contains("Lokale Dokumente", phone.Show());
            Tippe(phone, "cloud.png");

            Assert.Contains("Die Dokumente wurden erfolgreich hochgeladen.", phone.Show());
            // The newest server document must be the slip for project 1 with status "mobil
            // erfasst"; the template positions carry vorlagelfdnr 4 and the special article 0.
            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            Assert.Equal(("Lieferschein", "1", "mobil erfasst"), ((string)dok.Attribute("arttext"), (string)dok.Attribute("projekt"), (string)dok.Attribute("status")));
            Assert.Equal(new[] { "HK-22-600 12,00 Stk 4", "TV-12 12,00 Stk 4", "SO-147 2,00 m 0" },
                dok.Elements("position").Select(p => $"{p.Attribute("artnr").Value} {p.Attribute("menge").Value} {p.Attribute("lme").Value} {p.Attribute("vorlagelfdnr").Value}"));
            Assert.Equal("Kupferrohr 15 mm", (string)dok.Elements("position").Last().Attribute("kurztext"));
            // After confirming, the cloud button no longer shows.
            Tippe(phone, "Ok");
            Assert.DoesNotContain("cloud.png", phone.Show());
        }

        [Fact]
        public void Dokumente_MehrAlsEineSeite_DieLetzteZeileLaedtDieNaechste()
        {
            var phone = Harness.LoggedIn();
            // 30 more offers at Becker's object address, made in the test rather than the shared seed
            var tabelle = Harness.Server.State.Element("dokumente");
            // Each clone of document 1451 gets id 14700 + i, for i from 0 to 29, and number
            // AN-147-i, so all 30 are distinct.
            var vorbild = tabelle.Elements().Single(d => (string)d.Attribute("id") == "1451");
            for (int i = 0; i < 30; i++)
            {
                var dok = new XElement(vorbild);
                dok.SetAttributeValue("id", 14700 + i);
                dok.SetAttributeValue("nr", "AN-147-" + i);
                tabelle.Add(dok);
            }
            // Same search as Suche, done by hand on the entry's number.
            Tippe(phone, "Adressen");
            var feld = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") entry: "));
            phone.Do("type " + feld.Substring(0, feld.IndexOf(')')) + " Becker");
            phone.Do("enter " + feld.Substring(0, feld.IndexOf(')')));
            Tippe(phone, "BECKER");
            Tippe(phone, "Dokumente");

            // the server sends 25 a page; the last row appearing asks for those below its id: 30 + the 2 of the seed, none twice
            Assert.Contains("(32)", phone.Show());
        }
    }
}
