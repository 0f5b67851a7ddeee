using System;
using PrisaRo.Data;

namespace PrisaRo.Models
{
    /// <summary>
    /// Diese Klasse kapselt den eigentlichen Umrechnungsvorgang
    /// Arbeitswerte vs. Arbeitsstunden.
    /// Wir holen den einschlägigen Wert direkt beim Aufruf aus der Datenbank
    /// </summary>
    public class ArbeitswertUmrechnung
    {
        /// <summary>
        /// Today it's in minutes, but could be anything else.
        /// </summary>
        private int ArbeitswertInMinuten { get; set; }

        private bool Round { get; set; }

        private ArbeitswertUmrechnung(int arbeitswertInMinuten, RoundBehavior roundBehavior)
        {
            ArbeitswertInMinuten = arbeitswertInMinuten;
            Round = roundBehavior == RoundBehavior.Always;
        }

        /// <summary>
        /// Workaround because a constructor cannot return null.
        /// </summary>
        public static ArbeitswertUmrechnung GetArbeitswertUmrechnung(RoundBehavior roundBehavior = RoundBehavior.Always)
        {
            var arbeitswertInMinuten = GetArbeitswertInMinuten();

            // A missing, non-numeric or non-positive setting yields null rather than an instance,
            // so callers must check for null. Every instance therefore divides by a value above
            // zero.
            if (arbeitswertInMinuten <= 0)
            {
                return null;
            }

            return new ArbeitswertUmrechnung(arbeitswertInMinuten, roundBehavior);
        }

        static int GetArbeitswertInMinuten()
        {
            if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.ArbeitswertInMinuten), out var result) && result > 0)
            {
                return result;
            }

            return -1;
        }

        /// <summary>
        /// get 'ArbeitswertUmrechnung' according to rules
        /// </summary>
        public double GetArbeitswerteFromTimeSpan(TimeSpan dauer)
        {
            // The result is in work units. For example, 90 minutes with 5 minutes per unit gives
            // 18. With 7 minutes per unit it gives 12.857, which becomes 13 when rounding is on.
            return RoundIfNeeded(dauer.TotalMinutes / ArbeitswertInMinuten);
        }

        public TimeSpan GetTimeSpanFromArbeitswerte(double arbeitswerte)
        {
            // The unit count is rounded up before conversion, and fractional minutes are always
            // rounded up. For example, 2.5 units at 5 minutes gives 12.5, so 13 minutes without
            // rounding and 15 minutes with it.
            int totalMinutes = (int)Math.Ceiling(RoundIfNeeded(arbeitswerte) * ArbeitswertInMinuten);
            return new TimeSpan(0, totalMinutes, 0);
        }

        public TimeSpan RoundIfNeeded(TimeSpan dauer)
        {
            if (!Round) { return dauer; }

            // A round trip through work units snaps the duration up to a whole unit. For example,
            // 7 minutes at 5 per unit gives 1.4, then 2 units, then 10 minutes. Seconds are
            // dropped.
            double arbeitswerte = dauer.TotalMinutes / ArbeitswertInMinuten;
            return GetTimeSpanFromArbeitswerte(arbeitswerte);
        }

        public double RoundIfNeeded(double arbeitswerte)
        {
            if (!Round) { return arbeitswerte; }
            return Math.Ceiling(arbeitswerte);
        }

        public enum RoundBehavior
        {
            Always,
            Never,
        }
    }
}
