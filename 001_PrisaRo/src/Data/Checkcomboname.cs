/*
 * Name of a selection list, which Karteieintrag finds by matching LabelId against its
 * ComboLabelId.
 */
using System.ComponentModel.DataAnnotations;

namespace PrisaRo.Data
{
    public class Checkcomboname
    {
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public string Comboname { get; set; }
        public int Verwendung { get; set; }
    }
}
