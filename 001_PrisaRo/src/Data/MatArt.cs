using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaRo.Data
{
    /// <summary>
    /// Position (Artikel) eines Materialdokuments
    /// </summary>
    public class MatArt : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field; the public Menge property carries the column.
        /// </summary>
        [NotMapped]
        private double _Menge;

        [NotMapped]
        private double _Sollmenge;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [Key]
        public int Id { get; set; }
        public int DokId { get; set; }
        public int Artikel1LabelId { get; set; }
        public int VorlageLabelId { get; set; }
        public Artikelart Artikelart { get; set; }
        public string Posnr { get; set; }
        public int Reihenfolge { get; set; }
        public int Alternativ { get; set; }
        public string Artnr { get; set; }
        public int Katnr { get; set; }
        public string Ean { get; set; }
        public string Kurztext { get; set; }
        public string Setkopftext { get; set; }
        public string Formel { get; set; }
        public string Lme { get; set; }
        public double Einzelpreis { get; set; }
        /// <summary>
        /// New positions start with a price unit of 1.
        /// </summary>
        public double Preiseinheit { get; set; } = 1;
        public double Gesamtpreis { get; set; }
        public double? EK { get; set; }
        public int Lagerkennzeichen { get; set; }

        /// <summary>
        /// Notifies Menge and MengeFormatiert on every set, even when the value does not change.
        /// </summary>
        public double Menge
        {
            get => _Menge;
            set
            {
                _Menge = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(MengeFormatiert));
            }
        }

        public double Sollmenge
        {
            get => _Sollmenge;
            set
            {
                _Sollmenge = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(SollmengeFormatiert));
            }
        }

        [NotMapped]
        public string MengeFormatiert => Menge.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));

        [NotMapped]
        public string SollmengeFormatiert => Sollmenge.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));

        [NotMapped]
        public string Text => Kurztext;

        [NotMapped]
        public string Artikelnummer => Artnr;

        /// <summary>
        /// Kopie ohne Datenbank-Id
        /// </summary>
        public MatArt Clone()
        {
            // MemberwiseClone copies every value. Id 0 makes SaveToDb insert the copy as a new
            // row, and clearing PropertyChanged keeps the original's subscribers away from the
            // copy.
            var kopie = (MatArt)MemberwiseClone();
            kopie.Id = 0;
            kopie.PropertyChanged = null;
            return kopie;
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // Id 0 adds a new row; any other Id updates the existing row with all mapped
                // columns.
                if (Id == 0)
                    db.MatArtikel.Add(this);
                else
                    db.MatArtikel.Update(this);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Löscht die Position und ihre Fotos
        /// </summary>
        public void Delete()
        {
            using (var db = new SqliteDB())
            {
                // The Id > 0 condition keeps an unsaved position from matching files whose
                // ArtikelId is 0. Each photo file is deleted before its row.
                foreach (var foto in db.LocalFiles.Where(f => f.ArtikelId == Id && Id > 0).ToList())
                {
                    foto.DeleteFileFromFileSystem();
                    db.LocalFiles.Remove(foto);
                }
                // This instance itself is attached and removed; an unsaved position removes
                // nothing.
                if (Id > 0)
                    db.MatArtikel.Remove(this);
                db.SaveChanges();
            }
        }
    }
}
