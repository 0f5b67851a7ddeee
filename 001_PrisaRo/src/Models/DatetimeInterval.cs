/*
 * An immutable start/end pair of DateTime values with German display text. ToString picks one of
 * three formats. A zero-length interval prints a single moment, a same-day range adds only the end
 * clock time, and a multi-day range prints full dates on two lines. TextWithoutTime shows the same
 * day-or-range choice without clock times. Equals treats two intervals as equal only when both
 * Start and Ende match exactly, including their time of day.
 */
using System;

namespace PrisaRo.Models
{
    public struct DatetimeInterval
    {
        /// <summary>
        /// The setters are private, so Start and Ende can only be set through the constructor.
        /// </summary>
        public DateTime Start { get; private set; }
        public DateTime Ende { get; private set; }
        public TimeSpan Startzeit => Start.TimeOfDay;
        public TimeSpan Endzeit => Ende.TimeOfDay;

        public string TextWithoutTime
        {
            get
            {
                // This compares only the calendar dates. A range from 08:00 to 17:00 on one day
                // therefore shows a single weekday and date.
                if (Start.Date == Ende.Date)
                {
                    return Tools.DateTimeToGermanWeekAbbreviation(Start) + ", " + Start.ToString("dd.MM.yy");
                }
                else
                {
                    return Tools.DateTimeToGermanWeekAbbreviation(Start) + ", " + Start.ToString("dd.MM.yy") + " - " + Tools.DateTimeToGermanWeekAbbreviation(Ende) + ", " + Ende.ToString("dd.MM.yy");
                }
            }
        }

        public DatetimeInterval(DateTime start, DateTime ende)
        {
            Start = start;
            Ende = ende;
        }

        public override string ToString()
        {
            // This is an exact comparison, time included, so only a zero-length interval takes
            // this branch.
            if (Start == Ende)
            {
                return Tools.DateTimeToGermanWeekAbbreviation(Start) + ", " + Start.ToString("dd.MM.yyyy HH:mm") + " Uhr";
            }
            else if (Start.Date == Ende.Date)
            {
                return Tools.DateTimeToGermanWeekAbbreviation(Start) + ", " + Start.ToString("dd.MM.yyyy HH:mm") + " Uhr bis " + Ende.ToString("HH:mm") + " Uhr";
            }
            else
            {
                // Environment.NewLine puts the end of a multi-day range on its own line.
                return Tools.DateTimeToGermanWeekAbbreviation(Start) + ", " + Start.ToString("dd.MM.yyyy HH:mm") + " Uhr bis " + Environment.NewLine + Tools.DateTimeToGermanWeekAbbreviation(Ende) + ", " + Ende.ToString("dd.MM.yyyy HH:mm") + " Uhr";
            }
        }

        public override bool Equals(object obj)
        {
            // Any other type, and null, is not equal.
            if (!(obj is DatetimeInterval))
            {
                return false;
            }

            var v2 = (DatetimeInterval)obj;
            if (this.Start != v2.Start)
            {
                return false;
            }
            if (this.Ende != v2.Ende)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
