/*
 * Drives the app end to end through a simulated phone and a test server: each test starts from a
 * Harness state, taps and types by the labels shown, then checks the rendered screen text, the
 * server's XML state, the stored Einstellung values and the SQLite tables. Results that need a
 * server round trip are awaited with MainLoop.RunUntil, which takes a condition and a timeout and
 * reports whether the condition came true. Pers and Session look up server records, Sql reads one
 * value from any database file, and TapAfterReading waits out a page push before tapping. Tests
 * that change a server record undo the change in a finally block, so it is undone even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DeviceStandIn;
using Microsoft.Data.Sqlite;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Log in, the start screen, the session, log out, Mandant, device settings, appearance, troubleshooting, information.
    public class SessionAndSettingsTests
    {
        // a person reads the new page before the next tap; the app takes no second page within half a second (ModulePage.PushAsync)
        static void TapAfterReading(Phone phone, string label)
        {
            // Waits up to two seconds for the push guard to clear; without the wait, a tap right
            // after navigation could be dropped. The result of RunUntil is ignored, so a push
            // still pending after two seconds lets the tap go ahead anyway.
            MainLoop.RunUntil(() => !ModulePage.IsAlreadyPushing, TimeSpan.FromSeconds(2));
            phone.Tap(label);
        }

        /// <summary>
        /// Single throws when no pers element, or more than one, has this id, so a wrong id fails
        /// the test at once instead of acting on the wrong record.
        /// </summary>
        static XElement Pers(string id) => Harness.Server.State.Element("personal").Elements().Single(p => (string)p.Attribute("id") == id);

        /// <summary>
        /// Gives null when there is no sitzungen element or no session with that auth key, which
        /// lets tests check that a session is gone with Assert.Null; two sessions with the same key
        /// would throw.
        /// </summary>
        static XElement Session(string authkey) => Harness.Server.State.Element("sitzungen")?.Elements().SingleOrDefault(s => (string)s.Attribute("auth") == authkey);

        static string Sql(string dbPath, string query)
        {
            // Pooling is off, so no pooled connection keeps the file open once the using block
            // ends; a test can then replace, copy or restart on the same database file.
            using (var connection = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = query;
                // ExecuteScalar yields the first column of the first row, or null when there is no
                // row, as for a DROP TABLE statement.
                return command.ExecuteScalar()?.ToString();
            }
        }

        [Fact]
        public void Login_ReachesTheStartScreen_WithTheTilesTheUsersFeaturesAllow()
        {
            // Erika: Adressen, Aufgaben, Kalender and Kundendienst, no Projekte and no Lagerscanner; Mandant 1 has the time clock
            var phone = Harness.LoggedIn("2", "erika");

            var screen = phone.Show();
            Assert.Contains("== ModuleSelectionPage ==", screen);
            // The tiles depend on this user's feature rights and on Mandant 1 having the time
            // clock: all six must be shown, and Projekte and Lagerscanner must be absent.
            foreach (var tile in new[] { "Adressen", "Aufgaben", "Kundendienst", "Kalender", "Stempeluhr", "Zeitbuchungen" })
                Assert.Contains("[" + tile + "]", screen);
            Assert.DoesNotContain("[Projekte]", screen);
            Assert.DoesNotContain("[Lagerscanner]", screen);
            // The server must hold a session under the stored auth key, tied to this person number
            // and to the device number the app stored.
            var session = Session(Einstellung.Lesen(Einstellung.Keys.Authkey));
            Assert.Equal("2", (string)session.Attribute("persnr"));
            Assert.Equal(Einstellung.Lesen(Einstellung.Keys.Geraetnr), (string)session.Attribute("geraetnr"));
            Assert.Equal("Erika Technik", Einstellung.Lesen(Einstellung.Keys.Persname));
            // the login data kept for sharing files lies encrypted beside the preferences
            string prefs = string.Concat(Directory.GetFiles(Path.Combine(Harness.AppData, "shared_prefs")).Select(File.ReadAllText));
            // The key name appears in the secure storage file, but the auth key value itself does
            // not, which shows that the value is stored encrypted.
            Assert.Contains("\"AuthKey\"", prefs);
            Assert.DoesNotContain(Einstellung.Lesen(Einstellung.Keys.Authkey), prefs);

            // Olaf takes the phone over, first with a mistyped password: Erika's last project is not kept for him
            Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, "2");
            // Clearing the auth key makes the restarted phone come up at the login page, which the
            // typing below relies on.
            Einstellung.Schreiben(Einstellung.Keys.Authkey, "");
            phone = Harness.StartPhone();
            // The Identnummer entry still shows the previous user's number, so it is found by that
            // text through phone.Number and given 3.
            phone.Do("type " + phone.Number("entry: 2") + " 3");
            phone.TypeInto("Passwort", "falsch");
            phone.Tap("Anmelden");
            // The wrong password needs a server answer, so the test waits up to 20 seconds and
            // shows the screen if the message never appears.
            Assert.True(MainLoop.RunUntil(() => phone.Show().Contains("Die Identnummer oder das Passwort ist falsch."), TimeSpan.FromSeconds(20)), phone.Show());
            // The masked password entry shows one asterisk per character: the six letters of
            // falsch give six asterisks.
            phone.Do("type " + phone.Number("entry: ******") + " buero");
            phone.Tap("Anmelden");
            Assert.Contains("== ModuleSelectionPage ==", phone.Show());
            // A login by a different person resets the last project written before it to 0.
            Assert.Equal("0", Einstellung.Lesen(Einstellung.Keys.LetztesProjektLabelId));
        }

        [Fact]
        public void Login_WithAnUnknownKundennummer_ShowsTheServersMessage()
        {
            Harness.FreshInstall();
            var phone = Harness.StartPhone();
            phone.TypeInto("Passwort", "demo");
            phone.TypeInto("Identnummer", "1");
            // 99999 is a Kundennummer the test server does not know, so the refusal text comes
            // from the server rather than from the app's own checks.
            phone.TypeInto("Kundennummer", "99999");

            phone.Tap("Anmelden");

            Assert.True(MainLoop.RunUntil(() => phone.Show().Contains("Die Kundennummer ist unbekannt."), TimeSpan.FromSeconds(20)), phone.Show());
            Assert.Contains("[Anmelden]", phone.Show());
            // A refused login stores no auth key, so the setting stays empty.
            Assert.Equal("", Einstellung.Lesen(Einstellung.Keys.Authkey));
        }

        /// <summary>
        /// Each row leaves one field empty or invalid. abc is not a number, and 0 is a number but
        /// still refused. The unchanged count of server sessions proves the app stopped before
        /// sending anything.
        /// </summary>
        [Theory]
        [InlineData("", "demo", "Bitte geben Sie Ihre Identnummer ein.")]
        [InlineData("abc", "demo", "Bitte geben Sie eine gültige Identnummer ein.")]
        [InlineData("0", "demo", "Bitte geben Sie eine gültige Identnummer ein.")]
        [InlineData("1", "", "Bitte geben Sie Ihr Passwort ein.")]
        public void Login_FieldChecks_ShowTheAppsMessage_AndSendNothing(string identnr, string password, string message)
        {
            Harness.FreshInstall();
            var phone = Harness.StartPhone();
            // A missing sitzungen element counts as zero, so the comparison after the tap holds on
            // a server that has never had a session.
            int sessions = Harness.Server.State.Element("sitzungen")?.Elements().Count() ?? 0;
            // Empty values are not typed at all, so the field stays as the fresh start shows it.
            if (password != "") phone.TypeInto("Passwort", password);
            if (identnr != "") phone.TypeInto("Identnummer", identnr);
            phone.TypeInto("Kundennummer", Harness.Server.Kdnr);

            phone.Tap("Anmelden");

            Assert.Contains(message, phone.Show());
            Assert.Equal(sessions, Harness.Server.State.Element("sitzungen")?.Elements().Count() ?? 0);
        }

        [Fact]
        public void Password_IsSentAsTheMd5OfItsAsciiBytes()
        {
            // The digest of demo is pinned as a fixed lowercase hex string. A non-ASCII letter
            // hashes the same as '?', and an empty password gives an empty string rather than a
            // digest.
            Assert.Equal("fe01ce2a7fbac8fafaed7c982a04e229", HttpHandler.GetMd5AsciiHash("demo"));
            Assert.Equal(HttpHandler.GetMd5AsciiHash("?"), HttpHandler.GetMd5AsciiHash("ä"));   // not ASCII: sent as '?'
            Assert.Equal("", HttpHandler.GetMd5AsciiHash(""));
        }

        [Fact]
        public void GrunddatenImport_ReplacesTheMasterData_WithWhatTheServerAnswers()
        {
            Harness.LoggedIn();   // the seed's master data on the phone: four employees, two teams, three Mandanten, four hour types ...
            // Employees, teams, Mandanten and hour types missing from this answer disappear.
            // Arbeitsbereiche and Zulagen missing from it stay in their tables with Aktiv 0, as
            // ids 2 and 3 of the Arbeitsbereiche below show.
            var answer = new XmlDocument();
            answer.LoadXml(@"<labelmobile><header><error>0</error></header><content>
                <features><featurestrings><benutzer>101</benutzer><global>01</global></featurestrings></features><stempeluhr>1</stempeluhr>
                <zeitenbuchen><stempelzurueck>60</stempelzurueck><stempel_max_arbeitszeit>0</stempel_max_arbeitszeit></zeitenbuchen>
                <personal><pers id='1' persnr='001' mandant='1' aufg='1' zeiterf='1' kd='1' gewerb='1' verw='0'>Max Monteur</pers>
                    <pers id='9' persnr='009' mandant='2' aufg='0' zeiterf='1' kd='0' gewerb='0' verw='1' lagerprojekt='L-9'>Nora Neu</pers></personal>
                <aufgabenteams><team id='5'><name>Montage</name><mandant>2</mandant></team></aufgabenteams>
                <mandanten last='2'><mand nr='1' farbe='#111111'>Erste</mand><mand nr='2' farbe='#222222'>Zweite</mand></mandanten>
                <stundenarten><stundenart id='7' mandant='2'><name>Nacht</name><zuschlag>50,5</zuschlag><reihenfolge>1</reihenfolge><regie>1</regie></stundenart></stundenarten>
                <arbeitsbereiche><arbeitsbereich id='1' mandant='1'><name>Wartung neu</name><zulage>0</zulage><reihenfolge>1</reihenfolge><stundenart>7</stundenart><kuerzel>WN</kuerzel><kategorie>1</kategorie></arbeitsbereich></arbeitsbereiche>
                <zulagen><zulage id='3' mandant='2'><reihenfolge>1</reihenfolge><art>1</art><name>Höhe</name><lme>Std</lme><artikeltext>Höhenzulage</artikeltext><preis>1</preis><preisvk>2</preisvk><awsk>0</awsk><awvk>0</awvk><nichtinrechnung>1</nichtinrechnung></zulage></zulagen>
                <zeitmeldungen><zeitmeldung id='2'><name>Arbeit</name><meldungsart>1</meldungsart><stundenart>7</stundenart><folgestatus>1</folgestatus></zeitmeldung>
                    <zeitmeldung id='1'><name>Feierabend</name><meldungsart>7</meldungsart><stundenart>0</stundenart><folgestatus>2</folgestatus></zeitmeldung></zeitmeldungen>
                <ki_bausteine>2</ki_bausteine></content></labelmobile>");

            ModuleSelectionModel.ImportGrunddaten(answer);

            Assert.Equal(Feature.Pakete.Undefiniert, Feature.Paket);   // no package in the answer: basic
            Assert.True(Feature.AdressenFeatures.AccessAdressen.IsSet());
            Assert.False(Feature.GlobalFeatures.ShowArbeitsbereiche.IsSet());
            Assert.True(Feature.Stempeluhr);
            using (var db = new SqliteDB())
            {
                Assert.Equal(new[] { 1, 9 }, db.Monteure.OrderBy(p => p.LabelId).Select(p => p.LabelId));
                var nora = db.Monteure.Single(p => p.LabelId == 9);
                // Employee 9 keeps Mandant 2; its verw 1 becomes Verwaltung 1, its gewerb 0
                // becomes Gewerblich 0, and its lagerprojekt attribute becomes Lagerprojekt.
                Assert.Equal((2, 1, 0, "L-9"), (nora.Mandant, nora.Verwaltung, nora.Gewerblich, nora.Lagerprojekt));
                Assert.Equal(new[] { "Montage" }, db.Teams.Select(t => t.Name));
                Assert.Equal(new[] { "Erste", "Zweite" }, db.Mandanten.OrderBy(m => m.Nummer).Select(m => m.Name));
                var nacht = db.Stundenarten.Single();
                // The zuschlag 50,5 uses a decimal comma and is read as 50.5. regie 1 becomes
                // Regiekennzeichen true, and OhneBerechnung ends at -1, with no element for it in
                // the answer.
                Assert.Equal((7, 50.5, true, -1), (nacht.LabelId, nacht.Zuschlag, nacht.Regiekennzeichen, nacht.OhneBerechnung));
                // Arbeitsbereich 1 takes the new name and becomes active; 2 and 3 are not in the
                // answer and keep their seed names with Aktiv 0.
                Assert.Equal(new[] { (1, 1, "Wartung neu"), (2, 0, "Reparatur"), (3, 0, "Montage") },
                    db.Arbeitsbereiche.OrderBy(a => a.LabelId).Select(a => new { a.LabelId, a.Aktiv, a.Bereich }).AsEnumerable().Select(a => (a.LabelId, a.Aktiv, a.Bereich)));
                var hoehe = db.Zulagen.Single(z => z.LabelId == 3);
                // With nichtinrechnung 1 the Zulage ends with InRechnung 0; it is also active and
                // available on mobile. Every other Zulage is deactivated.
                Assert.Equal((1, 0, true), (hoehe.Aktiv, hoehe.InRechnung, hoehe.MobilVerfuegbar));
                Assert.All(db.Zulagen.Where(z => z.LabelId != 3), z => Assert.Equal(0, z.Aktiv));
                Assert.Equal(new[] { "Arbeit", "Feierabend" }, db.ZeitmeldungNodes.OrderBy(n => n.Name).Select(n => n.Name));
                // Each Zeitmeldung's folgestatus becomes an edge from its id: Arbeit (2) with
                // folgestatus 1 gives 2 to 1, and Feierabend (1) with folgestatus 2 gives 1 to 2.
                Assert.Equal(new[] { (1, 2), (2, 1) }, db.ZeitmeldungEdges.OrderBy(e => e.FromNodeLabelId).AsEnumerable().Select(e => (e.FromNodeLabelId, e.ToNodeLabelId)));
            }
            Assert.Equal("Max Monteur", Einstellung.Lesen(Einstellung.Keys.Persname));
            // The stored Mandant is 2, although employee 1's own record says mandant 1; the
            // mandanten element carries last='2'.
            Assert.Equal("2", Einstellung.Lesen(Einstellung.Keys.Mandant));
            // stempelzurueck 60 becomes a 60-minute limit on how far back a stamp may lie.
            Assert.Equal(TimeSpan.FromMinutes(60), StampStatus.Current.StampValidation.MaximalStampTimeInThePast);
            Assert.Equal(TimeSpan.MaxValue, StampStatus.Current.StampValidation.MaxStampTime);   // 0: no limit
            // With ki_bausteine 2, only the Verbessern flag is stored as 1; the translate flag and
            // the general flag are 0.
            Assert.Equal(("0", "0", "1"), (Einstellung.Lesen(Einstellung.Keys.KIVerfuegbar), Einstellung.Lesen(Einstellung.Keys.KIUebersetzenVerfuegbar),
                Einstellung.Lesen(Einstellung.Keys.KIVerbessernVerfuegbar)));
        }

        [Fact]
        public void StartScreen_RefreshesTheRightsWhenItAppears_AndEachTileOpensItsModule()
        {
            var phone = Harness.LoggedIn();
            // Each pair holds a tile label and the page title it must open. Start leads back to
            // the tiles between pairs, so every tile is tapped from the start screen.
            var tiles = new[] { ("Adressen", "AdressenPage"), ("Aufgaben", "AufgabenPage"), ("Projekte", "ProjektePage"), ("Kundendienst", "KDPage"),
                ("Lagerscanner", "LagerPage"), ("Kalender", "KalenderPage"), ("Stempeluhr", "StempeluhrPage"), ("Zeitbuchungen", "BuchungenPage") };
            foreach (var (tile, page) in tiles)
            {
                TapAfterReading(phone, tile);
                Assert.Contains("== " + page + " ==", phone.Show());
                TapAfterReading(phone, "Start");
            }

            // the office takes the Adressen right away (bit 3); the start screen asks for grunddaten when it appears again
            var pers = Pers("1");
            string benutzer = (string)pers.Attribute("benutzer");
            // Only the first three characters change and the rest of the feature string is kept.
            // The string must have at least three characters, or Substring throws.
            pers.SetAttributeValue("benutzer", "110" + benutzer.Substring(3));
            try
            {
                // Going to Einstellungen and back makes the start screen appear again. The tile is
                // awaited for up to ten seconds because its removal follows a server round trip.
                TapAfterReading(phone, "Einstellungen");
                TapAfterReading(phone, "Start");
                Assert.True(MainLoop.RunUntil(() => !phone.Show().Contains("[Adressen]"), TimeSpan.FromSeconds(10)), phone.Show());
                // Projekte stays, so only the changed right took effect.
                Assert.Contains("[Projekte]", phone.Show());
            }
            finally { pers.SetAttributeValue("benutzer", benutzer); }
        }

        [Fact]
        public void ExpiredSession_LoginAgain_GoesOnWithANewSession()
        {
            var phone = Harness.LoggedIn();
            string key = Einstellung.Lesen(Einstellung.Keys.Authkey);
            // Deleting the server's session record makes the stored auth key invalid while the app
            // still holds it.
            Session(key).Remove();

            TapAfterReading(phone, "Einstellungen");
            TapAfterReading(phone, "Start");   // the start screen's grunddaten get error 5
            Assert.True(MainLoop.RunUntil(() => phone.Show().Contains("[Anmelden]"), TimeSpan.FromSeconds(10)), phone.Show());
            Assert.Contains("Ihre Authentifizierung ist abgelaufen.", phone.Show());

            phone.TypeInto("Passwort", "demo");
            phone.Tap("Anmelden");

            Assert.Contains("== ModuleSelectionPage ==", phone.Show());
            // A new login replaces the auth key, and the server holds a session for the new one.
            Assert.NotEqual(key, Einstellung.Lesen(Einstellung.Keys.Authkey));
            Assert.NotNull(Session(Einstellung.Lesen(Einstellung.Keys.Authkey)));
        }

        /// <summary>
        /// The fifth argument comes from the clock ticks modulo 100000000, so it always fits in an
        /// int and differs between stamps made at different ticks.
        /// </summary>
        static Zeitmeldung Stempel(int node) => Zeitmeldung.CreateZeitmeldung(node, 1, 0, 0, (int)(DateTime.Now.Ticks % 100000000), DateTime.Now);

        [Fact]
        public void Logout_WarnsAboutTheRunningStampAndWhatIsNotUploaded_ThenEndsTheSession()
        {
            var phone = Harness.LoggedIn();
            string key = Einstellung.Lesen(Einstellung.Keys.Authkey);
            // StampStatusMonitoring uploads the stamps a second after each full minute: the stamp is made clear of that
            while (DateTime.Now.Second < 5 || DateTime.Now.Second > 45) System.Threading.Thread.Sleep(500);
            AttendanceRecorder.CurrentUser.Stamp(Stempel(2));   // "Arbeit", not yet uploaded
            TapAfterReading(phone, "Einstellungen");

            // The warnings come one after another, each confirmed with Trotzdem Abmelden: first
            // the running stamp, then the data not yet uploaded.
            phone.Tap("Abmelden");
            Assert.Contains("Sie sind noch eingestempelt.", phone.Show());
            phone.Tap("Trotzdem Abmelden");
            Assert.Contains("Sie haben noch nicht alles hochgeladen.", phone.Show());
            phone.Tap("Trotzdem Abmelden");

            Assert.Contains("[Anmelden]", phone.Show());
            // Logging out empties the local auth key and removes the server's session.
            Assert.Equal("", Einstellung.Lesen(Einstellung.Keys.Authkey));
            Assert.Null(Session(key));
        }

        [Fact]
        public void LogoutWarnings_FollowTheirConditions()
        {
            var phone = Harness.LoggedIn();
            new Leistung { Datum = DateTime.Today.AddDays(-9).AddHours(8) }.SaveToDb();          // unfinished, but older than 8 days
            var heute = new Leistung { Datum = DateTime.Today.AddHours(9) };
            heute.SaveToDb();
            TapAfterReading(phone, "Einstellungen");

            phone.Tap("Abmelden");
            var screen = phone.Show();
            Assert.Contains("Sie haben noch unfertige Leistungen", screen);
            // Only today's unfinished Leistung is listed, with its date and 09:00.
            Assert.Contains("Leistung von " + DateTime.Today.ToString("dd.MM.yyyy") + " 09:00", screen);
            Assert.DoesNotContain(DateTime.Today.AddDays(-9).ToString("dd.MM.yyyy"), screen);
            // Abbrechen keeps the user logged in; the checks at the end confirm this.
            phone.Tap("Abbrechen");

            // finished: no longer unfinished, but not uploaded yet; the day ended with "Arbeitsende": not clocked in
            heute.IsFertig = 1;
            heute.SaveToDb();
            // A stamp on node 2 followed by one on node 1 leaves the user clocked out, so no stamp
            // warning appears, while the stamps and the finished Leistung still wait for upload.
            AttendanceRecorder.CurrentUser.Stamp(Stempel(2));
            AttendanceRecorder.CurrentUser.Stamp(Stempel(1));
            phone.Tap("Abmelden");
            screen = phone.Show();
            Assert.DoesNotContain("unfertige Leistungen", screen);
            Assert.DoesNotContain("eingestempelt", screen);
            Assert.Contains("Sie haben noch nicht alles hochgeladen.", screen);
            phone.Tap("Abbrechen");

            // Both cancels leave the Abmelden button and the auth key in place.
            Assert.Contains("[Abmelden]", phone.Show());
            Assert.NotEqual("", Einstellung.Lesen(Einstellung.Keys.Authkey));
        }

        [Fact]
        public void Mandant_Switch_AsksForItsFeatures_AndAMandantWithoutSettingsIsRefused()
        {
            var phone = Harness.LoggedIn("3", "buero");
            try
            {
                TapAfterReading(phone, "Einstellungen");
                // The first tap is on the current Mandant's name and the second on the Mandant to
                // switch to.
                phone.Tap("Muster Haustechnik GmbH");

                phone.Tap("Muster Service GmbH");

                Assert.Equal("2", Einstellung.Lesen(Einstellung.Keys.Mandant));
                // The switch is recorded both locally and in the server's session as mand 2.
                Assert.Equal("2", (string)Session(Einstellung.Lesen(Einstellung.Keys.Authkey)).Attribute("mand"));
                // The feature flags follow the new Mandant at once, without a new login.
                Assert.False(Feature.Stempeluhr);   // Mandant 2 has no time clock

                phone.Tap("Muster Service GmbH");
                phone.Tap("Muster Immobilien GmbH");
                // A Mandant with no basic settings on the server is refused with a message, and
                // Mandant 2 stays selected.
                Assert.Contains("Grundeinstellungen für diesen Mandanten nicht gesetzt", phone.Show());
                phone.Tap("Ok");
                Assert.Equal("2", Einstellung.Lesen(Einstellung.Keys.Mandant));

                TapAfterReading(phone, "Start");
                // Back on the start screen, the tiles follow Mandant 2: Zeitbuchungen is there,
                // Stempeluhr is not.
                Assert.True(MainLoop.RunUntil(() => phone.Show().Contains("[Zeitbuchungen]"), TimeSpan.FromSeconds(10)), phone.Show());
                Assert.DoesNotContain("[Stempeluhr]", phone.Show());
            }
            finally { Pers("3").SetAttributeValue("letztermand", null); }
        }

        [Fact]
        public void DeviceSettings_AreStored_AndReadBack()
        {
            var phone = Harness.LoggedIn();
            Feature.Paket = Feature.Pakete.Profi;   // the photo settings are not in the basic package
            TapAfterReading(phone, "Einstellungen");

            // Both pixel entries show the same placeholder while empty: 1600 goes into the first,
            // and once that one shows 1600 the same text finds the second for 1200.
            phone.Do("type " + phone.Number("entry: (in Pixeln)") + " 1600");
            phone.Do("type " + phone.Number("entry: (in Pixeln)") + " 1200");
            // Order matters: after the switch shown on is turned off, both switches show off, and
            // the first one found is the gallery switch.
            phone.Do("toggle " + phone.Number("switch: on"));            // Code 39 extended: off
            phone.Do("toggle " + phone.Number("switch: off"));           // save to the gallery (the first switch): on
            phone.Tap("frame");                                          // signature screen rotation: off
            // The slider ends at 70, so typing 80 leaves it at 70; the next line finds it by that
            // value and sets 45.
            phone.Do("type " + phone.Number("slider: 60  {0 - 70}") + " 80");   // photo quality: the slider ends at 70
            phone.Do("type " + phone.Number("slider: 70  {0 - 70}") + " 45");

            TapAfterReading(phone, "Start");
            MainLoop.RunUntil(() => false, TimeSpan.FromSeconds(2));   // the start screen's grunddaten import runs on: a person looks at the tiles
            TapAfterReading(phone, "Einstellungen");
            var screen = phone.Show();
            Assert.Contains("entry: 1600", screen);
            Assert.Contains("entry: 1200", screen);
            Assert.Contains("slider: 45  {0 - 70}", screen);
            // A slider value of 45 gives a compression quality of 0.45 for stored photos.
            Assert.Equal(0.45, Dependencies.ImageTools.GetResizeSettings().compressionQuality);   // what a photo is stored with
            Assert.Equal("True", Einstellung.Lesen(Einstellung.Keys.InGalerieSpeichern));
            Assert.Equal("False", Einstellung.Lesen(Einstellung.Keys.ScannerUseExtendedCode39));
            // Tapping the frame cleared the rotation checkbox, and the setting is stored as 0.
            Assert.Equal("0", Einstellung.Lesen(Einstellung.Keys.ForceRotateSignaturePage));
            // The settings page is the last one on the navigation stack; its controls are read
            // directly to prove that the reopened page shows the stored values.
            var page = (Modules.Einstellungen.EinstellungenPage)Application.Current.MainPage.Navigation.NavigationStack.Last();
            var schalter = page.Descendants().OfType<Xamarin.Forms.Switch>().Select(s => s.IsToggled).ToArray();
            // The switches come in page order: the gallery switch on, then Code 39 extended off.
            Assert.Equal(new[] { true, false }, schalter);
            Assert.False(page.Descendants().OfType<Controls.Checkbox>().Single().IsChecked);
        }

        [Fact]
        public void Appearance_ChangesTheDynamicColoursOfTheOpenPage()
        {
            var phone = Harness.LoggedIn();
            TapAfterReading(phone, "Einstellungen");
            // The same resource key in both themes gives the two border colours to compare
            // against.
            var hell = (Color)new Themes.LightTheme()["BorderColorDisplayFrame"];
            var dunkel = (Color)new Themes.DarkTheme()["BorderColorDisplayFrame"];
            var page = Application.Current.MainPage.Navigation.NavigationStack.Last();
            // Keeps a frame that is drawn with the light border, so the change is seen on this
            // same live control rather than on a rebuilt page.
            var frame = page.Descendants().OfType<Frame>().First(f => f.BorderColor == hell);

            phone.Tap("wie System-Einstellungen des Gerätes");
            phone.Tap("Dunkel");
            phone.Tap("Übernehmen");

            Assert.Equal(dunkel, frame.BorderColor);
            Assert.Contains("[Dunkel]", phone.Show());
            // The choice is stored as the integer value of ThemeMode.Dark, written as text.
            Assert.Equal(((int)Themes.ThemeMode.Dark).ToString(), Einstellung.Lesen(Einstellung.Keys.ThemeMode));

            phone.Tap("Dunkel");
            phone.Tap("wie System-Einstellungen des Gerätes");   // the device is in day mode
            phone.Tap("Übernehmen");
            // With the device in day mode, going back to the system setting restores the light
            // border.
            Assert.Equal(hell, frame.BorderColor);
        }

        [Fact]
        public void Troubleshooting_AfterAFailedStart_ExportsTheBackupAndTheData_AndWipes()
        {
            Harness.LoggedIn();
            // Dropping a table leaves a database that opens but fails at start, and SQLite's error
            // text is shown on the troubleshooting screen.
            Sql(Harness.DbPath, "DROP TABLE KDStati");   // a damaged database
            var phone = Harness.StartPhone();
            Assert.Contains("no such table: KDStati", phone.Show());

            phone.Tap("Datenbank-Sicherung exportieren");
            // The last report holds the path of the shared zip after its 'share: ' prefix.
            string zip = phone.Reports.Last().Substring("share: ".Length);
            string db = Path.Combine(Harness.Root, "sicherung.db");
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.Entries.Single();
                // The only entry is named PrisaRo, then twelve digits, then .db.
                Assert.Matches(@"^PrisaRo\.\d{12}\.db$", entry.FullName);
                entry.ExtractToFile(db, true);
            }
            // The backup is a readable database that still holds the Kundennummer.
            Assert.Equal(Harness.Server.Kdnr, Sql(db, "SELECT Value FROM Einstellungen WHERE Key = 'kdnr'"));

            // Turns on Inkl. Dateien, so the full export also carries the DatabaseBackup folder
            // beside LabelMobile.db.
            phone.Do("toggle " + phone.Number("switch: off"));   // Inkl. Dateien
            phone.Tap("Datenbank exportieren");
            zip = phone.Reports.Last().Substring("share: ".Length);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Contains("LabelMobile.db", archive.Entries.Select(e => e.FullName));
                Assert.Contains(archive.Entries, e => e.FullName.StartsWith("DatabaseBackup/PrisaRo."));
            }

            phone.Tap("Dateien löschen, DB leeren und Abmelden");
            phone.Tap("Ja");
            Assert.Contains("[Anmelden]", phone.Show());
            // After the wipe, only LabelMobile.db is left directly in the app data folder;
            // OnlineLog.txt is left out of the comparison.
            Assert.Equal(new[] { "LabelMobile.db" }, Directory.GetFiles(Harness.AppData).Select(Path.GetFileName).Where(f => f != "OnlineLog.txt"));
            // The Kundennummer setting is emptied along with the rest, so the next login has to
            // enter it again.
            Assert.Equal("", Einstellung.Lesen(Einstellung.Keys.Kdnr));

            Assert.Contains("[Anmelden]", Harness.StartPhone().Show());   // the next start finds a sound database
        }

        [Fact]
        public void Information_ShowsTheLogin_AndOpensManualNewsAndVideos()
        {
            var phone = Harness.LoggedIn();
            // The information page opens from the control labelled '!'.
            TapAfterReading(phone, "!");
            var screen = phone.Show();
            Assert.Contains("Label Mobile 1.0", screen);
            // Each label is followed on the next line by its value, so the Kundennummer and
            // Identnummer 1 of the login are checked with their labels.
            Assert.Contains("Kundennummer\n" + Harness.Server.Kdnr + "\n", screen);
            Assert.Contains("Identnummer\n1\n", screen);

            TapAfterReading(phone, "Handbuch");
            // The manual address carries the minor version and a guid that is the MD5 of today's
            // date in dd.MM.yyyy form, so the address changes every day.
            Assert.Contains("web: https://handbuch.example/" + Einstellung.Lesen(Einstellung.Keys.LabelMinorVersionNumber) + "/label_mobile.php?guid="
                + HttpHandler.GetMd5Hash(DateTime.Today.ToString("dd.MM.yyyy")), phone.Show());
            phone.Do("back");
            TapAfterReading(phone, "News");
            Assert.Contains("web: https://www.vendor.example/label-mobile-news-infos-wuensche", phone.Show());
            phone.Do("back");
            MainLoop.RunUntil(() => false, TimeSpan.FromSeconds(1));   // the news check fails quietly without a network: read
            Assert.DoesNotContain("!", phone.Show());
            TapAfterReading(phone, "Videos");
            Assert.Contains("web: https://www.vendor.example/mobile-loesungen/labelmobile", phone.Show());
        }
    }
}
