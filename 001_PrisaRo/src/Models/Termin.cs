/*
 * Describes one calendar entry with a time-of-day range, date, entry type, participants and rights
 * text. Only the Datum and BeteiligteMitarbeiterString setters raise PropertyChanged; the other
 * properties notify nothing. IsKdTermin groups three Belegart ids, and IsEnabledInCalendar uses it
 * to restrict Kd entries dated in the future.
 */
using Xamarin.Forms;
using PrisaRo.Data;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrisaRo.Models
{
    public class Termin : INotifyPropertyChanged
    {
        #region - - - - - - BelegartLabelIds - - - - - -
        /// <summary>
        /// Values are explicit and non-contiguous (8–9 and 12–99 are unused) and are compared
        /// against the int BelegartLabelId.
        /// </summary>
        public enum BelegartLabelIds
        {
            Urlaub = 0,
            Krank = 1,
            Schule = 2,
            Projekt = 3,
            Kd = 4,
            KdFix = 5,
            KdOnline = 6,
            Bereitschaft = 7,
            Aufgabe = 10,
            Checkliste = 11,
            Frei = 100
        }
        #endregion

        #region - - - - - - Felder - - - - - -


        public int LabelId { get; set; }

        public TimeSpan VonZeit { get; set; }

        public TimeSpan BisZeit { get; set; }

        private DateTime _Datum;
        public DateTime Datum
        {
            get => _Datum;
            set { _Datum = value; NotifyPropertyChanged(nameof(Datum)); }
        }

        public string Text { get; set; }

        public string Bemerkung { get; set; }

        public int BelegartLabelId { get; set; }

        public string Belegart { get; set; }

        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        


        public bool IsKdTermin => (BelegartLabelId == (int)BelegartLabelIds.Kd
                                || BelegartLabelId == (int)BelegartLabelIds.KdFix
                                || BelegartLabelId == (int)BelegartLabelIds.KdOnline);

        /// <summary>
        /// Example: a Kd entry dated tomorrow is disabled while the flag is unset, the same entry
        /// dated today is enabled, and a non-Kd entry is always enabled.
        /// </summary>
        public bool IsEnabledInCalendar =>  Feature.KundendienstFeatures.ShowAuftraegeInTheFuture.IsSet()     // Man darf alle Aufträge anzeigen...
                                         || Datum <= DateTime.Today                                            // ...oder ist heute/vergangen...
                                         || !IsKdTermin;                                                       // ... oder ist kein Kundendienst.

        public PrisaRo.Data.Personal Personal { get; set; }

        private string _BeteiligteMitarbeiterString;
        public string BeteiligteMitarbeiterString
        {
            get => _BeteiligteMitarbeiterString;
            set { _BeteiligteMitarbeiterString = value; NotifyPropertyChanged(nameof(BeteiligteMitarbeiterString)); }
        }
        
        public string Rechte { get; set; }

        public string RechteText { get; set; }

        #endregion



        /// <summary>
        /// Compares only VonZeit and BisZeit and ignores Datum. The later start must be strictly
        /// before the earlier end. Example: 08:00–10:00 and 10:00–12:00 give 10:00 and 10:00, so
        /// the result is false; 08:00–10:30 and 10:00–12:00 give 10:00 &lt; 10:30, so the result is
        /// true.
        /// </summary>
        public bool Overlaps(Termin other)
        {
            var max1 = (VonZeit.TotalMinutes > other.VonZeit.TotalMinutes) ? VonZeit : other.VonZeit;
            var min2 = (BisZeit.TotalMinutes < other.BisZeit.TotalMinutes) ? BisZeit : other.BisZeit;

            return (max1.TotalMinutes < min2.TotalMinutes);

        }


        #region - - - - - - INotifyPropertyChanged implementation - - - - - -

        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
