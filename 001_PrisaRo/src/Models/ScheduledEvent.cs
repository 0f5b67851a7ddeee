/*
 * Builds one day's chain of expected stamping events from the user's Personalzeit and reports the
 * stamping status each event implies. BuildEventChain checks the work-start stamp against that
 * day's schedule. BuildGraphFromPersonalzeit then links the events through NextEvent in time
 * order, from StartOfWorkEvent through the optional break pairs to EndOfWorkEvent. Each subclass
 * answers GetStampStatus. The break checks count Pause reports of AttendanceRecorder.CurrentUser,
 * and each break-end event defers to its break-start event for ten minutes after it is due.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using PrisaRo.Data.Database;
using PrisaRo.Data;

namespace PrisaRo.Models
{
    public abstract class ScheduledEvent
    {
        public DateTime Due { get; private set; }

        /// <summary>
        /// Set only inside ScheduledEvent, so links are made by BuildGraphFromPersonalzeit. It
        /// stays null on EndOfWorkEvent, which ends the chain.
        /// </summary>
        public ScheduledEvent NextEvent { get; private set; }

        public ScheduledEvent(DateTime due)
        {
            Due = due;
        }

        /// <summary>
        /// Erzeugt basierend auf dem übergebenen Einstiegszeitpunkt die Ereigniskette (Kette von am Arbeitstag zu stempelnden verschiedenen Vorgängen als Ereignisse),
        /// basierend auf der für den Anwender zu diesem Wochentag vorgegebenen Personalzeit.
        /// Prüft zunächst, ob der übergebene Einstiegs-Zeitpunkt nicht mehr als 4 Stunden (oder mehr) vor dem vorgegebenen Einstiegs-Zeitpunkt
        /// liegt, bzw. ob es für den Anwender für den Einstiegszeitpunkt-Wochentag überhaupt eine vorgegebene Personalzeit gibt.
        /// </summary>
        public static (ScheduledEvent, ScheduledEvent) BuildEventChain(DateTime startOfWorkDatetime)
        {
            // Schedule times are added to the stamp's date only. For example, with Start 08:00 and
            // End 17:00 a stamp is accepted from 04:00 up to 21:00 on that date.
            DateTime date = startOfWorkDatetime.Date;
            var personalzeit = Personalzeit.GetFromDbByDay(Tools.GetDayOfWeekGerman(date));
            // A missing schedule or a zero start or end time means there is no chain for that
            // weekday, reported as a pair of nulls.
            if(personalzeit == null || personalzeit.Start == TimeSpan.Zero || personalzeit.End == TimeSpan.Zero)
            {
                return (null, null);
            }

            // Einstiegs-Zeitpunkt darf nur bis max. 4 Stunden VOR dem vorgegebenen Einstiegs-Zeitpunkt liegen.
            if(startOfWorkDatetime < date.Add(personalzeit.Start).AddHours(-4))
            {
                return (null, null);
            }
            // Einstiegs-Zeitpunkt darf nur bis max. 4 Stunden NACH dem vorgegebenen Feierabend-Zeitpunkt liegen.
            if(startOfWorkDatetime > date.Add(personalzeit.End).AddHours(4))
            {
                return (null, null);
            }

            return BuildGraphFromPersonalzeit(personalzeit, date);
        }

        private static (ScheduledEvent startEvent, ScheduledEvent endEvent) BuildGraphFromPersonalzeit(Personalzeit personalzeit, DateTime date)
        {
            // Event times are the date plus the schedule offsets. A break is chained only when
            // both its from and until values are non-zero; zero counts as not set.
            StartOfWorkEvent startEvent = new StartOfWorkEvent(date + personalzeit.Start);
            ScheduledEvent currentEvent = startEvent;
            // Passed to the second break so it knows whether one or two Pause reports are expected
            // by its due time.
            bool isBreak1Scheduled = false;
            if(personalzeit.Pause1From != TimeSpan.Zero && personalzeit.Pause1Until != TimeSpan.Zero)
            {
                var break1StartedEvent = new Break1StartedEvent(date + personalzeit.Pause1From);
                var break1EndedEvent = new Break1EndedEvent(date + personalzeit.Pause1Until, break1StartedEvent);
                currentEvent.NextEvent = break1StartedEvent;
                break1StartedEvent.NextEvent = break1EndedEvent;
                currentEvent = break1EndedEvent;
                isBreak1Scheduled = true;
            }
            if(personalzeit.Pause2From != TimeSpan.Zero && personalzeit.Pause2Until != TimeSpan.Zero)
            {
                var break2StartedEvent = new Break2StartedEvent(date + personalzeit.Pause2From, isBreak1Scheduled);
                var break2EndedEvent = new Break2EndedEvent(date + personalzeit.Pause2Until, break2StartedEvent);
                currentEvent.NextEvent = break2StartedEvent;
                break2StartedEvent.NextEvent = break2EndedEvent;
                currentEvent = break2EndedEvent;
            }
            var endEvent = new EndOfWorkEvent(date + personalzeit.End);
            // Links the last added event, the start or a break end, to the end event.
            currentEvent.NextEvent = endEvent;

            // Returns both ends, so callers can walk the chain from the start and still reach the
            // end event directly.
            return (startEvent, endEvent);
        }

        /// <summary>
        /// Liefert basierend auf dem aktuellen Stempelzustand eine aktuelle, menschenlesbare
        /// Fehlermeldung inkl. Meldungshintergrundfarbe und Auszeichnung.
        /// </summary>
        public abstract (string text, Color backgroundColor, string message) GetStampStatus();
    }

    public class StartOfWorkEvent : ScheduledEvent
    {
        public StartOfWorkEvent(DateTime due) : base(due) { }

        /// <summary>
        /// The work start itself carries no warning, only the default status.
        /// </summary>
        public override (string text, Color backgroundColor, string message) GetStampStatus()
        {
            return (StampStatus.GetDefaultDescription(), StampStatus.GetDefaultColor(), "");
        }
    }
    public class Break1StartedEvent : ScheduledEvent
    {
        public Break1StartedEvent(DateTime due) : base(due) { }

        public override (string text, Color backgroundColor, string message) GetStampStatus()
        {
            // Any Pause report at all satisfies the first break. Without one, the status turns to
            // NotEnoughBreaksColor and the message gives the due time, e.g. "seit 12:00 Uhr".
            var timeReportsUntilStamp = AttendanceRecorder.CurrentUser.TimeReportsUntilStartOfWork;
            var breakTimeReports = timeReportsUntilStamp.Where(z => z.Meldungsart == StampType.Pause).ToList();
            if (breakTimeReports.Count > 0) // Es ist hier egal, ob es mehr als die vorgesehene Anzahl (z.B. 1) Pause ist.
            {
                return (StampStatus.GetDefaultDescription(), StampStatus.GetDefaultColor(), "");
            }

            string statusText = "Ihre erste Pause ist seit " + Due.ToString("HH:mm") + " Uhr fällig.";
            return (StampStatus.GetDefaultDescription(), StampStatus.NotEnoughBreaksColor, statusText);
        }
    }
    public class Break1EndedEvent : ScheduledEvent
    {
        /// <summary>
        /// The matching start event, used to repeat its break check shortly after the break ends.
        /// </summary>
        Break1StartedEvent Break1StartedEvent { get; set; }

        public Break1EndedEvent(DateTime due, Break1StartedEvent break1StartedEvent) : base(due)
        {
            Break1StartedEvent = break1StartedEvent;
        }

        public override (string text, Color backgroundColor, string message) GetStampStatus()
        {
            // Nach max. 10 Minuten wird der Status, der sich auf die PAUSE-CONTINUATION bezieht,
            // auf den Standard-Status zurückgesetzt.
            if (DateTime.Now - Due > new TimeSpan(0, 10, 0))
            {
                return (StampStatus.GetDefaultDescription(), StampStatus.GetDefaultColor(), "");
            }

            // Within ten minutes of Due the start event's check decides. For example, with Due at
            // 12:30 it delegates at 12:38, and at 12:41 the default status returns.
            return Break1StartedEvent.GetStampStatus();
        }
    }

    public class Break2StartedEvent : ScheduledEvent
    {
        /// <summary>
        /// The total number of Pause reports required by this break: 2 when a first break is
        /// scheduled, otherwise 1.
        /// </summary>
        public int NumberBreaks { get; private set; }

        public Break2StartedEvent(DateTime due, bool isBreak1Scheduled) : base(due)
        {
            if (isBreak1Scheduled)
            {
                NumberBreaks = 2;
            }
            else
            {
                NumberBreaks = 1;
            }
        }

        public override (string text, Color backgroundColor, string message) GetStampStatus()
        {
            var timeReportsUntilStamp = AttendanceRecorder.CurrentUser.TimeReportsUntilStartOfWork;
            var breakTimeReports = timeReportsUntilStamp.Where(z => z.Meldungsart == StampType.Pause).ToList();
            // Counts all Pause reports. With two scheduled breaks, one report still gives the
            // warning and two clear it.
            if (breakTimeReports.Count >= NumberBreaks)
            {
                return (StampStatus.GetDefaultDescription(), StampStatus.GetDefaultColor(), "");
            }

            string statusText = "Ihre zweite Pause ist seit " + Due.ToString("HH:mm") + " Uhr fällig.";
            return (StampStatus.GetDefaultDescription(), StampStatus.NotEnoughBreaksColor, statusText);
        }
    }
    public class Break2EndedEvent : ScheduledEvent
    {
        Break2StartedEvent Break2StartedEvent { get; set; }

        public Break2EndedEvent(DateTime due, Break2StartedEvent break2StartedEvent) : base(due)
        {
            Break2StartedEvent = break2StartedEvent;
        }

        public override (string text, Color backgroundColor, string message) GetStampStatus()
        {
            // Nach max. 10 Minuten wird der Status, der sich auf die PAUSE-CONTINUATION bezieht,
            // auf den Standard-Status zurückgesetzt.
            if (DateTime.Now - Due > new TimeSpan(0, 10, 0))
            {
                return (StampStatus.GetDefaultDescription(), StampStatus.GetDefaultColor(), "");
            }

            // Same ten-minute deferral as in Break1EndedEvent, here to the second break's
            // cumulative check.
            return Break2StartedEvent.GetStampStatus();
        }
    }

    public class EndOfWorkEvent : ScheduledEvent
    {
        public EndOfWorkEvent(DateTime due) : base(due) { }

        /// <summary>
        /// After the scheduled end the status is red, with the end time in the message.
        /// </summary>
        public override (string text, Color backgroundColor, string message) GetStampStatus()
        {
            string text = "Sie haben seit " + Due.ToString("HH:mm") + " Uhr Feierabend.";
            return (StampStatus.GetDefaultDescription(), Color.Red, text);
        }
    }
}
