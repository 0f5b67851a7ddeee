/*
 * Entity for a contact person (Adtel) stored in the AdTel table, with static lookups by Id or
 * LabelId and an instance save. Each data method opens and disposes its own SqliteDB context, so
 * the objects it returns are detached. SaveToDb then chooses between insert and update only by
 * whether Id is still 0. Selection criteria are loaded lazily by LabelId and cached on the
 * instance.
 */
using PrisaRo.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace PrisaRo.Data
{
    /// <summary>
    /// Ansprechpartner einer Adresse
    /// </summary>
    public class Adtel : ILabelObject
    {
        /// <summary>
        /// Cache for Selektionskriterien. Null means not yet loaded, so a list set explicitly, even
        /// an empty one, prevents the database query.
        /// </summary>
        [NotMapped]
        private List<SelectionCriterion> _Selektionskriterien;

        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int AddressLabelId { get; set; }
        public string Name { get; set; }
        public string Name2 { get; set; }
        public string Suchwort { get; set; }
        public string Funktion { get; set; }
        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string Tel3 { get; set; }
        public string EMail { get; set; }

        [NotMapped]
        public bool HasTels => !string.IsNullOrEmpty(Tel1) || !string.IsNullOrEmpty(Tel2) || !string.IsNullOrEmpty(Tel3);

        [NotMapped]
        public List<SelectionCriterion> Selektionskriterien
        {
            get
            {
                if (_Selektionskriterien == null)
                {
                    _Selektionskriterien = SelectionCriterion.GetSelectionCriteriaFromDb(LabelId);
                }
                return _Selektionskriterien;
            }
            set { _Selektionskriterien = value; }
        }

        public static Adtel GetFromDb(int id)
        {
            using (var db = new SqliteDB())
            {
                return db.AdTel.FirstOrDefault(a => a.Id == id);
            }
        }

        public static Adtel GetFromDbByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.AdTel.FirstOrDefault(a => a.LabelId == labelId);
            }
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // Id 0 marks an object that was never stored, so it is inserted. Otherwise Update
                // writes all its properties over the row with that Id.
                if (Id == 0)
                {
                    db.AdTel.Add(this);
                }
                else
                {
                    db.AdTel.Update(this);
                }
                db.SaveChanges();
            }
        }
    }
}
