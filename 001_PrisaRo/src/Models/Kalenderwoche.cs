/*
 * A bindable year-and-week pair with a display label, plus two static helpers that convert between
 * ISO 8601 week numbers and dates. ToString builds the text "KW" with the week number and that
 * week's Monday date, and stores it in String. The text then stays until String is set to null or
 * empty. Changing Jahr or Woche does not rebuild it. FirstDateOfWeekISO8601 anchors on the first
 * Thursday of the year, because ISO week 1 is the week that contains that Thursday.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrisaRo.Models
{
    public class Kalenderwoche : INotifyPropertyChanged
    {
        private int _Jahr;

        public int Jahr
        {
            get => _Jahr;
            set
            {
                _Jahr = value;
                NotifyPropertyChanged();
            }
        }

        private int _Woche;

        public int Woche
        {
            get => _Woche;
            set
            {
                _Woche = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Notifications raised here reach no one, since nothing can have subscribed yet.
        /// </summary>
        public Kalenderwoche(int jahr, int woche)
        {
            Jahr = jahr;
            Woche = woche;
        }



        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This is public and settable, so assigning a value replaces the computed label shown by
        /// ToString.
        /// </summary>
        public string String { get; set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(String))
            {
                String = "KW " + Woche.ToString() + ": " + FirstDateOfWeekISO8601(Jahr, Woche).ToString("dd.MM.yyyy");
            }
            return String;
        }

        /// <summary>
        /// Liefert das erste Datum (montag) einer Woche
        /// </summary>
        public static DateTime FirstDateOfWeekISO8601(int year, int weekOfYear)
        {
            DateTime jan1 = new DateTime(year, 1, 1);
            // The offset can be negative. If 1 January is a Saturday, the offset is 4 - 6 = -2, so
            // the anchor becomes 30 December of the previous year. If 1 January is a Monday, the
            // offset is +3.
            int daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;

            DateTime firstThursday = jan1.AddDays(daysOffset);
            var cal = System.Globalization.CultureInfo.CurrentCulture.Calendar;
            // This uses the current culture's calendar. When the anchor Thursday falls in the
            // previous December, the result is that year's last week rather than 1, so no week is
            // subtracted.
            int firstWeek = cal.GetWeekOfYear(firstThursday, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

            var weekNum = weekOfYear;
            // Worked example: if 1 January is a Monday, the anchor is 4 January in week 1, so week
            // 1 adds 0 days, and minus 3 gives Monday 1 January. If 1 January is a Saturday, the
            // anchor 30 December is not week 1, so week 1 adds 7 days, giving 6 January, and minus
            // 3 gives Monday 3 January.
            if (firstWeek == 1)
            {
                weekNum -= 1;
            }
            var result = firstThursday.AddDays(weekNum * 7);
            // Going back three days moves from Thursday to that week's Monday.
            return result.AddDays(-3);
        }

        /// <summary>
        /// Liefert die KW gemäß ISO 8601
        /// </summary>
        public static int GetWeekOfYearIso8601(DateTime time)
        {
            // Seriously cheat.  If its Monday, Tuesday or Wednesday, then it'll 
            // be the same week# as whatever Thursday, Friday or Saturday are, 
            // and we always get those right
            DayOfWeek day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
            // Adding three days stays inside the same Monday-based week, so the ISO number is
            // unchanged. Unlike the method above, this uses the invariant culture's calendar.
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
            {
                time = time.AddDays(3);
            }

            // Return the week of our adjusted day
            return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
