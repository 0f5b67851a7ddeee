/*
 * Exercises the Adressen module on the simulated phone: search, contact actions, favourites,
 * service stickers and the logbook. Results are checked against the screen text, the phone's
 * reports, the local SQLite database and the simulated server's XML tables. Its own Tippe waits
 * 600 ms and settles before each tap, because ModulePage.PushAsync ignores a second push within
 * half a second. Sticker builds encrypted sticker codes the app decodes, and AbschlussTests uses
 * it as well.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Addresses (jobs 22-25, 30): search and favourites, contacting the customer, service stickers, logbook.
    public class AdressenTests : IDisposable
    {
        // the next test's login is pushed only after ModulePage's half-second push lock of this one has run out
        public void Dispose()
        {
            // The sleep and the idle run let the push lock and this test's queued work finish
            // before the next login.
            System.Threading.Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        static Phone AdresseGeoeffnet(string suchwort, string zeile)
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Adressen");
            phone.TypeInto("Suchen", suchwort);
            phone.Do("enter " + phone.Number("entry: " + suchwort));
            Tippe(phone, zeile);
            return phone;
        }

        // a person takes a moment between taps (ModulePage.PushAsync ignores a second push within half a second)
        static void Warten(Phone phone)
        {
            System.Threading.Thread.Sleep(600);
            phone.Settle();
        }

        static void Tippe(Phone phone, string label)
        {
            Warten(phone);
            phone.Tap(label);
        }

        static T Await<T>(System.Threading.Tasks.Task<T> arbeit)
        {
            // Runs the app's main loop until the task completes, failing after 60 seconds. Result
            // then gives the value, or throws if the task faulted.
            Assert.True(MainLoop.RunUntil(() => arbeit.IsCompleted, TimeSpan.FromSeconds(60)), "the app did not finish in time");
            return arbeit.Result;
        }

        /// <summary>
        /// A table missing from the server state yields an empty array instead of null, so
        /// DoesNotContain still works.
        /// </summary>
        static XElement[] Zeilen(string tabelle) => Harness.Server.State.Element(tabelle)?.Elements().ToArray() ?? new XElement[0];

        // a service sticker as printed: a URL whose qr= carries {id,kdNr,mand}, AES-encrypted with the sticker key
        internal static string Sticker(string id, string kdnr = null)
        {
            // kdnr defaults to the server's customer number; passing another makes a foreign
            // sticker.
            string json = "{\"id\":\"" + id + "\",\"kdNr\":\"" + (kdnr ?? Harness.Server.Kdnr) + "\",\"mand\":\"1\"}";
            using (var aes = Aes.Create())
            {
                // SHA-256 of the key text gives 32 bytes, so this is AES-256 in the default CBC
                // mode with PKCS7 padding.
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(AesEncryption.QrAesKey));
                aes.GenerateIV();
                // The JSON is Base64-encoded first, and those Base64 characters are what gets
                // encrypted.
                byte[] klar = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
                // The fresh IV is prepended to the ciphertext. The result is Base64-encoded and
                // URL-escaped into the qr parameter.
                byte[] daten = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(klar, 0, klar.Length)).ToArray();
                return "https://sticker.example/?qr=" + Uri.EscapeDataString(Convert.ToBase64String(daten));
            }
        }

        [Fact]
        public void Search_OpensTheAddress_ANoHitShowsNothing()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Adressen");
            phone.TypeInto("Suchen", "zzyzx");
            phone.Do("enter " + phone.Number("entry: zzyzx"));

            var screen = phone.Show();
            Assert.Contains("Suchergebnis", screen);
            // The hit counter reads "0 / 0" for no match and "1 / 1" for a single hit.
            Assert.Contains("0 / 0", screen);

            phone.Do("type " + phone.Number("entry: zzyzx") + " schulweg");
            phone.Do("enter " + phone.Number("entry: schulweg"));
            Assert.Contains("1 / 1", phone.Show());
            Tippe(phone, "SCHULE-OST");

            screen = phone.Show();
            Assert.Contains("== AdresseDetailsPage ==", screen);
            Assert.Contains("Grundschule Ost", screen);
            Assert.Contains("Schulweg 1", screen);
            Assert.Contains("Zugang über Hof", screen);
        }

        [Fact]
        public void Contact_MapPhoneMailContactsAndNotes()
        {
            var phone = AdresseGeoeffnet("mueller", "MUELLER");

            Tippe(phone, "location_pin.png");
            // The map report is matched ignoring case, so upper- and lower-case hex in the escapes
            // both pass.
            Assert.Contains(phone.Reports, r => r.Contains("Lindenstra%c3%9fe+12%2c+70173+Stuttgart", StringComparison.OrdinalIgnoreCase));
            Tippe(phone, "mail.png");
            Assert.Contains("launcher: mailto:hans.mueller@example.org", phone.Reports);

            Tippe(phone, "user_telephone_purple.png");
            var screen = phone.Show();
            Assert.Contains("Telefonnummern zur Adresse:", screen);
            Assert.Contains("0170 1234567", screen);
            Tippe(phone, "telefonhoerer.png");
            Assert.Contains("launcher: tel:0711 123456", phone.Reports);
            Tippe(phone, "kopieren.png");
            Assert.Contains("clipboard: 0711 123456", phone.Reports);
            Tippe(phone, "Schließen");

            Tippe(phone, "Kontakte");
            screen = phone.Show();
            Assert.Contains("Petra Müller", screen);
            Assert.Contains("Ehefrau", screen);
            phone.Do("back");
            Tippe(phone, "Hinweise");
            Assert.Contains("Sondervereinbarung", phone.Show());
        }

        [Fact]
        public void Favourite_AddedShowsInTheFavourites_AndRemoved()
        {
            var phone = AdresseGeoeffnet("mueller", "MUELLER");

            Tippe(phone, "Favorit");
            // Toggling Favorit adds the server favourite row for address 1 in module adressen, and
            // toggling again removes it.
            Assert.Contains(Zeilen("favoriten"), f => (string)f.Attribute("module") == "adressen" && (string)f.Attribute("ref") == "1");
            phone.Do("back");
            Tippe(phone, "Favoriten anzeigen");
            Assert.Contains("[MUELLER]", phone.Show());

            Tippe(phone, "MUELLER");
            Tippe(phone, "Favorit");
            Assert.DoesNotContain(Zeilen("favoriten"), f => (string)f.Attribute("module") == "adressen" && (string)f.Attribute("ref") == "1");
            phone.Do("back");
            Assert.DoesNotContain("[MUELLER]", phone.Show());
        }

        [Fact]
        public void Sticker_AssignedToTheAddress_ASecondAddressIsRefused_AForeignStickerIsRead()
        {
            var phone = AdresseGeoeffnet("wohnbau", "WOHNBAU-SUED");
            phone.WillAnswer(Sticker("AD7001"));

            Tippe(phone, "mehr.png");
            Tippe(phone, "Service Sticker zuweisen");

            Assert.Contains("Der Service Sticker AD7001 wurde erfolgreich der Adresse zugewiesen.", phone.Show());
            // On success the server links the sticker to address 2 with art 1. Reusing it on
            // another address is refused.
            Assert.Contains(Zeilen("qrverweise"), q => (string)q.Attribute("qr") == "AD7001" && (string)q.Attribute("art") == "1" && (string)q.Attribute("verweis") == "2");

            phone = AdresseGeoeffnet("becker", "BECKER");
            phone.WillAnswer(Sticker("AD7001"));
            Tippe(phone, "mehr.png");
            Tippe(phone, "Service Sticker zuweisen");
            Assert.Contains("wurde bereits einer anderen Adresse zugewiesen", phone.Show());

            Tippe(phone, "Ok");
            phone.WillAnswer(Sticker("AN7002"));
            Tippe(phone, "mehr.png");
            Tippe(phone, "Service Sticker zuweisen");
            Assert.Contains("Der Service Sticker ist für eine Anlage bestimmt.", phone.Show());

            Tippe(phone, "Ok");
            // A sticker for another customer number is refused. A plain code that is no sticker
            // URL yields no data.
            phone.WillAnswer(Sticker("AD7003", "10002"));
            Tippe(phone, "mehr.png");
            Tippe(phone, "Service Sticker zuweisen");
            Assert.Contains("Die Kundennummer des Service Stickers stimmt nicht mit der angemeldeten Kundennummer überein.", phone.Show());

            Tippe(phone, "Ok");
            phone.WillAnswer("4006381333931");
            Tippe(phone, "mehr.png");
            Tippe(phone, "Service Sticker zuweisen");
            Assert.Contains("Der Service Sticker enthält keine zu verwertenden Daten.", phone.Show());
        }

        [Fact]
        public void Sticker_Offline_WaitsOnTheDevice_AndGoesUpWithHochladen()
        {
            var phone = AdresseGeoeffnet("schule", "SCHULE-OST");
            Tippe(phone, "Anlagen");
            Warten(phone);
            // Taps the row just after the first "row:" line, the first plant of the address.
            phone.Do("tap " + (phone.Number("row:") + 1));
            phone.WillAnswer(Sticker("AN7101"));
            string backend = Environment.GetEnvironmentVariable("PRISARO_ADMIN_URL");
            try
            {
                // Port 1 on the loopback address refuses connections, so the assignment falls back
                // to local storage. The finally block restores the variable even if a tap throws.
                Environment.SetEnvironmentVariable("PRISARO_ADMIN_URL", "http://127.0.0.1:1/api/index.php");
                Tippe(phone, "mehr.png");
                Tippe(phone, "Service Sticker zuweisen");
                // scanned once more, it is kept once
                Tippe(phone, "Ok");
                phone.WillAnswer(Sticker("AN7101"));
                Tippe(phone, "mehr.png");
                Tippe(phone, "Service Sticker zuweisen");
            }
            finally { Environment.SetEnvironmentVariable("PRISARO_ADMIN_URL", backend); }

            Assert.Contains("auf dem Gerät gespeichert", phone.Show());
            using (var db = new SqliteDB())
                Assert.Equal("AN7101", db.QRVerweise.Single().QrNummer);
            Assert.DoesNotContain(Zeilen("qrverweise"), q => (string)q.Attribute("qr") == "AN7101");

            Tippe(phone, "Ok");
            // Goes back at most five times until the module selection shows the pending count
            // above Hochladen.
            for (int i = 0; i < 5 && !phone.Show().Contains("== ModuleSelectionPage =="); i++)
            {
                Warten(phone);
                phone.Do("back");
            }
            Assert.Contains("[1]\n  Hochladen", phone.Show());
            // Tapping the count uploads the link (art 2, plant 1) and empties the local table.
            Tippe(phone, "1");

            Assert.Contains(Zeilen("qrverweise"), q => (string)q.Attribute("qr") == "AN7101" && (string)q.Attribute("art") == "2" && (string)q.Attribute("verweis") == "1");
            using (var db = new SqliteDB())
                Assert.Empty(db.QRVerweise);
        }

        [Fact]
        public void Logbook_ListsTheOrdersOfTheAddress_OpensReportAndMaterial()
        {
            var phone = AdresseGeoeffnet("schule", "SCHULE-OST");

            Tippe(phone, "Logbuch");

            var screen = phone.Show();
            Assert.Contains("[24001]", screen);
            Assert.Contains("[23187]", screen);
            Assert.Contains("Zündelektrode getauscht, Abgaswerte gemessen, Anlage läuft.", screen);
            // The logbook holds these two orders of the address but not 24002.
            Assert.DoesNotContain("[24002]", screen);

            Tippe(phone, "anzeigen.png");
            var bericht = phone.Reports.Single(r => r.StartsWith("openfile: "));
            // The report opens as a file that must begin with the PDF signature.
            Assert.StartsWith("%PDF", File.ReadAllText(bericht.Substring("openfile: ".Length)));

            Tippe(phone, "material.png");
            Assert.Contains("== PositionenPage ==", phone.Show());
        }

        [Fact]
        public void Logbook_OfAProject_HoldsOnlyTheProjectsOrders()
        {
            Harness.LoggedIn();
            // Loads a project's logbook through the model directly, without the screen, so the
            // entries can be checked as objects. Only order 24003 belongs to the project, and its
            // status is open.
            var model = new PrisaRo.Modules.Logbuch.LogbuchModel("Projekt");

            var arbeit = model.Update(new PrisaRo.Modules.Logbuch.LogbuchModel.LogbuchParameters { LogbuchHolen = true, Projektnummer = "P-24021" });

            Assert.Equal("", Await(arbeit));
            Assert.Equal(new[] { "24003" }, model.Logbucheintraege.Select(e => e.KdAuftrag.Auftrnr).ToArray());
            Assert.Equal("offen", model.Logbucheintraege.Single().Status.Statustext);
        }
    }
}
