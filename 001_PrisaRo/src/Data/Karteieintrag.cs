/*
 * Record-card entry of an Anlage whose value tracks in-app edits: changing Wert after it was first
 * set keeps the earliest previous value in OldWert and sets ModifiedInApp to 1. Choice-list items,
 * the list name and earlier measured values are read from the database on every property access,
 * each read opening its own SqliteDB context. Loading and saving follow the same pattern as the
 * other entities, where Id 0 inserts.
 */
using PrisaRo.Interfaces;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaRo.Data
{
    /// <summary>
    /// Eintrag der Karteikarte einer Anlage
    /// </summary>
    public class Karteieintrag : ILabelObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Wert. Null means no value has been set yet, so the first assignment
        /// isn't counted as a change.
        /// </summary>
        [NotMapped]
        private string _Wert;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int AnlageLabelId { get; set; }
        public int Position { get; set; }
        public string Eintrag { get; set; }
        public string Kennzeichen { get; set; }
        public string OldWert { get; set; } = "";
        public int ComboLabelId { get; set; }
        public int ModifiedInApp { get; set; }

        public string Wert
        {
            get => _Wert;
            set
            {
                // in der App geändert: den Wert von Solrira merken und zum Hochladen vormerken
                if (_Wert != null && _Wert != value)
                {
                    if (string.IsNullOrEmpty(OldWert))
                        OldWert = _Wert;
                    ModifiedInApp = 1;
                }
                _Wert = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Vorschläge der Auswahlliste (Checkcombo) des Eintrags
        /// </summary>
        [NotMapped]
        public List<string> ComboItems
        {
            get
            {
                // ComboLabelId 0 means no selection list, so no query runs.
                if (ComboLabelId == 0)
                    return new List<string>();
                using (var db = new SqliteDB())
                {
                    return db.Checkcomboinhalte.Where(c => c.ComboLabelId == ComboLabelId).OrderBy(c => c.Reihenfolge).Select(c => c.Eintrag).ToList();
                }
            }
        }

        [NotMapped]
        public string ComboName
        {
            get
            {
                if (ComboLabelId == 0)
                    return "";
                using (var db = new SqliteDB())
                {
                    return db.Checkcombonamen.FirstOrDefault(c => c.LabelId == ComboLabelId)?.Comboname ?? "";
                }
            }
        }

        /// <summary>
        /// Bisherige Messwerte des Eintrags (Messwert.Erwnr = LabelId des Eintrags), neueste zuerst
        /// </summary>
        [NotMapped]
        public List<string> Messwerte
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    // Ordering by Datum runs in the database. The formatting (day.month.year, a
                    // colon, then the value) runs in memory after ToList.
                    return db.Messwerte.Where(m => m.Erwnr == LabelId).OrderByDescending(m => m.Datum).ToList()
                        .Select(m => m.Datum.ToString("dd.MM.yyyy") + ": " + m.Wert).ToList();
                }
            }
        }

        public Karteieintrag() { }

        public Karteieintrag(int labelId, int anlageLabelId, int position, string eintrag, string kennzeichen, string wert, int comboLabelId, int modifiedInApp)
        {
            LabelId = labelId;
            AnlageLabelId = anlageLabelId;
            Position = position;
            Eintrag = eintrag;
            Kennzeichen = kennzeichen;
            // Wert goes through its setter while _Wert is still null, so the constructor never
            // marks the entry as modified by itself; the flag comes only from modifiedInApp.
            Wert = wert;
            ComboLabelId = comboLabelId;
            ModifiedInApp = modifiedInApp;
        }

        public static Karteieintrag GetFromDb(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.Karteieintraege.FirstOrDefault(k => k.LabelId == labelId);
            }
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                if (Id == 0)
                    db.Karteieintraege.Add(this);
                else
                    db.Karteieintraege.Update(this);
                db.SaveChanges();
            }
        }
    }
}
