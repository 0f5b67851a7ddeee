/*
 * Holds an additional address row as a plain entity stored through SqliteDB.WeitereAdressen, with
 * no behaviour of its own.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace PrisaRo.Data
{
    public class WeitereAdr
    {
        #region Properties

        [Key]
        public int Id { get; set; }

        public int LabelId { get; set; }

        public string Verweisprojekt { get; set; }

        public string Bezeichnung { get; set; }

        public string SW { get; set; }

        public string Adtel { get; set; }

        public int Adressnr { get; set; }

        #endregion
    }
}
