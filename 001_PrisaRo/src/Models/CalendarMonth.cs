/*
 * Holds a year and a month number from 1 to 12 together with the German month name. Instances come
 * only from GetFromMonatszahl, which rejects invalid input before the private constructor runs,
 * and the setters raise PropertyChanged.
 */
namespace PrisaRo.Models
{
    using System.Runtime.CompilerServices;
    using PrisaRo.Data;
    using System.ComponentModel;

    /* Monatsdato, etwa für terminmanager::Kalender::ZeitraumRepared, Terminerstellung
     */
    public class CalendarMonth : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        //statische Factory
        public static CalendarMonth GetFromMonatszahl(int jahr, int monatszahl)
        {
            if (jahr <= 0)
            {
                return null;
            }
            if (monatszahl < 1 || monatszahl > 12)
            {
                return null;
            }
            return new CalendarMonth(jahr, monatszahl);
        }

        private CalendarMonth(int jahr, int monatszahl)
        {
            Jahr = jahr;
            Monatszahl = monatszahl;
        }

        //Direktes Datum
        private int _Jahr;
        /// <summary>
        /// Jahr accepts any value after construction; only the factory checks that it is positive.
        /// </summary>
        public int Jahr { get { return _Jahr; } set { _Jahr = value; NotifyPropertyChanged(); } }


        static string[] Monatstexte = new string[] { "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" };

        /// <summary>
        /// The Monatszahl setter silently ignores values outside 1 to 12, which keeps Monatstext's
        /// index Monatszahl - 1 in range; for example, 3 selects index 2, März. A change also
        /// notifies Monatstext because that text is derived from the number.
        /// </summary>
        private int _Monatszahl;
        /// <summary>
        /// Monatszahl 1 bis 12
        /// </summary>
        public int Monatszahl { get { return _Monatszahl; } set { if (value > 0 && value <= Monatstexte.Length) { _Monatszahl = value; NotifyPropertyChanged(); NotifyPropertyChanged("Monatstext"); } } }

        /// <summary>
        /// Monatsname wie "Januar"
        /// </summary>
        public string Monatstext { get { return Monatstexte[Monatszahl - 1]; } }

        public override string ToString()
        {
            return Monatstext + " " + Jahr.ToString();
        }
    }
}
