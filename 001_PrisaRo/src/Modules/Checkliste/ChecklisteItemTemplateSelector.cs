/*
 * Picks the row template for a checklist entry from the entry's fields. Only KDCheck items get a
 * specific template, and anything else gets NormalTemplate. The checks run in a fixed order, so
 * the first match wins.
 */
using System;
using PrisaRo.Data;
using Xamarin.Forms;

namespace PrisaRo.Modules.Checkliste
{
    public class ChecklisteItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate { set; get; }
        public DataTemplate AnkreuzTemplate { set; get; }
        public DataTemplate NormalTemplate { set; get; }
        public DataTemplate InaktivTemplate { set; get; }
        public DataTemplate ArtikelTemplate { set; get; }
        public DataTemplate KarteieintragTemplate { set; get; }
        public DataTemplate UeberschriftTemplate { set; get; }
        public DataTemplate AnmerkungTemplate { set; get; }
        public DataTemplate EmptyTemplate { set; get; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var chItem = item as KDCheck;
            if (chItem != null)
            {
                // For KDABSCHLUSS items, Zeilenart 1 or 3 decides the template before any other
                // check, and other values fall through.
                if (chItem.Art == KDCheck.ChecklisteArt.KDABSCHLUSS)
                {
                    if (chItem.Zeilenart == 1)
                        return AnkreuzTemplate;
                    if (chItem.Zeilenart == 3)
                        return TextTemplate;
                }
                // Hiding depends on the static ChecklisteViewModel flag and never applies to
                // KDABSCHLUSS items; otherwise inactive items reach InaktivTemplate, unless
                // Anmerkung or Ueberschrift matches first.
                if (chItem.Art != KDCheck.ChecklisteArt.KDABSCHLUSS && !chItem.Aktiv && ChecklisteViewModel.InactiveItemsAusblenden)
                    return EmptyTemplate;
                if (chItem.Anmerkung)
                    return AnmerkungTemplate;
                else if (chItem.Ueberschrift)
                    return UeberschriftTemplate;
                else if (!chItem.Aktiv)
                    return InaktivTemplate;
                else if (chItem.KarteiLabelId != 0 && chItem.Karteieintrag != null)
                    return KarteieintragTemplate;
                else if (!String.IsNullOrEmpty(chItem.Artikelnr) || chItem.Zeilenart==2)
                    return ArtikelTemplate;
            }
            // Reached by non-KDCheck items and by active items that match no rule above.
            return NormalTemplate;
        }
    }
}
