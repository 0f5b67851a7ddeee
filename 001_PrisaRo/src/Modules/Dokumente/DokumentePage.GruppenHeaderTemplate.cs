/*
 * Builds the header row for each group in the documents list: one horizontal line with the bold
 * group name on the left and the group's document count in parentheses on the right, both bound to
 * a DokumenteListe item.
 */
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Dokumente
{
    public partial class DokumentePage : ModulePage
    {
        /// <summary>
        /// Vorlage für die Gruppenzeile mit Gruppenname und Anzahl der Dokumente.
        /// </summary>
        private static DataTemplate CreateGruppenHeaderTemplate()
        {
            // The factory lambda runs once for each header cell, so every group gets its own
            // labels and bindings instead of sharing view instances.
            return new DataTemplate(() =>
            {
                var gruppennameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Start
                };
                gruppennameLabel.SetBinding(Label.TextProperty, nameof(DokumenteListe.Gruppenname));

                var anzahlSpan = new Span();
                anzahlSpan.SetBinding(Span.TextProperty, nameof(DokumenteListe.Anzahl));
                // The count reads "(n)". For example, Anzahl 4 gives "(4)". Only the middle span
                // is bound; the parentheses are fixed text.
                var anzahlText = new FormattedString();
                anzahlText.Spans.Add(new Span { Text = "(" });
                anzahlText.Spans.Add(anzahlSpan);
                anzahlText.Spans.Add(new Span { Text = ")" });

                var anzahlLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    FormattedText = anzahlText
                };

                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Margin = new Thickness(0, 5, 0, 0),
                        Children = { gruppennameLabel, anzahlLabel }
                    }
                };
            });
        }
    }
}
