using PrisaRo.Data;
using PrisaRo.Data.Database;
using System;

namespace PrisaRo.Models
{
    public class StampSchedule
    {
        public int UserLabelId { get; private set; }
        
        /// <summary>
        /// Gibt das aktuelle Zeitereignis an, welches zuletzt fällig war.
        /// Es werden, angefangen beim Datum des letzten Arbeitsbeginnstempelns, alle verstrichenen fälligen
        /// Zeitereignisse abgearbeitet (d.h. es wird bei jedem bereits verstrichenen Zeitereignis
        /// automatisch zum nächsten in der Ereignis-Kette gewechselt).
        /// </summary>
        public ScheduledEvent CurrentEvent { get; private set; }
        /// <summary>
        /// Gibt das Ereignis an, welches das Ende des heutigen Arbeitstags anzeigt.
        /// </summary>
        public ScheduledEvent EndOfWorkEvent { get; private set; }
        /// <summary>
        /// Gibt das Datum des letzen Stempelvorgangs an, welcher den Beginn des Arbeitstags angibt.
        /// </summary>
        public DateTime? ScheduledDate { get; private set; }

        public StampSchedule(int userLabelId)
        {
            UserLabelId = userLabelId;
            UpdateSchedule();
        }

        /// <summary>
        /// Erzeugt basierend auf dem persönlich vorgegebenen Schichteinstieg und der vorgegebenen Personalzeit
        /// eine Kette von zu stempelnden Zeitereignissen.
        /// Als Basis dafür kommt die Zeitmeldung (vom Typ StampType.ArbeitsbeginnTag) der AttendanceRecorder-Instanz
        /// zum Einsatz.
        /// </summary>
        public void UpdateSchedule()
        {
            Zeitmeldung zeitmeldung = AttendanceRecorder.CurrentUser.LastStartOfWorkTimeReport;
            // Without a start-of-work report, all three properties become null, so callers must
            // handle that.
            if (zeitmeldung == null)
            {
                ScheduledDate = null;
                CurrentEvent = null;
                EndOfWorkEvent = null;
                return;
            }

            DateTime startOfWorkDatetime = zeitmeldung.Stempel;
            (ScheduledEvent firstEvent, ScheduledEvent lastEvent) = ScheduledEvent.BuildEventChain(startOfWorkDatetime);
            CurrentEvent = firstEvent;
            EndOfWorkEvent = lastEvent;
            // Only the date part of the stamp is kept.
            ScheduledDate = startOfWorkDatetime.Date;
            // Advances the fresh chain to the current time so already due events are skipped.
            UpdateCurrentEvent(DateTime.Now);
        }

        /// <summary>Aktualisiert das aktuelle Ereignis (property CurrentEvent) auf basis der übergebenen Uhrzeit.</summary>
        public void UpdateCurrentEvent(DateTime t)
        {
            if(CurrentEvent == null)
            {
                return;
            }

            // Moves forward while the next event is due at or before t and stops at the last
            // event. It never moves back, so an earlier t leaves CurrentEvent unchanged. For
            // example, with events due 08:00, 12:00 and 16:30, t = 13:00 ends on the 12:00 event.
            do
            {
                if(CurrentEvent.NextEvent == null)
                {
                    return;
                }
            }
            while(t >= CurrentEvent.NextEvent.Due && (CurrentEvent = CurrentEvent.NextEvent) != null);
        }
    }
}
