/*
 * A bindable list row that holds an article, catalog text, formula, quantity and two display
 * flags. Each setter stores its value and raises PropertyChanged under its own name, so bound
 * views refresh. Two values are computed rather than stored. Background comes from Aufgeklappt and
 * is announced again whenever that flag is set. FontAttr comes from Menge and is announced again
 * whenever InAuswahl is set.
 */
using PrisaRo.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class DalveliaLvItem : INotifyPropertyChanged
    {
        private DalveliaArt _Artikel;
        private string _Katalog;
        private string _Formel;
        private double _Menge;
        private bool _Aufgeklappt;
        private bool _InAuswahl;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument. The computed properties are announced by passing their names explicitly.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DalveliaArt Artikel
        {
            get => _Artikel;
            set
            {
                _Artikel = value;
                NotifyPropertyChanged();
            }
        }

        public string Katalog
        {
            get => _Katalog;
            set
            {
                _Katalog = value;
                NotifyPropertyChanged();
            }
        }

        public string Formel
        {
            get => _Formel;
            set
            {
                _Formel = value;
                NotifyPropertyChanged();
            }
        }

        public double Menge
        {
            get => _Menge;
            set
            {
                _Menge = value;
                NotifyPropertyChanged();
            }
        }

        public bool Aufgeklappt
        {
            get => _Aufgeklappt;
            set
            {
                _Aufgeklappt = value;
                NotifyPropertyChanged();
                // Background has no setter and no backing field, so bound views only re-read it
                // through this extra notification.
                NotifyPropertyChanged(nameof(Background));
            }
        }

        /// <summary>
        /// Both resource keys must exist in the application resources and hold Color values,
        /// because the result is cast directly to Color.
        /// </summary>
        public Color Background => Aufgeklappt ? (Color)Application.Current.Resources["SelectedBackgroundGreyFont"] : (Color)Application.Current.Resources["BackgroundColorFrame"];

        public bool InAuswahl
        {
            get => _InAuswahl;
            set
            {
                _InAuswahl = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(FontAttr));
            }
        }

        /// <summary>
        /// Any positive quantity makes the text bold. For example, Menge 0.5 gives Bold, while 0 or
        /// a negative value gives None.
        /// </summary>
        public FontAttributes FontAttr => Menge > 0 ? FontAttributes.Bold : FontAttributes.None;
    }
}
