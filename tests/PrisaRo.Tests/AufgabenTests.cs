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
            Thread.Sleep(600);
            phone.Settle();
        }

        static Phone Aufgaben()
        {
            var phone = Harness.LoggedIn();
            Warte(phone);
            phone.Tap("Aufgaben");
            Warte(phone);
            return phone;
        }

        static void Waehle(Phone phone, string knopf, string eintrag)
        {
            phone.Tap(knopf);
            phone.Tap(eintrag);
            phone.Tap("Übernehmen");
        }

        // the data of the requests named, as the server received them
        static string[] Gesendet(Action tun, string request)
        {
            var log = new StringWriter();
            Harness.Server.Log = log;
            try { tun(); }
            finally { Harness.Server.Log = null; }
            return log.ToString().Split('\n').Where(l => l.StartsWith("send_request " + request + " ")).Select(l => l.Substring(l.IndexOf('<'))).ToArray();
        }

        static XElement Aufgabe(string thema) => Harness.Server.State.Element("aufgaben").Elements().Single(a => (string)a.Attribute("thema") == thema);

        [Fact]
        public void Liste_ZeigtDieOffenenUndErledigtenAufgabenNachFilter()
        {
            var phone = Aufgaben();
            Assert.Contains("[Bis Termin inkl. ohne Fälligkeit]", phone.Show());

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
            string heute = DateTime.Today.ToString("dd.MM.yyyy");

            var team = Gesendet(() => Waehle(phone, "Max Monteur", "Kundendienst (Team)"), "aufgaben").Single();
            Assert.Equal($"<data><teamnr>1</teamnr><statuszahl>0</statuszahl><bisdatum>{heute}</bisdatum></data>", team);
            Assert.Contains("Ersatzteil Umwälzpumpe bestellen", phone.Show());

            var taetigkeit = Gesendet(() => Waehle(phone, "Alle", "Angebot"), "aufgaben").Single();
            Assert.EndsWith("<taetigkeitlfdnr>2</taetigkeitlfdnr></data>", taetigkeit);
            Assert.Contains("0 / 0", phone.Show());

            var keine = Gesendet(() => Waehle(phone, "Bis Termin inkl. ohne Fälligkeit", "Keine"), "aufgaben").Single();
            Assert.Contains("<datumseingrenzungsart>0</datumseingrenzungsart><taetigkeitlfdnr>", keine);
            Assert.DoesNotContain("datum>", keine.Replace("eingrenzungsart>", ""));

            // a range: the first and the last day of the shown month
            Waehle(phone, "Keine", "Anlagedatum");
            var zeile = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(" - ") && l.EndsWith("]"));
            phone.Do("tap " + zeile.Substring(0, zeile.IndexOf(')')));
            var monatsende = DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month);
            var bereich = Gesendet(() => { phone.Tap("1"); phone.Tap(monatsende.ToString()); phone.Tap("Übernehmen"); }, "aufgaben").Single();
            var monat = DateTime.Today.ToString("MM.yyyy");
            Assert.Contains($"<datumseingrenzungsart>2</datumseingrenzungsart><vondatum>01.{monat}</vondatum><bisdatum>{monatsende}.{monat}</bisdatum>", bereich);
        }
    }
}
