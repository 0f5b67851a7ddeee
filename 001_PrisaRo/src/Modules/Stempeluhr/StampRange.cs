/*
 * Represents a span between two DateTime bounds and intersects it with another span; both methods
 * take the later of the two starts and the earlier of the two ends.
 */
using System;
using System.Runtime.CompilerServices;

using PrisaRo.Models;
using PrisaRo.Overlays;

using Xamarin.Forms;

namespace PrisaRo.Modules.Stempeluhr
{
    public class StampRange
    {
        public DateTime MinDatetime { get; private set; }
        public DateTime MaxDatetime { get; private set; }

        public StampRange(DateTime minDatetime, DateTime maxDatetime)
        {
            MinDatetime = minDatetime;
            MaxDatetime = maxDatetime;
        }

        /// <summary>
        /// Only an intersection of positive length counts. For example, 08:00–10:00 and 10:00–12:00
        /// give a start and end of 10:00, and 10:00 &gt; 10:00 is false, so touching ranges do not
        /// overlap.
        /// </summary>
        public bool Overlaps(StampRange other)
        {
            var minDate = MinDatetime > other.MinDatetime ? MinDatetime : other.MinDatetime;
            var maxDate = MaxDatetime < other.MaxDatetime ? MaxDatetime : other.MaxDatetime;

            return (maxDate > minDate);
        }

        public StampRange GetOverlap(StampRange other)
        {
            var minDate = MinDatetime > other.MinDatetime ? MinDatetime : other.MinDatetime;
            var maxDate = MaxDatetime < other.MaxDatetime ? MaxDatetime : other.MaxDatetime;

            // Null comes back only when the end falls before the start, so the touching ranges
            // above yield a zero-length 10:00–10:00 range even though Overlaps reports false.
            if (maxDate < minDate)
                return null;

            return new StampRange(minDate, maxDate);
        }
    }
}
