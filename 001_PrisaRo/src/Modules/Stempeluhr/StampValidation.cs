using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using System;
using System.Collections.Generic;
using System.Xml;
using static PrisaRo.Data.Einstellung;

namespace PrisaRo.Modules.Stempeluhr
{
    /// <summary>
    /// Holds various settings and algorithms on how to validate stamps.
    /// </summary>
    public class StampValidation
    {
        /// <summary>
        /// Defines the allowed stamp date and time.
        /// </summary>
        public StampRange StampRange { get; private set; }
        /// <summary>
        /// (Only used if a maximum allowed working time per day is set.)
        /// Defines the allowed stamp date and time for the "end of work" intentionally.
        /// </summary>
        public StampRange StampRangeEndOfWork { get; private set; }

        /// <summary>
        /// Defines the maximum allowed working time per day. If <see cref="TimeSpan.MaxValue" />, there is no limit.
        /// </summary>
        public TimeSpan MaxStampTime { get; private set; }
        /// <summary>
        /// Defines the maximum allowed stamp time in the past. <see cref="StampRange"/> must be updated if new value shall take effect.
        /// </summary>
        public TimeSpan MaximalStampTimeInThePast { get; private set; }
        /// <summary>
        /// Only defines the rights not StampRange.
        /// </summary>
        private TimeSpan MaximalStampTimeInTheFuture { get; set; }
        /// <summary>
        /// Defines the time stamp difference to the users start of work, so that a stamp shall be rounded to the value of the start of work.
        /// </summary>
        private TimeSpan RoundToStartOfWorkTimeDifference { get; set; }

        public StampValidation()
        {
            Dictionary<Einstellung.Keys.Key, string> properties = Einstellung.Lesen(new List<Keys.Key>() {
                Keys.MaximalStampMinutes,
                Keys.MaximalStampMinutesInThePast,
                Keys.MaximalStampMinutesInTheFuture,
                Keys.RoundToStartOfWorkTimeDifference
            }, null);

            // A stored value that is not an integer, such as the empty string written on import,
            // means there is no daily limit.
            if (int.TryParse(properties[Keys.MaximalStampMinutes], out int maxStampTimeMinutes))
            {
                MaxStampTime = TimeSpan.FromMinutes(maxStampTimeMinutes);
            }
            else
            {
                MaxStampTime = TimeSpan.MaxValue;
            }
            // int.Parse throws if any of these stored values is not an integer.
            MaximalStampTimeInThePast = TimeSpan.FromMinutes(int.Parse(properties[Keys.MaximalStampMinutesInThePast]));
            MaximalStampTimeInTheFuture = TimeSpan.FromMinutes(int.Parse(properties[Keys.MaximalStampMinutesInTheFuture]));
            RoundToStartOfWorkTimeDifference = TimeSpan.FromMinutes(int.Parse(properties[Keys.RoundToStartOfWorkTimeDifference]));
        }

        /// <summary>
        /// This method must be called every time <see cref="AttendanceRecorder.CurrentUser"/>'s state changes.
        /// (SubmitStamp, GPS result, shifted to Desktop, network response, between 00:00 and 23:59 if the user is currently clocked in etc)
        /// </summary>
        public void Update(DateTime t)
        {
            (StampRange, StampRangeEndOfWork) = GetStampRanges(t);
        }

