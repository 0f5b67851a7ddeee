/*
 * Keeps one address's marketing keys in ascending number order and tracks the key whose number
 * comes from the stored setting. Add keeps the order and refreshes that tracked key, raising
 * PropertyChanged so bindings update.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrisaRo.Data;

namespace PrisaRo.Models
{
    public class MarketingSchluesselCollection : List<MarketingSchluessel>, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null when the list is built with the parameterless constructor, until Add or
        /// UpdateAndNotifyKdMarketingSchluessel sets it.
        /// </summary>
        private MarketingSchluessel _KdMarketingSchluessel;
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MarketingSchluessel KdMarketingSchluessel
        {
            get
            {
                return _KdMarketingSchluessel;
            }
        }

        public MarketingSchluesselCollection() : base() { }

        public MarketingSchluesselCollection(IEnumerable<MarketingSchluessel> marketingSchluessel) : base(marketingSchluessel)
        {
            _KdMarketingSchluessel = GetKdMarketingschluessel();
        }

        private MarketingSchluessel GetKdMarketingschluessel()
        {
            // If the setting does not parse as an integer there is no tracked key. If it parses
            // but no entry has that number, the lookup also gives null.
            if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.KdMarketingschluesselNummer), out int nummer))
            {
                return GetMarketingSchluesselByNummer(nummer);
            }

            return null;
        }

        public void UpdateAndNotifyKdMarketingSchluessel()
        {
            _KdMarketingSchluessel = GetKdMarketingschluessel();
            NotifyPropertyChanged(nameof(KdMarketingSchluessel));
        }

        public static MarketingSchluesselCollection GetFromDbByAdresseLabelId(int adresseLabelId)
        {
            // A label id of zero or less gives an empty list without querying the database.
            if (adresseLabelId <= 0)
            {
                return new MarketingSchluesselCollection();
            }

            using (var dbContext = new SqliteDB())
            {
                return new MarketingSchluesselCollection(dbContext.MarketingSchluessel.Where(
                    m => m.AdresseLabelId == adresseLabelId).OrderBy(m => m.Nummer));
            }
        }

        public MarketingSchluessel GetMarketingSchluesselByNummer(int nummer)
        {
            return this.FirstOrDefault(m => m.Nummer == nummer);
        }

        /// <summary>
        /// This method hides List.Add, so only calls made through this class's type reach it. A key
        /// with an existing number replaces that entry in place. Otherwise the new key goes after
        /// the last smaller number: with 1, 3, 5, adding 4 gives index 1 and inserts at 2, and when
        /// no number is smaller, -1 + 1 inserts at the front.
        /// </summary>
        public void Add(MarketingSchluessel marketingschluessel)
        {
            var index = FindIndex(m => m.Nummer == marketingschluessel.Nummer);
            if (index >= 0)
            {
                RemoveAt(index);
                Insert(index, marketingschluessel);
            }
            else
            {
                index = FindLastIndex(m => m.Nummer < marketingschluessel.Nummer);
                Insert(index + 1, marketingschluessel);
            }

            // Refreshes the tracked key when none was set yet, or when the entry just replaced is
            // the tracked one.
            if (_KdMarketingSchluessel == null || _KdMarketingSchluessel.Nummer == marketingschluessel.Nummer)
            {
                UpdateAndNotifyKdMarketingSchluessel();
            }
        }

        public void SaveToDb()
        {
            foreach (var marketingSchluessel in this)
            {
                marketingSchluessel.SaveToDb();
            }
        }
    }
}
