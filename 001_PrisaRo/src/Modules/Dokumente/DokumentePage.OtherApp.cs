/*
 * Builds the row layout for the page's list: each row shows a bold group name on the left and a
 * count in the form "(Anzahl / Gesamt)" on the right. Every value comes from bindings on the row's
 * item, which must expose Gruppenname, Anzahl and Gesamt.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Dokumente
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DokumentePage : ModulePage
    {
        public DokumentePage()
        {
            InitializeComponent();
            // The factory runs for each cell the list creates, so every row gets its own views and
            // bindings.
            ListTemplate.DataTemplate = new DataTemplate(() =>
            {
                StackLayout stack = new StackLayout() { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
                Label label1 = new Label();
                label1.SetBinding(Label.TextProperty, new Binding("Gruppenname"));
                label1.FontAttributes = FontAttributes.Bold;
                label1.HorizontalOptions = LayoutOptions.Start;
                stack.Children.Add(label1);

                Label label2 = new Label();
                // EndAndExpand makes this label take the remaining width and pushes its text to
                // the right edge.
                label2.HorizontalOptions = LayoutOptions.EndAndExpand;
                // Fixed spans wrap the two bound numbers, so Anzahl 3 and Gesamt 10 display as "(3
                // / 10)".
                FormattedString formattedLeistungPositionen = new FormattedString();
                formattedLeistungPositionen.Spans.Add(new Span() { Text = "(" });
                Span anzahlSpan = new Span();
                anzahlSpan.SetBinding(Span.TextProperty, new Binding("Anzahl"));
                formattedLeistungPositionen.Spans.Add(anzahlSpan);
                formattedLeistungPositionen.Spans.Add(new Span() { Text = " / " });
                Span gesamtSpan = new Span();
                gesamtSpan.SetBinding(Span.TextProperty, new Binding("Gesamt"));
                formattedLeistungPositionen.Spans.Add(gesamtSpan);
                formattedLeistungPositionen.Spans.Add(new Span() { Text = ")" });
                label2.FormattedText = formattedLeistungPositionen;
                stack.Children.Add(label2);

                return new ViewCell() { View = stack };
            });
        }
    }
}
