using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using Xamarin.Forms.Internals;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Services and material on an order or project (jobs 40, 41): orders and projects open past the basic package only because
    // the test sets Feature.Paket; then a person carries them out on the phone.
    public class LeistungMaterialTests
    {
        static T Run<T>(Func<Task<T>> work)
        {
            var task = work();
            MainLoop.RunUntil(() => task.IsCompleted, TimeSpan.FromSeconds(30));
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Splits the screen dump into trimmed lines; tappable lines start with their number and
        /// ")", as in "7) [Fertig]", which Nummer relies on.
        /// </summary>
        static string[] Zeilen(Phone phone) => phone.Show().Split('\n').Select(l => l.Trim()).ToArray();

        /// <summary>
        /// Reads the digits before the first ")": "12) [Übernehmen]" gives 12.
        /// </summary>
        static int Nummer(string zeile) => int.Parse(zeile.Substring(0, zeile.IndexOf(')')));

        /// <summary>Taps the numbered line next to <paramref name="text"/>: the one holding it, else the one before it (a row's label).</summary>
        static void TippeAuf(Phone phone, string text, bool letzte = false)
        {
            // Waits and settles first so the dump reflects the previous tap before it is searched.
            Thread.Sleep(550);
            phone.Settle();
            var zeilen = Zeilen(phone);
            // With letzte the last matching line is taken, which tells apart captions that appear
            // more than once on the screen.
            int i = letzte ? Array.FindLastIndex(zeilen, l => l.Contains(text)) : Array.FindIndex(zeilen, l => l.Contains(text));
            Assert.True(i >= 0, "no '" + text + "' on the screen:\n" + phone.Show());
            while (!zeilen[i].Contains(") ")) i--;
            // The loop above walks up from the matching line to the nearest numbered line, so a
            // label printed below its control taps that control.
            phone.Do("tap " + Nummer(zeilen[i]));
        }

        /// <summary>
        /// Buttons appear in the dump as "[caption]"; the last such match is tapped.
        /// </summary>
        static void TippeLetzte(Phone phone, string knopf) => TippeAuf(phone, "[" + knopf + "]", true);

        /// <summary>
        /// Taps in the order given, and each tap gets TippeAuf's wait and settle first.
        /// </summary>
        static void Tippe(Phone phone, params string[] knoepfe) { foreach (var k in knoepfe) TippeLetzte(phone, k); }

        static void Warte(Phone phone, string text)
        {
            // Polls up to 40 times at 250 ms, about ten seconds, then asserts so a failure prints
            // the screen.
            for (int i = 0; i < 40 && !phone.Show().Contains(text); i++) { Thread.Sleep(250); phone.Settle(); }
            Assert.Contains(text, phone.Show());
        }

        /// <summary>A time in the app's time picker: the hour from the hour list, the minute from the quick minutes.</summary>
        static void Zeit(Phone phone, string feld, int stunde, int minute)
        {
            // Opens the picker through the field's "[label:" row, for example "[Dauer:".
            TippeAuf(phone, "[" + feld + ":");
            phone.Tap(stunde.ToString());
            // The minute is found as the last "[n]" match, so a number that is also in the hour
            // list, such as 0 in Zeit(phone, "Von", 8, 0), is taken from the quick minutes.
            TippeLetzte(phone, minute.ToString());
            Tippe(phone, "Übernehmen");
        }

        static void Text(Phone phone, string knopf, string text)
        {
            Tippe(phone, knopf);
            // The popup's empty text field shows as a line ending "text: ()"; the first such line
            // is typed into.
            phone.Do("type " + Nummer(Zeilen(phone).First(l => l.EndsWith("text: ()"))) + " " + text);
            Tippe(phone, "Übernehmen");
        }

        // order 24001 of Max, opened in the service list and carried out
        static Phone InDerAusfuehrung()
        {
            // Opens the order from the service list, sets the service package before the tap,
            // dismisses the refresh message while it shows, closes the time clock popup and starts
            // execution.
            var phone = Harness.LoggedIn();
            Tippe(phone, "Kundendienst");
            Warte(phone, "[24001]");
            // Set after the list has loaded and before the order is opened, since the order opens
            // past the basic package only with it.
            Feature.Paket = Feature.Pakete.Service;
            Tippe(phone, "24001");
            // the list refreshes its orders after showing them
            for (int i = 0; i < 20 && phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist."); i++)
            {
                // At most 20 rounds of dismissing the message, waiting and opening again.
                Tippe(phone, "Ok");
                Thread.Sleep(500);
                Tippe(phone, "24001");
            }
            // Opening the order shows the time clock popup first, and it must be closed before
            // "Ausführen" can be tapped.
            Warte(phone, "== StempeluhrPopup ==");
            Tippe(phone, "Schließen");
            Tippe(phone, "Ausführen");
            Assert.Contains("== KDAusfuehrungPage ==", phone.Show());
            return phone;
        }

        /// <summary>
        /// Single fails on zero or several bookings with that work text, so each test gives its
        /// service a text of its own.
        /// </summary>
        static XElement Buchung(string arbeit) => Harness.Server.State.Element("buchungen").Elements().Single(b => (string)b.Attribute("arbeit") == arbeit);

        [Fact]
        public void Job40_ServiceOnAnOrder_DateOutsideTheRangeRefused_SavedAndUploaded()
        {
            var phone = InDerAusfuehrung();
            Tippe(phone, "plus.png");
            // A new service starts on today's date.
            Assert.Contains("[Datum: " + DateTime.Today.ToString("dd.MM.yyyy") + "]", phone.Show());

            // 7 days ahead and 14 back are allowed (seed: tage_im_voraus, tage_rueckwirkend)
            var heute = DateTime.Today;
            // Picks a day 8 days ahead if it stays in this month, else 15 days back, one past each
            // allowed limit. Today the 10th of a 30-day month gives 18; the 25th gives 33 > 30, so
            // 10.
            int tag = heute.Day + 8 <= DateTime.DaysInMonth(heute.Year, heute.Month) ? heute.Day + 8 : heute.Day - 15;
            TippeAuf(phone, "[Datum:");
            // The day is tapped by number in the picker's current month.
            phone.Tap(tag.ToString());
            Tippe(phone, "Übernehmen");
            Assert.Contains("Das Leistungsdatum liegt außerhalb des möglichen Buchungszeitraumes", phone.Show());
            Tippe(phone, "Ok");
            // After the refusal the date falls back to today.
            Assert.Contains("[Datum: " + heute.ToString("dd.MM.yyyy") + "]", phone.Show());

            Assert.Contains("[Stundenart: Normalstunde]", phone.Show());
            Zeit(phone, "Dauer", 1, 30);
            Assert.Contains("[Dauer: 01:30]", phone.Show());
            Tippe(phone, "Arbeitsbereich");
            TippeAuf(phone, "Wartung");
            Tippe(phone, "Fertig");
            // typed into the page's own entry and editor (the popups of Ort/Lage and Ausgeführte Arbeit store them too)
            phone.Do("type " + phone.Number("entry: ()") + " Heizraum UG");
            phone.Do("type " + phone.Number("text: ()") + " Brenner gereinigt, Abgaswerte gemessen");
            Tippe(phone, "Zulage hinzufügen");
            Tippe(phone, "Schmutzzulage je Stunde");
            Tippe(phone, "Übernehmen");
            Assert.Contains("[Schmutzzulage je Stunde]", phone.Show());
            Tippe(phone, "Fertig");

            // The row button counts the order's services.
            Assert.Contains("[1 Leistung]", phone.Show());
            TippeAuf(phone, "[1 Leistung]");
            Assert.Contains("Brenner gereinigt, Abgaswerte gemessen", phone.Show());
            Assert.Contains("1:30 Std.", phone.Show());
            Assert.Contains("1 Std Schmutzzulage je Stunde", phone.Show());
            TippeAuf(phone, "Alle hochladen");

            var buchung = Buchung("Brenner gereinigt, Abgaswerte gemessen");
            // 1:30 goes up as decimal hours with a comma, "1,5".
            Assert.Equal(("1", "1", "1,5", "1", "Heizraum UG", "1"), ((string)buchung.Attribute("persnr"), (string)buchung.Attribute("kd"), (string)buchung.Attribute("stunden"),
                (string)buchung.Attribute("arbeitsbereich"), (string)buchung.Attribute("ort"), (string)buchung.Attribute("stundenart")));
            Assert.Equal("1", (string)buchung.Element("zulage").Attribute("id"));
            // The local service keeps the id the server gave its booking.
            using (var db = new SqliteDB())
                Assert.Equal((int)buchung.Attribute("id"), db.Leistungen.Single().BuchungArbeitszeitLabelId);
        }

        [Fact]
        public void Job41_MaterialOnAnOrder_TemplateFormulaAndScan_DocumentWithItsPositionsSent()
        {
            var phone = InDerAusfuehrung();
            // The order's template plans two positions.
            Assert.Contains("2 Positionen geplant", phone.Show());
            TippeAuf(phone, "Positionen verbaut");
            Assert.Contains("DS-100", phone.Show());
            Assert.Contains("ZE-100", phone.Show());

            // the first position of the order's template: its quantity as a formula
            TippeAuf(phone, "Dichtungssatz Brenner");
            TippeAuf(phone, "Menge:");
            // After tapping "Menge:", the line right after it is the quantity control, and tapping
            // it opens the calculator.
            var nachMenge = Zeilen(phone).SkipWhile(l => !l.StartsWith("Menge:")).Skip(1).First();
            phone.Do("tap " + Nummer(nachMenge));
            // CE clears the old value; 2*(1+2) = 6, shown as "6,00", and the formula text travels
            // with the position.
            Tippe(phone, "CE", "2", "*", "(", "1", "+", "2", ")", "Übernehmen");
            Assert.Contains("6,00", phone.Show());

            // a barcode with catalogue and article number, found by the ERP article search
            phone.WillAnswer("1.TV-12");
            Tippe(phone, "Scannen");
            Assert.Contains("Thermostatventil", phone.Show());
            Tippe(phone, "Fertig");
            // Two template positions plus the scanned one make three.
            Assert.Contains("3 Positionen verbaut", phone.Show());

            // once the order is closed its material is only shown
            var auftrag = ((Modules.Kundendienst.Ausfuehrung.KDAusfuehrungViewModel)phone.Screen.TopPage().BindingContext).Auftrag;
            // Marks the order as closed, so the material page only shows the material.
            auftrag.IsHochladbar = 1;
            TippeAuf(phone, "Positionen verbaut");
            Assert.Contains("== KdMatPage ==", phone.Show());
            Assert.Contains("Thermostatventil", phone.Show());

            // An empty string is the expected result of a successful material upload.
            Assert.Equal("", Run(() => auftrag.UploadMaterial(null)));
            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            Assert.Equal("1", (string)dok.Attribute("kd"));
            var positionen = dok.Elements("position").Select(p => ((string)p.Attribute("artnr"), (string)p.Attribute("menge"), (string)p.Attribute("formel"))).ToList();
            // Positions keep their order; untouched template and scanned positions carry quantity
            // 1,00 and no formula.
            Assert.Equal(new[] { ("DS-100", "6,00", "2*(1+2)"), ("ZE-100", "1,00", ""), ("TV-12", "1,00", "") }, positionen);
        }

        [Fact]
        public void VonBisZeit_ToBeforeFromMovesFrom_ABreakLongerThanTheSpanIsRefused()
        {
            var phone = InDerAusfuehrung();
            Tippe(phone, "plus.png");
            Tippe(phone, "Uhrzeit");
            Assert.Contains("[Von: ", phone.Show());

            // With "Bis" still empty or earlier, setting "Von" to 10:30 pulls "Bis" up to 10:30.
            Zeit(phone, "Von", 10, 30);
            Assert.Contains("[Bis: 10:30]", phone.Show());
            // A "Bis" before "Von" moves "Von" back to it, 09:45.
            Zeit(phone, "Bis", 9, 45);
            Assert.Contains("[Von: 09:45]", phone.Show());
            Zeit(phone, "Bis", 11, 15);
            // The span 09:45 to 11:15 is 1:30, so a 1:45 break leaves a negative time.
            Zeit(phone, "Pause", 1, 45);
            Text(phone, "Ort/Lage", "Keller");
            Text(phone, "Ausgeführte Arbeit", "Leck gesucht");
            Tippe(phone, "Arbeitsbereich");
            TippeAuf(phone, "Montage");
            Tippe(phone, "Fertig");
            Tippe(phone, "Fertig");

            // Saving is refused with this message.
            Assert.Contains("Die erfasste Arbeitszeit ist negativ. Bitte korrigieren Sie ihre Eingabe.", phone.Show());
            using (var db = new SqliteDB())
                Assert.Equal(0, db.Leistungen.Single().IsFertig);
        }

        [Fact]
        public void Job40_BilledTime_FollowsTheSpanUntilKeyed_ListedAsCustomerHoursAndUploaded()
        {
            // the billed time shows where the driving time doesn't (Feature 27 of Max off)
            var grunddaten = Harness.Server.State.Element("grunddaten");
            // Reads the seeded user with id "1" so its bits can be changed and restored.
            var max = Harness.Server.State.Element("personal").Elements().Single(p => (string)p.Attribute("id") == "1");
            var bits = (string)max.Attribute("benutzer");
            grunddaten.Element("leistung_inrechnungzeit").Value = "1";
            // Index 26 is the 27th character of the user bit string and is set to '0'; the
            // original string is kept for the finally block.
            max.SetAttributeValue("benutzer", bits.Remove(26, 1).Insert(26, "0"));
            try
            {
                var phone = InDerAusfuehrung();
                Tippe(phone, "plus.png");
                Tippe(phone, "Uhrzeit");
                Zeit(phone, "Von", 8, 0);
                Zeit(phone, "Bis", 10, 30);
                // Until it is keyed, the billed time follows the span: 08:00 to 10:30 is 02:30.
                Assert.Contains("[In Rechnung: 02:30]", phone.Show());
                Zeit(phone, "In Rechnung", 2, 0);
                // Once keyed to 02:00, widening the span to 11:00 no longer changes it.
                Zeit(phone, "Bis", 11, 0);
                Assert.Contains("[In Rechnung: 02:00]", phone.Show());
                Tippe(phone, "Arbeitsbereich");
                TippeAuf(phone, "Wartung");
                Tippe(phone, "Fertig");
                Text(phone, "Ausgeführte Arbeit", "Heizkreis entlüftet");
                Tippe(phone, "Fertig");

                TippeAuf(phone, "[1 Leistung]");
                Assert.Contains("Stunden für Kunde", phone.Show());
                // With the billed time shown, the row lists customer hours instead of the work
                // time.
                Assert.DoesNotContain("Arbeitszeit", phone.Show());
                Assert.Contains("2:00 Std.", phone.Show());
                Assert.DoesNotContain("hochgeladen", phone.Show());
                TippeAuf(phone, "Alle hochladen");
                // Waits for the row to show the upload, since upload here runs from the page.
                Warte(phone, "hochgeladen");
                // The billed time goes up in minutes: 2:00 is 120.
                Assert.Equal("120", (string)Buchung("Heizkreis entlüftet").Attribute("inrechnung"));
            }
            finally
            {
                grunddaten.Element("leistung_inrechnungzeit").Value = "0";
                max.SetAttributeValue("benutzer", bits);
            }
        }

        [Fact]
        public void Job40_AServiceEditedWithItsKilometres_AnotherDeleted_OnlyTheEditedOneGoesUp()
        {
            // the distance is kept where the server takes kilometres from the time recording
            var km = Harness.Server.State.Element("grunddaten").Element("KmAusZeitwirtschaft");
            km.Value = "1";
            try
            {
                var phone = InDerAusfuehrung();
                // Two one-hour services with different work texts, so each can be found alone
                // later.
                foreach (var arbeit in new[] { "Filter getauscht", "Pumpe geprüft" })
                {
                    Tippe(phone, "plus.png");
                    Zeit(phone, "Dauer", 1, 0);
                    Tippe(phone, "Arbeitsbereich");
                    TippeAuf(phone, "Wartung");
                    Tippe(phone, "Fertig");
                    Text(phone, "Ausgeführte Arbeit", arbeit);
                    Tippe(phone, "Fertig");
                }
                TippeAuf(phone, "[2 Leistungen]");
                TippeAuf(phone, "Filter getauscht");
                Tippe(phone, "Bearbeiten");
                TippeAuf(phone, "[Fahrtstrecke:");
                // Keys 12 km on the number pad.
                Tippe(phone, "1", "2", "Übernehmen");
                Zeit(phone, "Dauer", 2, 0);
                Tippe(phone, "Fertig");
                TippeAuf(phone, "Pumpe geprüft");
                Tippe(phone, "Löschen");
                Assert.Contains("Soll die Leistung gelöscht werden?", phone.Show());
                Tippe(phone, "Ja");
                Assert.DoesNotContain("Pumpe geprüft", phone.Show());
                // Only the edited service is left, now at 2:00.
                Assert.Contains("2:00 Std.", phone.Show());
                TippeAuf(phone, "Alle hochladen", true);

                var buchung = Buchung("Filter getauscht");
                Assert.Equal(("2", "12"), ((string)buchung.Attribute("stunden"), (string)buchung.Attribute("anfahrtkm")));
                // The deleted service never reaches the server.
                Assert.DoesNotContain(Harness.Server.State.Element("buchungen").Elements(), b => (string)b.Attribute("arbeit") == "Pumpe geprüft");
            }
            finally { km.Value = "0"; }
        }

        [Fact]
        public void Zeitmodi_DieGlobalenBitsDesMandanten_BestimmenDieFelderUndDenStart()
        {
            // bit 12: the modes an order's service may use (2 = from/to, 4 = work values), bit 13: the one it starts with (1 = from/to)
            var mandant = Harness.Server.State.Descendants("mand").First(m => (string)m.Attribute("nr") == "1");
            var global = (string)mandant.Attribute("global");
            // For a global string of at most 11 characters, PadRight leaves it at 11, so '6' and
            // '1' become characters 12 and 13; 6 is 2 + 4, both from/to and work values.
            mandant.SetAttributeValue("global", global.PadRight(11, '0') + "61");
            try
            {
                var phone = InDerAusfuehrung();
                Tippe(phone, "plus.png");
                // Duration mode is not among the allowed modes, so its field is missing; the
                // starting mode's button, "Uhrzeit", is disabled and its "Von" field shows.
                Assert.DoesNotContain("[Dauer", phone.Show());
                Assert.Contains("[Uhrzeit] (disabled)", phone.Show());
                Assert.Contains("[Arbeitswerte]", phone.Show());
                Assert.Contains("[Von: ", phone.Show());
            }
            finally { mandant.SetAttributeValue("global", global); }
        }

        [Fact]
        public void Zeitberechnung_JeZeitmodus_DauerVonBisArbeitswerteUndFahrtzeit()
        {
            // Logging in loads the base data that the calculations read.
            Harness.LoggedIn(); // Grunddaten: one work value is 5 minutes (AwZeit)
            var dauer = new Leistung { Dauer = new TimeSpan(1, 30, 0), FahrtZeit = new TimeSpan(0, 45, 0) };
            Assert.Equal(Leistung.ZeitModus.Dauer, dauer.GetZeiterfassungModus());
            // The middle flag adds driving time and the last adds the service time: 1:30 alone,
            // 2:15 with both, 0:45 for driving only.
            Assert.Equal(new TimeSpan(1, 30, 0), dauer.GetEffektiveLeistungszeit(false, false, true));
            Assert.Equal(new TimeSpan(2, 15, 0), dauer.GetEffektiveLeistungszeit(false, true, true));
            Assert.Equal(new TimeSpan(0, 45, 0), dauer.GetEffektiveLeistungszeit(false, true, false));
            // The second value is in work values: 2:15 is 135 minutes, 27 at 5 minutes each.
            Assert.Equal((new TimeSpan(2, 15, 0), 27.0), dauer.GetEffektiveLeistungszeiten(false, true, true, true));
            dauer.Team = "1,2";
            // A team of two members doubles the total: 2 × 2:15 = 4:30.
            Assert.Equal(new TimeSpan(4, 30, 0), dauer.GetEffektiveLeistungszeit(true, true, true));

            var vonBis = new Leistung { VonZeit = new TimeSpan(8, 0, 0), BisZeit = new TimeSpan(12, 0, 0), Pause = new TimeSpan(0, 30, 0) };
            Assert.Equal(Leistung.ZeitModus.VonBisZeit, vonBis.GetZeiterfassungModus());
            // From/to time minus the break: 4:00 − 0:30 = 3:30.
            Assert.Equal(new TimeSpan(3, 30, 0), vonBis.GetCalculatedDauer());
            // Without "Bis" no duration can be computed.
            Assert.Null(new Leistung { VonZeit = new TimeSpan(8, 0, 0) }.GetCalculatedDauer());

            var arbeitswerte = new Leistung { Arbeitswerte = 18 };
            // In work-value mode the 6.0 of driving is not stored as FahrtZeit but counts as 6
            // more work values.
            arbeitswerte.ErfasseFahrtzeit(6.0);
            Assert.Equal(Leistung.ZeitModus.Arbeitswerte, arbeitswerte.GetZeiterfassungModus());
            Assert.Null(arbeitswerte.FahrtZeit);
            Assert.Equal(new TimeSpan(1, 30, 0), arbeitswerte.GetCalculatedDauer());
            // 18 + 6 = 24 work values, 24 × 5 minutes = 2:00.
            Assert.Equal((new TimeSpan(2, 0, 0), 24.0), arbeitswerte.GetEffektiveLeistungszeiten(false, true, true, true));
            // a time that is no whole number of work values is rounded up
            Assert.Equal((new TimeSpan(0, 32, 0), 7.0), new Leistung { Dauer = new TimeSpan(0, 32, 0) }.GetEffektiveLeistungszeiten(false, false, true, true));
        }

        static Phone ProjektGeoeffnet(string projektnr)
        {
            // Opens a project by searching for its number: the project package is set, the number
            // goes into the first entry on the screen, the search runs, the result is tapped and
            // the popup closed.
            var phone = Harness.LoggedIn();
            Tippe(phone, "Projekte");
            Feature.Paket = Feature.Pakete.Projekt;
            var feld = Zeilen(phone).First(l => l.Contains(") entry: "));
            phone.Do("type " + Nummer(feld) + " " + projektnr);
            phone.Do("enter " + Nummer(feld));
            Tippe(phone, projektnr);
            Tippe(phone, "Schließen");
            return phone;
        }

        static void Gib(Phone phone, string feld, string text)
        {
            Thread.Sleep(550);
            phone.Settle();
            // Types into the entry labelled by its placeholder and fails the test if Do answers
            // with anything but null.
            Assert.Null(phone.Do("type " + Nummer(Zeilen(phone).First(l => l.Contains("entry: (" + feld + ")"))) + " " + text));
        }

        [Fact]
        public void Job41_DeliveryNoteOfAProject_FromItsTemplateAndAnErpArticle_DocumentWithItsPositionsSent()
        {
            var phone = ProjektGeoeffnet("P-24017");
            TippeAuf(phone, "Dokumente", true);
            Tippe(phone, "plus.png");
            // The type row shows the current type "Angebot"; tapping it opens the choice where the
            // delivery note is picked.
            TippeAuf(phone, "Angebot", true);
            TippeAuf(phone, "Lieferschein", true);
            Tippe(phone, "Übernehmen");
            TippeAuf(phone, "Positionen", true);

            // the project's parts list (dok 4) is its template
            Tippe(phone, "Vorlage");
            Warte(phone, "== VorlagePage ==");
            Assert.Contains("Heizkörper Altbau", phone.Show());
            Tippe(phone, "2");
            Assert.Contains("Menge:", phone.Show());
            Tippe(phone, "minus.png");
            Tippe(phone, "check.png");
            // One template article was chosen.
            Assert.Contains("[Gewählte Artikel (1)]", phone.Show());
            Tippe(phone, "Übernehmen");
            Assert.Contains("TV-12", phone.Show());

            // a special article found in the ERP (the catalogue list comes with the mobile catalogue)
            using (var db = new SqliteDB()) { db.Kataloge.Add(new Katalog { Nummer = 1, Name = "Haustechnik" }); db.SaveChanges(); }
            Tippe(phone, "Sonderartikel", "Artikel suchen");
            Gib(phone, "Artikelnummer", "HK");
            Tippe(phone, "Suchen");
            Assert.Contains("1 - Haustechnik", phone.Show());
            TippeAuf(phone, "HK-22-600", true);
            Assert.Contains("[Heizkörper Typ 22 600x1000]", phone.Show());
            // Two plus taps give quantity 2.
            Tippe(phone, "plus.png", "plus.png", "Fertig");
            Assert.Contains("HK-22-600", phone.Show());
            Tippe(phone, "Fertig");
            TippeAuf(phone, "Dokumente", true);
            Tippe(phone, "cloud.png");
            Assert.Contains("Die Dokumente wurden erfolgreich hochgeladen.", phone.Show());

            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            Assert.Equal(("8", "1"), ((string)dok.Attribute("art"), (string)dok.Attribute("projekt")));
            var positionen = dok.Elements("position").Select(p => ((string)p.Attribute("artnr"), (string)p.Attribute("menge"), (string)p.Attribute("vorlagelfdnr"), (string)p.Attribute("art"))).ToList();
            // The template article carries its template line number 4, while the ERP article has
            // 0.
            Assert.Equal(new[] { ("TV-12", "11,00", "4", "1"), ("HK-22-600", "2,00", "0", "1") }, positionen);
        }

        [Fact]
        public void Job40_TeamServiceInWorkValues_KeyedOnTheNumberPad_UploadedForBothFitters()
        {
            var phone = InDerAusfuehrung();
            Tippe(phone, "plus.png");
            Tippe(phone, "Max Monteur");
            Assert.Contains("== TeamSelectionPage ==", phone.Show());
            Thread.Sleep(550); phone.Settle();
            var zeilen = Zeilen(phone);
            // The toggle is the numbered line right after the second fitter's name.
            phone.Do("toggle " + Nummer(zeilen[Array.IndexOf(zeilen, "Erika Technik") + 1]));
            Tippe(phone, "Fertig");
            Assert.Contains("Erika Technik, Max Monteur", phone.Show());

            Tippe(phone, "Arbeitswerte");
            TippeAuf(phone, "[Arbeitswerte: ", true);
            Tippe(phone, "1", "8", "Übernehmen");
            Assert.Contains("[Arbeitswerte: 18", phone.Show());
            TippeAuf(phone, "Arbeitsbereich", true);
            TippeAuf(phone, "Wartung", true);
            Tippe(phone, "Fertig");
            Text(phone, "Ort/Lage", "Dach");
            Text(phone, "Ausgeführte Arbeit", "Solarthermie entlüftet");
            Tippe(phone, "Fertig");
            Tippe(phone, "1 Leistung");
            // the row's totals are the team's
            Assert.Contains("Arbeitszeit des Teams", phone.Show());
            // Both fitters' 18 work values make 36, which is 180 minutes, 3:00.
            Assert.Contains("3:00 Std. (36 Arbeitswerte)", phone.Show());
            TippeAuf(phone, "Alle hochladen", true);

            // one booking a fitter, both of the same service; 18 work values of 5 minutes are 1.5 hours
            var buchungen = Harness.Server.State.Element("buchungen").Elements().Where(b => (string)b.Attribute("arbeit") == "Solarthermie entlüftet")
                .Select(b => ((string)b.Attribute("persnr"), (string)b.Attribute("arbeitswerte"), (string)b.Attribute("stunden"), (string)b.Attribute("ort"))).ToList();
            // Each fitter gets their own booking with the single fitter's values, 18 work values
            // and 1,5 hours.
            Assert.Equal(new[] { ("1", "18", "1,5", "Dach"), ("2", "18", "1,5", "Dach") }, buchungen);
        }

        [Fact]
        public void Job40_TimeFromTheTimeClock_TodaysStampsAtTheOrder_BecomeTheServicesTime()
        {
            var phone = InDerAusfuehrung();
            // at work on the order from 45 to 15 minutes ago, then a break
            var jetzt = Tools.RoundDown(DateTime.Now, TimeSpan.FromMinutes(1));
            // Work on order 1 starts 45 minutes ago and a break starts 15 minutes ago, leaving 30
            // minutes of order time.
            Stempel(StampType.ProjektAuftragsarbeit, jetzt.AddMinutes(-45), 1);
            Stempel(StampType.Pause, jetzt.AddMinutes(-15), 0);
            try
            {
                Tippe(phone, "plus.png", "Zeit aus Stempeluhr übernehmen");
                Assert.Contains("[Dauer: 00:30]", phone.Show());
                // Switching to from/to mode asks for confirmation; then the stamps are taken over
                // again as times.
                Tippe(phone, "Uhrzeit", "Ja", "Zeit aus Stempeluhr übernehmen");
                Assert.Contains("[Von: " + jetzt.AddMinutes(-45).ToString("HH:mm") + "]", phone.Show());
                Assert.Contains("[Bis: " + jetzt.AddMinutes(-15).ToString("HH:mm") + "]", phone.Show());
                Tippe(phone, "Arbeitsbereich");
                TippeAuf(phone, "Wartung");
                Tippe(phone, "Fertig");
                Text(phone, "Ausgeführte Arbeit", "Abgasweg geprüft");
                Tippe(phone, "Fertig");
                TippeAuf(phone, "[1 Leistung]");
                TippeAuf(phone, "Alle hochladen");
                // Waits up to 20 seconds for the booking, since the upload started on the page
                // runs on.
                MainLoop.RunUntil(() => Harness.Server.State.Element("buchungen").Elements().Any(b => (string)b.Attribute("arbeit") == "Abgasweg geprüft"), TimeSpan.FromSeconds(20));
                // 30 minutes go up as "0,5" hours.
                Assert.Equal("0,5", (string)Buchung("Abgasweg geprüft").Attribute("stunden"));
            }
            finally
            {
                // Removes every stamp and refreshes the recorder so later tests start without
                // them.
                using (var db = new SqliteDB()) { db.Zeitmeldungen.RemoveRange(db.Zeitmeldungen); db.SaveChanges(); }
                AttendanceRecorder.CurrentUser.Update();
            }
        }


        [Fact]
        public void Job41_PhotoOfAPosition_TakenWithTheCamera_TheServerHoldsItWithThePosition()
        {
            var phone = InDerAusfuehrung();
            TippeAuf(phone, "Positionen verbaut");
            TippeAuf(phone, "Dichtungssatz Brenner");
            Tippe(phone, "bearbeiten.png");
            TippeAuf(phone, "Fotos", true);
            Assert.Contains("Keine Fotos vorhanden.", phone.Show());
            var foto = System.IO.Path.Combine(Harness.Root, "position.jpg");
            using (var bild = new SkiaSharp.SKBitmap(40, 30))
            using (var datei = System.IO.File.Create(foto))
                bild.Encode(datei, SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
            phone.WillAnswer(foto);
            Tippe(phone, "Kamera");
            // Leaves the photo page back to the position, which then shows "[!]".
            phone.Do("back");
            Assert.Contains("[!]", phone.Show());
            Tippe(phone, "Fertig", "Fertig");

            var auftrag = ((Modules.Kundendienst.Ausfuehrung.KDAusfuehrungViewModel)phone.Screen.TopPage().BindingContext).Auftrag;
            Assert.Equal("", Run(() => auftrag.UploadMaterial(null)));
            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            var position = dok.Elements("position").Single(p => (string)p.Attribute("artnr") == "DS-100");
            // The server links the photo to the document through its id in "material".
            var bildAmServer = Harness.Server.State.Element("bilder").Elements().Single(b => (string)b.Attribute("material") == (string)dok.Attribute("id"));
            // The photo carries the position's article id, order "1" and type "jpg".
            Assert.Equal(((string)position.Attribute("artid"), "1", "jpg"), ((string)bildAmServer.Attribute("artid"), (string)bildAmServer.Attribute("kda"), (string)bildAmServer.Attribute("typ")));
            // The file itself lands in the server's files directory.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Harness.Server.DataDir, "files", (string)bildAmServer.Attribute("datei"))));
            using (var db = new SqliteDB())
                Assert.Empty(db.LocalFiles.Where(f => f.ArtikelId != 0));
            // Removed so that only the seeded photos remain for other tests.
            bildAmServer.Remove(); // the order's photos of FotosTests stay as seeded
        }


        [Fact]
        public void Job41_MobileCatalogueFromTheMaterialList_DownloadedSearchedAndTakenOver_GoesUpWithTheDocument()
        {
            var phone = InDerAusfuehrung();
            TippeAuf(phone, "Positionen verbaut");
            Tippe(phone, "Katalog");
            Assert.Contains("Möchten Sie den mobilen Katalog jetzt abgleichen?", phone.Show());
            Tippe(phone, "Ja");
            // The sync runs on in the background; the loop settles the phone each round until the
            // end message shows, for at most 20 seconds.
            MainLoop.RunUntil(() => { phone.Settle(); return phone.Show().Contains("Aktualisierung beendet"); }, TimeSpan.FromSeconds(20));
            Tippe(phone, "Ok");
            using (var db = new SqliteDB())
                Assert.Equal(9, db.DalveliaArtikel.Count());

            var feld = Nummer(Zeilen(phone).First(l => l.Contains("entry: (Suchbegriffe)")));
            phone.Do("type " + feld + " thermostat");
            phone.Do("enter " + feld);
            Assert.Contains("Thermostatventil", phone.Show());
            TippeAuf(phone, "TV-12", true);
            Tippe(phone, "plus.png", "plus.png");
            Assert.Contains("[Gewählte Artikel (1)]", phone.Show());
            // the quantity as a formula; opened again and taken as it stands, it keeps its result
            Tippe(phone, "Formel", "*", "3", "Übernehmen", "Formel", "Übernehmen");
            Assert.Contains("Formel vorhanden", phone.Show());
            Tippe(phone, "Übernehmen");
            Assert.Contains("Thermostatventil", phone.Show());
            Tippe(phone, "Fertig");
            // Two template positions plus the catalogue article make three.
            Assert.Contains("3 Positionen verbaut", phone.Show());

            var auftrag = ((Modules.Kundendienst.Ausfuehrung.KDAusfuehrungViewModel)phone.Screen.TopPage().BindingContext).Auftrag;
            Assert.Equal("", Run(() => auftrag.UploadMaterial(null)));
            // The catalogue article is the last position of the newest document.
            var position = Harness.Server.State.Element("dokumente").Elements().Last().Elements("position").Last();
            Assert.Equal(("TV-12", "1", "6,00", "2*3", "Thermostatventil"), ((string)position.Attribute("artnr"), (string)position.Attribute("katnr"), (string)position.Attribute("menge"),
                (string)position.Attribute("formel"), (string)position.Attribute("kurztext")));
        }

        static void Stempel(StampType art, DateTime zeit, int auftrag)
        {
            ZeitmeldungNode node;
            // Takes the first time clock node of that stamp type to label the stamp.
            using (var db = new SqliteDB()) node = db.ZeitmeldungNodes.First(n => n.Meldungsart == art);
            // A positive order number links the stamp to that order, else it stays unlinked; it is
            // marked as already uploaded, and the same time is passed twice.
            AttendanceRecorder.CurrentUser.Stamp(Zeitmeldung.CreateZeitmeldung(node.LabelId, 1, auftrag, auftrag > 0 ? (int)LinkedLabelTypes.Auftrag : (int)LinkedLabelTypes.Undefiniert, Tools.GetTimestampGuid(),
                zeit, zeit, null, art, uploadStatus: UploadStatus.Uploaded));
        }
    }
}
