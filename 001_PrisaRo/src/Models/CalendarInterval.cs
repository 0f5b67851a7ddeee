/*
 * Models a calendar period that is a calendar week, a month, an exact date-time range, or only a
 * duration, chosen by the constructor used. Week and month constructors also compute a
 * DatetimeInterval spanning the whole period, so the Is flags identify the kind by Woche and
 * Monatszahl first and treat a period as a date only when neither is set. ToString and
 * TextWithoutTime follow the same order: week, then date, then month. Only the constructors set
 * values, apart from the lazily built Kalenderwoche.
 */
namespace PrisaRo.Models
{
    using System;
    using System.Runtime.CompilerServices;
    using PrisaRo.Data;
    using System.ComponentModel;


    /* Zeitraum, etwa für terminmanager::Kalender::ZeitraumRepared,
     * es kann einer der folgenden Zeiträume sein:
     *  - eine Kalenderwoche
     *  - ein Monat
     *  - ein exaktes Datum mit Zeitangabe (DatetimeInterval)
     *  - optional jeweils mit einer Dauer.
     *  Bei der Initialisierung ist das entsprechende Attribut anzugeben, die anderen bleiben leer
     */
    public class CalendarInterval : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /* Konstruktoren je nach möglichen Kalenderzeiträumen
         */
        public CalendarInterval(DatetimeInterval datetimeInterval)
        {
            DatetimeInterval = datetimeInterval;
            // Dauer is the length of the given range; for example, a start at 08:00 and an end at
            // 10:30 give 2 h 30 min. The week and month constructors without a duration leave
            // Dauer at TimeSpan.Zero.
            Dauer = datetimeInterval.Ende - datetimeInterval.Start;
        }
        public CalendarInterval(CalendarMonth calendarMonth)
        {
            Jahr = calendarMonth.Jahr;
            Monatszahl = calendarMonth.Monatszahl;
            CalendarMonth = calendarMonth;

            // The month runs from midnight on the 1st to 23:59:59 on its last day, and DaysInMonth
            // handles leap years, so February of a leap year ends on the 29th. A null
            // calendarMonth throws on the first line, and CalendarMonth.GetFromMonatszahl returns
            // null for invalid input.
            DateTime Start = new DateTime(Jahr, Monatszahl, 1);
            DateTime Ende = new DateTime(Jahr, Monatszahl, DateTime.DaysInMonth(Jahr, Monatszahl), 23, 59, 59);
            DatetimeInterval = new DatetimeInterval(Start, Ende);
        }

        public CalendarInterval(CalendarMonth calendarMonth, TimeSpan dauer)
        {
            Jahr = calendarMonth.Jahr;
            Monatszahl = calendarMonth.Monatszahl;
            CalendarMonth = calendarMonth;

            Dauer = dauer;

            DateTime Start = new DateTime(Jahr, Monatszahl, 1);
            DateTime Ende = new DateTime(Jahr, Monatszahl, DateTime.DaysInMonth(Jahr, Monatszahl), 23, 59, 59);
            DatetimeInterval = new DatetimeInterval(Start, Ende);
        }

        public CalendarInterval(Kalenderwoche kalenderwoche)
        {
            Kalenderwoche = kalenderwoche;
            Jahr = Kalenderwoche.Jahr;
            Woche = Kalenderwoche.Woche;

            // The week ends one second before the same time seven days after start, so a start at
            // midnight ends at 23:59:59 on the seventh day.
            DateTime start = Kalenderwoche.FirstDateOfWeekISO8601(Jahr, Woche);
            DatetimeInterval = new DatetimeInterval(start, start.AddDays(7).AddSeconds(-1));
        }

        public CalendarInterval(Kalenderwoche kalenderwoche, TimeSpan dauer)
        {
            Kalenderwoche = kalenderwoche;
            Jahr = Kalenderwoche.Jahr;
            Woche = Kalenderwoche.Woche;

            Dauer = dauer;

            DateTime start = Kalenderwoche.FirstDateOfWeekISO8601(Jahr, Woche);
            DatetimeInterval = new DatetimeInterval(start, start.AddDays(7).AddSeconds(-1));
        }