        /// <summary>
        /// Determines the allowed stamp range, depending on if the user is currently clocked in or not.
        /// </summary>
        private (StampRange stampRange, StampRange stampRangeEndOfWork) GetStampRanges(DateTime t)
        {
            DateTime minDatetime;
            DateTime maxDatetime;

            Zeitmeldung lastTimeReport = AttendanceRecorder.CurrentUser.LastActiveTimeReport;

            if (lastTimeReport == null) // User is not clocked in
            {
                (minDatetime, maxDatetime) = GetStampRangeFromRights(t);
                return (new StampRange(minDatetime, maxDatetime), null);
            }

            // User is clocked in
            // First stamp must be a submission at the earliest
            minDatetime = Tools.RoundUp(lastTimeReport.Stempel.AddSeconds(1), TimeSpan.FromMinutes(1));

            Zeitmeldung lastStartOfWorkTimeReport = AttendanceRecorder.CurrentUser.LastStartOfWorkTimeReport;

            if (lastStartOfWorkTimeReport == null) // User has no start of work. Stamps anytime
            {
                // Without a start of work, only the rights limit the range.
                maxDatetime = DateTime.MaxValue;
                // This can be null if the rights window does not reach the earliest allowed stamp.
                return (ApplyRightsToStampRange(t, minDatetime, maxDatetime), null);
            }

            // This check has to come before the addition below: adding TimeSpan.MaxValue to a
            // start-of-work stamp would overflow DateTime and throw.
            if (MaxStampTime == TimeSpan.MaxValue) // No limit defined
            {
                maxDatetime = DateTime.MaxValue;
                StampRange r = ApplyRightsToStampRange(t, minDatetime, maxDatetime);
                // The same instance serves both ranges, so end of work follows the normal range
                // exactly.
                return (r, r);
            }

            // The supervisor has defined a maximum work time per day, so the user's availability to stamp is limited.
            maxDatetime = lastStartOfWorkTimeReport.Stempel + MaxStampTime;

            // When t is in the range of user stamping, it does it in the range of "user end of work", too.
            if (t < maxDatetime)
            {
                StampRange r = ApplyRightsToStampRange(t, minDatetime, maxDatetime);
                return (r, r);
            }

            // When t is out of range of user stamping, it does it in the range of "user end of work", since the user is allowed to stamp at the end of work intentionally.
            StampRange stampRangeEndOfWorkWithoutRights = new StampRange(minDatetime, maxDatetime);
            // Once t is past the daily limit, the end-of-work range keeps its bounds without the
            // past/future rights. Example: start 07:00 and a limit of 600 minutes give a maximum
            // of 17:00. At 18:00 the normal range may be null, but end of work can still be
            // stamped up to 17:00.
            return (ApplyRightsToStampRange(t, minDatetime, maxDatetime), stampRangeEndOfWorkWithoutRights);
        }

        /// <summary>
        /// Also minimizes the stamp range with the given rights <see cref="MaximalStampTimeInThePast"/> and <see cref="MaximalStampTimeInTheFuture"/>.
        /// </summary>
        private StampRange ApplyRightsToStampRange(DateTime t, DateTime minDatetime, DateTime maxDatetime)
        {
            (DateTime minDatetimeAllowed, DateTime maxDatetimeAllowed) = GetStampRangeFromRights(t);

            // The result is the intersection of the work window and the rights window. The later
            // start and the earlier end win.
            DateTime minDatetime2 = (minDatetimeAllowed > minDatetime) ? minDatetimeAllowed : minDatetime;
            DateTime maxDatetime2 = (maxDatetime < maxDatetimeAllowed) ? maxDatetime : maxDatetimeAllowed;

            // If the windows do not overlap, no normal stamp is possible. ValidateStamp then
            // reports that the user has to wait or can only stamp end of work.
            if (minDatetime2 > maxDatetime2)
            {
                return null;
            }
            return new StampRange(minDatetime2, maxDatetime2);
        }

        private (DateTime minDatetimeAllowed, DateTime maxDatetimeAllowed) GetStampRangeFromRights(DateTime t)
        {
            // Example: t 10:30:20, 60 minutes back and 5 minutes ahead give 09:30 to 10:36.
            DateTime minDatetimeAllowed = Tools.RoundDown(t, TimeSpan.FromMinutes(1)) - MaximalStampTimeInThePast;
            DateTime maxDatetimeAllowed = Tools.RoundUp(t, TimeSpan.FromMinutes(1)) + MaximalStampTimeInTheFuture;
            return (minDatetimeAllowed, maxDatetimeAllowed);
        }

