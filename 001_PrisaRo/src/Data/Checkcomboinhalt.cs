/*
 * One entry of a selection list: the text Eintrag belongs to the list with ComboLabelId and is
 * sorted by Reihenfolge.
 */
using System.ComponentModel.DataAnnotations;

namespace PrisaRo.Data
{
    public class Checkcomboinhalt
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int ComboLabelId { get; set; }
        public string Eintrag { get; set; }
        public int Reihenfolge { get; set; }
    }
}
