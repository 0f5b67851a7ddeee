/*
 * Chooses the template for one document row. A Dokument gets LabelTemplate; every other item is
 * cast to MatDokument, so it must be one, and it gets LokalTemplateDatei for AnderesDokument or
 * LokalTemplate otherwise.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using Xamarin.Forms;

namespace PrisaRo.Modules.Dokumente
{
    public class DokumenteItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LokalTemplate { get; set; }
        public DataTemplate LokalTemplateDatei { get; set; }
        public DataTemplate LabelTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is Dokument)
            {
                return LabelTemplate;
            }

            return ((MatDokument)item).DokTyp == DokumentTyp.AnderesDokument ? LokalTemplateDatei : LokalTemplate;
        }
    }
}
