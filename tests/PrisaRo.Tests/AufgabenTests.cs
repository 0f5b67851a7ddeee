/*
 * Drives the task screens on a logged-in phone and checks the XML requests the fake server
 * received as well as the tasks it stored. Gesendet captures the server's request log around an
 * action and returns the XML payloads of one request name; Waehle performs a picker's three taps;
 * Warte waits out ModulePage's push guard, which each navigation must pass before the next tap.
 * The filter tests compare the exact request fields for each filter choice, the editing tests
 * check the aufgabe_speichern payload and the server's stored result, and the last test makes the
 * app take the server for an older version to reach the legacy pages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Models;
using PrisaRo.Modules.Aufgaben;
using Xunit;

namespace PrisaRo.Tests
{
    // Jobs 18-19: tasks (Aufgaben) - browse and filter, create and edit, the legacy pages of older servers.
    public class AufgabenTests
    {
        // ModulePage.PushAsync takes no second page within half a second, as a person never taps that fast
        static void Warte(Phone phone)
        {
            // Sleeps at least once even when no push is running, settling the phone's pending work
            // every 100 ms until ModulePage reports no push in progress.
            do
            {
                Thread.Sleep(100);
                phone.Settle();
            } while (PrisaRo.Modules.ModuleTemplate.ModulePage.IsAlreadyPushing);
        }

        static Phone Aufgaben()
        {
            var phone = Harness.LoggedIn();
            Warte(phone);
            phone.Tap("Aufgaben");
            Warte(phone);
            return phone;
        }

        /// <summary>
        /// The picker button is found by its caption, which is the current choice, so callers name
        /// the value being replaced, not the picker.
        /// </summary>
        static void Waehle(Phone phone, string knopf, string eintrag)
        {
            phone.Tap(knopf);
            phone.Tap(eintrag);
            phone.Tap("Übernehmen");
        }

        // the data of the requests named, as the server received them
        static string[] Gesendet(Action tun, string request)
        {
            // Log is reset in finally so a failing action does not leave the server writing into
            // this writer for later tests.
            var log = new StringWriter();
            Harness.Server.Log = log;
            try { tun(); }
            finally { Harness.Server.Log = null; }
            // The trailing space keeps a request name from matching longer names that start the
            // same way; each kept line is cut at its first '<', e.g. "send_request aufgaben
            // <data>…</data>" gives "<data>…</data>".
            return log.ToString().Split('\n').Where(l => l.StartsWith("send_request " + request + " ")).Select(l => l.Substring(l.IndexOf('<'))).ToArray();
        }

        static XElement Aufgabe(string thema) => Harness.Server.State.Element("aufgaben").Elements().Single(a => (string)a.Attribute("thema") == thema);

        [Fact]
        public void Liste_ZeigtDieOffenenUndErledigtenAufgabenNachFilter()
        {
            var phone = Aufgaben();
            Assert.Contains("[Bis Termin inkl. ohne Fälligkeit]", phone.Show());

            // Without a date limit the open task appears and the finished one does not; switching
            // the switch off shows finished tasks instead of open ones.
            Waehle(phone, "Bis Termin inkl. ohne Fälligkeit", "Keine");
            Assert.Contains("Angebot Heizungstausch nachfassen", phone.Show());
            Assert.DoesNotContain("Wartungsvertrag verlängert", phone.Show());

            phone.Do("toggle " + phone.Number("switch: off"));
            Assert.Contains("Wartungsvertrag verlängert", phone.Show());
            Assert.DoesNotContain("Angebot Heizungstausch nachfassen", phone.Show());
        }

        [Fact]
        public void Filter_SendenMitarbeiterOderTeam_Taetigkeit_Status_UndDatumseingrenzung()
        {
            var phone = Aufgaben();
            // Dates go out as dd.MM.yyyy, and the default limit sends today as bisdatum.
            string heute = DateTime.Today.ToString("dd.MM.yyyy");

            // The exact match shows that choosing the team sends teamnr 1 and no person field,
            // together with status 0 and today's bisdatum.
            var team = Gesendet(() => Waehle(phone, "Max Monteur", "Kundendienst (Team)"), "aufgaben").Single();
            Assert.Equal($"<data><teamnr>1</teamnr><statuszahl>0</statuszahl><bisdatum>{heute}</bisdatum></data>", team);
            Assert.Contains("Ersatzteil Umwälzpumpe bestellen", phone.Show());

            // The activity filter is appended last as taetigkeitlfdnr 2; no seeded task matches
            // it, hence "0 / 0".
            var taetigkeit = Gesendet(() => Waehle(phone, "Alle", "Angebot"), "aufgaben").Single();
            Assert.EndsWith("<taetigkeitlfdnr>2</taetigkeitlfdnr></data>", taetigkeit);
            Assert.Contains("0 / 0", phone.Show());

            var keine = Gesendet(() => Waehle(phone, "Bis Termin inkl. ohne Fälligkeit", "Keine"), "aufgaben").Single();
            Assert.Contains("<datumseingrenzungsart>0</datumseingrenzungsart><taetigkeitlfdnr>", keine);
            // Removing "eingrenzungsart>" turns "<datumseingrenzungsart>" into "<datums", so any
            // "datum>" left can only come from vondatum or bisdatum, which "Keine" must not send.
            Assert.DoesNotContain("datum>", keine.Replace("eingrenzungsart>", ""));

            // a range: the first and the last day of the shown month
            Waehle(phone, "Keine", "Anlagedatum");
            // The range button is the one line whose caption contains " - " and ends with "]"; the
            // text before ')' is its control number for the tap command.
            var zeile = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(" - ") && l.EndsWith("]"));
            phone.Do("tap " + zeile.Substring(0, zeile.IndexOf(')')));
            var monatsende = DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month);
            // Tapping day 1 and then the month's last day picks the whole month: in a 30-day month
            // this sends 01.MM.yyyy to 30.MM.yyyy with datumseingrenzungsart 2; months have at
            // least 28 days, so monatsende always has two digits like dd.
            var bereich = Gesendet(() => { phone.Tap("1"); phone.Tap(monatsende.ToString()); phone.Tap("Übernehmen"); }, "aufgaben").Single();
            var monat = DateTime.Today.ToString("MM.yyyy");
            Assert.Contains($"<datumseingrenzungsart>2</datumseingrenzungsart><vondatum>01.{monat}</vondatum><bisdatum>{monatsende}.{monat}</bisdatum>", bereich);
        }
    
        [Fact]
        public void NeueAufgabe_OhneThemaGemeldet_DannGespeichertMitTaetigkeitFarbeUndAdresse()
        {
            var phone = Aufgaben();
            // The control that starts a new task has no text and is addressed by its type name.
            phone.Tap("StackLayout");
            Warte(phone);
            phone.Tap("Fertig");
            // Saving without a thema is refused with an alert that Ok dismisses.
            Assert.Contains("[Bitte erfassen Sie ein Thema.]", phone.Show());
            phone.Tap("Ok");

            // Picking the activity Rückruf fills the thema with "Rückruf Kunde" and, as the
            // payload shows, the text "Kunde bittet um Rückruf."; the thema is then overwritten.
            Waehle(phone, "StackLayout", "Rückruf");
            Assert.Contains("entry: Rückruf Kunde", phone.Show());
            phone.Do("type " + phone.Number("entry: Rückruf Kunde") + " Rückruf Frau Becker");
            phone.Tap("Button");
            // Button opens the colour choice; the fifth Frame, index 4, is the colour sent as
            // farbe 4.
            var farben = phone.Show().Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith("[Frame]")).ToList();
            phone.Do("tap " + farben[4].Substring(0, farben[4].IndexOf(')')));
            phone.Do("tap " + phone.Number("[bearbeiten.png]"));
            Warte(phone);
            phone.Tap("BECKER");
            Assert.Contains("Gartenweg 3", phone.Show());

            // id 0 marks a new task; the person goes out as pers id 1 with teamid 0, and the
            // chosen address as adr id 7.
            var gesendet = Gesendet(() => phone.Tap("Fertig"), "aufgabe_speichern").Single();

            Assert.StartsWith("<data><id>0</id><thema>Rückruf Frau Becker</thema><text>Kunde bittet um Rückruf.</text>", gesendet);
            Assert.Contains("<taetigkeit>1</taetigkeit><farbe>4</farbe>", gesendet);
            Assert.Contains("<pers id=\"1\" teamid=\"0\" /><adr id=\"7\" />", gesendet);
            var neu = Aufgabe("Rückruf Frau Becker");
            Assert.Equal("7", (string)neu.Attribute("adr"));
            Assert.Equal("4", (string)neu.Attribute("farbe"));
            Assert.Contains("== AufgabenPage ==", phone.Show());
        }

        [Fact]
        public void NeueAufgabe_IhreFotosWerdenAufDieNeueAufgabeHochgeladen()
        {
            var phone = Aufgaben();
            phone.Tap("StackLayout");
            Warte(phone);
            phone.Tap("Fotos");
            Warte(phone);
            // A 40×30 PNG written under Harness.Root is handed to the camera through WillAnswer,
            // so tapping Kamera takes this file as the photo.
            var foto = Path.Combine(Harness.Root, "heizraum.png");
            using (var bild = new SkiaSharp.SKBitmap(40, 30))
            using (var datei = File.Create(foto))
                bild.Encode(datei, SkiaSharp.SKEncodedImageFormat.Png, 100);
            phone.WillAnswer(foto);
            phone.Tap("Kamera");
            phone.Tap("Neue Aufgabe");
            Warte(phone);
            // Back on the new task, its thema entry is still empty and is therefore addressed by
            // the empty text.
            phone.TypeInto("", "Heizraum fotografiert");

            phone.Tap("Fertig");

            // The photo is taken before the task has a server id; after saving, the server must
            // hold a picture whose aufgabe attribute is the id it assigned.
            var id = (string)Aufgabe("Heizraum fotografiert").Attribute("id");
            Assert.Contains(Harness.Server.State.Element("bilder").Elements(), b => (string)b.Attribute("aufgabe") == id);
        }

        [Fact]
        public void BestehendeAufgabe_SendetNurDieTexterweiterung_UndBehaeltIhreFarbe()
        {
            var phone = Aufgaben();
            Waehle(phone, "Bis Termin inkl. ohne Fälligkeit", "Keine");
            phone.Tap("MUELLER");
            Warte(phone);
            Assert.Contains("Angelegt von Olaf Office", phone.Show());
            phone.Tap("Herr Müller wartet auf das Angebot vom letzten Besuch.");
            // The extension is typed into the empty text editor, shown as "text: ()".
            phone.Do("type " + phone.Number("text: ()") + " Angebot ist raus.");
            phone.Tap("Übernehmen");

            var gesendet = Gesendet(() => phone.Tap("Fertig"), "aufgabe_speichern").Single();

            // Only the extension goes out as text, with the unchanged farbe 1; the server appends
            // it, so its stored text keeps the old beginning and ends with the extension.
            Assert.StartsWith("<data><id>1</id><thema>Angebot Heizungstausch nachfassen</thema><text>Angebot ist raus.</text>", gesendet);
            Assert.Contains("<farbe>1</farbe>", gesendet);
            Assert.EndsWith("Angebot ist raus.", (string)Aufgabe("Angebot Heizungstausch nachfassen").Attribute("text"));
            Assert.StartsWith("Herr Müller wartet", (string)Aufgabe("Angebot Heizungstausch nachfassen").Attribute("text"));
        }

        [Fact]
        public void ZurAdresse_FragtNachDenAufgabenDerAdresse()
        {
            var phone = Harness.LoggedIn();
            Warte(phone);

            // Opens the task page for address 3 directly instead of through the menu; the request
            // filters by adnr 3 and the page shows no person picker.
            var gesendet = Gesendet(() => { AufgabenPage.Show("SCHULE-OST", "Adresse", 3); phone.Settle(); }, "aufgaben").Single();

            Assert.StartsWith("<data><adnr>3</adnr><statuszahl>0</statuszahl>", gesendet);
            Assert.Contains("Aufgaben zur Adresse", phone.Show());
            Assert.Contains("Ersatzteil Umwälzpumpe bestellen", phone.Show());
            Assert.DoesNotContain("[Max Monteur]", phone.Show());
        }

        [Fact]
        public void AeltererServer_ZeigtDieLegacyListeUndDetails()
        {
            var phone = Harness.LoggedIn();
            Warte(phone);
            // the answer of a server older than 5.99 of 19.10.2023, stored the way the app stores the server's answer
            Version("5.98", "01.06.2023 00:00");
            try
            {
                var gesendet = Gesendet(() => { phone.Tap("Aufgaben"); Warte(phone); }, "aufgaben").Single();

                // For an older server the app sends the legacy fields adnr 0 and nurteam 0 with
                // today's bisdatum, and no status or filter fields.
                Assert.Equal($"<data><adnr>0</adnr><nurteam>0</nurteam><bisdatum>{DateTime.Today:dd.MM.yyyy}</bisdatum></data>", gesendet);
                Assert.Contains("== LegacyAufgabenPage ==", phone.Show());
                Assert.Contains("Ersatzteil Umwälzpumpe bestellen", phone.Show());
                phone.Tap("SCHULE-OST");
                Warte(phone);
                Assert.Contains("== LegacyAufgabeDetailsPage ==", phone.Show());
                Assert.Contains("text: Pumpe macht Geräusche, Ersatz klären.", phone.Show());
                phone.Tap("Bearbeiten");
                var speichern = Gesendet(() => { phone.Tap("Fertig"); Warte(phone); }, "aufgabe_speichern").Single();
                // Saving unchanged on the legacy page sends an empty text and keeps colour 2, team
                // 1 and address 3.
                Assert.StartsWith("<data><id>2</id><thema>Ersatzteil Umwälzpumpe bestellen</thema><text />", speichern);
                Assert.Contains("<farbe>2</farbe>", speichern);
                Assert.Contains("<pers id=\"0\" teamid=\"1\" /><adr id=\"3\" />", speichern);
                Assert.Contains("== LegacyAufgabenPage ==", phone.Show());
            }
            finally { Version(LabelServer.Server.SolriraVersion, LabelServer.Server.SolriraDatum); }
        }

        static void Version(string version, string datum)
        {
            // Feeds a minimal answer holding the two version nodes to the same reader the app uses
            // for the server's answer.
            var antwort = new XmlDocument();
            antwort.LoadXml($"<content><solriraversion>{version}</solriraversion><solriradatum>{datum}</solriradatum></content>");
            LabelVersion.ReadLabelVersionInformationFromXmlResponse(antwort.SelectSingleNode("content/solriraversion"), antwort.SelectSingleNode("content/solriradatum"));
        }
    }
}
