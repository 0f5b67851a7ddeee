/*
 * Plain ILabelObject data record whose fields are set by callers; ToString returns Name for
 * display.
 */
using PrisaRo.Interfaces;

namespace PrisaRo.Models
{
    public class Taetigkeit : ILabelObject
    {
        public int LabelId { get; set; }



        public string Name { get; set; }
        public string Thema { get; set; }
        public string Text { get; set; }
        public Farbe Farbe { get; set; }


        public override string ToString() => Name;
    }
}
