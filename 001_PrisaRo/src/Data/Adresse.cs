/*
 * Address record stored through SqliteDB, plus display strings derived from its fields. The
 * billing address, contacts and marketing keys are loaded on first read and cached in private
 * fields. Only Favorit, FavoritToggleText, AdrRg and Contacts raise PropertyChanged; the other
 * setters don't. SaveToDb matches rows by LabelId before it chooses between insert and update.
 */
using PrisaRo.Interfaces;
using PrisaRo.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaRo.Data
{
    public class Adresse : ILabelObject, INotifyPropertyChanged
    {
        [NotMapped]
        private int _Favorit;

        [NotMapped]
        private string _FavoritToggleText;

        [NotMapped]
        private Adresse _AdrRg;

        [NotMapped]
        private List<Adtel> _Contacts;

        [NotMapped]
        private MarketingSchluesselCollection _MarketingSchluesselCollection;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Suchwort { get; set; }
        public string Anrede { get; set; }
        public string Name { get; set; }
        public string Name2 { get; set; }
        public string Strasse { get; set; }
        public string PLZ { get; set; }
        public string Ort { get; set; }
        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string Tel3 { get; set; }
        public string Email { get; set; }
        public string DebitorenNummer { get; set; }
        public string EigeneKundennummer { get; set; }
        public string Info { get; set; }
        public string Anmerkung { get; set; }
        public string KdAnmerkung { get; set; }
        public string Sondervereinbarung { get; set; }
        public int AnzFotos { get; set; }
        public int AnzAnlagen { get; set; }
        public int AnzAnlagenRG { get; set; }
        public int AnzKdLog { get; set; }
        public int AnzKdLogOffen { get; set; }
        public int RgAdrId { get; set; }
        public double OverduePaymentAmount { get; set; }
        public string SmileyBase64 { get; set; }
        public string SmileyText { get; set; }

        /// <summary>
        /// Stored in the database, unlike the toggle text below, and raises PropertyChanged on
        /// every set, even to the same value.
        /// </summary>
        public int Favorit
        {
            get => _Favorit;
            set
            {
                _Favorit = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        public string FavoritToggleText
        {
            get => _FavoritToggleText;
            set
            {
                _FavoritToggleText = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        public string PlzOrt => ((PLZ ?? "") + " " + (Ort ?? "")).Trim();

        [NotMapped]
        public string AnredeName => ((Anrede ?? "") + " " + (Name ?? "")).Trim();

        /// <summary>
        /// Straße, PLZ Ort
        /// </summary>
        [NotMapped]
        public string DetailanzeigeString => string.Join(", ", new[] { Strasse?.Trim(), PlzOrt }.Where(t => !string.IsNullOrEmpty(t)));

        [NotMapped]
        public string StrPlzOrt => DetailanzeigeString;

        [NotMapped]
        public bool HasTels => !string.IsNullOrEmpty(Tel1) || !string.IsNullOrEmpty(Tel2) || !string.IsNullOrEmpty(Tel3);

        /// <summary>
        /// Rechnungsadresse; ohne eigene Rechnungsadresse eine leere Adresse (LabelId 0)
        /// </summary>
        [NotMapped]
        [System.Text.Json.Serialization.JsonIgnore] // each empty billing address makes another: no end to serialize (the new address of KDEdit)
        public Adresse AdrRg
        {
            get
            {
                if (_AdrRg == null)
                {
                    // RgAdrId of 0 or less, or an id with no stored row, yields a new empty
                    // Adresse carrying that id as LabelId. The result is cached, so a later change
                    // of RgAdrId alone does not reload it.
                    _AdrRg = (RgAdrId > 0 ? GetFromDb(RgAdrId) : null) ?? new Adresse { LabelId = RgAdrId };
                }
                return _AdrRg;
            }
            set
            {
                _AdrRg = value;
                // Keeps the id in step with the assigned address; null sets 0 and clears the
                // cache, so the next read builds a fresh empty address.
                RgAdrId = value?.LabelId ?? 0;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        public List<Adtel> Contacts
        {
            get
            {
                // Loaded only when LabelId is above 0, ordered by name; otherwise the getter
                // returns null and tries again on the next read, while an empty result is cached
                // as an empty list.
                if (_Contacts == null && LabelId > 0)
                {
                    using (var db = new SqliteDB())
                    {
                        _Contacts = db.AdTel.Where(a => a.AddressLabelId == LabelId).OrderBy(a => a.Name).ToList();
                    }
                }
                return _Contacts;
            }
            set
            {
                _Contacts = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        public MarketingSchluesselCollection MarketingSchluesselCollection
        {
            get
            {
                if (_MarketingSchluesselCollection == null)
                {
                    // Loaded once per instance and never reset; there is no setter and no change
                    // notification.
                    _MarketingSchluesselCollection = MarketingSchluesselCollection.GetFromDbByAdresseLabelId(LabelId);
                }
                return _MarketingSchluesselCollection;
            }
        }

        public static Adresse GetFromDb(int labelId)
        {
            using (var db = new SqliteDB())
            {
                // First row with that LabelId, or null when none exists; each call opens and
                // disposes its own context.
                return db.Adressen.FirstOrDefault(a => a.LabelId == labelId);
            }
        }

        /// <summary>
        /// Speichert die Adresse; eine vorhandene Adresse mit derselben LabelId wird überschrieben
        /// </summary>
        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // Without a known Id, the existing row's Id is looked up by LabelId, so saving a
                // re-fetched or newly built address with a known LabelId updates that row instead
                // of adding a second one. Example: LabelId 7 stored under Id 3 sets Id to 3; no
                // match leaves 0.
                if (Id == 0 && LabelId > 0)
                {
                    Id = db.Adressen.Where(a => a.LabelId == LabelId).Select(a => a.Id).FirstOrDefault();
                }

                if (Id == 0)
                {
                    // Id 0 here means a new row, which includes every address with LabelId 0 or
                    // less.
                    db.Adressen.Add(this);
                }
                else
                {
                    db.Adressen.Update(this);
                }
                db.SaveChanges();
            }
        }
    }
}
