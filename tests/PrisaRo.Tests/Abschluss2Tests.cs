using System;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Checklists outside and inside carrying out an order (jobs 29, 42, 45): the read-only list, article rows, the signature warning.
    public class Abschluss2Tests : IDisposable
    {
        public void Dispose()
        {
            Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        static void Tippe(Phone phone, string label)
        {
            Thread.Sleep(600);
            phone.Settle();
            phone.Tap(label);
        }

        static void TippeNach(Phone phone, string ueberschrift, string knopf)
        {
            Thread.Sleep(600);
            phone.Settle();
            var zeilen = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            int i = zeilen.FindIndex(l => l == ueberschrift || l.EndsWith(") " + ueberschrift) || l.EndsWith("[" + ueberschrift + "]"));
            Assert.True(i >= 0, "no '" + ueberschrift + "' on the screen:\n" + phone.Show());
            var zeile = zeilen.Skip(i + 1).First(l => knopf == null ? l.Contains(") ") : l.EndsWith("[" + knopf + "]"));
            phone.Do("tap " + zeile.Substring(0, zeile.IndexOf(')')));
        }

        static void Warten(Phone phone, Func<bool> bedingung)
        {
            for (int i = 0; i < 120 && !bedingung(); i++) { Thread.Sleep(250); phone.Settle(); }
        }

        static KDCheck Zeile(int labelId) { using (var db = new SqliteDB()) return db.Checklisten.Single(c => c.LabelId == labelId); }

        // Max Monteur in the package Service (the phone stays basic) carrying out the order auftrnr
        static Phone InDerAusfuehrung(string auftrnr)
        {
            typeof(Modules.ModuleTemplate.ModulePage).GetProperty(nameof(Modules.ModuleTemplate.ModulePage.IsAlreadyPushing)).SetValue(null, false);
            var phone = Harness.LoggedIn();
            Feature.Paket = Feature.Pakete.Service;
            Tippe(phone, "Kundendienst");
            if (phone.Show().Contains("== ModuleSelectionPage =="))
                Tippe(phone, "Kundendienst");
            Warten(phone, () => phone.Show().Contains("[" + auftrnr + "]") && !phone.Show().Contains("Aktualisiere Auftrag"));
            Tippe(phone, auftrnr);
            Warten(phone, () => phone.Show().Contains("[Schließen]") || phone.Show().Contains("[Ausführen]"));
            if (phone.Show().Contains("[Schließen]"))
                Tippe(phone, "Schließen");
            Warten(phone, () => phone.Show().Contains("[Ausführen]"));
            Tippe(phone, "Ausführen");
            Assert.Contains("== KDAusfuehrungPage ==", phone.Show());
            return phone;
        }

        [Fact]
        public void Checkliste_ArtikelZeile_MengeMitPlusMinusUndFormel_KarteieintragZeile()
        {
            var phone = InDerAusfuehrung("18504");
            Thread.Sleep(600);
            phone.Settle();
            var z = phone.Show().Split('\n').Select(l => l.Trim()).ToList();
            var c = z.Skip(z.FindIndex(l => l == "Checkliste" || l.EndsWith(") Checkliste") || l.EndsWith("[Checkliste]")) + 1).First(l => l.Contains(") "));
            phone.Do("tap " + c.Substring(0, c.IndexOf(')')));
            Warten(phone, () => phone.Show().Contains("Kältemittel nachfüllen"));
            Tippe(phone, "plus.png");
            Tippe(phone, "plus.png");
            Tippe(phone, "minus.png");
            Assert.Equal(2, Zeile(18505).Anzahl);
            Assert.True(Zeile(18505).Bearbeitet);
            Tippe(phone, "2");
            phone.Tap("*");
            phone.Tap("3");
            phone.Tap("Übernehmen");
            Assert.Equal(6, Zeile(18505).Anzahl);
            Assert.Contains("[6]", phone.Show());

            // the record-card entry of a row: its value is edited in place
            Tippe(phone, "R290");
            phone.Do("type " + phone.Number("entry: R290") + " R32");
            phone.Tap("Übernehmen");
            Assert.Contains("[R32]", phone.Show());
            Assert.Contains("[qrcode.png]", phone.Show());
            using (var db = new SqliteDB())
                Assert.Equal("R32", db.Karteieintraege.Single(k => k.LabelId == 5).Wert);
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
            TippeNach(phone, "Unterschrift Mitarbeiter", null);
            if (phone.Show().Contains("[Unterschreiben]"))
                Tippe(phone, "Unterschreiben");
            phone.Tap("unterschrift");
            Tippe(phone, "Fertig");

            Tippe(phone, "Abschließen");
            if (phone.Show().Contains("== Keine Leistung =="))
                phone.Tap("Ja");
            Assert.Contains("Soll der Auftrag ohne Kundenunterschrift abgeschlossen werden?", phone.Show());
            phone.Tap("Abbrechen");
            Assert.Contains("== KDAusfuehrungPage ==", phone.Show());
            Tippe(phone, "Abschließen");
            if (phone.Show().Contains("== Keine Leistung =="))
                phone.Tap("Ja");
            Assert.Contains("Soll der Auftrag ohne Kundenunterschrift abgeschlossen werden?", phone.Show());
            phone.Tap("Ja");
            Assert.Contains("== AbschlussOverlay ==", phone.Show());
        }
    }
}
