/*
 * UI tests for the day calendar and its appointments, run against a simulated phone and server.
 * Harness.LoggedIn supplies a logged-in phone. Gehe waits out a running page push before tapping.
 * Each test checks two things: the screen text from phone.Show(), and the server's live XML state,
 * read through Termine. The last two tests skip the screen and call CalendarDay's layout and
 * TerminDetailsModel.Speichern's checks directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.TerminDetails;
using Xunit;

namespace PrisaRo.Tests
{
    // Jobs 16-17: the day calendar and the appointments (termine, termin_details, termin_speichern, termin_loeschen).
    public class KalenderTests
    {
        // a person waits until the last page has moved in (ModulePage.PushAsync takes no second push for half a second)
        static void Gehe(Phone phone, string label)
        {
            // Without this wait, a tap that should open a page can land during the guard and leave
            // the old page on screen, so the next assertion would read the wrong page. Settling
            // between sleeps lets the push finish.
            while (ModulePage.IsAlreadyPushing) { System.Threading.Thread.Sleep(50); phone.Settle(); }
            phone.Tap(label);
        }

        /// <summary>
        /// Every calendar test starts from a fresh login on the Kalender page.
        /// </summary>
        static Phone ImKalender()
        {
            var phone = Harness.LoggedIn();
            Gehe(phone, "Kalender");
            return phone;
        }

        /// <summary>
        /// Reads the server state on each access, so it reflects appointments the app has just
        /// added, changed or removed.
        /// </summary>
        static IEnumerable<XElement> Termine => Harness.Server.State.Element("termine").Elements("termin");

        // the time picker overlay: an hour, a minute, Übernehmen
        static void Uhrzeit(Phone phone, int nummer, string stunde, string minute)
        {
            // "tap N" addresses a control by the number phone.Show() prints before it; the caller
            // passes the number of the time field to open.
            phone.Do("tap " + nummer);
            phone.Tap(stunde);
            phone.Tap(minute);
            Gehe(phone, "Übernehmen");
        }

        [Fact]
        public void Kalender_ZeigtDieTermineDesTages_FolgetagVortagUndDieEinesKollegen()
        {
            var phone = ImKalender();
            Assert.Contains("[Teambesprechung]", phone.Show());
            Assert.Contains("[Max Monteur]", phone.Show());

            // The right arrow moves to the next day, whose list replaces today's.
            phone.Tap("navigate_right_purple.png");
            Assert.Contains("[Baubesprechung Grundschule Ost]", phone.Show());
            Assert.DoesNotContain("[Teambesprechung]", phone.Show());

            // Back to today, then the staff picker swaps Max for Erika, so the day shows only her
            // appointments.
            phone.Tap("navigate_left_purple.png");
            phone.Tap("Max Monteur");
            phone.Tap("Erika Technik");
            phone.Tap("Übernehmen");

            Assert.Contains("[Erika Technik]", phone.Show());
            Assert.Contains("[Material beim Großhandel abholen]", phone.Show());
            Assert.DoesNotContain("[Teambesprechung]", phone.Show());
        }

        [Fact]
        public void Termin_AnlegenBearbeitenLoeschen()
        {
            var phone = ImKalender();
            Gehe(phone, "plus.png");
            Assert.Contains("Freien Termin erstellen", phone.Show());
            // phone.Number finds the control whose screen line ends with the given text; here that
            // is the empty text field, showing its length limit as placeholder.
            phone.Do("type " + phone.Number("text: (Maximal 100 Zeichen)") + " Werkzeug zur Kalibrierung bringen");
            // The from-time of a new appointment starts at 00:00.
            Uhrzeit(phone, phone.Number("[00:00]"), "16", "30");
            // Takes the number before ')' on the last line ending in [16:30]. Once the from-time
            // is set, the until field, which comes after it, is expected to show the same time.
            var bis = phone.Show().Split('\n').Where(l => l.EndsWith("[16:30]")).Select(l => int.Parse(l.Trim().Split(')')[0])).Last();
            Uhrzeit(phone, bis, "17", "45");
            Gehe(phone, "Fertig");

            // Single also proves exactly one appointment with this text reached the server.
            var termin = Termine.Single(t => (string)t.Attribute("anzeigetext") == "Werkzeug zur Kalibrierung bringen");
            // The date is stored as dd.MM.yyyy text and the times as hh:mm.
            Assert.Equal(("1", DateTime.Today.ToString("dd.MM.yyyy"), "16:30", "17:45", "100"),
                ((string)termin.Attribute("persnr"), (string)termin.Attribute("datum"), (string)termin.Attribute("vonzeit"), (string)termin.Attribute("biszeit"), (string)termin.Attribute("belegart")));
            Assert.Contains("[Werkzeug zur Kalibrierung bringen]", phone.Show());

            Gehe(phone, "Werkzeug zur Kalibrierung bringen");
            Gehe(phone, "Bearbeiten");
            phone.Do("type " + phone.Number("text: Werkzeug zur Kalibrierung bringen") + " Messgeräte zur Kalibrierung bringen");
            Gehe(phone, "Fertig");
            // The held element itself carries the new text, so the edit changed the existing
            // server entry rather than adding another.
            Assert.Equal("Messgeräte zur Kalibrierung bringen", (string)termin.Attribute("anzeigetext"));
            Assert.Contains("[Messgeräte zur Kalibrierung bringen]", phone.Show());

            Gehe(phone, "Messgeräte zur Kalibrierung bringen");
            Gehe(phone, "Bearbeiten");
            Gehe(phone, "Löschen");
            // Deleting detaches the element from termine, which leaves its Parent null.
            Assert.Null(termin.Parent);
            Assert.DoesNotContain("Kalibrierung", phone.Show());
        }

        [Fact]
        public void Termin_VerweiseAufAufgabeUndProjekt_UndAusDerAufgabeNurZumNachsehen()
        {
            var phone = ImKalender();
            // The project-linked appointment lies one day ahead.
            phone.Tap("navigate_right_purple.png");

            Gehe(phone, "Baubesprechung Grundschule Ost");
            Gehe(phone, "Projekt");
            // A popup that offers Schließen may cover the project page; it is closed only when
            // present.
            if (phone.Show().Contains("[Schließen]")) phone.Tap("Schließen");
            Assert.Contains("ProjektDetailsPage", phone.Show());
            Assert.Contains("P-24017", phone.Show());
            phone.Back();
            Gehe(phone, "Kalender");

            Gehe(phone, "Angebot Heizungstausch nachfassen");
            // An appointment linked to a task offers no Projekt button.
            Assert.DoesNotContain("[Projekt]", phone.Show());
            Gehe(phone, "Aufgabe");
            Assert.Contains("AufgabeDetailsPage", phone.Show());
            Assert.Contains("entry: Angebot Heizungstausch nachfassen", phone.Show());

            // Opened from the task page, the calendar has no plus button, and its appointments
            // offer neither Bearbeiten nor Projekt.
            Gehe(phone, "Kalender");
            Assert.Contains("KalenderPage", phone.Show());
            Assert.DoesNotContain("[plus.png]", phone.Show());
            phone.Tap("navigate_left_purple.png");
            Gehe(phone, "Baubesprechung Grundschule Ost");
            Assert.DoesNotContain("[Bearbeiten]", phone.Show());
            Assert.DoesNotContain("[Projekt]", phone.Show());
        }

        [Fact]
        public void Termin_DerNichtMehrExistiert_ZeigtDieMeldung_UndDerTagWirdNeuGeladen()
        {
            var phone = ImKalender();
            // An extra appointment for today, 18:00 to 19:00, is written straight into the server
            // state.
            var termin = new XElement("termin", new XAttribute("id", 99), new XAttribute("persnr", 1), new XAttribute("datum", DateTime.Today.ToString("dd.MM.yyyy")),
                new XAttribute("vonzeit", "18:00"), new XAttribute("biszeit", "19:00"), new XAttribute("anzeigetext", "Abendtermin"), new XAttribute("langtext", ""), new XAttribute("belegart", 100));
            Harness.Server.State.Element("termine").Add(termin);
            // Moving one day forward and back reloads today, so the new entry appears.
            phone.Tap("navigate_right_purple.png");
            phone.Tap("navigate_left_purple.png");
            Assert.Contains("[Abendtermin]", phone.Show());
            // The entry is removed on the server while the phone still lists it. Opening it then
            // finds nothing, which brings up the message and a reload of the day.
            termin.Remove();

            Gehe(phone, "Abendtermin");

            Assert.Contains("Der Termin existiert nicht mehr.", phone.Show());
            Assert.Contains("KalenderPage", phone.Show());
            Assert.DoesNotContain("[Abendtermin]", phone.Show());
        }

        /// <summary>
        /// Builds an appointment with only its times set, parsed from "hh:mm".
        /// </summary>
        static Termin T(string von, string bis) => new Termin { VonZeit = TimeSpan.Parse(von), BisZeit = TimeSpan.Parse(bis) };

        [Fact]
        public void Tag_LangeTermineZuerst_UeberschneidendeNebeneinander_HoeheNachUhrzeit()
        {
            var kurz = T("12:00", "12:30");
            var lang = T("08:00", "11:00");
            var daneben = T("09:00", "10:00");
            var spaeter = T("14:00", "16:00");

            // With 50 and 10, an appointment at 08:00 starts at 8*50+10 = 410. Its three hours
            // give a height of 150, so 50 acts as the height of one hour and 10 as the top offset.
            var tag = CalendarDay.CreateCalendarDayFromAppointments(new List<Termin> { kurz, spaeter, daneben, lang }, 50, 10);

            // lang and spaeter come first. daneben, which overlaps lang from 09:00 to 10:00, comes
            // last, after the shorter kurz.
            Assert.Equal(new[] { lang, spaeter, kurz, daneben }, tag.AppointmentBoxes.Select(b => b.Appointment));
            var box = tag.AppointmentBoxes.ToDictionary(b => b.Appointment, b => b.Bounds);
            Assert.Equal(8 * 50 + 10, box[lang].Y);
            Assert.Equal(150, box[lang].Height);
            // lang and daneben overlap, so each gets width 0.5; daneben's X is 1.0. kurz overlaps
            // nothing and keeps the full width.
            Assert.Equal((0.0, 0.5), (box[lang].X, box[lang].Width));
            Assert.Equal((1.0, 0.5), (box[daneben].X, box[daneben].Width));
            Assert.Equal((0.0, 1.0), (box[kurz].X, box[kurz].Width));
            Assert.Empty(CalendarDay.CreateEmptyCalendarDay().AppointmentBoxes);
        }

        [Fact]
        public void Speichern_PrueftZeitspanneUndText()
        {
            var phone = Harness.LoggedIn();
            var personal = new List<Personal> { new Personal { LabelId = 1, Name = "Max Monteur" } };
            // A new appointment for today, with the staff list and 1, Max's LabelId.
            var model = TerminDetailsModel.CreateForNewAppointment("Kalender", personal, DateTime.Today, 1);
            model.Termin.Text = "Probe";

            model.Termin.VonZeit = TimeSpan.Parse("10:00");
            model.Termin.BisZeit = TimeSpan.Parse("09:00");
            // Speichern returns a task whose result is the message. A from-time after the
            // until-time is refused.
            Assert.Equal("Bitte geben Sie eine gültige Zeitspanne ein.", model.Speichern().Result);
            model.Termin.BisZeit = TimeSpan.Zero;
            // An until-time of 00:00 is refused too, even though the from-time is 10:00.
            Assert.Equal("Bitte geben Sie eine gültige Zeitspanne ein.", model.Speichern().Result);

            // The view model checks the span itself when edit mode ends, with its own wording.
            var viewModel = new TerminDetailsViewModel(model, null);
            viewModel.BisZeit = TimeSpan.Parse("09:00");
            viewModel.FinishEditModeCommand.Execute(null);
            Assert.Equal("Bitte tragen Sie eine gültige Zeitspanne für den Termin ein.", viewModel.MessageBoxText);

            model.Termin.BisZeit = TimeSpan.Parse("11:00");
            model.Termin.Text = " ";
            // With a valid span, the blank text is rejected only after a server round trip, so the
            // task is pumped through phone.Settle until it completes.
            var antwort = model.Speichern();
            while (!antwort.IsCompleted) phone.Settle(1);
            Assert.Contains("Bitte geben Sie einen Text für den Termin an.", antwort.Result);
            // The blank text must not have reached the server either.
            Assert.DoesNotContain(Termine, t => (string)t.Attribute("anzeigetext") == " ");
        }
    }
}
