/*
 * UI tests for the service-order module on the simulated phone, covering lists and filters,
 * search, new orders, drafts, inline edits and QR codes. Tests tap through Harness.Tippe and wait
 * for work the app runs off the main loop with Warte. Mitschnitt routes the server's log into a
 * writer, so a test can check the XML it sent. Auftrag and the other state reads go to the
 * server's live XML. A test that adds a server order removes it again, so the other tests still
 * see the seeded lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Service orders (jobs 35-39, 47): list and filters, search by number, new order, drafts, view and inline edits, QR code.
    // The package stays basic on the phone; a test that opens KDAnsichtPage sets Feature.Paket itself.
    public class KundendienstTests : IDisposable
    {
        /// <summary>
        /// xUnit calls Dispose after each test, so every test ends by detaching the log and
        /// draining pending main-loop work before the next one begins.
        /// </summary>
        public void Dispose()
        {
            Harness.Server.Log = null;
            // A pause, then the main loop runs until idle, so leftover app work does not run into
            // the next test.
            Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        // work the app runs off the main loop (the list's update of each order) is waited for as a person watches the screen
        static void Warte(Phone phone, Func<bool> bis)
        {
            // RunUntil pumps the main loop until the condition holds or 30 s pass; on failure the
            // screen dump goes into the message. The 600 ms pause and settle afterwards let the
            // next tap meet a screen that has stopped changing.
            Assert.True(MainLoop.RunUntil(bis, TimeSpan.FromSeconds(30)), "the app did not get there:\n" + phone.Show());
            Thread.Sleep(600);
            phone.Settle();
        }

        // the count line is shown once the list came in; the orders out of date are then updated one by one
        static void ListeGeladen(Phone phone) => Warte(phone, () => phone.Screen.TopPage().BindingContext is Modules.ModuleTemplate.ModulePageViewModel m && !m.IsLoading
            && phone.Show().Split('\n').Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d+(/\d+)? Auftr")));

        /// <summary>
        /// By default Max logs in (1/demo); the rules test passes Erika's 2/erika.
        /// </summary>
        static Phone ImKundendienst(string identnr = "1", string passwort = "demo")
        {
            var phone = Harness.LoggedIn(identnr, passwort);
            Tippe(phone, "Kundendienst");
            if (!phone.Show().Contains("== KDPage ==")) Tippe(phone, "Kundendienst"); // the tiles were just laid out anew with the Grunddaten: tapped again
            ListeGeladen(phone);
            return phone;
        }

        /// <summary>
        /// The package is raised to Projekt before the tap, so opening the order leads to
        /// KDAnsichtPage. Schließen closes the popup that appears in front of it.
        /// </summary>
        static Phone AuftragGeoeffnet(string nr)
        {
            var phone = ImKundendienst();
            Feature.Paket = Feature.Pakete.Projekt;
            Tippe(phone, nr);
            Tippe(phone, "Schließen");
            return phone;
        }

        static void Eingabe(Phone phone, string text)
        {
            // Takes the last text or entry line on screen, the one most recently opened, such as a
            // popup's editor, and types into it by its control number.
            var feld = phone.Show().Split('\n').Select(l => l.Trim()).Last(l => l.Contains(") text: ") || l.Contains(") entry: "));
            phone.Do("type " + feld.Substring(0, feld.IndexOf(')')) + " " + text);
        }

        /// <summary>
        /// First order in the server's kds with this number; First throws when there is none.
        /// </summary>
        static XElement Auftrag(string nr) => Harness.Server.State.Element("kds").Elements().First(k => (string)k.Attribute("auftrnr") == nr);

        static StringWriter Mitschnitt()
        {
            // Synchronized, because the server may write from other threads; Dispose sets Log back
            // to null.
            var log = new StringWriter();
            Harness.Server.Log = TextWriter.Synchronized(log);
            return log;
        }

        [Fact]
        public void Job35_BrowseOrders_EmployeeStatusAndRange_OpeningInTheBasicPackageShowsTheTimeClock()
        {
            var phone = ImKundendienst();
            // The default status filter.
            Assert.Contains("[offen, in Arbeit, Ware bestellt]", phone.Show());
            Assert.Contains("[24001]", phone.Show());
            Assert.DoesNotContain("[24002]", phone.Show()); // tomorrow: after the range's end (today)

            var log = Mitschnitt();
            Tippe(phone, "offen, in Arbeit, Ware bestellt");
            Tippe(phone, "erledigt");
            Tippe(phone, "Übernehmen");
            ListeGeladen(phone);
            // Adding erledigt sends a fourth status value in the filter request.
            Assert.Contains("<statuseingrenzung>0,100,200,300</statuseingrenzung>", log.ToString());
            Assert.Contains("[offen, in Arbeit, Ware bestellt, erledigt]", phone.Show());

            Tippe(phone, "Max Monteur");
            Tippe(phone, "Erika Technik");
            Tippe(phone, "Übernehmen");
            ListeGeladen(phone);
            // Choosing Erika sends her number 2 as the staff filter.
            Assert.Contains("<personal>2</personal>", log.ToString());
            Assert.Contains("[24004]", phone.Show());
            Assert.DoesNotContain("[24003]", phone.Show()); // in two days

            Tippe(phone, "Erika Technik");
            Tippe(phone, "Max Monteur");
            Tippe(phone, "Übernehmen");
            ListeGeladen(phone);
            // In the basic package, tapping an order opens the time clock for work on it, not the
            // order view.
            Tippe(phone, "24001");
            Assert.Contains("== StempeluhrPopup ==", phone.Show());
            Assert.Contains("[Arbeit (KD 24001)]", phone.Show());
        }

        [Fact]
        public void Job36_FindAnOrderByNumber_TypedOrScanned_AnUnknownNumberShowsTheMessage()
        {
            var phone = ImKundendienst();
            Tippe(phone, "mehr.png");
            Tippe(phone, "Auftragsnummer eingeben");
            phone.TypeInto("Auftragsnummer eingeben", "99999");
            Tippe(phone, "Suchen");
            // The search runs off the main loop, so the test waits for the popup.
            Warte(phone, () => phone.Show().Contains("PopupPage"));
            Assert.Contains("Der Auftrag mit Auftragsnummer '99999' existiert nicht.", phone.Show());
            Tippe(phone, "Ok");

            // 24002 is not in the list (tomorrow): found on the server; the basic package then opens the time clock
            Tippe(phone, "mehr.png");
            Tippe(phone, "Auftragsnummer eingeben");
            phone.TypeInto("Auftragsnummer eingeben", "24002");
            Tippe(phone, "Suchen");
            Warte(phone, () => phone.Show().Contains("StempeluhrPopup"));
            Assert.Contains("[Arbeit (KD 24002)]", phone.Show());
            Tippe(phone, "Schließen");

            // WillAnswer preloads what the next scan returns.
            phone.WillAnswer("24004");
            Tippe(phone, "mehr.png");
            Tippe(phone, "Auftragsnummer scannen");
            Warte(phone, () => phone.Show().Contains("StempeluhrPopup"));
            Assert.Contains("[Arbeit (KD 24004)]", phone.Show());
        }

        [Fact]
        public void Job37_NewOrder_AddressInstallationTextAppointment_SavedThenUploadedWithKdSpeichern()
        {
            var phone = ImKundendienst();
            Tippe(phone, "plus.png");
            Assert.Contains("== KDEditPage ==", phone.Show());

            Tippe(phone, "Grid"); // Adresse Einsatzort
            phone.TypeInto("Suchen", "Müller");
            // "enter" submits the search field.
            phone.Do("enter " + phone.Number("entry: Müller"));
            Tippe(phone, "MUELLER");
            Assert.Equal(2, phone.Show().Split('\n').Count(l => l.EndsWith("[MUELLER]"))); // billing address taken from it

            Tippe(phone, "Grid"); // Anlage
            Tippe(phone, "Enthärtungsanlage");
            Assert.Contains("entry: DEV-2001", phone.Show());

            var zeilen = phone.Show().Split('\n').ToList();
            // The field follows directly after the "Arbeit" label line.
            phone.Do("tap " + zeilen[zeilen.IndexOf("Arbeit") + 1].Split(')')[0]);
            Eingabe(phone, "Enthärter neu einstellen");
            Tippe(phone, "Übernehmen");
            // The priority is changed from Notfall to Hoch.
            Tippe(phone, "Notfall");
            Tippe(phone, "Hoch");
            Tippe(phone, "Übernehmen");

            Tippe(phone, "Fertig");
            Assert.Contains("== KDPage ==", phone.Show());
            // The order has a site, so it is no draft and no Entwürfe entry appears.
            Assert.DoesNotContain("Entwürfe", phone.Show());

            var log = Mitschnitt();
            // A saved order is uploaded only from the start page, through Hochladen.
            Tippe(phone, "Start");
            Tippe(phone, "1"); // the badge of Hochladen
            Warte(phone, () => phone.Show().Contains("erfolgreich hochgeladen"));
            Assert.Contains("send_request kd_speichern", log.ToString());
            var neu = Harness.Server.State.Element("kds").Elements().Last();
            Assert.Equal("Enthärter neu einstellen", (string)neu.Attribute("auftragstext"));
            // Site and billing address are both 1, because the billing address was taken from the
            // site.
            Assert.Equal(("1", "1", "3", "2", "0", "1"), ((string)neu.Attribute("adrbau"), (string)neu.Attribute("adrrg"), (string)neu.Attribute("anlagennr"),
                (string)neu.Attribute("prioritaet"), (string)neu.Attribute("statusneu"), (string)neu.Attribute("personal")));
            neu.Remove(); // the lists of the other tests stay as seeded
        }

        [Fact]
        public void Job37_NewAddress_MissingNameOrBadEmailShowsTheValidation()
        {
            var phone = ImKundendienst();
            Tippe(phone, "plus.png");
            Tippe(phone, "Grid");
            Tippe(phone, "plus.png");
            Assert.Contains("== AddAddressPage ==", phone.Show());
            // Entry control numbers from top to bottom; werte lines up with them by index.
            var felder = phone.Show().Split('\n').Where(l => l.Contains(") entry: ")).Select(l => l.Trim().Split(')')[0]).ToArray();
            var werte = new[] { "Herr", "", "Kunz", "Bachweg 2", "70180", "Stuttgart", "0711 9988", "kunz-at-example" };
            for (int i = werte.Length - 1; i >= 0; i--) // from the bottom: a typed entry gets its clear button below it
                if (werte[i] != "") phone.Do("type " + felder[i] + " " + werte[i]);
            Tippe(phone, "Fertig");
            Assert.Contains("'Adresse Email' is not a valid email address.", phone.Show());
            Assert.Contains("'Adresse Name' must not be empty.", phone.Show());
            Tippe(phone, "Ok");

            // The email is corrected in place, and the empty Vorname field is filled through the
            // line after its label.
            phone.Do("type " + phone.Number("entry: kunz-at-example") + " kunz@example.org");
            var zeilen = phone.Show().Split('\n').ToList();
            phone.Do("type " + zeilen[zeilen.IndexOf("Vorname:") + 1].Split(')')[0] + " Karl");
            Tippe(phone, "StackLayout"); // Land
            Tippe(phone, "Germany");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "StackLayout"); // State
            Tippe(phone, "State 1");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "Fertig");
            Assert.Contains("== KDEditPage ==", phone.Show());
            Tippe(phone, "Fertig"); // the new address is kept with the order, which has no site from the ERP yet: a draft
            Tippe(phone, "Ja");
            // The draft lives in the app's local database. It is the single order marked
            // incomplete, and the new address travels in its call-out address JSON.
            using (var db = new Data.SqliteDB())
                Assert.Contains("\"Name2\":\"Kunz\"", db.KDAuftraege.Single(k => k.IsOrderEntryIncomplete).CallOutAddressJsonString);
        }

        [Fact]
        public void Job38_Drafts_AnOrderWithoutSiteIsKeptAsDraft_OpenedAndDeleted()
        {
            var phone = ImKundendienst();
            Tippe(phone, "plus.png");
            Tippe(phone, "Fertig");
            // Without a site the order cannot be complete, so the app asks before keeping it as a
            // draft.
            Assert.Contains("Sie haben noch keinen Einsatzort erfasst. Soll der Auftrag trotzdem als Entwurf gespeichert werden?", phone.Show());
            Tippe(phone, "Ja");
            ListeGeladen(phone);
            Assert.Contains("Entwürfe", phone.Show());

            Tippe(phone, "1"); // the badge of Entwürfe
            Assert.Contains("== KdEntwuerfePage ==", phone.Show());
            Tippe(phone, "Auftragserfassung unvollständig");
            Assert.Contains("== KDEditPage ==", phone.Show());
            // Waits before going back, so the edit page has finished opening.
            Thread.Sleep(600);
            phone.Back();
            phone.Settle();

            // The bin icon on the draft, then confirmation.
            Tippe(phone, "muelleimer.png");
            Tippe(phone, "Löschen");
            Assert.DoesNotContain("Auftragserfassung unvollständig", phone.Show());
            // The delete also empties the stored drafts, not only the list.
            Assert.Empty(KdDraft.GetDrafts());
        }

        [Fact]
        public void Job39_ViewAnOrder_EachInlineEditSendsKdUpdate()
        {
            var phone = AuftragGeoeffnet("16501");
            Assert.Contains("== KDAnsichtPage ==", phone.Show());
            var log = Mitschnitt();

            Tippe(phone, "Hoch");
            Tippe(phone, "Normal");
            Tippe(phone, "Übernehmen");
            // The edit is sent off the main loop, so the test waits for the server. The request
            // identifies the order by its running number 1651, not by its order number.
            Warte(phone, () => (string)Auftrag("16501").Attribute("prioritaet") == "3");
            Assert.Contains("<lfdnr>1651</lfdnr><prioritaet>3</prioritaet>", log.ToString());

            Tippe(phone, "offen");
            Tippe(phone, "in Arbeit");
            Tippe(phone, "Übernehmen");
            // The status change is stored on the server as statusneu 100.
            Warte(phone, () => (string)Auftrag("16501").Attribute("statusneu") == "100");

            Tippe(phone, "Terminanmerkung");
            Eingabe(phone, "ab 9 Uhr");
            Tippe(phone, "Übernehmen");
            Warte(phone, () => (string)Auftrag("16501").Attribute("terminanmerkung") == "ab 9 Uhr");

            Tippe(phone, "Bestellnr. Kunde");
            Eingabe(phone, "BS-4712");
            Tippe(phone, "Übernehmen");
            Warte(phone, () => (string)Auftrag("16501").Attribute("fremdnummer1") == "BS-4712");

            Tippe(phone, "Anlage wählen");
            // Changing the installation warns that the checklist is lost; Fortfahren goes on.
            Assert.Contains("Die Checkliste geht bei der Änderung verloren.", phone.Show());
            Tippe(phone, "Fortfahren");
            Tippe(phone, "Warmwasserspeicher");
            Warte(phone, () => (string)Auftrag("16501").Attribute("anlagennr") == "1650");
            foreach (var knopf in new[] { "1650", "Anlage anzeigen" }) // both installation buttons open the order's installation
            {
                Tippe(phone, knopf);
                Warte(phone, () => phone.Show().Contains("== AnlageDetailsPage =="));
                Assert.Contains("Warmwasserspeicher", phone.Show());
                phone.Do("back");
            }

            // Tapping the order number copies it to the clipboard, which the phone records in
            // Reports.
            Tippe(phone, "16501");
            Assert.Contains("clipboard: 16501", phone.Reports);
            // The technician cannot be changed here, because several employees are already on the
            // order.
            Tippe(phone, "Monteur ändern");
            Assert.Contains("bereits mehrere Mitarbeiter beteiligt", phone.Show());
            Tippe(phone, "Ok");

            Tippe(phone, "mehr.png"); // job 47: the order number as QR code
            Tippe(phone, "Auftragsnummer als QR-Code");
            Assert.Contains("== QrCodePage ==", phone.Show());
            // The QR image on screen must decode back to the order number.
            Assert.Equal("16501", QrGelesen(phone));
        }

        [Fact]
        public void Job39_ChangeTheTechnician_SendsKdChangeMonteur_AndTranslateShowsTheAnswer()
        {
            var phone = ImKundendienst();
            // Set before the search, so closing the time clock leads on to the order view.
            Feature.Paket = Feature.Pakete.Projekt;
            Tippe(phone, "mehr.png");
            Tippe(phone, "Auftragsnummer eingeben");
            phone.TypeInto("Auftragsnummer eingeben", "16502");
            Tippe(phone, "Suchen");
            Warte(phone, () => phone.Show().Contains("StempeluhrPopup"));
            Tippe(phone, "Schließen");
            Assert.Contains("== KDAnsichtPage ==", phone.Show());

            var log = Mitschnitt();
            // Übersetzen sends a ki request, and its answer is shown in a popup.
            Tippe(phone, "Übersetzen");
            Warte(phone, () => phone.Show().Contains("Übersetzung"));
            Assert.Contains("send_request ki", log.ToString());
            Assert.Contains("Salz der Enthärtungsanlage nachfüllen", phone.Show());
            Tippe(phone, "Ok");

            Tippe(phone, "Monteur ändern");
            Tippe(phone, "Erika Technik");
            Tippe(phone, "Übernehmen");
            Warte(phone, () => (string)Auftrag("16502").Attribute("personal") == "2");
            // The change names the order by its running number 1652 and the new technician as 2.
            Assert.Contains("<kdlfdnr>1652</kdlfdnr><montnr>2</montnr>", log.ToString());
        }

        [Fact]
        public void Job47_KeyNumberAsQrCode_TheImageDecodesBackToTheNumber()
        {
            var phone = ImKundendienst();
            Tippe(phone, "schluessel.png");
            Assert.Contains("== QrCodePage ==", phone.Show());
            var zeilen = phone.Show().Split('\n').ToList();
            // The key number is the line after the "Schlüssel-Nr." label; the QR code must decode
            // to it.
            Assert.Equal(zeilen[zeilen.IndexOf("Schlüssel-Nr.") + 1], QrGelesen(phone));
        }

        // the QR image on the screen, read back with ZXing
        static string QrGelesen(Phone phone)
        {
            // Single requires exactly one barcode view on the top page; Png holds its rendered
            // image.
            var bild = phone.Screen.TopPage().Descendants().OfType<ZXing.Net.Mobile.Forms.ZXingBarcodeImageView>().Single();
            using var bitmap = SkiaSharp.SKBitmap.Decode(bild.Png);
            // Flattens each pixel to three bytes in red, green, blue order and drops alpha, the
            // layout RGB24 expects.
            var pixel = bitmap.Pixels.SelectMany(p => new[] { p.Red, p.Green, p.Blue }).ToArray();
            return new ZXing.BarcodeReaderGeneric().Decode(new ZXing.RGBLuminanceSource(pixel, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.RGB24)).Text;
        }

        // Rules: without Feature 23 no new order, without Feature 21 no range into the future (Erika has neither)
        [Fact]
        public void Rules_WithoutTheFeatures_NoNewOrderAndNoRangeIntoTheFuture()
        {
            var phone = ImKundendienst("2", "erika");
            // Erika still sees her own orders.
            Assert.Contains("[24004]", phone.Show());
            Tippe(phone, "plus.png");
            Assert.Contains("Sie sind nicht berechtigt einen neuen Auftrag anzulegen.", phone.Show());
            Tippe(phone, "Ok");

            // The range control is the first line that shows a bracketed label with " - " in it.
            var zeitraum = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") [") && l.Contains(" - "));
            phone.Do("tap " + zeitraum.Split(')')[0]);
            Tippe(phone, DateTime.Today.AddDays(1).Day.ToString()); // tomorrow: the range reaches into the future
            Tippe(phone, "Übernehmen");
            // A range reaching into the future is refused for Erika.
            Assert.Contains("Sie haben nicht das Recht Aufträge der Zukunft zu sehen.", phone.Show());
        }
    }
}
