/*
 * Computes a status for one user's stamp-in state, made of a description, a color and a message,
 * and publishes it through INotifyPropertyChanged so bound views refresh. A single shared instance
 * is kept in Current and is replaced only when the user label id changes. UpdateStatus reads the
 * current user's time reports from AttendanceRecorder.CurrentUser and uses StampValidation's
 * MaxStampTime to decide whether the user has been stamped in too long. Otherwise it falls through
 * to break-time checks and then to the current StampSchedule event. Every path ends in SetStatus
 * except the one that records a temporary end-of-work stamp. The StampSchedule is created lazily
 * on first use.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using PrisaRo.Data.Database;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using PrisaRo.Data;
using PrisaRo.Interfaces;

namespace PrisaRo.Models
{
    public class StampStatus : INotifyPropertyChanged
    {
        #region - - - - - - Static stuff - - - - - -

        /// <summary>
        /// Each color is resolved once, at type initialization, through Tools.GetColorFromResources
        /// with a resource key and a hex fallback.
        /// </summary>
        static readonly Color NoAttendanceRecorderColor = Tools.GetColorFromResources("BorderColorInteractiveFrame", Color.FromHex("#888888"));
        static readonly Color NotStampedColor           = Tools.GetColorFromResources("BackgroundColorWarning",       Color.FromHex("#ffcc00"));
        static readonly Color NotEnoughBreakTimeColor   = Tools.GetColorFromResources("BackgroundColorSeriousWarning", Color.FromHex("#ff6600"));

        public static readonly Color NotEnoughBreaksColor = Tools.GetColorFromResources("BackgroundColorWarning", Color.FromHex("#ffcc00"));


        private static StampStatus _Current;
        public static StampStatus Current => _Current;

        /// <summary>
        /// Id 0 clears the shared instance. A new instance is built and evaluated only when none
        /// exists or the id differs, so a repeated call with the same id neither replaces nor
        /// refreshes the status.
        /// </summary>
        public static void CreateOrUpdateCurrentUser(int userLabelId)
        {
            if (userLabelId == 0)
            {
                _Current = null;
                return;
            }

            if (_Current == null || _Current.UserLabelId != userLabelId)
            {
                _Current = new StampStatus(userLabelId);
                _Current.UpdateStatus();
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion


        public string Message     { get; private set; }
        public string Description { get; private set; }
        public Color  Color       { get; private set; }

        public ILabelObject CurrentObjective { get; private set; }

        private StampSchedule _Schedule;
        private int UserLabelId { get; set; }

        /// <summary>
        /// Reading Schedule creates the StampSchedule for UserLabelId on first access.
        /// </summary>
        public StampSchedule Schedule
        {
            get
            {
                EnsureStampScheduleCreated();
                return _Schedule;
            }
        }

        public Modules.Stempeluhr.StampValidation StampValidation { get; private set; }

        public bool IsStempeluhrVerfuegbar => Feature.Stempeluhr;

        public StampStatus(int userLabelId)
        {
            UserLabelId = userLabelId;
            StampValidation = new Modules.Stempeluhr.StampValidation();
        }


        public void NotifyIsStempeluhrVerfuegbar() => NotifyPropertyChanged(nameof(IsStempeluhrVerfuegbar));

        /// <summary>
        /// With the feature off, the status is cleared to empty strings in the neutral color. An
        /// existing schedule is rebuilt when its ScheduledDate differs from the date of the last
        /// start-of-work stamp, and a null last stamp also counts as different. This keeps a
        /// schedule from an earlier day from being evaluated.
        /// </summary>
        public void UpdateStatus()
        {
            if(!Feature.Stempeluhr)
            {
                SetStatus("", NoAttendanceRecorderColor, "");
                return;
            }

            if(_Schedule != null && _Schedule.ScheduledDate != AttendanceRecorder.CurrentUser.LastStartOfWorkTimeReport?.Stempel.Date)
                _Schedule.UpdateSchedule();

            UpdateStatus(DateTime.Now);
        }

        /// <summary>
        /// Without a start-of-work report the user counts as not stamped in. A MaxStampTime of
        /// TimeSpan.MaxValue selects the branch for users without fixed hours; any other value sets
        /// a deadline after the start stamp.
        /// </summary>
        private void UpdateStatus(DateTime t)
        {
            var lastStartOfWorkTimeReport = AttendanceRecorder.CurrentUser.LastStartOfWorkTimeReport;

            if(lastStartOfWorkTimeReport == null)
            {
                SetStatus("Nicht eingestempelt", NotStampedColor, "");
                return;
            }


            if(StampValidation.MaxStampTime == TimeSpan.MaxValue)
            {
                // Behandlung von Mitarbeiter ohne feste Arbeitszeiten
                // Der letzte Arbeitsbeginn wird als lastStartOfWorkTimeReport benutzt

                if(t < lastStartOfWorkTimeReport.Stempel + new TimeSpan(12, 0, 0)) // Nach 12 Stunden Schichtende nehmen wir an, dass der Mitarbeiter vergessen hat auszustempeln.
                {
                    UpdateStatus(t, lastStartOfWorkTimeReport);
                    return;
                }

                if(t < AttendanceRecorder.CurrentUser.LastActiveTimeReport.Stempel + new TimeSpan(4, 0, 0)) // Nach 4 Stunden Nichtstun nehmen wir an, dass der Mitarbeiter in der Zwischenzeit Feierabend gemacht hat.
                {
                    UpdateStatus(t, lastStartOfWorkTimeReport);
                    return;
                }

                // Reached only when both time windows above have passed. The assumed end of work
                // is 4 hours after the last active stamp. If it lies inside StampRange (bounds
                // inclusive), the normal status is shown. Example: last active at 14:00 gives
                // 18:00, which falls within a range of 06:00–20:00.
                StampValidation.Update(t);
                var vergessenerFeierabend = AttendanceRecorder.CurrentUser.LastActiveTimeReport.Stempel + new TimeSpan(4, 0, 0);
                if(StampValidation.StampRange != null && vergessenerFeierabend >= StampValidation.StampRange.MinDatetime && vergessenerFeierabend <= StampValidation.StampRange.MaxDatetime)
                {
                    UpdateStatus(t, lastStartOfWorkTimeReport);
                    return;
                }

                // When no temporary end-of-work report is produced, the normal status is shown
                // instead of stamping.
                var fakeStampForVergessenenFeierabend = GetTemporaryEndOfWorkTimeReport(vergessenerFeierabend);
                if(fakeStampForVergessenenFeierabend == null)
                {
                    UpdateStatus(t, lastStartOfWorkTimeReport);
                    return;
                }
                
                // The temporary end-of-work report is stamped for the user, and no SetStatus call
                // follows in this method.
                AttendanceRecorder.CurrentUser.Stamp(fakeStampForVergessenenFeierabend);
                return;
            }


            // Example: a start at 07:00 with a MaxStampTime of 11 hours gives 18:00. Before that
            // time the normal status path applies.
            var terminAbbuchung = lastStartOfWorkTimeReport.Stempel + StampValidation.MaxStampTime;

            if(t < terminAbbuchung)
            {
                UpdateStatus(t, lastStartOfWorkTimeReport);
                return;
            }

            StampValidation.Update(t);

            // The longer hint is appended only when a StampRange exists and overlaps
            // StampRangeEndOfWork.
            bool holeFehlendeStempelNach = (StampValidation.StampRange != null) && (StampValidation.StampRange.Overlaps(StampValidation.StampRangeEndOfWork));

            string msg;
            // A start today shows the Hours component of the elapsed span, a start yesterday shows
            // the time of day, and an older start shows the weekday text from
            // Tools.DateTimeToGermanWeekdayText plus the time.
            if (lastStartOfWorkTimeReport.Stempel.Date == DateTime.Today)
                msg = "Sie sind seit über " + (t - lastStartOfWorkTimeReport.Stempel).Hours.ToString() + " Stunden eingestempelt.";
            else if (lastStartOfWorkTimeReport.Stempel.Date == DateTime.Today.AddDays(-1.0))
                msg = "Sie sind seit gestern um " + lastStartOfWorkTimeReport.Stempel.ToString("HH:mm") + " Uhr eingestempelt.";
            else
                msg = "Sie sind seit " + Tools.DateTimeToGermanWeekdayText(lastStartOfWorkTimeReport.Stempel) + " um " + lastStartOfWorkTimeReport.Stempel.ToString("HH:mm") + " Uhr eingestempelt.";

            if (holeFehlendeStempelNach == true)
                msg += " Holen Sie ggf. versäumte Stempel und den Feierabend nach.";
            else
                msg += " Holen Sie den Feierabend nach.";


            SetStatus(GetDefaultDescription(), Color.Red, msg);
        }


        /// <summary>
        /// Uses the later of the given time and the schedule's end-of-work due time. Example: an
        /// assumed end of 18:00 with a scheduled end of 19:30 gives 19:30, while a scheduled end of
        /// 16:00, or none, gives 18:00. Callers treat a null result as no report.
        /// </summary>
        private Zeitmeldung GetTemporaryEndOfWorkTimeReport(DateTime stampDatetimeToBecomeActive)
        {
            EnsureStampScheduleCreated();

            DateTime effectiveTime;
            if(_Schedule.EndOfWorkEvent != null && _Schedule.EndOfWorkEvent.Due > stampDatetimeToBecomeActive)
                effectiveTime = _Schedule.EndOfWorkEvent.Due;
            else
                effectiveTime = stampDatetimeToBecomeActive;

            return Zeitmeldung.CreateTemporaryEndOfWork(effectiveTime, AttendanceRecorder.CurrentUser.UserLabelId);
        }

        /// <summary>
        /// A non-empty message from the time-dependent checks wins. Otherwise the schedule's
        /// current event supplies the status. When there is no current event, the default status is
        /// set and UpdateCurrentEvent is not called.
        /// </summary>
        private void UpdateStatus(DateTime t, Data.Database.Zeitmeldung startOfWorkTimeReport)
        {
            string desc;
            Color color;
            string msg;

            (desc, color, msg) = GetTimeDependentStatus(t, startOfWorkTimeReport);


            if(msg != "")
            {
                SetStatus(desc, color, msg);
            }
            else
            {
                EnsureStampScheduleCreated();

                if(_Schedule.CurrentEvent == null)
                {
                    SetStatus(GetDefaultDescription(), GetDefaultColor(), "");
                    return;
                }

                _Schedule.UpdateCurrentEvent(t);
                (desc, color, msg) = _Schedule.CurrentEvent.GetStampStatus();

                SetStatus(desc, color, msg);
            }
        }

        /// <summary>
        /// Thresholds are strict: exactly 10 hours falls to the 6-hour check, and 6 hours or less
        /// gives the default status with an empty message. The missed-stamp hint is added only when
        /// MaximalStampTimeInThePast is positive.
        /// </summary>
        private (string desc, Color color, string msg) GetTimeDependentStatus(DateTime t, Data.Database.Zeitmeldung startOfWorkTimeReport)
        {
            var sinceStamping = t - startOfWorkTimeReport.Stempel;

            if(sinceStamping.TotalHours > 10)
            {
                string msg;
                if (startOfWorkTimeReport.Stempel.Date == DateTime.Today)
                    msg = "Sie sind seit über " + sinceStamping.Hours.ToString() + " Stunden eingestempelt.";
                else
                    msg = "Sie sind seit gestern um " + startOfWorkTimeReport.Stempel.ToString("HH:mm") + " Uhr eingestempelt.";

                if(StampValidation.MaximalStampTimeInThePast > TimeSpan.Zero)
                    msg += " Holen Sie ggf. versäumte Stempel und den Feierabend nach.";

                return (GetDefaultDescription(), Color.Red, msg);
            }

            if(sinceStamping.TotalHours > 6)
            {
                // Work time sums Dauer over every report type except Pause, Arbeitsende and
                // BitteWaehlen, and break time sums Pause only. The 9h/45min rule is checked
                // first. Example: 9.5h of work with 35min of breaks triggers it, while 7h with
                // 35min passes both rules.
                var timeReportsUntilStartOfWork = AttendanceRecorder.CurrentUser.TimeReportsUntilStartOfWork;
                var tDauer = timeReportsUntilStartOfWork.Where(z => z.Meldungsart != StampType.Pause && z.Meldungsart != StampType.Arbeitsende && z.Meldungsart != StampType.BitteWaehlen)
                                                        .Aggregate(default(TimeSpan), (res, it) => res.Add(it.Dauer));

                var pDauer = timeReportsUntilStartOfWork.Where(z => z.Meldungsart == StampType.Pause)
                                                        .Aggregate(default(TimeSpan), (res, it) => res.Add(it.Dauer));

                if(tDauer.TotalHours > 9 && pDauer.TotalMinutes < 45)
                {
                    var msg = "Nach 9 Stunden Arbeitszeit ist eine Pause von mindestens 45 Minuten gesetzlich vorgeschrieben.";
                    return (GetDefaultDescription(), NotEnoughBreakTimeColor, msg);
                }
                else if(tDauer.TotalHours > 6 && pDauer.TotalMinutes < 30)
                {
                    var msg = "Nach 6 Stunden Arbeitszeit ist eine Pause von mindestens 30 Minuten gesetzlich vorgeschrieben.";
                    return (GetDefaultDescription(), NotEnoughBreakTimeColor, msg);
                }
                else
                {
                    return (GetDefaultDescription(), GetDefaultColor(), "");
                }
            }

            return (GetDefaultDescription(), GetDefaultColor(), "");
        }

        /// <summary>
        /// All three values are assigned before any notification, so a handler reading another
        /// property sees the new state.
        /// </summary>
        private void SetStatus(string description, Color color, string message)
        {
            Description = description;
            Color       = color;
            Message     = message;

            NotifyPropertyChanged(nameof(Description));
            NotifyPropertyChanged(nameof(Message));
            NotifyPropertyChanged(nameof(Color));
        }


        public void SetCurrentObjective(ILabelObject labelObject) => CurrentObjective = labelObject;

        /// <summary>
        /// The three project-order stamp types use TextColorClickable and all others use
        /// BorderColorInteractiveFrame. The hex fallback applies when the key is missing or its
        /// value is not a Color.
        /// </summary>
        public static Color GetDefaultColor()
        {
            if (AttendanceRecorder.CurrentUser.LastActiveTimeReport.Meldungsart == StampType.ProjektAuftragsarbeit
                || AttendanceRecorder.CurrentUser.LastActiveTimeReport.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit
                || AttendanceRecorder.CurrentUser.LastActiveTimeReport.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit)
            {
                Application.Current.Resources.TryGetValue("TextColorClickable", out var color);
                return (color as Color?) ?? Color.FromHex("#931F93");
            }
            else
            {
                Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out var color);
                return (color as Color?) ?? Color.FromHex("#888888");
            }
        }

        /// <summary>
        /// Built from the last active report's Name and its stamp time formatted as HH:mm.
        /// </summary>
        public static string GetDefaultDescription() => AttendanceRecorder.CurrentUser.LastActiveTimeReport.Name + " (seit " + AttendanceRecorder.CurrentUser.LastActiveTimeReport.Stempel.ToString("HH:mm") + " Uhr)";


        private void EnsureStampScheduleCreated()
        {
            if(_Schedule == null)
                _Schedule = new StampSchedule(UserLabelId);
        }
    }
}
