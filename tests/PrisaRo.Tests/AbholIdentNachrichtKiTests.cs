/*
 * Drives a simulated phone through pick-up identification for wholesalers, internal messages about
 * the open object and AI requests, then checks the screen text, the decoded QR code and the rows
 * the test server stored. ImProjekt and ImAuftrag24001 log in, set Feature.Paket and open project
 * P-24017 or order 24001, and most tests start from one of them. Zeilen reads the server's state
 * tables, and Gesendet captures request bodies by attaching a log writer to the server for the
 * length of one action. Tests that switch off supplier flags or the grunddaten AI switches put
 * them back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Models;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Jobs 48, 50, 51: Abhol-Ident for a wholesaler, an internal message about the current object, the AI requests.
    // The package stays basic on the phone; a test that goes past it sets Feature.Paket itself.
    public class AbholIdentNachrichtKiTests
    {
        static Phone ImProjekt()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Projekte");
            // The project package is set after the project list is opened and before the search;
            // the helpers set the package themselves instead of relying on the basic package the
            // class comment describes.
            Feature.Paket = Feature.Pakete.Projekt;
            // Number turns the shown label into the element id that the "type" and "enter"
            // commands take.
            var feld = phone.Number("entry: (Suchen)");
            phone.Do("type " + feld + " Schule");
            phone.Do("enter " + feld);
            Tippe(phone, "P-24017");
            Tippe(phone, "Schließen");
            return phone;
        }

        static Phone ImAuftrag24001()
        {
            var phone = Harness.LoggedIn();
            Feature.Paket = Feature.Pakete.Service;
            Tippe(phone, "Kundendienst");
            // The list is awaited before tapping so the tap does not hit a list that is still
            // loading.
            Warten(phone, () => phone.Show().Contains("[24001]"));
            Tippe(phone, "24001");
            // Up to 50 retries: each dismisses the wait message, sleeps 200 ms, settles and taps
            // the order again, so at most about 10 s of sleeping; the loop does not fail if the
            // message is still there afterwards.
            for (int i = 0; i < 50 && phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist."); i++)
            {
                phone.Tap("Ok");
                Thread.Sleep(200); phone.Settle();
                phone.Tap("24001");
            }
            Tippe(phone, "Schließen");
            return phone;
        }

        /// <summary>
        /// A table missing from the state gives an empty array, so Length reads 0; the returned
        /// elements are the state's own nodes, so later attribute reads see the values the server
        /// writes into them.
        /// </summary>
        static XElement[] Zeilen(string tabelle) => Harness.Server.State.Element(tabelle)?.Elements().ToArray() ?? new XElement[0];

        // the data of the requests named, as the server received them
        static string[] Gesendet(Action tun, string request)
        {
            // The finally detaches the writer even when the action throws, so the log does not
            // stay attached for later tests.
            var log = new StringWriter();
            Harness.Server.Log = log;
            try { tun(); }
            finally { Harness.Server.Log = null; }
            // Keeps only lines of the named request and cuts each at its first '<'; for example
            // "send_request ki <data>…</data>" becomes "<data>…</data>", and Trim removes a
            // trailing '\r'.
            return log.ToString().Split('\n').Where(l => l.StartsWith("send_request " + request + " ")).Select(l => l.Substring(l.IndexOf('<')).Trim()).ToArray();
        }

        // the field under "Text" of a new task
        static void TextDerAufgabe(Phone phone)
        {
            // The fixed wait and settle come before reading the screen, so the lines searched are
            // those of the page after the task opens.
            Thread.Sleep(550);
            phone.Settle();
            var zeilen = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            // Searches from the "Text" line onward for the first grid line; if "Text" is absent,
            // IndexOf gives -1, Skip skips nothing and the whole screen is searched.
            var feld = zeilen.Skip(zeilen.IndexOf("Text")).First(l => l.EndsWith("[Grid]"));
            // The element id is the text before the first ')' of that line.
            phone.Do("tap " + feld.Substring(0, feld.IndexOf(')')));
        }

        // the QR code on the page, read back as a scanner reads it
        static string QrInhalt()
        {
            // Reads the top page of the navigation stack; Single throws if that page has no
            // barcode view or several.
            var page = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Last();
            var qr = page.Descendants().OfType<ZXing.Net.Mobile.Forms.ZXingBarcodeImageView>().Single();
            using var bild = SkiaSharp.SKBitmap.Decode(qr.Png);
            // The PNG is decoded by SkiaSharp and its bytes passed to ZXing as BGRA32; the result
            // is null when no code is found.
            return new ZXing.BarcodeReaderGeneric().Decode(new ZXing.RGBLuminanceSource(bild.Bytes, bild.Width, bild.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
        }

        [Fact]
        public void Job48_AbholIdentForAProject_NewOrder_ShowsTheQrCode_AndThePickUpIsConfirmed()
        {
            var phone = ImProjekt();
            Tippe(phone, "Abhol-Ident");

            var screen = phone.Show();
            // The picker lists wholesalers but not SCHULE-OST.
            Assert.Contains("Wählen Sie einen Großhändler", screen);
            Assert.Contains("[GROSSHANDEL]", screen);
            Assert.Contains("[ELEKTRO-MAYER]", screen);
            Assert.DoesNotContain("[SCHULE-OST]", screen);
            Tippe(phone, "GROSSHANDEL");
            phone.Do("type " + phone.Number("text: (Material und Grund der Bestellung)") + " 2x Heizkörperventil DN15");
            Tippe(phone, "OK");
            Warten(phone, () => phone.Show().Contains("Bestellnummer"));

            // The newest row is the order just placed, and its bestellnummer must appear both on
            // the screen and in the QR payload.
            var abholung = Zeilen("abholungen").Last();
            var nr = (string)abholung.Attribute("bestellnummer");
            screen = phone.Show();
            Assert.Contains("Lieferant\nHaustechnik Großhandel KG", screen);
            Assert.Contains("Kommission\nP-24017", screen);
            Assert.Contains("Bestellnummer\n" + nr, screen);
            Assert.Equal("2x Heizkörperventil DN15", (string)abholung.Attribute("anmerkung"));
            var qr = QrInhalt();
            Assert.Contains("<bestellnr>" + nr + "</bestellnr>", qr);
            Assert.Contains("<kommission>P-24017</kommission>", qr);

            // Finishing asks whether the order was picked up; "Ja" must set the row's status to
            // abgeholt and return to the project details.
            Tippe(phone, "Fertig");
            Assert.Contains("Wurde eine Bestellung abgeholt?", phone.Show());
            Tippe(phone, "Ja");
            Warten(phone, () => (string)abholung.Attribute("status") == "abgeholt");
            Assert.Equal("abgeholt", (string)abholung.Attribute("status"));
            Assert.Contains("== ProjektDetailsPage ==", phone.Show());
        }

        [Fact]
        public void AbholIdentForAnOrder_AnExistingOrderAsksNothing_ANewOneNotPickedUpIsCancelled()
        {
            var phone = ImAuftrag24001();
            var vorher = Zeilen("abholungen").Length;
            Tippe(phone, "mehr.png");
            Tippe(phone, "Abhol-Ident");
            Tippe(phone, "ELEKTRO-MAYER");
            // Choosing an existing order skips the info text, creates no row and leaves bestellnr
            // empty in the QR code.
            Tippe(phone, "Vorhandene Bestellung");
            Assert.DoesNotContain("Info zur Bestellung", phone.Show());
            Tippe(phone, "OK");
            Warten(phone, () => phone.Show().Contains("Kommission"));

            Assert.Contains("Kommission\n24001", phone.Show());
            Assert.DoesNotContain("Bestellnummer", phone.Show());
            Assert.Contains("<kommission>24001</kommission><bestellnr></bestellnr>", QrInhalt());
            Assert.Equal(vorher, Zeilen("abholungen").Length);
            Tippe(phone, "Fertig");
            Assert.Contains("== KDAnsichtPage ==", phone.Show());

            // A second, new order for the same order is stored with projekt "0"; answering "Nein"
            // when finishing must set its status to storniert.
            Tippe(phone, "mehr.png");
            Tippe(phone, "Abhol-Ident");
            Tippe(phone, "ELEKTRO-MAYER");
            Tippe(phone, "OK");
            Warten(phone, () => phone.Show().Contains("Bestellnummer"));
            var abholung = Zeilen("abholungen").Last();
            Assert.Equal("0", (string)abholung.Attribute("projekt"));
            Tippe(phone, "Fertig");
            Tippe(phone, "Nein");
            Warten(phone, () => (string)abholung.Attribute("status") == "storniert");
            Assert.Equal("storniert", (string)abholung.Attribute("status"));
        }

        [Fact]
        public void AbholIdent_WithoutWholesalers_ShowsTheAppsMessage()
        {
            var phone = ImProjekt();
            // Only the suppliers flagged "1" are switched off and later restored, so other
            // addresses keep their values.
            var lieferanten = Zeilen("adressen").Where(a => (string)a.Attribute("lieferant") == "1").ToArray();
            try
            {
                foreach (var a in lieferanten) a.SetAttributeValue("lieferant", "0");
                Tippe(phone, "Abhol-Ident");
                Warten(phone, () => phone.Show().Contains("Großhändler für Abhol-Ident"));
            }
            finally { foreach (var a in lieferanten) a.SetAttributeValue("lieferant", "1"); }

            // These checks run after the flags are restored, on the screen shown while no
            // suppliers existed.
            Assert.Contains("Derzeit sind keine Großhändler für Abhol-Ident eingerichtet. Wenden Sie sich an Ihr Büro.", phone.Show());
            Assert.DoesNotContain("AddressSelectionPickerPage", phone.Show());
        }

        [Fact]
        public void Job50_MessageAboutTheOrder_ReachesTheColleague_WithTheOrdersReference()
        {
            var phone = ImAuftrag24001();
            var vorher = Zeilen("nachrichten").Length;
            Tippe(phone, "mehr.png");
            Tippe(phone, "E-Mail senden");
            Assert.Contains("== E-Mail zum Auftrag senden ==", phone.Show());

            // no recipient and no text: the button stays disabled
            Assert.Equal("disabled", phone.Do("tap " + phone.Number("[Senden]")));
            // Picking a recipient alone still leaves the button disabled until text is typed.
            Tippe(phone, "StackLayout");
            Tippe(phone, "Erika Technik");
            Tippe(phone, "Übernehmen");
            Assert.Equal("disabled", phone.Do("tap " + phone.Number("[Senden]")));
            Assert.Equal(vorher, Zeilen("nachrichten").Length);

            phone.Do("type " + phone.Number("text: ()") + " Bitte Ersatzteil für den Brenner bestellen");
            Tippe(phone, "Senden");

            Assert.Contains("Die Nachricht wurde versendet.", phone.Show());
            var n = Zeilen("nachrichten").Last();
            // The tuple compares sender, recipient, reference type, reference id, reference text
            // and message body in that order.
            Assert.Equal(("1", "2", "Auftrag", "1", "24001", "Bitte Ersatzteil für den Brenner bestellen"),
                ((string)n.Attribute("von"), (string)n.Attribute("an"), (string)n.Attribute("reftyp"), (string)n.Attribute("ref"), (string)n.Attribute("reftext"), n.Value));
        }

        [Fact]
        public void Message_RefersToTheProjectOrToNothing_TheBasicPackageOffersNone()
        {
            var phone = ImProjekt();
            Tippe(phone, "mehr.png");
            Tippe(phone, "E-Mail senden");
            Assert.Contains("== E-Mail zum Projekt senden ==", phone.Show());
            Tippe(phone, "StackLayout");
            Tippe(phone, "Olaf Office");
            Tippe(phone, "Übernehmen");
            phone.Do("type " + phone.Number("text: ()") + " Ferientermin bestätigt");
            Tippe(phone, "Senden");
            var n = Zeilen("nachrichten").Last();
            // From the project the reference type is Projekt and the reference text is the project
            // number.
            Assert.Equal(("3", "Projekt", "1", "P-24017"), ((string)n.Attribute("an"), (string)n.Attribute("reftyp"), (string)n.Attribute("ref"), (string)n.Attribute("reftext")));

            // from the start screen: no object, no reference
            Tippe(phone, "Ok");
            Tippe(phone, "mehr.png");
            Tippe(phone, "Hauptmenü");
            Tippe(phone, "mehr.png");
            Tippe(phone, "E-Mail senden");
            Assert.Contains("== E-Mail senden ==", phone.Show());
            Tippe(phone, "StackLayout");
            Tippe(phone, "Olaf Office");
            Tippe(phone, "Übernehmen");
            phone.Do("type " + phone.Number("text: ()") + " Bin heute ab 15 Uhr im Büro");
            Tippe(phone, "Senden");
            n = Zeilen("nachrichten").Last();
            Assert.Equal(("", "0", "", "Bin heute ab 15 Uhr im Büro"), ((string)n.Attribute("reftyp"), (string)n.Attribute("ref"), (string)n.Attribute("reftext"), n.Value));

            // the basic package: the sidebar has no message
            Tippe(phone, "Ok");
            // Feature.Paket is left at Undefiniert, the basic package; the sidebar then offers the
            // AI request but no message.
            Feature.Paket = Feature.Pakete.Undefiniert;
            Tippe(phone, "mehr.png");
            Assert.Contains("[KI-Anfrage]", phone.Show());
            Assert.DoesNotContain("E-Mail senden", phone.Show());
        }

        [Fact]
        public void Job51_AskTheAI_TheRequestIsRepeatedUntilFinished_TheAnswerIsShown()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "mehr.png");
            Tippe(phone, "KI-Anfrage");
            phone.Do("type " + phone.Number("text: ()") + " Wie entlüfte ich einen Heizkörper?");

            // Every "ki" request sent while sending and waiting for the answer is captured.
            var gesendet = Gesendet(() =>
            {
                Tippe(phone, "Senden");
                Warten(phone, () => phone.Show().Contains("Antwort:"));
            }, "ki");

            // Two identical bodies mean the request was sent once more with the same data before
            // the answer arrived.
            Assert.Equal(2, gesendet.Length);
            Assert.Equal("<data><eingabe>Wie entlüfte ich einen Heizkörper?</eingabe><bausteintyp>4</bausteintyp></data>", gesendet[0]);
            Assert.Equal(gesendet[0], gesendet[1]);
            // The test server's answer repeats the question, so the question text appears under
            // both headings.
            Assert.Contains("Frage:\nWie entlüfte ich einen Heizkörper?\n\nAntwort:\nWie entlüfte ich einen Heizkörper?", phone.Show());
            // A new request reopens the form with the previous question still in the field.
            Tippe(phone, "Neue Anfrage");
            Assert.Contains("== KI-Anfrage ==", phone.Show());
            Assert.Contains("text: Wie entlüfte ich einen Heizkörper?", phone.Show());
        }

        [Fact]
        public void ImproveATasksText_AnEmptyTextIsRefused_TheAnswerComesBackIntoTheField()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Aufgaben");
            Tippe(phone, "StackLayout");
            TextDerAufgabe(phone);
            Tippe(phone, "Text verbessern");
            // Improving an empty text is refused with a message and sends nothing.
            Assert.Contains("Geben Sie einen Text zum verbessern ein.", phone.Show());
            Tippe(phone, "Ok");

            phone.Do("type " + phone.Number("text: ()") + " heizung endlüftet und druck geprüft");
            var gesendet = Gesendet(() =>
            {
                Tippe(phone, "Text verbessern");
                Warten(phone, () => phone.Show().Contains("== Text verbessern =="));
            }, "ki");
            // Distinct().Single() accepts any number of identical sends but fails on none or on
            // differing bodies.
            Assert.Equal("<data><eingabe>heizung endlüftet und druck geprüft</eingabe><bausteintyp>2</bausteintyp></data>", gesendet.Distinct().Single());
            // Taking over the answer returns to the text page with the answer in the field; here
            // it equals the input.
            Tippe(phone, "Übernehmen");

            Assert.Contains("== Text ==", phone.Show());
            Assert.Contains("text: heizung endlüftet und druck geprüft", phone.Show());
        }

        [Fact]
        public void AiSuggestionForTheWorkDone_FillsTheEmptyField()
        {
            var phone = ImAuftrag24001();
            Tippe(phone, "Ausführen");
            Tippe(phone, "plus.png");
            // the button beside the text of the work done
            phone.Do("tap " + (phone.Number("text: ()") + 1));
            Assert.Contains("== AusgefuehrteArbeitenOverlay ==", phone.Show());

            var gesendet = Gesendet(() =>
            {
                Tippe(phone, "Vorschlag");
                // Waits until "Denke nach..." is gone, then checks the body sent and that the
                // empty field was filled.
                Warten(phone, () => !phone.Show().Contains("Denke nach..."));
            }, "ki");

            Assert.Equal("<data><eingabe>Jahreswartung Gas-Brennwertkessel</eingabe><bausteintyp>3</bausteintyp></data>", gesendet.Distinct().Single());
            Assert.Contains("text: Jahreswartung Gas-Brennwertkessel", phone.Show());
        }

        [Fact]
        public void AiOffersFollowTheServersSwitches()
        {
            var grunddaten = Harness.Server.State.Element("grunddaten");
            try
            {
                // Without "2" among the enabled modules, the text page offers no "Text
                // verbessern".
                grunddaten.Element("ki_bausteine").Value = "1,3";
                var phone = Harness.LoggedIn();
                Tippe(phone, "Aufgaben");
                Tippe(phone, "StackLayout");
                TextDerAufgabe(phone);
                Assert.Contains("== Text ==", phone.Show());
                Assert.DoesNotContain("Text verbessern", phone.Show());

                // A new login follows each change so the app reads the switches again; "Stempeln"
                // proves the sidebar is open while "KI-Anfrage" is missing.
                grunddaten.Element("ki_aktiv").Remove();
                phone = Harness.LoggedIn();
                Tippe(phone, "mehr.png");
                Assert.Contains("[Stempeln]", phone.Show());
                Assert.DoesNotContain("KI-Anfrage", phone.Show());
            }
            finally
            {
                grunddaten.Element("ki_bausteine").Value = "1,2,3";
                // Removing ki_aktiv first avoids a duplicate element when the try failed before it
                // was removed, then it is put back before ki_bausteine with value "1".
                grunddaten.Element("ki_aktiv")?.Remove();
                grunddaten.Element("ki_bausteine").AddBeforeSelf(new XElement("ki_aktiv", "1"));
            }
        }
    }
}
