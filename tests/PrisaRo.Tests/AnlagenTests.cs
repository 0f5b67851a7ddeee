/*
 * Drives a logged-in phone through the installation screens of the seeded data and checks what the
 * screen shows, what reached the fake server's XML state and what the local SQLite database holds.
 * AnlagenDerAdresse and Lueftung navigate from the address search into an address's installation
 * list, and Anlage reads one installation back from the server state by its id. Controls are
 * addressed by their current text, so after typing into an entry the next step looks that entry up
 * again under its new text. Dispose runs after each test and lets leftover app work finish.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using Xamarin.Forms.Internals;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Installations (jobs 26-29): browse and open, edit and upload, the record card, the maintenance dates.
    public class AnlagenTests : IDisposable
    {
        /// <summary>
        /// Sleeps 600 ms, longer than the half-second push guard that Warte in AufgabenTests waits
        /// out, then runs the main loop until it is idle, so pages or requests a test started are
        /// done before the next test logs in.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        /// <summary>
        /// Logs in, searches the addresses for suchwort and presses enter on the entry that now
        /// shows that word, then opens the row zeile and its installation list; the returned phone
        /// shows AnlagenPage.
        /// </summary>
        static Phone AnlagenDerAdresse(string suchwort, string zeile)
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Adressen");
            phone.TypeInto("Suchen", suchwort);
            phone.Do("enter " + phone.Number("entry: " + suchwort));
            Tippe(phone, zeile);
            Tippe(phone, "Anlagen");
            return phone;
        }

        // the seed's ventilation system of WOHNBAU-SUED (installation 1301), opened from its address
        static Phone Lueftung()
        {
            var phone = AnlagenDerAdresse("wohnbau", "WOHNBAU-SUED");
            Tippe(phone, "Lüftungsanlage Treppenhaus");
            return phone;
        }

        /// <summary>
        /// Single throws when no installation or more than one carries the id, so an installation
        /// missing on the server fails here instead of yielding null.
        /// </summary>
        static XElement Anlage(int id) => Harness.Server.State.Element("anlagen").Elements().Single(a => (int)a.Attribute("id") == id);

        [Fact]
        public void Anlagen_ListWithDevices_FilterAndSwitch_OpenTheInstallationAndItsDevices()
        {
            var phone = AnlagenDerAdresse("schule", "SCHULE-OST");
            var screen = phone.Show();
            Assert.Contains("== AnlagenPage ==", screen);
            Assert.Contains("Gas-Brennwertkessel", screen);
            Assert.Contains("Umwälzpumpe Heizkreis 1", screen);

            // The counter reads shown / total: "xyz" matches none of the three installations, and
            // changing the filter to pumpe leaves only the circulation pump.
            phone.TypeInto("Filtern", "xyz");
            Assert.Contains("0 / 3", phone.Show());
            phone.Do("type " + phone.Number("entry: xyz") + " pumpe");
            Assert.Contains("1 / 3", phone.Show());
            // With the filter blanked, turning the switch off removes the pump from the list while
            // the boiler stays.
            phone.Do("type " + phone.Number("entry: pumpe") + " ");
            phone.Do("toggle " + phone.Number("switch: on"));
            screen = phone.Show();
            Assert.DoesNotContain("Umwälzpumpe", screen);
            Assert.Contains("Gas-Brennwertkessel", screen);

            Tippe(phone, "Gas-Brennwertkessel");
            screen = phone.Show();
            Assert.Contains("== AnlageDetailsPage ==", screen);
            Assert.Contains("entry: DEV-1001", screen);
            Assert.Contains("WV-100", screen);
            Assert.Contains("Baujahr 2015, 60 kW", screen);

            // Geräte on the boiler's details lists the devices under it: the pump appears and the
            // boiler itself does not.
            Tippe(phone, "Geräte");
            screen = phone.Show();
            Assert.Contains("== AnlagenPage ==", screen);
            Assert.Contains("Umwälzpumpe Heizkreis 1", screen);
            Assert.DoesNotContain("Gas-Brennwertkessel", screen);

            // a device without maintenance dates: its Wartung button takes no tap
            Tippe(phone, "Umwälzpumpe Heizkreis 1");
            Assert.Contains("Gerät", phone.Show());
            // The tap command reports "disabled" instead of tapping, because this pump has no
            // maintenance dates.
            Assert.Equal("disabled", phone.Do("tap " + phone.Number("[Wartung]")));
        }

        [Fact]
        public void Bearbeiten_SendsTheFields_ADeviceIdInUseStaysOnThePhone()
        {
            var phone = Lueftung();
            Tippe(phone, "Bearbeiten");
            // DEV-2001 is refused by the server, which keeps DEV-1301, so the edit stays on the
            // phone: ModifiedInApp is 1 and the new location text is stored locally.
            phone.Do("type " + phone.Number("entry: DEV-1301") + " DEV-2001");
            phone.Do("type " + phone.Number("entry: Dachboden") + " Dachboden, Nordseite");
            Tippe(phone, "Fertig");

            Assert.Contains("Die Anlage wurde auf dem Gerät gespeichert.", phone.Show());
            Assert.Equal("DEV-1301", (string)Anlage(1301).Attribute("deviceid"));
            using (var db = new SqliteDB())
            {
                var lokal = db.Anlagen.Single(a => a.LabelId == 1301);
                Assert.Equal(1, lokal.ModifiedInApp);
                Assert.Equal("Dachboden, Nordseite", lokal.Standorttext);
            }

            // A second edit to an id not in use uploads it together with the location text held
            // from the first edit, leaves the name as it was and clears ModifiedInApp.
            Tippe(phone, "Bearbeiten");
            phone.Do("type " + phone.Number("entry: DEV-2001") + " DEV-1313");
            Tippe(phone, "Fertig");

            Assert.Equal("DEV-1313", (string)Anlage(1301).Attribute("deviceid"));
            Assert.Equal("Dachboden, Nordseite", (string)Anlage(1301).Attribute("standorttext"));
            Assert.Equal("Lüftungsanlage Treppenhaus", (string)Anlage(1301).Attribute("name"));
            using (var db = new SqliteDB())
                Assert.Equal(0, db.Anlagen.Single(a => a.LabelId == 1301).ModifiedInApp);
        }

        [Fact]
        public void Karteikarte_HistoryAndAnEditedValueGoesUp()
        {
            var phone = Lueftung();
            Tippe(phone, "Karteikarte");
            var screen = phone.Show();
            Assert.Contains("Luftmenge m³/h", screen);
            Assert.Contains("850", screen);

            Tippe(phone, "Bearbeiten");
            Tippe(phone, "logbuch.png");
            screen = phone.Show();
            Assert.Contains("Messwerthistorie Luftmenge m³/h", screen);
            // The history lists values newest first, so 870, the newer measurement, must appear
            // above 900.
            Assert.True(screen.IndexOf(": 870") < screen.IndexOf(": 900"), "newest first:\n" + screen);
            Tippe(phone, "Ok");

            // After Fertig the server holds 820 for entry 1301, and the local entry is no longer
            // marked: ModifiedInApp 0 and an empty OldWert.
            phone.Do("type " + phone.Number("entry: 850") + " 820");
            Tippe(phone, "Fertig");

            Assert.Contains("== KarteikartenPage ==", phone.Show());
            Assert.Equal("820", Anlage(1301).Elements("eintrag").Single(e => (int)e.Attribute("id") == 1301).Value);
            using (var db = new SqliteDB())
            {
                var eintrag = db.Karteieintraege.Single(e => e.LabelId == 1301);
                Assert.Equal(("820", 0, ""), (eintrag.Wert, eintrag.ModifiedInApp, eintrag.OldWert));
            }
        }

        // A value changed on the phone stays while Solrira still has the old one; a newer value from Solrira wins.
        [Fact]
        public void Karteikarte_ALocalChangeStaysUntilSolriraChangesTheValue()
        {
            Harness.LoggedIn();
            // Builds the one-entry card as Solrira answers it, with wert as the value of entry
            // 1301.
            XmlNode Karte(string wert)
            {
                var doc = new XmlDocument();
                doc.LoadXml("<karteikarte><eintrag id=\"1301\" bez=\"Luftmenge m³/h\" kz=\"N\" pos=\"1\">" + wert + "</eintrag></karteikarte>");
                return doc.DocumentElement;
            }
            var karte = new Models.Karteikarte(1301);
            karte.UpdateFromSolriraResponse(Karte("850"), null);
            // Changing Wert on the phone marks the entry and keeps the server's value 850 in
            // OldWert.
            karte.Eintraege.Single().Wert = "820";
            Assert.Equal((1, "850"), (karte.Eintraege.Single().ModifiedInApp, karte.Eintraege.Single().OldWert));
            karte.SaveToDb();

            karte = Models.Karteikarte.FromDb(1301);
            // The server still reports 850, equal to OldWert, so the local 820 and its mark
            // survive.
            karte.UpdateFromSolriraResponse(Karte("850"), null);
            Assert.Equal(("820", 1), (karte.Eintraege.Single().Wert, karte.Eintraege.Single().ModifiedInApp));

            // 900 differs from OldWert 850, so the server's value replaces 820; no SaveToDb comes
            // before FromDb, so UpdateFromSolriraResponse writes the result to the database
            // itself.
            karte.UpdateFromSolriraResponse(Karte("900"), null);
            karte = Models.Karteikarte.FromDb(1301);
            Assert.Equal(("900", 0), (karte.Eintraege.Single().Wert, karte.Eintraege.Single().ModifiedInApp));
        }

        [Fact]
        public void Wartungstermine_OfTheOneInstallation_AndTheKeyNumberAsQr()
        {
            var phone = Lueftung();
            Tippe(phone, "Wartung");
            var screen = phone.Show();
            Assert.Contains("== WartungsterminePage ==", screen);
            Assert.Contains("Filterwechsel", screen);
            Assert.Contains(" alle 6 Monate", screen);
            Assert.Contains("Jahresinspektion", screen);
            Assert.Contains(" alle 1 Jahre", screen);
            Assert.Contains("Ventilator und Klappen prüfen", screen);
            // Jahreswartung must not appear, so the page lists only the dates of installation
            // 1301.
            Assert.DoesNotContain("Jahreswartung", screen);

            // kept with the installation, as the order pages read them
            Assert.Equal(new[] { "Filterwechsel", "Jahresinspektion" }, Data.Anlage.GetFromDb(1301).WartungstermineList.Select(w => w.Wartart).OrderBy(w => w));
            // Nothing is stored under label id 1, so the query does not fall back to other
            // installations' dates.
            Assert.Empty(Wartungstermin.GetTermineFromDbByAnlageLabelId(1));

            phone.Do("back");
            // The key icon on the installation page opens a QR code page that must show S1301.
            Tippe(phone, "schluessel.png");
            screen = phone.Show();
            Assert.Contains("== QrCodePage ==", screen);
            Assert.Contains("S1301", screen);
        }
    }
}
