/*
 * Tests sharing a file from another app into the app through the phone harness, and the developer
 * pages. Datei writes a file under the test root, and Teilen hands it to the share entry and
 * returns the dialog text once the share activity has finished. Angemeldet clears the request
 * handler's relay fields by reflection before logging in, so the login has to fetch them anew.
 * AlsEntwickler turns on the developer bit for employee 1 in the test server's personnel data,
 * logs in and clears the bit again in a finally block. Dokumente counts the documents the server
 * holds, so a test can prove that nothing was uploaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using PrisaRo.Models;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Jobs 52-53: a document shared from another app into the ERP (Android's share sheet -> ShareActivity); the developer
    // pages behind Feature 33. The package stays basic on the phone; a test that goes past it sets Feature.Paket itself.
    public class ShareAndDeveloperTests
    {
        static string Datei(string name, string inhalt)
        {
            // Files go to a teilen folder under the harness root; the directory is created when
            // needed and a file of the same name is overwritten.
            var pfad = Path.Combine(Harness.Root, "teilen", name);
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.WriteAllText(pfad, inhalt);
            return pfad;
        }

        // shares the file and returns what the app's dialog said once the activity has finished
        static string Teilen(Phone phone, string pfad, string typ)
        {
            // Share gives null when the app takes no such type; this helper expects an activity.
            var share = phone.Share(pfad, typ);
            Assert.NotNull(share);
            // The dialog is read before waiting, since it is gone once the activity finishes.
            var gesagt = phone.Show();
            Warten(phone, () => share.IsFinishing);
            Assert.True(share.IsFinishing);
            Assert.DoesNotContain("-- dialog --", phone.Show());
            // Only the text from the dialog marker onward is returned, so callers check just what
            // the dialog said.
            return gesagt.Substring(gesagt.IndexOf("-- dialog --"));
        }

        // logged in on a phone whose app process starts afresh: the request handler has no relay address yet, so the
        // login fetches it and stores it in the database, where ShareActivity reads it
        static Phone Angemeldet()
        {
            // Both private fields are set to an empty string on the object held in
            // RequestHandler's static Instance field; the fields are declared on HttpHandler, so
            // they are looked up there.
            foreach (var feld in new[] { "RequestApi", "Port" })
                typeof(PrisaRo.Data.HttpHandler).GetField(feld, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(typeof(PrisaRo.Data.HttpHandler).Assembly.GetType("PrisaRo.Data.RequestHandler").GetField("Instance").GetValue(null), "");
            return Harness.LoggedIn();
        }

        static int Dokumente() => Harness.Server.State.Element("dokumente").Elements().Count();

        // Max Monteur as a developer (Feature 33), as the server answers it
        static void AlsEntwickler(Action<Phone> tun)
        {
            // The employee with id 1 on the server; Single fails the test if the seed holds none
            // or more than one.
            var max = Harness.Server.State.Element("personal").Elements().Single(p => (string)p.Attribute("id") == "1");
            var bits = ((string)max.Attribute("benutzer")).ToCharArray();
            // Index 32 is feature 33, since the feature string counts from 1.
            bits[32] = '1';
            max.SetAttributeValue("benutzer", new string(bits));
            // The bit is cleared again even when the test body throws, so later logins get the
            // server's seed string back.
            try { tun(Harness.LoggedIn()); }
            finally { bits[32] = '0'; max.SetAttributeValue("benutzer", new string(bits)); }
        }

        [Fact]
        public void Job52_ShareAPdfIntoTheApp_ItArrivesOnTheServer()
        {
            var phone = Angemeldet();
            // The service package allows sharing; the basic package refuses it, as the next test
            // shows.
            Feature.Paket = Feature.Pakete.Service;

            var gesagt = Teilen(phone, Datei("Angebot Becker.pdf", "%PDF-1.4 Angebot Bad Becker"), "application/pdf");

            Assert.Contains("Die Datei wurde erfolgreich übertragen.", gesagt);
            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            // The server keeps the file name without its extension, the extension as the type and
            // the sharing user's number 1.
            Assert.Equal(("Angebot Becker", "pdf", "1"), ((string)dok.Attribute("orgname"), (string)dok.Attribute("dateityp"), (string)dok.Attribute("persnr")));
            // The stored file is found under the server's own file name in its files folder and
            // must hold the shared text unchanged.
            Assert.Equal("%PDF-1.4 Angebot Bad Becker", File.ReadAllText(Path.Combine(Harness.Server.DataDir, "files", (string)dok.Attribute("datei"))));
            // After the share the phone is back on the logged-in start screen.
            Assert.Contains("[Hochladen]", phone.Show());
        }

        [Fact]
        public void Share_NeedsALoginAndThePackage_ATypeNotInTheListIsIgnored()
        {
            // Counted first, so the end can prove that no share reached the server.
            var vorher = Dokumente();
            var pdf = Datei("Lieferschein.pdf", "%PDF-1.4 Lieferschein");
            // A fresh install with a started phone has no login, and the share is refused for that
            // first.
            Harness.FreshInstall();
            var phone = Harness.StartPhone();
            Assert.Contains("Um Dateien an Label Mobile teilen zu können, müssen Sie in der App angemeldet sein.", Teilen(phone, pdf, "application/pdf"));

            phone = Angemeldet();
            // Logged in but still in the basic package, the share is refused for the package.
            Assert.Contains("Das Teilen von Dateien ist mit Ihrem App-Paket nicht möglich.", Teilen(phone, pdf, "application/pdf"));

            Feature.Paket = Feature.Pakete.Service;
            // A type outside the app's list gets no activity; the device reports it in its own
            // answer and no dialog appears.
            Assert.Null(phone.Share(Datei("Foto.png", "kein Dokument"), "image/png"));
            Assert.Equal("the app does not take image/png", phone.Do("share image/png " + Datei("Foto.png", "kein Dokument")));
            Assert.DoesNotContain("-- dialog --", phone.Show());
            Assert.Equal(vorher, Dokumente());
        }

        [Fact]
        public void Job53_FeatureTester_TogglesTheDevicesFeatureBits()
        {
            AlsEntwickler(phone =>
            {
                // The developer bit adds the Spielwiese entry to the start screen.
                Assert.Contains("[Spielwiese]", phone.Show());
                Tippe(phone, "FeatureTester");
                Assert.Contains("== FeatureTesterPage ==", phone.Show());
                // On the feature tester page a feature's name line is followed by its switch line,
                // e.g. '14) switch: on'.
                var zeilen = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
                foreach (var name in new[] { "AccessAdressen", "AccessProjekte", "ShowAuftraegeOfOthers", "PassAuftraegeToOthers" })
                {
                    Assert.True(zeilen.Contains(name), phone.Show());
                    var schalter = zeilen[zeilen.IndexOf(name) + 1];
                    Assert.EndsWith("switch: on", schalter);
                    // The number before ')' addresses the switch; each of the four named features
                    // is turned off.
                    phone.Do("toggle " + schalter.Substring(0, schalter.IndexOf(')')));
                }

                // the save sets the device's copy; the start screen that comes back asks the server again, held back until it is checked
                Thread.Sleep(550);
                // Holding the server's private lock keeps it from answering, so the values checked
                // here are the device's own copy after the save, before a new server answer
                // replaces them.
                lock (typeof(LabelServer.Server).GetField("Lock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Harness.Server))
                {
                    // The save button is tapped through the screen object directly, inside the
                    // lock.
                    Assert.Null(phone.Screen.Act(phone.Number("[Button]"), "tap", null));
                    Assert.False(Feature.AdressenFeatures.AccessAdressen.IsSet());
                    Assert.False(Feature.ProjekteFeatures.AccessProjekte.IsSet());
                    Assert.False(Feature.KundendienstFeatures.ShowAuftraegeOfOthers.IsSet());
                    Assert.False(Feature.KundendienstFeatures.ChangeMitarbeiter.IsSet());   // bit 22, index 21 on the page
                    // Features left alone keep their on state, the developer bit among them.
                    Assert.True(Feature.AdressenFeatures.ShowAnlagen.IsSet());
                    Assert.True(Feature.KundendienstFeatures.AddAuftrag.IsSet());
                    Assert.True(Feature.CustomFeatures.IsDeveloper.IsSet());
                }
                // Once the lock is released, Settle lets the start screen's server request finish
                // before the page is checked.
                phone.Settle();
                Assert.Contains("== ModuleSelectionPage ==", phone.Show());
            });
        }

        [Fact]
        public void Job53_Spielwiese_ImproveText_AsksTheAIUntilItAnswers()
        {
            AlsEntwickler(phone =>
            {
                Tippe(phone, "Spielwiese");
                // The entry is found by its placeholder text, and the new text is typed into it.
                phone.Do("type " + phone.Number("entry: Gib mir 40 Sätze über Tesla Model S.") + " Heizung entlüften");
                Tippe(phone, "Text verbessern");
                // The proposal arrives later, so the test waits for its dialog before checking it.
                Warten(phone, () => phone.Show().Contains("== Vorschlag =="));

                Assert.Contains("== Vorschlag ==", phone.Show());
                Assert.Contains("Heizung entlüften", phone.Show());
                // Accepting the proposal returns to the playground page.
                Tippe(phone, "Übernehmen");
                Assert.Contains("== SpielwiesePage ==", phone.Show());
            });
        }
    }
}
