/*
 * Drives the time clock, manual stamp times and the time bookings page through the phone harness,
 * and checks the stamp rules directly on the app's classes. Angemeldet starts each UI test from a
 * fresh install with the server's stamps cleared and logs in, then refreshes
 * AttendanceRecorder.CurrentUser, whose state lasts across tests. Stamp puts a stamp of a given
 * kind into the recorder as already uploaded, so a test can set up a history without taps.
 * NumberAt and PickTime choose hours and minutes in the time picker by their screen numbers. Tests
 * that send stamps to the server clear them in finally, because the server returns today's stamps
 * at every login.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using PrisaRo.Modules.Buchungen;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Stempeluhr;
using Xamarin.Forms;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Jobs 13-15: time clock, own stamp corrections, time bookings; and the rules they rest on.
    public class StempeluhrTests
    {
        /// <summary>
        /// Formats a time the way the clock buttons print it, e.g. 08:03 Uhr.
        /// </summary>
        static string Uhr(DateTime t) => t.ToString("HH:mm") + " Uhr";
        /// <summary>
        /// German weekday abbreviation with day, month and two-digit year, matching the day heading
        /// of the bookings page.
        /// </summary>
        static string Tag(DateTime t) => t.ToString("ddd, dd.MM.yy", new CultureInfo("de-DE"));

        /// <summary>
        /// Opens a database context for one query and disposes it once the result is taken.
        /// </summary>
        static T Db<T>(Func<SqliteDB, T> f) { using (var db = new SqliteDB()) return f(db); }

        static void Oeffnen(Phone phone, string kachel)
        {
            // Waits until no module page is still being pushed, so the tap lands on a tile of the
            // start screen.
            Warten(phone, () => !ModulePage.IsAlreadyPushing);
            phone.Tap(kachel);
        }

        // today's stamps on the server come back at every login: the next test starts without them
        static void StempelAmServerLoeschen() => Harness.Server.State.Element("stempel")?.RemoveNodes();

        // the n-th screen line ending with text (the picker shows hours first, then minutes)
        static int NumberAt(Phone phone, string text, int n)
        {
            // Only numbered lines ending with the text count, e.g. '12) [8]'; the same label can
            // show in both the hour and the minute column.
            var lines = phone.Show().Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(text) && l.Contains(") ")).ToList();
            // n may be negative to count from the end of the matches.
            Assert.True(lines.Count >= Math.Abs(n), "no " + n + ". '" + text + "' on the screen:\n" + phone.Show());
            // E.g. with '[8]' on lines numbered 12 and 40, n = 1 gives 12 and n = -1 gives 40.
            var line = n > 0 ? lines[n - 1] : lines[lines.Count + n];
            return int.Parse(line.Substring(0, line.IndexOf(')')));
        }

        static void PickTime(Phone phone, DateTime t)
        {
            // The first match lies in the hour column, which comes first on the screen.
            phone.Do("tap " + NumberAt(phone, "[" + t.Hour + "]", 1));
            phone.Do("tap " + NumberAt(phone, "[" + t.Minute + "]", -1)); // the minutes come after the hours
        }

        // logged in as Max Monteur, the fields in the order of the screen
        static Phone Angemeldet()
        {
            Harness.FreshInstall();
            StempelAmServerLoeschen();
            var phone = Harness.StartPhone();
            phone.TypeInto("Kundennummer", Harness.Server.Kdnr);
            phone.TypeInto("Identnummer", "1");
            phone.TypeInto("Passwort", "demo");
            phone.Tap("Anmelden");
            // The upload button shows only on the logged-in start screen.
            Assert.Contains("[Hochladen]", phone.Show());
            AttendanceRecorder.CurrentUser.Update(); // the recorder outlives the app's data between tests, unlike on the phone
            return phone;
        }

        static Phone AtOrder24001()
        {
            var phone = Angemeldet();
            Oeffnen(phone, "Kundendienst");
            Warten(phone, () => phone.Show().Contains("[24001]"));
            phone.Tap("24001");
            // While the order is still being updated the app shows a wait notice; the loop
            // confirms it, waits and taps again, for at most 50 tries.
            for (int i = 0; i < 50 && phone.Show().Contains("Warten Sie bis dieser Auftrag aktualisiert ist."); i++)
            {
                phone.Tap("Ok");
                System.Threading.Thread.Sleep(200); phone.Settle();
                phone.Tap("24001");
            }
            return phone;
        }

        static Zeitmeldung Stamp(StampType art, DateTime t)
        {
            // Takes the first node of the stamp graph with the wanted kind; its LabelId links the
            // new stamp to that node.
            var node = Db(db => db.ZeitmeldungNodes.First(n => n.Meldungsart == art));
            // as if already on the server: the background upload leaves it there
            var z = Zeitmeldung.CreateZeitmeldung(node.LabelId, 1, 0, 0, Tools.GetTimestampGuid(), t, t, null, art, uploadStatus: UploadStatus.Uploaded);
            // Stamping through the recorder makes this the latest active stamp for the checks that
            // follow.
            AttendanceRecorder.CurrentUser.Stamp(z);
            return z;
        }

        [Fact]
        public void Job13_StampTravelAtAnOrder_ShowsInTheBar_AndReachesTheServer()
        {
            var phone = AtOrder24001();
            try
            {
            var screen = phone.Show();
            Assert.Contains("== StempeluhrPopup ==", screen);
            Assert.Contains("[Arbeit (KD 24001)]", screen);
            Assert.Contains("[Fahrt (KD 24001)]", screen);

            phone.Tap("Fahrt (KD 24001)");

            // The stamp time comes from the recorder, since it depends on when the tap happened.
            var stempel = AttendanceRecorder.CurrentUser.LastActiveTimeReport;
            Assert.Contains("[Fahrt (KD 24001) (seit " + Uhr(stempel.Stempel) + ")]", phone.Show());
            // UploadTimeReports(true) sends the pending stamps; Settle lets the UI run before the
            // result is read, and the test expects an empty result string.
            var upload = AttendanceRecorder.CurrentUser.UploadTimeReports(true);
            phone.Settle();
            Assert.Equal("", upload.Result);
            // The server's copy is matched by the timestamp GUID the device created.
            var amServer = Harness.Server.State.Element("stempel").Elements().Single(s => (string)s.Attribute("timestamp_guid") == stempel.TimestampGuid.ToString());
            Assert.Equal("1", (string)amServer.Attribute("kdlfdnr"));
            Assert.Equal("4", (string)amServer.Attribute("stempeluhrlfdnr"));
            // The server keeps the order's running number, the time clock node's number and the
            // stamp time in German format to the second.
            Assert.Equal(stempel.Stempel.ToString("dd.MM.yyyy HH:mm:ss"), (string)amServer.Attribute("stempel"));
            }
            finally { StempelAmServerLoeschen(); }
        }

        [Fact]
        public void Arbeitsende_WithUnfinishedServices_WarnsFirst_AndCancelStaysClockedIn()
        {
            var phone = Angemeldet();
            // Times are cut to the minute, because the clock buttons show no seconds.
            var jetzt = Tools.RoundDown(DateTime.Now, TimeSpan.FromMinutes(1));
            Stamp(StampType.Pause, jetzt.AddMinutes(-10));
            // An unfinished service of employee 1 from an hour ago brings up the warning at the
            // end of work.
            Db(db => { db.Leistungen.Add(new Leistung { MonteurId = 1, Datum = jetzt.AddHours(-1), Arbeitstext = "halb fertig" }); return db.SaveChanges(); });

            // The pause button shows its start time; tapping it opens the popup with the next
            // kinds.
            phone.Tap("Pause (seit " + Uhr(jetzt.AddMinutes(-10)) + ")");
            phone.Tap("Arbeitsende");

            var screen = phone.Show();
            Assert.Contains("Trotz unfertiger Leistungen ausstempeln?", screen);
            Assert.Contains("Leistung von " + jetzt.AddHours(-1).ToString("dd.MM.yyyy HH:mm"), screen);
            phone.Tap("Abbrechen");
            // Cancel leaves the user clocked in.
            Assert.True(AttendanceRecorder.CurrentUser.IsClockedIn);

            phone.Tap("Arbeitsende");
            phone.Tap("Ja");
            Assert.False(AttendanceRecorder.CurrentUser.IsClockedIn);
            // Once the end of work is confirmed the app offers to upload everything, and Nein
            // declines.
            Assert.Contains("Alles hochladen?", phone.Show());
            phone.Tap("Nein");

            // the tile alone clocks in and out: the seed's Werkstatt needs no order or project (each a minute on, by its pencil)
            var ende = AttendanceRecorder.CurrentUser.LastActiveTimeReport.Stempel;
            Oeffnen(phone, "Stempeluhr");
            // Number plus one addresses the element right after the Werkstatt button, which opens
            // the time picker instead of stamping now.
            phone.Do("tap " + (phone.Number("[Werkstatt]") + 1));
            // One minute after the last end of work keeps the new stamp after it.
            PickTime(phone, ende.AddMinutes(1));
            phone.Tap("Übernehmen");
            Assert.Contains("[Werkstatt (seit " + Uhr(ende.AddMinutes(1)) + ")]", phone.Show());
            phone.Do("tap " + (phone.Number("[Arbeitsende]") + 1));
            PickTime(phone, ende.AddMinutes(2));
            phone.Tap("Übernehmen");
            // Ja confirms the end of work, and Nein declines the upload prompt that follows.
            phone.Tap("Ja");
            Assert.False(AttendanceRecorder.CurrentUser.IsClockedIn);
            phone.Tap("Nein");
        }

        [Fact]
        public void Job14_ManualTime_OutsideTheRulesIsRefused_ThenTaken_AndTheRecentStampDeleted()
        {
            var phone = AtOrder24001();
            try
            {
            phone.Tap("Fahrt (KD 24001)");
            var fahrt = AttendanceRecorder.CurrentUser.LastActiveTimeReport.Stempel;
            // Tapping the running travel entry reopens the popup with the kinds that may follow
            // it.
            phone.Tap("Fahrt (KD 24001) (seit " + Uhr(fahrt) + ")");
            phone.Do("tap " + (phone.Number("[Pause]") + 1));
            Assert.Contains("== StempelDateTimePickerPopup ==", phone.Show());

            // An hour before the travel stamp is outside the allowed range: the picker names the
            // allowed window and takes nothing.
            PickTime(phone, fahrt.AddHours(-1));
            Assert.Matches("Sie können nur zwischen \\d\\d:\\d\\d Uhr und \\d\\d:\\d\\d Uhr stempeln.", phone.Show());

            // Two minutes after the travel stamp lies within the range; the pause is stored with
            // that time and marked manual.
            var manuell = fahrt.AddMinutes(2);
            PickTime(phone, manuell);
            Assert.DoesNotContain("Sie können nur", phone.Show());
            phone.Tap("Übernehmen");

            var pause = AttendanceRecorder.CurrentUser.LastActiveTimeReport;
            Assert.Equal(manuell, pause.Stempel);
            Assert.True(pause.Manuell);
            Assert.Contains("[Pause (seit " + Uhr(manuell) + ")]", phone.Show());

            phone.Back();
            Oeffnen(phone, "Stempeluhr");
            // The delete button is the first numbered line holding only a time in brackets, e.g.
            // '7) [09:14]'.
            var loeschen = phone.Show().Split('\n').Select(l => Regex.Match(l, @"^\s*(\d+)\) \[\d\d:\d\d\]$")).First(m => m.Success);
            phone.Do("tap " + loeschen.Groups[1].Value);

            Assert.Contains("[Fahrt (KD 24001) (seit " + Uhr(fahrt) + ")]", phone.Show());
            // Deleting the pause leaves the travel stamp running and one stamp in the database.
            Assert.Equal(1, Db(db => db.Zeitmeldungen.Count()));
            }
            finally { StempelAmServerLoeschen(); }
        }

        [Fact]
        public void Job15_Zeitbuchungen_ShowTheServersBookingsAndTheServicesNotUploaded_DayByDay()
        {
            var phone = Angemeldet();
            var gestern = DateTime.Today.AddDays(-1);
            Db(db =>
            {
                // A service from yesterday, 13:00 to 14:00, is stored on the device only and not
                // uploaded.
                db.Leistungen.Add(new Leistung { MonteurId = 1, Datum = gestern.AddHours(13), VonZeit = new TimeSpan(13, 0, 0), BisZeit = new TimeSpan(14, 0, 0), Arbeitstext = "Thermostat getauscht" });
                return db.SaveChanges();
            });
            Oeffnen(phone, "Zeitbuchungen");
            // The page starts on today and loads its bookings from the server.
            Warten(phone, () => phone.Show().Contains("In Solrira gebucht"));
            Assert.Contains("[" + Tag(DateTime.Today) + "]", phone.Show());
            Assert.DoesNotContain("Heizkörper", phone.Show());

            // The left arrow goes back one day, and yesterday's server booking and local service
            // then appear.
            phone.Tap("navigate_left_purple.png");
            Warten(phone, () => phone.Show().Contains("Heizkörper"));

            var screen = phone.Show();
            Assert.Contains("[" + Tag(gestern) + "]", screen);
            Assert.Contains("4,5", screen);
            // The server bookings section must come before the section of services not uploaded,
            // and each entry must fall inside its own section.
            int solrira = screen.IndexOf("Buchungen in Solrira"), lokal = screen.IndexOf("Noch nicht hochgeladene Leistungen");
            Assert.True(solrira >= 0 && lokal > solrira, screen);
            Assert.InRange(screen.IndexOf("Arbeit: Heizkörper 2. OG montiert"), solrira, lokal);
            Assert.True(screen.IndexOf("Arbeit: Thermostat getauscht") > lokal, screen);

            // another employee only in the Chef package: there Erika's day
            Assert.Equal("disabled", phone.Do("tap " + phone.Number("[Max Monteur]")));
            // A booking of employee 2 for today is added on the server and removed in finally.
            var erikas = new XElement("buchung", new XAttribute("id", 99), new XAttribute("persnr", 2), new XAttribute("datum", DateTime.Today.ToString("dd.MM.yyyy")),
                new XAttribute("stunden", "1,5"), new XAttribute("vonzeit", "08:00"), new XAttribute("biszeit", "09:30"), new XAttribute("arbeit", "Pumpe entlüftet"));
            Harness.Server.State.Element("buchungen").Add(erikas);
            Feature.Paket = Feature.Pakete.Chef;
            Tippe(phone, "Start");
            Oeffnen(phone, "Zeitbuchungen");
            var log = new System.IO.StringWriter();
            // The server log records the requests, so the test can check that the bookings were
            // asked for employee 2.
            Harness.Server.Log = log;
            try
            {
                Tippe(phone, "Max Monteur");
                Tippe(phone, "Erika Technik");
                Tippe(phone, "Übernehmen");
                Warten(phone, () => phone.Show().Contains("Pumpe entlüftet"));
            }
            finally { Harness.Server.Log = null; erikas.Remove(); }
            Assert.Contains("[Erika Technik]", phone.Show());
            Assert.Contains("Arbeit: Pumpe entlüftet", phone.Show());
            Assert.Contains("<personal>2</personal>", log.ToString());
        }

        [Fact]
        public void Zeitbuchungen_AnotherEmployeeOnlyInTheChefPaket_AndTheLookBackEndsAtTheLimit()
        {
            var phone = Angemeldet();
            Oeffnen(phone, "Zeitbuchungen");
            // The view model is taken from the top page of the navigation stack.
            var vm = (BuchungenViewModel)Application.Current.MainPage.Navigation.NavigationStack.Last().BindingContext;
            Assert.False(vm.IsMitarbeiterPickerEnabled);
            Feature.Paket = Feature.Pakete.Chef;
            Assert.True(vm.IsMitarbeiterPickerEnabled);

            vm.Datum = DateTime.Today.AddMonths(-3);
            // Starting three months back and moving a day forward still asks beyond the two-month
            // limit; the app says so and sets the date back to today.
            vm.SwipeCommand.Execute(BuchungenViewModel.IncrementDatumParameter);
            Warten(phone, () => phone.Show().Contains("begrenzt"));

            Assert.Contains("Das Alter der abrufbaren Buchungen ist auf 2 Monate begrenzt.", phone.Show());
            Assert.Equal(DateTime.Today, vm.Datum);
        }

        [Fact]
        public void LeistungenGroup_ShowsTheDayNewestFirst_AndTellsBookingsFromServices()
        {
            // One entry with a LabelId and two without; one has no from-time but a date at 15:00.
            var leistungen = new Leistungen(new[]
            {
                new Leistung { Datum = DateTime.Today, VonZeit = new TimeSpan(8, 0, 0), Arbeitstext = "früh" },
                new Leistung { Datum = DateTime.Today.AddHours(15), Arbeitstext = "ohne Von-Zeit" },
                new Leistung { LabelId = 7, Datum = DateTime.Today, VonZeit = new TimeSpan(11, 0, 0), Arbeitstext = "gebucht" },
            });

            var gruppe = new LeistungenGroup("Tag", leistungen);

            // The day comes newest first: the 15:00 entry without a from-time, then 11:00, then
            // 08:00.
            Assert.Equal(new[] { "ohne Von-Zeit", "gebucht", "früh" }, gruppe.Select(l => l.Arbeitstext));
            var selector = new BuchungenItemTemplateSelector { BuchungTemplate = new DataTemplate(), LeistungTemplate = new DataTemplate() };
            // An entry with a LabelId gets the booking template, one without it the service
            // template.
            Assert.Same(selector.BuchungTemplate, selector.SelectTemplate(gruppe[1], null));
            Assert.Same(selector.LeistungTemplate, selector.SelectTemplate(gruppe[0], null));
        }

        [Fact]
        public void StampValidation_RefusesOutsideItsRanges_AndPassesInside()
        {
            Angemeldet();
            var v = StampStatus.Current.StampValidation;
            var jetzt = Tools.RoundDown(DateTime.Now, TimeSpan.FromMinutes(1));

            // Update reads the current stamp state and is called again before each round of
            // checks.
            v.Update(DateTime.Now);
            // With nothing stamped, work may start now but not half an hour ahead, and an end of
            // work is refused.
            Assert.Equal((true, ""), v.ValidateStamp(jetzt, StampType.ProjektAuftragsarbeit));
            Assert.StartsWith("Sie können nur zwischen", v.ValidateStamp(jetzt.AddMinutes(30), StampType.ProjektAuftragsarbeit).errorMessage);
            Assert.Equal("Derzeit kann kein Feierabend gestempelt werden.", v.ValidateStamp(jetzt, StampType.Arbeitsende).errorMessage);

            // at work for an hour, the last stamp lies beyond what may be stamped ahead
            var arbeit = Stamp(StampType.ProjektAuftragsarbeit, jetzt.AddHours(-1));
            var pause = Stamp(StampType.Pause, jetzt.AddMinutes(30));
            v.Update(DateTime.Now);
            // A stamp half an hour ahead of now blocks any new stamp for the moment.
            Assert.Equal("Warten Sie einen Moment bis Sie erneut stempeln können.", v.ValidateStamp(jetzt, StampType.Pause).errorMessage);
            // Both stamps are removed so the next case starts from an empty history.
            AttendanceRecorder.CurrentUser.RemoveTimeReport(pause);
            AttendanceRecorder.CurrentUser.RemoveTimeReport(arbeit);

            // at work since 40 hours, 12 allowed and 24 back: only the end of work, and only up to the 12 hours
            Stamp(StampType.ProjektAuftragsarbeit, jetzt.AddHours(-40));
            v.Update(DateTime.Now);
            Assert.Equal("Derzeit kann nur Feierabend gestempelt werden.", v.ValidateStamp(jetzt, StampType.Pause).errorMessage);
            Assert.StartsWith("Sie können Ihren Feierabend nur zwischen", v.ValidateStamp(jetzt, StampType.Arbeitsende).errorMessage);
            // Thirty hours back is ten hours after the start, within the twelve allowed, and is
            // taken.
            Assert.Equal((true, ""), v.ValidateStamp(jetzt.AddHours(-30), StampType.Arbeitsende));
        }

        [Fact]
        public void StampValidation_BackDatesToTheRegularStart_OnlyWithinTheSetMinutesBefore()
        {
            Angemeldet();
            var v = StampStatus.Current.StampValidation;
            var tag = DateTime.Today;
            // A regular start at 07:00 for today's weekday.
            Db(db => { db.Personalzeiten.Add(new Personalzeit { Tag = Tools.GetDayOfWeekGerman(tag), Start = new TimeSpan(7, 0, 0) }); return db.SaveChanges(); });
            // Before the settings are imported no window before the start applies, so 06:45 stays
            // as it is.
            Assert.Equal(tag.AddHours(6.75), v.GetRoundedStampTimeForStartOfWork(tag.AddHours(6.75)));

            var doc = new XmlDocument();
            doc.LoadXml("<z><stempelzurueck>1440</stempelzurueck><stempelvoraus>5</stempelvoraus><stempel_min_vor_beginn>30</stempel_min_vor_beginn></z>");
            // Imports the limits back and ahead and 30 minutes before the start; the third
            // argument is passed as null.
            v.ImportStampPropertiesFromXml(doc.SelectSingleNode("z/stempelzurueck"), doc.SelectSingleNode("z/stempelvoraus"), null, doc.SelectSingleNode("z/stempel_min_vor_beginn"));

            // 06:45 lies within 30 minutes before 07:00 and moves to 07:00; 06:15 is 45 minutes
            // before and 07:15 is after the start, so both stay.
            Assert.Equal(tag.AddHours(7), v.GetRoundedStampTimeForStartOfWork(tag.AddHours(6.75)));
            Assert.Equal(tag.AddHours(6.25), v.GetRoundedStampTimeForStartOfWork(tag.AddHours(6.25)));
            Assert.Equal(tag.AddHours(7.25), v.GetRoundedStampTimeForStartOfWork(tag.AddHours(7.25)));
            Stamp(StampType.ProjektAuftragsarbeit, tag.AddHours(6));
            // With a stamp already made today, 06:45 is no longer moved to the start.
            Assert.Equal(tag.AddHours(6.75), v.GetRoundedStampTimeForStartOfWork(tag.AddHours(6.75)));
        }

        [Fact]
        public void StampGraph_OffersTheFollowersInOrder_SkipsDeleted_AndUnlinkedOnlyWhatNeedsNoOrder()
        {
            Angemeldet();
            var doc = new XmlDocument();
            // Each node lists the ids that may follow it in folgestatus; reihenfolge orders them
            // and geloescht marks removed nodes.
            doc.LoadXml("<zeitmeldungen standortaufzeichnung='1'>"
                + "<zeitmeldung id='1'><name>Arbeitsende</name><meldungsart>7</meldungsart><stundenart>0</stundenart><folgestatus>4,2,5</folgestatus><reihenfolge>9</reihenfolge></zeitmeldung>"
                + "<zeitmeldung id='2'><name>Arbeit</name><meldungsart>1</meldungsart><stundenart>1</stundenart><folgestatus>3,1,6</folgestatus><reihenfolge>2</reihenfolge></zeitmeldung>"
                + "<zeitmeldung id='3'><name>Pause</name><meldungsart>6</meldungsart><stundenart>0</stundenart><folgestatus>2,1</folgestatus><reihenfolge>3</reihenfolge></zeitmeldung>"
                + "<zeitmeldung id='4'><name>Werkstatt</name><meldungsart>4</meldungsart><stundenart>2</stundenart><folgestatus>3,1</folgestatus><reihenfolge>1</reihenfolge></zeitmeldung>"
                + "<zeitmeldung id='5'><name>Alt</name><meldungsart>4</meldungsart><stundenart>2</stundenart><folgestatus>,</folgestatus><reihenfolge>0</reihenfolge><geloescht>true</geloescht></zeitmeldung>"
                + "<zeitmeldung id='6'><name>Notdienst</name><meldungsart>4</meldungsart><stundenart>2</stundenart><folgestatus>3</folgestatus><reihenfolge>5</reihenfolge><geloescht>true</geloescht></zeitmeldung>"
                + "</zeitmeldungen>");
            Zeitmeldung.ImportZeitmeldungGraph(doc.DocumentElement);
            string Namen(System.Collections.Generic.List<ZeitmeldungNode> nodes) => string.Join(",", nodes.Select(n => n.Name));

            var arbeitsende = ZeitmeldungNode.GetArbeitsendeNode();
            // Arbeitsende lists 4,2,5: the deleted 5 drops out and the rest sort by reihenfolge,
            // Werkstatt (1) before Arbeit (2).
            Assert.Equal("Werkstatt,Arbeit", Namen(arbeitsende.FolgeNodes));
            // Of these followers only Werkstatt is offered unlinked, without an order or project.
            Assert.Equal("Werkstatt", Namen(arbeitsende.FolgeNodesNotLinked));
            Assert.Equal("Pause,Arbeitsende", Namen(ZeitmeldungNode.GetNodeByLabelId(2).FolgeNodes));
            // A node marked deleted can still be looked up by its id, and it yields four
            // followers.
            Assert.Equal("Werkstatt,Arbeit,Pause,Arbeitsende", Namen(ZeitmeldungNode.GetNodeByLabelId(6).FolgeNodes));
            // The standortaufzeichnung attribute is stored as the GPS setting.
            Assert.Equal("1", Einstellung.Lesen(Einstellung.Keys.ZeitmeldungenMitGPS));

            // Importing null leaves no graph, so no end-of-work node is found.
            Zeitmeldung.ImportZeitmeldungGraph(null);
            Assert.Null(ZeitmeldungNode.GetArbeitsendeNode());
        }

        [Fact]
        public void Personalzeit_PausesFromTheServer_AreOfferedWhileInTheStampRange()
        {
            var phone = Angemeldet();
            var jetzt = Tools.RoundDown(DateTime.Now, TimeSpan.FromMinutes(1));
            // Before 04:00 the pause times two hours back would fall on the previous day, so the
            // test returns early.
            if (jetzt.TimeOfDay < TimeSpan.FromHours(4)) return; // the suggestions are times of today
            var doc = new XmlDocument();
            // Today's entry holds two pauses around now; a second entry with tag 9 is not stored,
            // as the count of one shows.
            doc.LoadXml($"<p><zeit tag='{(int)Tools.GetDayOfWeekGerman(jetzt)}' start='00:30'><ende>23:59</ende><pause1von>{jetzt.AddHours(-2):HH:mm}</pause1von><pause1bis>{jetzt.AddHours(-1.5):HH:mm}</pause1bis>"
                + $"<pause2von>{jetzt.AddMinutes(-30):HH:mm}</pause2von><pause2bis>{jetzt.AddMinutes(-10):HH:mm}</pause2bis></zeit><zeit tag='9' start='07:00' /></p>");
            Personalzeit.ImportPersonalzeiten(doc.DocumentElement.SelectNodes("zeit"));
            var p = Personalzeit.GetFromDbByDay(Tools.GetDayOfWeekGerman(jetzt));
            Assert.Equal(new TimeSpan(0, 30, 0), p.Start);
            Assert.Equal(jetzt.AddMinutes(-30).TimeOfDay, p.Pause2From);
            Assert.Equal(1, Db(db => db.Personalzeiten.Count()));

            // at work since three hours: both pauses are offered, the first one chosen
            Stamp(StampType.ProjektAuftragsarbeit, jetzt.AddHours(-3));
            phone.Tap(AttendanceRecorder.CurrentUser.LastActiveTimeReport.Name + " (seit " + Uhr(jetzt.AddHours(-3)) + ")");
            phone.Do("tap " + (phone.Number("[Pause]") + 1));
            // The picker is the top page of the modal stack.
            Overlays.StempelDateTimePickerPopup Picker() => (Overlays.StempelDateTimePickerPopup)Application.Current.MainPage.Navigation.ModalStack.Last();

            var screen = phone.Show();
            Assert.Contains("Vorschläge", screen);
            Assert.Contains("Beginn Pause 1", screen);
            Assert.Contains("Beginn Pause 2", screen);
            // Both pauses start after work began three hours ago, and the first is preselected.
            Assert.Equal(jetzt.AddHours(-2), Picker().SelectedDateTime);

            // stamped again an hour ago: the first pause lies before it, the second one is set
            phone.Tap("Abbrechen");
            // A popup may remain after cancelling, and it is closed only when its button shows.
            if (phone.Show().Contains("[Schließen]")) phone.Tap("Schließen");
            Stamp(StampType.ProjektAuftragsarbeit, jetzt.AddHours(-1));
            phone.Tap("Arbeit (seit " + Uhr(jetzt.AddHours(-1)) + ")");
            phone.Do("tap " + (phone.Number("[Pause]") + 1));
            // The suggestion labels are gone once only one pause lies after the new stamp.
            Assert.DoesNotContain("Beginn Pause", phone.Show());
            Assert.Equal(jetzt.AddMinutes(-30), Picker().SelectedDateTime);
        }
    }
}
