using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Documents: job 33's material slip (MatDokPage -> MatListePage -> material_upload) and job 31's load more.
    public class Dokumente2Tests : IDisposable
    {
        public void Dispose()
        {
            System.Threading.Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        static void Tippe(Phone phone, string label)
        {
            System.Threading.Thread.Sleep(600);
            phone.Settle();
            phone.Tap(label);
            MainLoop.RunUntil(() => !phone.Show().Contains("== LoadingOverlay =="), TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void Materialschein_MitPositionen_WirdVonDenDokumentenHochgeladen()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Projekte");
            Feature.Paket = Feature.Pakete.Projekt;
            var feld = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") entry: "));
            phone.Do("type " + feld.Substring(0, feld.IndexOf(')')) + " Schule");
            phone.Do("enter " + feld.Substring(0, feld.IndexOf(')')));
            Tippe(phone, "P-24017");
            Tippe(phone, "Schließen");
            Tippe(phone, "Dokumente");
            Tippe(phone, "plus.png");
            Tippe(phone, "Angebot");
            Tippe(phone, "Lieferschein");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "Positionen");
            Tippe(phone, "Vorlage");
            Tippe(phone, "Alles auswählen");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "Sonderartikel");
            phone.Do("type 11 SO-147");
            phone.Do("type 9 m");
            Tippe(phone, "plus.png");
            Tippe(phone, "plus.png");
            Tippe(phone, "Grid");
            phone.Do("type " + phone.Number("text: ()") + " Kupferrohr 15 mm");
            Tippe(phone, "Übernehmen");
            Tippe(phone, "Fertig");
            Tippe(phone, "Fertig");
            Assert.Contains("Lokale Dokumente", phone.Show());
            Tippe(phone, "cloud.png");

            Assert.Contains("Die Dokumente wurden erfolgreich hochgeladen.", phone.Show());
            var dok = Harness.Server.State.Element("dokumente").Elements().Last();
            Assert.Equal(("Lieferschein", "1", "mobil erfasst"), ((string)dok.Attribute("arttext"), (string)dok.Attribute("projekt"), (string)dok.Attribute("status")));
            Assert.Equal(new[] { "HK-22-600 12,00 Stk 4", "TV-12 12,00 Stk 4", "SO-147 2,00 m 0" },
                dok.Elements("position").Select(p => $"{p.Attribute("artnr").Value} {p.Attribute("menge").Value} {p.Attribute("lme").Value} {p.Attribute("vorlagelfdnr").Value}"));
            Assert.Equal("Kupferrohr 15 mm", (string)dok.Elements("position").Last().Attribute("kurztext"));
            Tippe(phone, "Ok");
            Assert.DoesNotContain("cloud.png", phone.Show());
        }

        [Fact]
        public void Dokumente_MehrAlsEineSeite_DieLetzteZeileLaedtDieNaechste()
        {
            var phone = Harness.LoggedIn();
            // 30 more offers at Becker's object address, made in the test rather than the shared seed
            var tabelle = Harness.Server.State.Element("dokumente");
            var vorbild = tabelle.Elements().Single(d => (string)d.Attribute("id") == "1451");
            for (int i = 0; i < 30; i++)
            {
                var dok = new XElement(vorbild);
                dok.SetAttributeValue("id", 14700 + i);
                dok.SetAttributeValue("nr", "AN-147-" + i);
                tabelle.Add(dok);
            }
            Tippe(phone, "Adressen");
            var feld = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") entry: "));
            phone.Do("type " + feld.Substring(0, feld.IndexOf(')')) + " Becker");
            phone.Do("enter " + feld.Substring(0, feld.IndexOf(')')));
            Tippe(phone, "BECKER");
            Tippe(phone, "Dokumente");

            // the server sends 25 a page; the last row appearing asks for those below its id: 30 + the 2 of the seed, none twice
            Assert.Contains("(32)", phone.Show());
        }
    }
}
