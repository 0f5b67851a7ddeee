/*
 * Converts the app-side Models.Karteikarte into this storable form. It copies the card's
 * AnlageLabelId and creates one new Karteieintrag per model entry, including its OldWert.
 */
using System.Collections.Generic;

namespace PrisaRo.Data
{
    /// <summary>
    /// Gespeicherter Stand der Karteikarte einer Anlage (Gegenstück zu Models.Karteikarte), wird so hochgeladen
    /// </summary>
    public class Karteikarte
    {
        public int AnlageLabelId { get; set; }
        public List<Karteieintrag> Eintraege { get; set; } = new List<Karteieintrag>();

        public static Karteikarte FromModel(Models.Karteikarte model)
        {
            var karteikarte = new Karteikarte { AnlageLabelId = model.AnlageLabelId };
            foreach (Karteieintrag eintrag in model.Eintraege)
            {
                // Each entry gets model.AnlageLabelId rather than its own value, so every stored
                // entry belongs to the card's Anlage. OldWert is set in the initializer because
                // the constructor does not take it.
                karteikarte.Eintraege.Add(new Karteieintrag(eintrag.LabelId, model.AnlageLabelId, eintrag.Position,
                    eintrag.Eintrag, eintrag.Kennzeichen, eintrag.Wert, eintrag.ComboLabelId, eintrag.ModifiedInApp)
                {
                    OldWert = eintrag.OldWert
                });
            }
            return karteikarte;
        }
    }
}
