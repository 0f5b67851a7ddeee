/*
 * UI tests for the warehouse scanner and the mobile catalogue update on the simulated phone,
 * mostly as the storekeeper who logs in with 4/lager. A number is entered or scanned, Erfassen
 * starts the entry, and the first time the catalogue is fetched. Articles are searched, counted
 * and sent with Fertig as a document. The sent document is read from the server's dokumente, and
 * the chosen items from the local MatArtikel table. Tests that change server data restore it in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Jobs 49 (the warehouse scanner: LagerPage, ScanPage, material_upload) and 10 (updating the mobile catalogue).
    public class LagerTests
    {
        /// <summary>Records whether the phone keeps its screen on when the catalogue request reaches the server.</summary>
        sealed class BildschirmZeuge : StringWriter
        {
            /// <summary>
            /// Stays null until the catalogue request shows up in the log.
            /// </summary>
            public bool? AnBeimAbruf;
            /// <summary>
            /// Only this overload records, and nothing is written to the underlying buffer. The
            /// line naming the catalogue download captures KeepScreenOn at that moment.
            /// </summary>
            public override void WriteLine(string value)
            {
                if (value != null && value.Contains("download_dalvelia_katalog")) AnBeimAbruf = Xamarin.Essentials.DeviceDisplay.KeepScreenOn;
            }
        }

        /// <summary>
        /// The newest document is the last one in the server state.
        /// </summary>
        static XElement LetztesDokument() => Harness.Server.State.Element("dokumente").Elements("dok").Last();

        static void Eintragen(Phone phone, string zeilenende, string text) => phone.Do("type " + phone.Number(zeilenende) + " " + text);

        /// <summary>Lena Lager opens the warehouse scanner and records for <paramref name="nummer"/>; the first time the catalogue is fetched.</summary>
        static Phone InDerErfassung(string nummer, Action vorher = null)
        {
            // Logs in as 4/lager and opens the scanner.
            var phone = Harness.LoggedIn("4", "lager");
            Tippe(phone, "Lagerscanner");
            // vorher runs after the scanner opens and before any number is entered.
            vorher?.Invoke();
            if (nummer != null) phone.TypeInto("", nummer);
            Tippe(phone, "Erfassen");
            // Ja confirms fetching the catalogue, and Ok closes the message that the update
            // finished.
            phone.Tap("Ja");
            Assert.Contains("Aktualisierung beendet", phone.Show());
            phone.Tap("Ok");
            return phone;
        }

        static void Suchen(Phone phone, string text)
        {
            phone.Do("type " + phone.Number("entry: (Suchbegriff(e))") + " " + text);
            phone.Tap("Suchen");
        }

        /// <summary>
        /// Opens the quantity field, then taps each character of the formula on its keypad.
        /// </summary>
        static void Formel(Phone phone, string menge, string formel)
        {
            phone.Tap(menge);
            foreach (var zeichen in formel) phone.Tap(zeichen.ToString());
            phone.Tap("Übernehmen");
        }

        /// <summary>
        /// Local positions in the order they were added.
        /// </summary>
        static MatArt[] Positionen()
        {
            using (var db = new SqliteDB())
                return db.MatArtikel.OrderBy(a => a.Id).ToArray();
        }

        [Fact]
        public void Lagerscanner_BuchtMaterialAufDenAuftrag_UndEineUnbekannteNummerZeigtDieMeldung()
        {
            var phone = Harness.LoggedIn("4", "lager");
            Tippe(phone, "Lagerscanner");
            phone.TypeInto("", "99999");
            Tippe(phone, "Erfassen");
            // The number matches neither a project nor an order.
            Assert.Contains("Das Dokument konnte weder einem Projekt, noch einem Auftrag zugeordnet werden.", phone.Show());
            phone.Tap("Ok");
            // The entry now shows 99999 and is typed over with a known order.
            Eintragen(phone, "entry: 99999", "24001");
            Tippe(phone, "Erfassen");
            phone.Tap("Ja");
            phone.Tap("Ok");

            Suchen(phone, "rohr");
            Assert.Contains("Kupferrohr 15 mm", phone.Show());
            // Two plus and one minus leave one unit of a single article.
            phone.Tap("plus.png");
            phone.Tap("plus.png");
            phone.Tap("minus.png");
            Assert.Contains("[Gewählte Artikel (1)]", phone.Show());
            phone.Tap("Fertig");

            Assert.Contains("== LagerPage ==", phone.Show());
            var dok = LetztesDokument();
            Assert.Equal(("18", "1", "5", "1", "0"), ((string)dok.Attribute("art"), (string)dok.Attribute("kd"), (string)dok.Attribute("lager"),
                (string)dok.Attribute("inkdmat"), (string)dok.Attribute("negativmenge")));
            var position = dok.Elements("position").Single();
            // The quantity is sent as text with a decimal comma and two places.
            Assert.Equal(("CU-15", "1,00"), ((string)position.Attribute("artnr"), (string)position.Attribute("menge")));
            // The local positions are cleared once the document is sent.
            Assert.Empty(Positionen());
        }

        [Fact]
        public void Katalog_AusDenEinstellungen_ErsetztDieTabellen_MitEingeschaltetemBildschirm()
        {
            var phone = Harness.LoggedIn();
            using (var db = new SqliteDB())
            {
                // An old catalogue and article are seeded, so the test can see the update replace
                // the tables.
                db.DalveliaArtikel.Add(new DalveliaArt { Artnr = "ALT-1", Katnr = 9, Kurztext = "alt", Lme = "", Suchwort = "", Ean = "" });
                db.Kataloge.Add(new Katalog { Nummer = 9, Name = "Alter Katalog", IsDalvelia = 1 });
                db.SaveChanges();
            }
            Feature.Paket = Feature.Pakete.Service;
            var zeuge = new BildschirmZeuge();
            // The witness listens only while the update runs; finally detaches it, even when a tap
            // fails.
            Harness.Server.Log = zeuge;
            try
            {
                Tippe(phone, "Einstellungen");
                phone.Tap("Mobilen Katalog aktualisieren");
                phone.Tap("Ja");
            }
            finally { Harness.Server.Log = null; }

            // The screen was kept on during the download and switched off again afterwards.
            Assert.True(zeuge.AnBeimAbruf);
            Assert.False(Xamarin.Essentials.DeviceDisplay.KeepScreenOn);
            Assert.Contains("Der mobile Katalog wurde erfolgreich aktualisiert", phone.Show());
            var artikel = Harness.Server.State.Element("artikel").Elements("art").ToList();
            using (var db = new SqliteDB())
            {
                // Local articles match the server's count, and only the server's two catalogues
                // remain, so the old entries are gone.
                Assert.Equal(artikel.Count, db.DalveliaArtikel.Count());
                Assert.Equal(new[] { "Elektro", "Haustechnik" }, db.Kataloge.Select(k => k.Name).OrderBy(n => n).ToArray());
                var rohr = db.DalveliaArtikel.Single(a => a.Artnr == "CU-15");
                Assert.Equal((1, "Kupferrohr 15 mm", "m", "KUPFERROHR", "4001234567894", 11.40, 6.20),
                    (rohr.Katnr, rohr.Kurztext, rohr.Lme, rohr.Suchwort, rohr.Ean, rohr.Preis, rohr.EK.Value));
            }
        }

        [Fact]
        public void Katalog_OhneMobilenKatalogAufDemServer_MeldetEs_UndGehtZurueck()
        {
            // Held so that finally can set dalvelia back to 1 on every catalogue.
            var kataloge = Harness.Server.State.Element("kataloge").Elements("katalog").ToList();
            try
            {
                var phone = InDerErfassungOhneKatalog(kataloge);
                Assert.Contains("Mobiler Katalog steht nicht zur Verfügung", phone.Show());
                phone.Tap("Ok");
                Assert.Contains("Es ist kein mobiler Katalog hinterlegt!", phone.Show());
                phone.Tap("Ok");
                Assert.Contains("== LagerPage ==", phone.Show());
            }
            finally { foreach (var k in kataloge) k.SetAttributeValue("dalvelia", "1"); }
        }

        static Phone InDerErfassungOhneKatalog(System.Collections.Generic.List<XElement> kataloge)
        {
            var phone = Harness.LoggedIn("4", "lager");
            Tippe(phone, "Lagerscanner");
            phone.TypeInto("", "24001");
            // The flags are cleared after the scanner opens but before Erfassen, so the fetch
            // finds no mobile catalogue.
            foreach (var k in kataloge) k.SetAttributeValue("dalvelia", "0");
            Tippe(phone, "Erfassen");
            phone.Tap("Ja");
            return phone;
        }

        [Fact]
        public void Auswahl_KatalogwahlMengenFormelEindeutigeSucheUndEntfernen()
        {
            var phone = InDerErfassung("24001");

            // a chosen catalogue limits the search
            phone.Tap("Alle Kataloge");
            phone.Tap("Elektro");
            phone.Tap("Übernehmen");
            Suchen(phone, "e");
            Assert.Contains("Steckdose Unterputz", phone.Show());
            Assert.DoesNotContain("Kupferrohr", phone.Show());
            // The cross clears the catalogue choice before the next search.
            phone.Tap("cross_lila.png");
            // minus at 0 stays 0 and selects nothing
            phone.Do("type " + phone.Number("entry: e") + " ventil");
            phone.Tap("Suchen");
            phone.Tap("minus.png");
            // Minus at 0 stays 0 and adds no "Gewählte Artikel" entry.
            Assert.Contains("[0]", phone.Show());
            Assert.DoesNotContain("Gewählte Artikel", phone.Show());
            // a formula sets the quantity and is kept with the position
            Formel(phone, "0", "2*3");
            Assert.Contains("[6]", phone.Show());
            // The formula's result, 6, becomes the quantity, and the formula text is stored with
            // the position.
            Assert.Equal(("TV-12", 6.0, "2*3"), (Positionen().Single().Artnr, Positionen().Single().Menge, Positionen().Single().Formel));
            // the unique search counts each scan of the EAN once
            foreach (var haken in phone.Show().Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith("[frame]")).Select(l => l.Split(')')[0]).ToList())
                phone.Do("tap " + haken);
            // With unique search set, two scans of the same EAN give one position with quantity 2.
            phone.WillAnswer("4001234567894");
            phone.Tap("scan.png");
            phone.WillAnswer("4001234567894");
            phone.Tap("scan.png");
            Assert.Contains("Kupferrohr 15 mm", phone.Show());
            Assert.Contains("[2]", phone.Show());
            Assert.Equal(new[] { ("TV-12", 6.0), ("CU-15", 2.0) }, Positionen().Select(p => (p.Artnr, p.Menge)).ToArray());
            // removing the selected article that is not among the hits takes it off the document
            phone.Tap("Gewählte Artikel (2)");
            // Swiping left on the 6,00 line and confirming removes that position.
            phone.Do("swipe " + phone.Number("[6,00]") + " left");
            phone.Tap("Ja");
            Assert.Contains("[Gewählte Artikel (1)]", phone.Show());
            Assert.Equal(new[] { "CU-15" }, Positionen().Select(p => p.Artnr).ToArray());
        }

        [Fact]
        public void Fertig_OhneArtikelMeldetEs_RuecknahmeUndBestellungWerdenSoGesendet()
        {
            // a scanned "-" number is a return; a Bestellung carries no storage location
            var phone = Harness.LoggedIn("4", "lager");
            Tippe(phone, "Lagerscanner");
            // A leading "-" marks a return; the entry shows the number without it.
            phone.WillAnswer("-P-24017");
            phone.Tap("scan.png");
            Assert.Contains("entry: P-24017", phone.Show());
            Tippe(phone, "Erfassen");
            phone.Tap("Ja");
            phone.Tap("Ok");
            phone.Tap("Fertig");
            // Fertig with no articles only shows the message.
            Assert.Contains("Sie haben noch keine Artikel erfasst.", phone.Show());
            phone.Tap("Ok");
            Suchen(phone, "dicht");
            phone.Tap("plus.png");
            phone.Tap("Fertig");
            var dok = LetztesDokument();
            // The return is booked on the project, with negativmenge 1.
            Assert.Equal(("18", "1", "0", "5", "1"), ((string)dok.Attribute("art"), (string)dok.Attribute("projekt"), (string)dok.Attribute("kd"),
                (string)dok.Attribute("lager"), (string)dok.Attribute("negativmenge")));

            phone.TypeInto("", "24002");
            // The type switches from Lagerentnahme to Bestellung, which sends no storage location
            // (lager 0).
            phone.Tap("Lagerentnahme");
            phone.Tap("Bestellung");
            phone.Tap("Übernehmen");
            Tippe(phone, "Erfassen");
            Suchen(phone, "dicht");
            phone.Tap("plus.png");
            phone.Tap("Fertig");
            dok = LetztesDokument();
            Assert.Equal(("7", "2", "0"), ((string)dok.Attribute("art"), (string)dok.Attribute("kd"), (string)dok.Attribute("lager")));
        }

        [Fact]
        public void Nummer_GescannteFormateWerdenZurProjektOderAuftragsnummer()
        {
            // Lena has no storage location, and the server names none
            var lena = Harness.Server.State.Element("personal").Elements("pers").Single(p => (string)p.Attribute("id") == "4");
            // Keeps the storage locations so finally can put them back.
            var lagerorte = Harness.Server.State.Element("grunddaten").Element("lagerorte");
            var lager = lagerorte.Elements().ToList();
            // Without Lena's lagerprojekt and any locations, the scanner opens with "Kein Lager
            // vorhanden".
            lena.SetAttributeValue("lagerprojekt", null);
            lagerorte.RemoveNodes();
            try
            {
                var phone = Harness.LoggedIn("4", "lager");
                Tippe(phone, "Lagerscanner");
                Assert.Contains("Kein Lager vorhanden", phone.Show());
                // codes of no known format stand as scanned
                foreach (var (code, nummer) in new[] {
                    ("<IDENT><PROJECT><BUYER_REFERENCE>24003 AID</BUYER_REFERENCE></PROJECT></IDENT>", "24003"),
                    ("000024001", "24001"), ("$P$24021", "P-24021"), ("{\"KDA\":\"24002\"}", "24002"),
                    ("<IDENT><PROJECT/></IDENT>", "<IDENT><PROJECT/></IDENT>"), ("{\"Auftrag\":\"24002\"}", "{\"Auftrag\":\"24002\"}") })
                {
                    phone.WillAnswer(code);
                    phone.Tap("scan.png");
                    // Each scanned code must turn into the expected number in the entry.
                    Assert.Contains("entry: " + nummer, phone.Show());
                }
                // The scans carry no "-", so the return switch stays off.
                Assert.Contains("switch: off\nRücknahme", phone.Show());
            }
            finally
            {
                // Restores Lena's storage location and the saved locations for the tests that
                // follow.
                lena.SetAttributeValue("lagerprojekt", "L-001");
                lagerorte.Add(lager);
            }
        }
    }
}
