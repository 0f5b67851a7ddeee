/*
 * Holds one allowance record with change notification and reads it from the SQLite database by
 * label id. Every setter stores the new value and raises PropertyChanged with the property's name,
 * even when the value has not changed. AnzeigeText chooses the text to display, and ToString
 * returns it.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaRo.Data
{
    public class Zulage : Interfaces.ILabelObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the notifying properties below. The attribute keeps the fields
        /// themselves out of the database mapping.
        /// </summary>
        [NotMapped]
        private int _Aktiv;
        [NotMapped]
        private int _Reihenfolge;
        [NotMapped]
        private string _Name;
        [NotMapped]
        private string _LME;
        [NotMapped]
        private string _Artikeltext;
        [NotMapped]
        private double _Preis;
        [NotMapped]
        private double _PreisVk;
        [NotMapped]
        private double _AwSk;
        [NotMapped]
        private double _AwVk;
        [NotMapped]
        private int _Art;
        [NotMapped]
        private int _InRechnung;
        [NotMapped]
        private bool _MobilVerfuegbar;

        //Implementing NotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        //Implementing NotifyPropertyChanged
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // When nothing has subscribed, the null-conditional call raises nothing and does not
            // throw.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Id is the local primary key. LabelId is a separate value, and it is the one GetFromDb
        /// searches by.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Mandant { get; set; }

        public int Aktiv
        {
            get { return _Aktiv; }
            set
            {
                _Aktiv = value;
                // The setters pass literal names instead of relying on CallerMemberName. If a
                // property is renamed, its string has to be changed as well, or listeners receive
                // the old name.
                NotifyPropertyChanged("Aktiv");
            }
        }

        public int Reihenfolge
        {
            get { return _Reihenfolge; }
            set
            {
                _Reihenfolge = value;
                NotifyPropertyChanged("Reihenfolge");
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string LME
        {
            get { return _LME; }
            set
            {
                _LME = value;
                NotifyPropertyChanged("LME");
            }
        }

        public string Artikeltext
        {
            get { return _Artikeltext; }
            set
            {
                _Artikeltext = value;
                NotifyPropertyChanged("Artikeltext");
            }
        }

        public double Preis
        {
            get { return _Preis; }
            set
            {
                _Preis = value;
                NotifyPropertyChanged("Preis");
            }
        }

        public double PreisVk
        {
            get { return _PreisVk; }
            set
            {
                _PreisVk = value;
                NotifyPropertyChanged("PreisVk");
            }
        }

        public double AwSk
        {
            get { return _AwSk; }
            set
            {
                _AwSk = value;
                NotifyPropertyChanged("AwSk");
            }
        }

        public double AwVk
        {
            get { return _AwVk; }
            set
            {
                _AwVk = value;
                NotifyPropertyChanged("AwVk");
            }
        }

        public int Art
        {
            get { return _Art; }
            set
            {
                _Art = value;
                NotifyPropertyChanged("Art");
            }
        }

        public int InRechnung
        {
            get { return _InRechnung; }
            set
            {
                _InRechnung = value;
                NotifyPropertyChanged("InRechnung");
            }
        }

        public bool MobilVerfuegbar
        {
            get { return _MobilVerfuegbar; }
            set
            {
                _MobilVerfuegbar = value;
                NotifyPropertyChanged("MobilVerfuegbar");
            }
        }

        [NotMapped]
        public bool IsStundenzulage
        {
            // True only when Art equals 1. Any other value gives false, including 0 on a freshly
            // created instance.
            get { return Art == 1; }
        }

        [NotMapped]
        public string AnzeigeText
        {
            get
            {
                // Artikeltext wins when it has text. A null or empty value falls back to Name,
                // which may itself be null.
                if (string.IsNullOrEmpty(Artikeltext))
                {
                    return Name;
                }
                else
                {
                    return Artikeltext;
                }
            }
        }

        public static Zulage GetFromDb(int labelId)
        {
            using (var db = new SqliteDB())
            {
                // Returns the first row with this LabelId, or null when there is none. No ordering
                // is applied, so if several rows share the LabelId, which one comes back is not
                // fixed. The context is disposed on return, so the result is no longer tracked by
                // it.
                return db.Zulagen.FirstOrDefault(l => l.LabelId == labelId);
            }
        }

        public override string ToString()
        {
            // Anything that calls ToString gets AnzeigeText, which is null when both Artikeltext
            // and Name are null.
            return AnzeigeText;
        }

    }
}
