using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Services and material, the rest of jobs 40, 41: a project's template, the ERP article search, the team, work values and
    // the time clock. Orders and projects open past the basic package only because the test sets Feature.Paket.
    public class LeistungMaterial2Tests
    {
        static string[] Zeilen(Phone phone) => phone.Show().Split('\n').Select(l => l.Trim()).ToArray();

        static int Nummer(string zeile) => int.Parse(zeile.Substring(0, zeile.IndexOf(')')));

        /// <summary>Taps the numbered line next to <paramref name="text"/> (the last one on the screen): the one holding it, else the one before it.</summary>
        static void Tippe(Phone phone, string text)
        {
            Thread.Sleep(550);
            phone.Settle();
            var zeilen = Zeilen(phone);
            int i = Array.FindLastIndex(zeilen, l => l.Contains(text));
            Assert.True(i >= 0, "no '" + text + "' on the screen:\n" + phone.Show());
            while (!zeilen[i].Contains(") ")) i--;
            phone.Do("tap " + Nummer(zeilen[i]));
        }

        static void Warte(Phone phone, string text)
        {
            for (int i = 0; i < 40 && !phone.Show().Contains(text); i++) { Thread.Sleep(250); phone.Settle(); }
            Assert.Contains(text, phone.Show());
        }

        static void Tippe(Phone phone, params string[] knoepfe) { foreach (var k in knoepfe) Tippe(phone, k); }

        static Phone ProjektGeoeffnet(string projektnr)
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "[Projekte]");
            Feature.Paket = Feature.Pakete.Projekt;
            var feld = Zeilen(phone).First(l => l.Contains(") entry: "));
            phone.Do("type " + Nummer(feld) + " " + projektnr);
            phone.Do("enter " + Nummer(feld));
            Tippe(phone, "[" + projektnr + "]");
            Tippe(phone, "Schließen");
            return phone;
        }

        static void Gib(Phone phone, string feld, string text)
        {
            Thread.Sleep(550);
            phone.Settle();
            Assert.Null(phone.Do("type " + Nummer(Zeilen(phone).First(l => l.Contains("entry: (" + feld + ")"))) + " " + text));
        }

        [Fact]
        public void Job41_DeliveryNoteOfAProject_FromItsTemplateAndAnErpArticle_DocumentWithItsPositionsSent()
        {
            var phone = ProjektGeoeffnet("P-24017");
            Tippe(phone, "Dokumente", "plus.png", "Angebot", "Lieferschein", "Übernehmen", "Positionen");

            // the project's parts list (dok 4) is its template
            Tippe(phone, "[Vorlage]");
            Warte(phone, "== VorlagePage ==");
            Assert.Contains("Heizkörper Altbau", phone.Show());
            Tippe(phone, "[2]");
            Assert.Contains("Menge:", phone.Show());
            Tippe(phone, "minus.png");
            Tippe(phone, "check.png");
            Assert.Contains("[Gewählte Artikel (1)]", phone.Show());
            Tippe(phone, "Übernehmen");
            Assert.Contains("TV-12", phone.Show());

            // a special article found in the ERP (the catalogue list comes with the mobile catalogue, issue 19)
            using (var db = new SqliteDB()) { db.Kataloge.Add(new Katalog { Nummer = 1, Name = "Haustechnik" }); db.SaveChanges(); }
            Tippe(phone, "Sonderartikel", "Artikel suchen");
            Gib(phone, "Artikelnummer", "HK");
            Tippe(phone, "Suchen");
            Assert.Contains("1 - Haustechnik", phone.Show());
            Tippe(phone, "HK-22-600");
            Assert.Contains("[Heizkörper Typ 22 600x1000]", phone.Show());
            Tippe(phone, "plus.png", "plus.png", "Fertig");
            Assert.Contains("HK-22-600", phone.Show());
            Tippe(phone, "Fertig");
            Tippe(phone, "Dokumente");
            Tippe(phone, "cloud.png");
            Assert.Contains("Die Dokumente wurden erfolgreich hochgeladen.", phone.Show());

            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            Assert.Equal(("8", "1"), ((string)dok.Attribute("art"), (string)dok.Attribute("projekt")));
            var positionen = dok.Elements("position").Select(p => ((string)p.Attribute("artnr"), (string)p.Attribute("menge"), (string)p.Attribute("vorlagelfdnr"))).ToList();
            Assert.Equal(new[] { ("TV-12", "11,00", "4"), ("HK-22-600", "2,00", "0") }, positionen);
        }

        // order 24001 of Max, opened in the service list and carried out, a new service on it
        static Phone NeueLeistung()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "[Kundendienst]");
            Warte(phone, "[24001]");
            Feature.Paket = Feature.Pakete.Service;
            Tippe(phone, "[24001]");
            for (int i = 0; i < 20 && phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist."); i++)
            {
                Tippe(phone, "Ok");
                Thread.Sleep(500);
                Tippe(phone, "[24001]");
            }
            Warte(phone, "== StempeluhrPopup ==");
            Tippe(phone, "Schließen", "Ausführen", "plus.png");
            return phone;
        }

        static void Text(Phone phone, string knopf, string text)
        {
            Tippe(phone, knopf);
            phone.Do("type " + Nummer(Zeilen(phone).First(l => l.EndsWith("text: ()"))) + " " + text);
            Tippe(phone, "Übernehmen");
        }

        [Fact]
        public void Job40_TeamServiceInWorkValues_KeyedOnTheNumberPad_UploadedForBothFitters()
        {
            var phone = NeueLeistung();
            Tippe(phone, "[Max Monteur]");
            Assert.Contains("== TeamSelectionPage ==", phone.Show());
            Thread.Sleep(550); phone.Settle();
            var zeilen = Zeilen(phone);
            phone.Do("toggle " + Nummer(zeilen[Array.IndexOf(zeilen, "Erika Technik") + 1]));
            Tippe(phone, "Fertig");
            Assert.Contains("Erika Technik, Max Monteur", phone.Show());

            Tippe(phone, "[Arbeitswerte]", "[Arbeitswerte: ", "[1]", "[8]", "Übernehmen");
            Assert.Contains("[Arbeitswerte: 18", phone.Show());
            Tippe(phone, "Arbeitsbereich");
            Tippe(phone, "Wartung");
            Tippe(phone, "Fertig");
            Text(phone, "Ort/Lage", "Dach");
            Text(phone, "Ausgeführte Arbeit", "Solarthermie entlüftet");
            Tippe(phone, "Fertig");
            Tippe(phone, "[1 Leistung]");
            Tippe(phone, "Alle hochladen");

            // one booking a fitter, both of the same service; 18 work values of 5 minutes are 1.5 hours
            var buchungen = Harness.Server.State.Element("buchungen").Elements().Where(b => (string)b.Attribute("arbeit") == "Solarthermie entlüftet")
                .Select(b => ((string)b.Attribute("persnr"), (string)b.Attribute("arbeitswerte"), (string)b.Attribute("stunden"), (string)b.Attribute("ort"))).ToList();
            Assert.Equal(new[] { ("1", "18", "1,5", "Dach"), ("2", "18", "1,5", "Dach") }, buchungen);
        }
    }
}