        /// <summary>
        /// Only Dauer is set here: Jahr, Monatszahl and Woche stay 0 and DatetimeInterval stays
        /// null, so all three Is flags are false and both text members return an empty string.
        /// </summary>
        public CalendarInterval(TimeSpan dauer)
        {
            Dauer = dauer;
        }

        private DatetimeInterval? _DatetimeInterval;
        public DatetimeInterval? DatetimeInterval { get { return _DatetimeInterval; } private set { _DatetimeInterval = value; NotifyPropertyChanged(); } }

        private TimeSpan _Dauer;
        public TimeSpan Dauer { get { return _Dauer; } private set { _Dauer = value; NotifyPropertyChanged(); } }

        private int _Jahr;
        public int Jahr { get { return _Jahr; } private set { _Jahr = value; NotifyPropertyChanged(); } }

        private int _Monatszahl;
        public int Monatszahl { get { return _Monatszahl; } private set { _Monatszahl = value; NotifyPropertyChanged(); } }

        private CalendarMonth _CalendarMonth;
        public CalendarMonth CalendarMonth { get { return _CalendarMonth; } private set { _CalendarMonth = value; NotifyPropertyChanged(); } }

        private int _Woche;
        public int Woche { get { return _Woche; } private set { _Woche = value; NotifyPropertyChanged(); } }

        private Kalenderwoche _Kalenderwoche;
        public Kalenderwoche Kalenderwoche
        {
            get
            {
                if (_Kalenderwoche == null)
                {
                    // Builds the week on first access from Jahr and Woche when none was passed in;
                    // with Woche 0, as in month or date intervals, it stays null.
                    if (Jahr > 0 && Woche > 0)
                    {
                        _Kalenderwoche = new Kalenderwoche(Jahr, Woche);
                    }
                }
                return _Kalenderwoche;
            }
            private set { _Kalenderwoche = value; NotifyPropertyChanged(); }
        }


        /************
         * Calendar Properties
         * **********/
        public bool IsWochentermin { get { return Woche > 0; } }
        public bool IsMonatstermin { get { return Monatszahl > 0; } }
        /// <summary>
        /// Week and month intervals also carry a DatetimeInterval, so a date interval is recognized
        /// only by excluding both.
        /// </summary>
        public bool IsDatumtermin { get { return !IsWochentermin && !IsMonatstermin && DatetimeInterval.HasValue; } }

        public string TextWithoutTime
        {
            get
            {
                // Same precedence as ToString, except the date case uses the range's text without
                // time.
                if (IsWochentermin)
                {
                    return Kalenderwoche.ToString();
                }
                if (IsDatumtermin)
                {
                    return DatetimeInterval.Value.TextWithoutTime;
                }
                if (IsMonatstermin)
                {
                    string result = Tools.IntToGermanMonthString(Monatszahl) + " " + Jahr.ToString();
                    return result;
                }
                //eher unwahrscheinlich, dass nichts von allem gesetzt ist
                return "";
            }
        }

        public override string ToString()
        {
            if (IsWochentermin)
            {
                return Kalenderwoche.ToString();
            }
            if (IsDatumtermin)
            {
                return DatetimeInterval.Value.ToString();
            }
            if (IsMonatstermin)
            {
                string result = Tools.IntToGermanMonthString(Monatszahl) + " " + Jahr.ToString();
                return result;
            }
            //eher unwahrscheinlich, dass nichts von allem gesetzt ist
            return "";
        }

        /// <summary>
        /// Equality uses Jahr, Monatszahl, Woche and DatetimeInterval only, so a month with a
        /// duration equals the same month without one.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is CalendarInterval calendarInterval))
            {
                return false;
            }
            if (Jahr != calendarInterval.Jahr)
            {
                return false;
            }
            if (Monatszahl != calendarInterval.Monatszahl)
            {
                return false;
            }
            if (Woche != calendarInterval.Woche)
            {
                return false;
            }
            // A null interval makes the null-conditional yield null, and the ?? then requires the
            // other to be null too; otherwise the value's own Equals decides.
            if (!(DatetimeInterval?.Equals(calendarInterval.DatetimeInterval) ?? calendarInterval.DatetimeInterval == null))
            {
                return false;
            }
            return true;
        }
    }
}
