/*
 * Drives an order from opening it through to completion on the simulated phone, then checks what
 * the local SQLite database and the simulated server hold. InDerAusfuehrung logs in, switches to
 * the Service package and opens the order's KDAusfuehrungPage; every test starts from there. Taps
 * go through TippeNach, which finds a heading on the rendered screen and taps a numbered line
 * below it. Global feature bits are changed the same way the app reads them from a server answer.
 * Local rows are read through short-lived SqliteDB contexts, and server rows as XML elements of
 * Harness.Server.State.
 */
using System;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using Xunit;
using static PrisaRo.Tests.Harness;
using Xamarin.Forms.Internals;

namespace PrisaRo.Tests
{
    // Carrying out an order (jobs 42-46): checklists, signatures, Büroinfo, completing and uploading; the package stays basic
    // on the phone, the tests set Feature.Paket themselves.
    public class AbschlussTests : IDisposable
    {
        // the app's loop settles after each test, before the next one's fresh install
        public void Dispose()
        {
            // The sleep lets ModulePage's half-second push lock from this test run out. Running
            // the main loop until idle then drains its queued work, so none of it spills into the
            // next test.
            Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        /// <summary>Taps the first line after <paramref name="ueberschrift"/> that ends with <paramref name="knopf"/> (or the next line).</summary>
        static void TippeNach(Phone phone, string ueberschrift, string knopf = null)
        {
            // The sleep and Settle let the screen finish rendering before it is parsed. Lines are
            // trimmed. The heading matches if the line equals it, ends with ") heading" (a
            // tappable numbered line) or ends with "[heading]".
            Thread.Sleep(550);
            phone.Settle();
            var zeilen = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            int i = zeilen.FindIndex(l => l == ueberschrift || l.EndsWith(") " + ueberschrift) || l.EndsWith("[" + ueberschrift + "]"));
            Assert.True(i >= 0, "no '" + ueberschrift + "' on the screen:\n" + phone.Show());
            // "#n": the n-th tappable line after it
            var folgende = zeilen.Skip(i + 1).Where(l => l.Contains(") "));
            // "#n" picks the n-th candidate, so "#2" skips the first and taps the second.
            // Otherwise the first line ending with "[knopf]" is taken, or simply the first
            // candidate when knopf is null. If nothing fits, ElementAt or First throws and the
            // test fails.
            var zeile = knopf != null && knopf.StartsWith("#") ? folgende.ElementAt(int.Parse(knopf.Substring(1)) - 1) : folgende.First(l => knopf == null || l.EndsWith("[" + knopf + "]"));
            // The tap command takes the line's number, which is the text before the first ')'.
            phone.Do("tap " + zeile.Substring(0, zeile.IndexOf(')')));
        }

        /// <summary>
        /// Opens a new SqliteDB for every read and disposes it once the lambda returns. Assertions
        /// therefore re-read the stored state each time instead of keeping one context across UI
        /// actions.
        /// </summary>
        static T Db<T>(Func<SqliteDB, T> lesen) { using (var db = new SqliteDB()) return lesen(db); }

        /// <summary>
        /// Single throws unless exactly one checklist row has this LabelId.
        /// </summary>
        static KDCheck Zeile(int labelId) => Db(db => db.Checklisten.Single(c => c.LabelId == labelId));

        /// <summary>
        /// Finds the first child of the named server table whose key attribute equals id. First
        /// throws if there is none, and the int cast throws if the attribute is missing.
        /// </summary>
        static System.Xml.Linq.XElement AmServer(string tabelle, string schluessel, int id) =>
            Harness.Server.State.Element(tabelle).Elements().First(e => (int)e.Attribute(schluessel) == id);

        /// <summary>Max Monteur in the package Service (the phone stays basic) carrying out the order <paramref name="auftrnr"/>.</summary>
        static Phone InDerAusfuehrung(string auftrnr, Action vorher = null)
        {
            // The vorher callback runs after login but before the order is opened, so rows it
            // inserts are already there when the order's page loads. The package is set only after
            // that.
            var phone = Harness.LoggedIn();
            vorher?.Invoke();
            Feature.Paket = Feature.Pakete.Service;
            Tippe(phone, "Kundendienst");
            // Some runs land on ModuleSelectionPage after the first tap, so Kundendienst is tapped
            // a second time there.
            if (phone.Show().Contains("== ModuleSelectionPage =="))
                Tippe(phone, "Kundendienst");
            // Waits until the order number is listed and no "Aktualisiere Auftrag" update is still
            // running.
            Warten(phone, () => phone.Show().Contains("[" + auftrnr + "]") && !phone.Show().Contains("Aktualisiere Auftrag"));
            Tippe(phone, auftrnr);
            // While the order is still being updated, the app answers a tap with a waiting notice.
            // The notice is dismissed and the order tapped again, at most 50 times, then the code
            // goes on.
            for (int i = 0; i < 50 && phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist."); i++)
            {
                phone.Tap("Ok");
                Tippe(phone, auftrnr);
            }
            // The order's page may first show a Schließen button that hides Ausführen. That
            // happens only in some states, so it is tapped conditionally.
            Warten(phone, () => phone.Show().Contains("[Schließen]") || phone.Show().Contains("[Ausführen]"));
            if (phone.Show().Contains("[Schließen]"))
                Tippe(phone, "Schließen");
            Warten(phone, () => phone.Show().Contains("[Ausführen]"));
            Tippe(phone, "Ausführen");
            Assert.Contains("== KDAusfuehrungPage ==", phone.Show());
            return phone;
        }

        // sets a bit of the global feature string, stored the way the app stores the server's answer
        static void GlobalesMerkmal(int bit)
        {
            // The stored global string is padded with '0' to 23 characters, and the 1-based bit is
            // set. GlobalesMerkmal(10) writes index 9. A bit above the string's length throws
            // IndexOutOfRangeException.
            var global = Einstellung.Lesen(Einstellung.Keys.FeaturesGlobal).PadRight(23, '0').ToCharArray();
            global[bit - 1] = '1';
            var antwort = new System.Xml.XmlDocument();
            // The user feature string is passed back unchanged, so only the global bit differs
            // from what is stored.
            antwort.LoadXml("<labelmobile><content><features><featurestrings><benutzer>" + Einstellung.Lesen(Einstellung.Keys.Features)
                + "</benutzer><global>" + new string(global) + "</global></featurestrings></features><stempeluhr>1</stempeluhr></content></labelmobile>");
            // ReadFeaturesFromResponse must return true, or the test stops here.
            Assert.True(Feature.ReadFeaturesFromResponse(antwort));
        }

        static void Unterschreiben(Phone phone, string zeile)
        {
            // The answer is set before the tap that opens the signature pad, so the pad gets it
            // when it asks.
            phone.WillAnswer("10,10 60,40 90,20;20,50 80,50");
            TippeNach(phone, zeile);
            // Depending on the screen, an extra Unterschreiben button sits before the pad. It is
            // tapped only if shown.
            if (phone.Show().Contains("[Unterschreiben]"))
                Tippe(phone, "Unterschreiben");
            phone.Tap("unterschrift");
            Tippe(phone, "Fertig");
        }

        [Fact]
        public void Job42_Checkliste_OkNichtOkKorrigiertUndBemerkung_WerdenAmAuftragGespeichert()
        {
            var phone = InDerAusfuehrung("18501");
            // Opens the order's checklist from the line below its heading.
            TippeNach(phone, "Checkliste");

            TippeNach(phone, "Verdampfer reinigen", "OK");
            TippeNach(phone, "Kondensatablauf prüfen", "Nicht OK");
            // "#2" is the row's second tappable line, the remark field, which opens the text
            // editor filled in next.
            TippeNach(phone, "Kondensatablauf prüfen", "#2");
            phone.Do("type " + phone.Number("text: ()") + " Schlauch verstopft");
            phone.Tap("Übernehmen");
            TippeNach(phone, "Ventilator auf Geräusche prüfen", "Korrigiert");
            // A second tap on Korrigiert clears it again, which is why 18503 is asserted false
            // below and yet still counts as edited.
            TippeNach(phone, "Ventilator auf Geräusche prüfen", "Korrigiert");

            Assert.True(Zeile(18501).OK);
            Assert.True(Zeile(18502).NichtOK);
            Assert.Equal("Schlauch verstopft", Zeile(18502).Bemerkung);
            Assert.False(Zeile(18503).Korrigiert);
            // Every row touched, including the one toggled back, is marked Bearbeitet.
            Assert.All(new[] { 18501, 18502, 18503 }, id => Assert.True(Zeile(id).Bearbeitet));
            Tippe(phone, "Ausführung");
            Assert.Contains("== KDAusfuehrungPage ==", phone.Show());
        }

        [Fact]
        public void Checkliste_MitBegruendungspflicht_SetztNichtOkUndKorrigiertNurMitBemerkung()
        {
            var phone = InDerAusfuehrung("18501");
            // Feature 10 is switched on after the order is open, and it makes a reason mandatory
            // for "Nicht OK" and "korrigiert".
            GlobalesMerkmal(10);
            TippeNach(phone, "Checkliste");

            TippeNach(phone, "Kondensatablauf prüfen", "Nicht OK");
            Assert.Contains("Beim Status „Nicht OK“ ist eine Begründung erforderlich.", phone.Show());
            // Confirming with an empty remark leaves the status unset and explains why.
            phone.Tap("Übernehmen");
            Assert.Contains("Der Status wurde nicht auf „Nicht OK“ gesetzt, da die Bemerkung nicht ausgefüllt wurde.", phone.Show());
            phone.Tap("Ok");
            Assert.False(Zeile(18502).NichtOK);

            TippeNach(phone, "Ventilator auf Geräusche prüfen", "Korrigiert");
            Assert.Contains("Beim Status „korrigiert“ ist eine Begründung erforderlich.", phone.Show());
            phone.Do("type " + phone.Number("text: ()") + " Lager gefettet");
            phone.Tap("Übernehmen");
            Assert.True(Zeile(18503).Korrigiert);
            Assert.Equal("Lager gefettet", Zeile(18503).Bemerkung);

            // taking the reason away takes the status with it
            TippeNach(phone, "Ventilator auf Geräusche prüfen", "#2");
            phone.Do("type " + phone.Number("text: Lager gefettet") + " ");
            phone.Tap("Übernehmen");
            Assert.Contains("Der Status wurde abgewählt, da eine Begründung dafür erforderlich ist.", phone.Show());
            Assert.False(Zeile(18503).Korrigiert);
        }

        [Fact]
        public void Job43_UnterschriftenVonMitarbeiterUndKunde_UndLoeschenDerKundenunterschrift()
        {
            var phone = InDerAusfuehrung("18501");
            // The answer is set before the position scan so that Scannen receives this code.
            phone.WillAnswer("1.TV-12");
            Thread.Sleep(600);
            // The sleep lets the position line render before its number is looked up.
            phone.Do("tap " + phone.Number("[0 Positionen verbaut"));
            Tippe(phone, "Scannen");
            Tippe(phone, "Fertig");

            // Asking for the customer's signature before the employee's is refused with a notice.
            TippeNach(phone, "Unterschrift Kunde");
            Assert.Contains("Die Unterschrift des Mitarbeiters ist noch nicht vorhanden.", phone.Show());
            phone.Tap("Ok");
            Unterschreiben(phone, "Unterschrift Mitarbeiter");
            TippeNach(phone, "Unterschrift Kunde");
            Tippe(phone, "Ja");
            // the summary lists the position with its text and article number
            Assert.Contains("Thermostatventil", phone.Show());
            Assert.Contains("TV-12", phone.Show());
            Unterschreiben(phone, "Auftragszusammenfassung");
            // The pencil adds the signer's name to the customer signature.
            Tippe(phone, "abc_pencil.png");
            phone.Do("type " + phone.Number("entry: ()") + " Anna Becker");
            phone.Tap("Übernehmen");

            // Once the customer has signed, the page says so. The stored order holds the employee
            // signature and the customer's, with name text and non-empty image bytes.
            Assert.Contains("Der Auftrag wurde bereits vom Kunden unterschrieben.", phone.Show());
            var auftrag = Db(db => db.KDAuftraege.Single(k => k.LabelId == 18501));
            Assert.NotNull(auftrag.UnterschriftTechniker);
            Assert.Equal("Anna Becker", auftrag.UnterschriftKunde.Text);
            Assert.True(auftrag.UnterschriftKunde.Bytes.Length > 0);

            // not yet uploaded, the customer's signature can be taken away
            Tippe(phone, "muelleimer.png");
            phone.Tap("Ja");
            Assert.Null(Db(db => db.KDAuftraege.Single(k => k.LabelId == 18501)).UnterschriftKunde);
            Assert.DoesNotContain("muelleimer.png", phone.Show());
        }

        [Fact]
        public void Job44_Bueroinfo_WirdSofortHochgeladen()
        {
            var phone = InDerAusfuehrung("18501");

            // Saving and confirming the office note uploads it right away, so the server row
            // carries it without completing the order.
            Tippe(phone, "Büroinfo");
            phone.Do("type " + phone.Number("text: ()") + " Bitte Dichtung nachbestellen");
            phone.Tap("Speichern");
            phone.Tap("Ja");

            Assert.Contains("Büroinfo erfolgreich übertragen", phone.Show());
            Assert.Equal("Bitte Dichtung nachbestellen", (string)AmServer("kds", "id", 18501).Attribute("bueroinfo"));
        }

        static void NeueLeistung(int kd, string text, int fertig = 1)
        {
            // Inserts one work entry (Leistung) for order kd, dated today from 12:00 to 12:45, for
            // monteur 1 with hour type 1. fertig defaults to 1, marking it finished; 0 leaves it
            // unfinished for the check in Abschliessen.
            using (var db = new SqliteDB())
            {
                db.Leistungen.Add(new Leistung { KdLfdnr = kd, Datum = DateTime.Today, VonZeit = new TimeSpan(12, 0, 0), BisZeit = new TimeSpan(12, 45, 0),
                    Arbeitstext = text, IsFertig = fertig, MonteurId = 1, StundenartLabelId = 1 });
                db.SaveChanges();
            }
        }

        [Fact]
        public void Job45_Abschliessen_LaedtLeistungChecklisteUndUnterschriftenHoch_UndDerAuftragIstErledigt()
        {
            // The work entry is inserted before the order is opened, so it is uploaded with the
            // completion.
            var phone = InDerAusfuehrung("18502", () => NeueLeistung(18502, "Heizkurve auf Neigung 0,4 gestellt"));
            TippeNach(phone, "Checkliste");
            TippeNach(phone, "Vorlauftemperatur einstellen", "OK");
            Tippe(phone, "Ausführung");
            Unterschreiben(phone, "Unterschrift Mitarbeiter");
            // the completion checklist's footer button leads on to the completion
            TippeNach(phone, "Abschluss-Checkliste");
            TippeNach(phone, "Arbeitsplatz gereinigt", "OK");
            // After the closing checklist, the order page must be reached again. The customer
            // signature is added there from the order summary.
            Tippe(phone, "Auftrag abschließen");
            Warten(phone, () => phone.Show().Contains("== AbschlussOverlay =="));
            Assert.Contains("== AbschlussOverlay ==", phone.Show());
            Tippe(phone, "Ausführung");
            TippeNach(phone, "Unterschrift Kunde");
            Unterschreiben(phone, "Auftragszusammenfassung");

            Tippe(phone, "Abschließen");
            // the report by e-mail: without an address the completion stops
            TippeNach(phone, "E-Mail");
            TippeNach(phone, "Bericht als E-Mail senden");
            // Overwriting the prefilled address with nothing makes Fertig refuse to go on while a
            // report by e-mail is requested.
            phone.Do("type " + phone.Number("entry: anna.becker@example.org") + " ");
            phone.Tap("Ok");
            Tippe(phone, "Fertig");
            Assert.Contains("Um einen Bericht an den Kunden zu senden, geben Sie eine E-Mail-Adresse ein.", phone.Show());
            phone.Tap("Ok");
            TippeNach(phone, "Bericht als E-Mail senden");
            phone.Do("type " + phone.Number("entry: (E-Mail-Adresse)") + " a.becker@example.org");
            phone.Tap("Ok");
            Tippe(phone, "Fertig");
            // The time-clock popup appears only after the completion has been uploaded, so the
            // server assertions wait for it.
            Warten(phone, () => phone.Show().Contains("== StempeluhrPopup =="));

            var kd = AmServer("kds", "id", 18502);
            // Status 300 is what the server holds after an uploaded completion. Job46 shows 100
            // while the upload is still pending.
            Assert.Equal("300", (string)kd.Attribute("statusneu"));
            Assert.Equal("1", (string)kd.Attribute("berichtsenden"));
            Assert.Equal("a.becker@example.org", (string)kd.Attribute("kundenemail"));
            Assert.Equal("1", (string)AmServer("checklisten", "lfdnr", 18504).Attribute("ok"));
            // Assert.Single means the work entry arrived exactly once for this order.
            Assert.Single(Harness.Server.State.Element("buchungen").Elements(), b => (string)b.Attribute("arbeit") == "Heizkurve auf Neigung 0,4 gestellt" && (int)b.Attribute("kd") == 18502);
            // Both signature kinds of the order arrive, sorted so the order of upload doesn't
            // matter.
            Assert.Equal(new[] { "kunde", "monteur" }, Harness.Server.State.Element("unterschriften").Elements()
                .Where(u => (string)u.Attribute("kdlfdnr") == "18502").Select(u => (string)u.Attribute("art")).OrderBy(a => a));
            // After completion the order is no longer in the local database.
            Assert.Empty(Db(db => db.KDAuftraege.Where(k => k.LabelId == 18502).ToList()));
        }

        [Fact]
        public void Abschliessen_PrueftUnfertigeLeistungenUndDieUnterschriftDesMitarbeiters()
        {
            // The unfinished work entry (fertig 0) is in place before the order opens.
            var phone = InDerAusfuehrung("18501", () => NeueLeistung(18501, "Verdampfer gereinigt", 0));

            // The checks run in this order: unfinished work first, then the employee signature.
            // Each blocks the completion until cleared.
            Tippe(phone, "Abschließen");
            Assert.Contains("Sie haben noch unfertige Leistungen.", phone.Show());
            phone.Tap("Ok");
            using (var db = new SqliteDB())
            {
                // The row is marked finished directly in the database while the page stays open;
                // the next tap re-checks it.
                db.Leistungen.Single(l => l.KdLfdnr == 18501).IsFertig = 1;
                db.SaveChanges();
            }
            Tippe(phone, "Abschließen");
            Assert.Contains("Die Unterschrift des Mitarbeiters ist noch nicht vorhanden.", phone.Show());
            phone.Tap("Ok");
            Unterschreiben(phone, "Unterschrift Mitarbeiter");
            Tippe(phone, "Abschließen");
            Assert.Contains("== AbschlussOverlay ==", phone.Show());
        }

        [Fact]
        public void Job46_AbgeschlossenOhneSofortHochladen_WirdSpaeterUeberDieWolkeHochgeladen()
        {
            var phone = InDerAusfuehrung("18503");
            Unterschreiben(phone, "Unterschrift Mitarbeiter");
            Tippe(phone, "Abschließen");
            Tippe(phone, "Ja");
            // The switch is the line just above its "Sofort hochladen" label, and it is tapped by
            // its number. If the label is missing, IndexOf gives -1 and the index -2 throws.
            var zeilen = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            var schalter = zeilen[zeilen.IndexOf("Sofort hochladen") - 1];
            phone.Do("tap " + schalter.Substring(0, schalter.IndexOf(')')));
            Tippe(phone, "Fertig");
            Warten(phone, () => phone.Show().Contains("== StempeluhrPopup =="));
            Tippe(phone, "Schließen");
            // Completed without an immediate upload, the server still has status 100.
            Assert.Equal("100", (string)AmServer("kds", "id", 18503).Attribute("statusneu"));

            Assert.Contains("fertig, noch nicht hochgeladen", phone.Show());
            // The cloud button on the order's line uploads it later. The loop waits until the
            // server shows 300.
            TippeNach(phone, "18503", "cloud.png");
            Warten(phone, () => (string)AmServer("kds", "id", 18503).Attribute("statusneu") == "300");
            Assert.Equal("300", (string)AmServer("kds", "id", 18503).Attribute("statusneu"));
        }

        // Checklists outside and inside carrying out an order (jobs 29, 42, 45): the read-only list, article rows, the signature warning.

        [Fact]
        public void Checkliste_ArtikelZeile_MengeMitPlusMinusUndFormel_KarteieintragZeile()
        {
            var phone = InDerAusfuehrung("18504");
            Thread.Sleep(600);
            phone.Settle();
            var z = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            // Same lookup as TippeNach: the first tappable line after the Checkliste heading.
            var c = z.Skip(z.FindIndex(l => l == "Checkliste" || l.EndsWith(") Checkliste") || l.EndsWith("[Checkliste]")) + 1).First(l => l.Contains(") "));
            phone.Do("tap " + c.Substring(0, c.IndexOf(')')));
            Warten(phone, () => phone.Show().Contains("Kältemittel nachfüllen"));
            // Plus, plus, minus must leave the quantity at 2, and the row counts as edited.
            Tippe(phone, "plus.png");
            Tippe(phone, "plus.png");
            Tippe(phone, "minus.png");
            Assert.Equal(2, Zeile(18505).Anzahl);
            Assert.True(Zeile(18505).Bearbeitet);
            // Tapping the quantity opens a formula entry, and 2*3 is stored as 6.
            Tippe(phone, "2");
            phone.Tap("*");
            phone.Tap("3");
            phone.Tap("Übernehmen");
            Assert.Equal(6, Zeile(18505).Anzahl);
            Assert.Contains("[6]", phone.Show());

            // the record-card entry of a row: its value is edited in place
            // the entry's value as the server has it now (other jobs of the run may have changed it)
            var wert = Db(db => db.Karteieintraege.Single(k => k.LabelId == 5).Wert);
            TippeNach(phone, "Kältemittel");
            phone.Do("type " + phone.Number("entry: " + wert) + " R32");
            phone.Tap("Übernehmen");
            Assert.Contains("[R32]", phone.Show());
            Assert.Contains("[qrcode.png]", phone.Show());
            using (var db = new SqliteDB())
                Assert.Equal("R32", db.Karteieintraege.Single(k => k.LabelId == 5).Wert);

            // its QR button gives the entry a service sticker; one for an address is refused
            phone.WillAnswer(AdressenTests.Sticker("KK18001"));
            // The QR button links the sticker to record-card entry 5 on the server with art 3. A
            // sticker meant for an address is refused with two notices.
            Tippe(phone, "qrcode.png");
            Assert.Contains("Der Service Sticker KK18001 wurde erfolgreich dem Karteieintrag zugewiesen.", phone.Show());
            Assert.Contains(Harness.Server.State.Element("qrverweise").Elements(), q => (string)q.Attribute("qr") == "KK18001" && (string)q.Attribute("art") == "3" && (string)q.Attribute("verweis") == "5");
            phone.Tap("Ok");
            phone.WillAnswer(AdressenTests.Sticker("AD18002"));
            Tippe(phone, "qrcode.png");
            Assert.Contains("Dieser Service Sticker kann nicht für eine Karteikarte verwendet werden.", phone.Show());
            Assert.Contains("Der Code ist für eine Adresse bestimmt.", phone.Show());
        }

        [Fact]
        public void Checkliste_DerAnlage_ZeigtDieZeilen_UndAendertNurInDerAusfuehrung()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Adressen");
            phone.TypeInto("Suchen", "schule");
            phone.Do("enter " + phone.Number("entry: schule"));
            Tippe(phone, "SCHULE-OST");
            Tippe(phone, "Anlagen");
            Tippe(phone, "Gas-Brennwertkessel");
            Tippe(phone, "Checkliste");
            // Polls up to 40 times at 250 ms, about ten seconds, for the last row to load.
            for (int i = 0; i < 40 && !phone.Show().Contains("Abgaswerte messen"); i++) { Thread.Sleep(250); phone.Settle(); }

            var screen = phone.Show();
            Assert.Contains("== ChecklistePage ==", screen);
            Assert.Contains("Sichtprüfung", screen);
            Assert.Contains("Brenner reinigen", screen);
            Assert.Contains("Abgaswerte messen", screen);

            // outside carrying out an order the status dot only says why nothing changes
            phone.Do("tap " + phone.Number("[Ellipse]"));
            Assert.Contains("Checklisten können nur im Rahmen der Ausführung eines Kundendienstauftrages geändert werden.", phone.Show());
            phone.Tap("Ok");
            using (var db = new SqliteDB())
                Assert.All(db.Checklisten.Where(c => c.LabelId >= 1 && c.LabelId <= 3).ToList(), c => Assert.False(c.OK || c.NichtOK || c.Korrigiert || c.Bearbeitet));
        }
    

        [Fact]
        public void Abschliessen_OhneKundenunterschrift_WarntWennGlobalesMerkmal23Gesetzt()
        {
            var phone = InDerAusfuehrung("18501");
            // global feature 23, stored the way the app stores the server's answer, before the first tap on Abschließen
            var global = Einstellung.Lesen(Einstellung.Keys.FeaturesGlobal).PadRight(23, '0').ToCharArray();
            global[22] = '1';
            var antwort = new System.Xml.XmlDocument();
            antwort.LoadXml("<labelmobile><content><features><featurestrings><benutzer>" + Einstellung.Lesen(Einstellung.Keys.Features)
                + "</benutzer><global>" + new string(global) + "</global></featurestrings></features><stempeluhr>1</stempeluhr></content></labelmobile>");
            Assert.True(Feature.ReadFeaturesFromResponse(antwort));
            phone.WillAnswer("10,10 60,40 90,20;20,50 80,50");
            // These steps do the same as Unterschreiben, so only the employee signs and the
            // customer signature stays missing.
            TippeNach(phone, "Unterschrift Mitarbeiter", null);
            if (phone.Show().Contains("[Unterschreiben]"))
                Tippe(phone, "Unterschreiben");
            phone.Tap("unterschrift");
            Tippe(phone, "Fertig");

            Tippe(phone, "Abschließen");
            // A "Keine Leistung" question may come first, since this order has no work entries,
            // and it is confirmed if shown.
            if (phone.Show().Contains("== Keine Leistung =="))
                phone.Tap("Ja");
            Assert.Contains("Soll der Auftrag ohne Kundenunterschrift abgeschlossen werden?", phone.Show());
            // Abbrechen keeps the order open on its page. The second attempt answers Ja and
            // reaches the completion overlay.
            phone.Tap("Abbrechen");
            Assert.Contains("== KDAusfuehrungPage ==", phone.Show());
            Tippe(phone, "Abschließen");
            if (phone.Show().Contains("== Keine Leistung =="))
                phone.Tap("Ja");
            Assert.Contains("Soll der Auftrag ohne Kundenunterschrift abgeschlossen werden?", phone.Show());
            phone.Tap("Ja");
            Assert.Contains("== AbschlussOverlay ==", phone.Show());
        }

        [Fact]
        public void Job45_Folgearbeiten_DerFolgeauftragWirdMitDemAbschlussHochgeladen()
        {
            var phone = InDerAusfuehrung("18505");
            Unterschreiben(phone, "Unterschrift Mitarbeiter");
            Tippe(phone, "Abschließen");
            Tippe(phone, "Ja");

            TippeNach(phone, "Folgearbeiten");
            // Fertig without an office note for follow-up work is refused. Asking for a follow-up
            // order without a work text is refused too.
            Tippe(phone, "Fertig");
            Assert.Contains("Formulieren Sie eine Büroinfo zu den erforderlichen Folgearbeiten.", phone.Show());
            phone.Tap("Ok");
            Tippe(phone, "Folgeauftrag hinterlegen");
            Tippe(phone, "Fertig");
            Assert.Contains("Sie haben noch keinen Arbeitstext erfasst.", phone.Show());
            phone.Tap("Abbrechen");
            TippeNach(phone, "Arbeit");
            phone.Do("type " + phone.Number("text: ()") + " Verdichter tauschen");
            phone.Tap("Übernehmen");
            Tippe(phone, "Fertig");
            Assert.Contains("[Folgeauftrag vorhanden]", phone.Show());
            Tippe(phone, "Fertig");
            // Waits up to 20 seconds for the time-clock popup that follows the upload.
            MainLoop.RunUntil(() => phone.Show().Contains("== StempeluhrPopup =="), TimeSpan.FromSeconds(20));

            // The follow-up order is found by its hauptauftrag link. It carries the entered work
            // text and adrbau 7, and the main order points back to it through folgeauftrag.
            var folge = Harness.Server.State.Element("kds").Elements().Single(k => (string)k.Attribute("hauptauftrag") == "18505");
            Assert.Equal("Verdichter tauschen", (string)folge.Attribute("auftragstext"));
            Assert.Equal("7", (string)folge.Attribute("adrbau"));
            var kd = AmServer("kds", "id", 18505);
            Assert.Equal((string)folge.Attribute("id"), (string)kd.Attribute("folgeauftrag"));
            Assert.Equal("300", (string)kd.Attribute("statusneu"));
        }
    }
}