        /// <summary>
        /// Checks agains <see cref="StampRange"/> or <see cref="StampRangeEndOfWork"/>.
        /// </summary>
        public bool IsStampValid(DateTime t, StampType stampType)
        {
            // End of work is checked only against StampRangeEndOfWork. If that range is null, the
            // stamp is always invalid.
            if (stampType == StampType.Arbeitsende)
            {
                if (StampRangeEndOfWork != null &&
                    t > StampRangeEndOfWork.MinDatetime && t < StampRangeEndOfWork.MaxDatetime)
                {
                    return true;
                }
                return false;
            }

            if (StampRange != null &&
                    t > StampRange.MinDatetime && t < StampRange.MaxDatetime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks agains <see cref="StampRange"/> or <see cref="StampRangeEndOfWork"/>.
        /// </summary>
        public (bool valid, string errorMessage) ValidateStamp(DateTime t, StampType stampType)
        {
            // Both ranges are null when the rights window and the work window do not overlap and
            // no end-of-work range exists.
            if (StampRange == null && StampRangeEndOfWork == null)
            {
                return (false, "Warten Sie einen Moment bis Sie erneut stempeln können.");
            }

            if (stampType == StampType.Arbeitsende)
            {
                if (StampRangeEndOfWork == null)
                {
                    return (false, "Derzeit kann kein Feierabend gestempelt werden.");
                }

                // Both bounds are inclusive here.
                if (t >= StampRangeEndOfWork.MinDatetime && t <= StampRangeEndOfWork.MaxDatetime)
                {
                    return (true, "");
                }

                // Error message
                (string min, string max) = GetStampRangeAsText(StampRangeEndOfWork.MinDatetime, StampRangeEndOfWork.MaxDatetime, t);
                return (false, "Sie können Ihren Feierabend nur zwischen " + min + " und " + max + " stempeln.");
            }

            // This is reached when only the end-of-work range exists, that is, after the daily
            // limit has passed.
            if (this.StampRange == null)
            {
                return (false, "Derzeit kann nur Feierabend gestempelt werden.");
            }

            if (t >= this.StampRange.MinDatetime && t <= this.StampRange.MaxDatetime)
            {
                return (true, "");
            }

            // Error message
            (string from, string until) = GetStampRangeAsText(this.StampRange.MinDatetime, this.StampRange.MaxDatetime, t);
            return (false, "Sie können nur zwischen " + from + " und " + until + " stempeln.");
        }

        /// <summary>
        /// Returns both bounds as text, without the date if both lie on the day of <paramref name="t"/>, otherwise both with the date.
        /// </summary>
        private (string min, string max) GetStampRangeAsText(DateTime minDatetime, DateTime maxDatetime, DateTime t)
        {
            string min;
            string max;

            // The date is shown only if both bounds fall on the day of t. Otherwise both bounds
            // carry it, so the text stays consistent.
            if (minDatetime.Date == t.Date && maxDatetime.Date == t.Date)
            {
                min = Tools.ToDateAndTimeString(minDatetime, false);
                max = Tools.ToDateAndTimeString(maxDatetime, false);
            }
            else
            {
                min = Tools.ToDateAndTimeString(minDatetime, true);
                max = Tools.ToDateAndTimeString(maxDatetime, true);
            }
            return (min, max);
        }

        /// <summary>
        /// Checked vs. supervisor's rights <see cref="RoundToStartOfWorkTimeDifference"/> and start of work default time <see cref="Personalzeit"/>.
        /// </summary>
        public DateTime GetRoundedStampTimeForStartOfWork(DateTime t)
        {
            // A zero difference disables rounding entirely.
            if (RoundToStartOfWorkTimeDifference == TimeSpan.Zero)
            {
                return t;
            }

            // Rounding applies only to a start-of-work stamp, which is made while clocked out.
            if (AttendanceRecorder.CurrentUser.IsClockedIn)
            {
                return t;
            }

            Personalzeit personalzeit = Personalzeit.GetFromDbByDay(Tools.GetDayOfWeekGerman(t.Date));

            if (personalzeit == null)
            {
                return t;
            }

            // A start of 00:00 is treated as having no default start of work.
            if (personalzeit.Start == TimeSpan.Zero)
            {
                return t;
            }

            DateTime roundTo = t.Date + personalzeit.Start;

            // Only stamps within the difference before the start are rounded. Example: start 08:00
            // and difference 15 minutes turn 07:50 into 08:00, while 07:40 and 08:05 stay
            // unchanged.
            if (t < roundTo - RoundToStartOfWorkTimeDifference)
            {
                return t;
            }

            if (t > roundTo)
            {
                return t;
            }

            return roundTo;
        }

        /// <summary>
        /// Imports rights from a GetBenutzer2 xml <see cref="XmlNode"/>. See Label webapi documentation for more information.
        /// </summary>
        public void ImportStampPropertiesFromXml(XmlNode stempelzurueckNode, XmlNode stempelvorausNode, XmlNode stempelMaxArbeitszeitNode, XmlNode stempelMinVorBeginnNode)
        {
            // A missing, non-numeric, zero or negative value means no daily limit.
            if (stempelMaxArbeitszeitNode != null &&
                int.TryParse(stempelMaxArbeitszeitNode.InnerText, out int stampMaxMinutes) &&
                stampMaxMinutes > 0)
            {
                MaxStampTime = TimeSpan.FromMinutes(stampMaxMinutes);
            }
            else
            {
                MaxStampTime = TimeSpan.MaxValue;
            }

            if (stempelzurueckNode != null &&
                int.TryParse(stempelzurueckNode.InnerText, out int stampBackMinutes))
            {
                MaximalStampTimeInThePast = TimeSpan.FromMinutes(stampBackMinutes);
            }
            else
            {
                // Without a value, stamps may reach back 24 hours.
                MaximalStampTimeInThePast = TimeSpan.FromHours(24);
            }

            if (stempelvorausNode != null &&
                int.TryParse(stempelvorausNode.InnerText, out int stampForwardMinutes))
            {
                MaximalStampTimeInTheFuture = TimeSpan.FromMinutes(stampForwardMinutes);
            }
            else
            {
                // Without a value, stamps may reach 5 minutes ahead.
                MaximalStampTimeInTheFuture = TimeSpan.FromMinutes(5);
            }

            if (stempelMinVorBeginnNode != null &&
                int.TryParse(stempelMinVorBeginnNode.InnerText, out int stampMinutesBeforeStart))
            {
                RoundToStartOfWorkTimeDifference = TimeSpan.FromMinutes(stampMinutesBeforeStart);
            }
            else
            {
                // Without a value, start-of-work rounding is off.
                RoundToStartOfWorkTimeDifference = TimeSpan.Zero;
            }

            // Values from webapi are also used internally
            var properties = new Dictionary<Keys.Key, string>()
            {
                { Keys.MaximalStampMinutesInThePast, MaximalStampTimeInThePast.TotalMinutes.ToString() },
                { Keys.MaximalStampMinutesInTheFuture, MaximalStampTimeInTheFuture.TotalMinutes.ToString() },
                { Keys.RoundToStartOfWorkTimeDifference, this.RoundToStartOfWorkTimeDifference.TotalMinutes.ToString() }
            };

            if (MaxStampTime == TimeSpan.MaxValue)
            {
                // The empty string means "no limit". The constructor's TryParse fails on it and
                // falls back to TimeSpan.MaxValue, so the setting survives a restart.
                properties.Add(Keys.MaximalStampMinutes, "");
            }
            else
            {
                properties.Add(Keys.MaximalStampMinutes, MaxStampTime.TotalMinutes.ToString());
            }

            // This only persists the values. StampRange keeps its old bounds until Update is
            // called again.
            Schreiben(properties);
        }
    }
}
