/*
 * Chooses the header template for each group in the document list. A DokumenteListe whose
 * Gruppenname contains "lokal" in any letter case gets LokalGroupTemplate, and every other item
 * gets LabelGroupTemplate.
 */
using Xamarin.Forms;

namespace PrisaRo.Modules.Dokumente
{
    public class DokumenteGroupTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LokalGroupTemplate { get; set; }
        public DataTemplate LabelGroupTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var dokumenteListe = item as DokumenteListe;
            return dokumenteListe != null && dokumenteListe.Gruppenname.ToLower().Contains("lokal")
                ? LokalGroupTemplate
                : LabelGroupTemplate;
        }
    }
}
