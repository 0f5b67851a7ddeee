/*
 * Builds in code the list-cell template for a booked Leistung: a tile stacking header, project,
 * location, work text, note, time and Zulagen rows. Each row is bound to the cell's item and shown
 * or hidden through converters. Converters are looked up by key through FindResource, first in the
 * page's resources and then in the application's. CaptionSpan and BoundSpan build the bold caption
 * and the bound value part of each FormattedString.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Buchungen
{
	public partial class BuchungenPage : ModulePage
	{
        private DataTemplate CreateLeistungTemplate()
        {
            // The factory lambda runs for each cell the list creates, so every cell gets its own
            // controls and bindings.
            return new DataTemplate(() =>
            {
                var kopfZeile = new StackLayout { Orientation = StackOrientation.Horizontal };

                // This label shares its 120-unit slot with projektnrLabel. Both visibilities are
                // driven by the same Auftrnr value, through differently named converters.
                var auftrnrLabel = new Label { FontAttributes = FontAttributes.Bold, WidthRequest = 120 };
                auftrnrLabel.SetBinding(Label.TextProperty, new Binding("Auftrnr"));
                auftrnrLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrnr", converter: Converter("StringNotNullOrEmptyBoolConverter")));
                kopfZeile.Children.Add(auftrnrLabel);

                var projektnrLabel = new Label { FontAttributes = FontAttributes.Bold, WidthRequest = 120 };
                projektnrLabel.SetBinding(Label.TextProperty, new Binding("Projekt.Projektnr"));
                projektnrLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrnr", converter: Converter("StringIsEmptyBoolConverter")));
                kopfZeile.Children.Add(projektnrLabel);

                var datumLabel = new Label();
                datumLabel.SetBinding(Label.TextProperty, new Binding("Datum", converter: Converter("DateTimeToDateStringConverter")));
                kopfZeile.Children.Add(datumLabel);

                var projektZeile = new StackLayout { Orientation = StackOrientation.Horizontal };

                var projektNameLabel = new Label();
                projektNameLabel.SetBinding(Label.TextProperty, new Binding("Projekt.Name"));
                projektZeile.Children.Add(projektNameLabel);

                // Uses the same visibility binding as auftrnrLabel, so the bracketed project
                // number appears exactly when the order number label does.
                var projektnrKlammerLabel = new Label();
                projektnrKlammerLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrnr", converter: Converter("StringNotNullOrEmptyBoolConverter")));
                var projektnrText = new FormattedString();
                projektnrText.Spans.Add(new Span { Text = " (" });
                projektnrText.Spans.Add(BoundSpan(new Binding("Projekt.Projektnr")));
                projektnrText.Spans.Add(new Span { Text = ")" });
                projektnrKlammerLabel.FormattedText = projektnrText;
                projektZeile.Children.Add(projektnrKlammerLabel);

                var projektOrtLabel = new Label();
                var projektOrtText = new FormattedString();
                projektOrtText.Spans.Add(CaptionSpan("Ort: ", 15));
                projektOrtText.Spans.Add(BoundSpan(new Binding("Projekt.ObjektAdresse.DetailanzeigeString")));
                projektOrtLabel.FormattedText = projektOrtText;
                // All three conditions must hold for AllTrueMultiConverter. ObjektAdresse is
                // tested separately from its DetailanzeigeString, so a null address and an empty
                // text are each caught on their own.
                projektOrtLabel.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
                {
                    Converter = (IMultiValueConverter)FindResource("AllTrueMultiConverter"),
                    Bindings =
                    {
                        new Binding("KdLfdnr", converter: Converter("IntIsZeroConverter")),
                        new Binding("Projekt.ObjektAdresse", converter: Converter("ObjectNotNullBoolConverter")),
                        new Binding("Projekt.ObjektAdresse.DetailanzeigeString", converter: Converter("StringNotNullOrEmptyBoolConverter"))
                    }
                });

                var auftragOrtLabel = new Label();
                var auftragOrtText = new FormattedString();
                auftragOrtText.Spans.Add(CaptionSpan("Ort: ", 15));
                auftragOrtText.Spans.Add(BoundSpan(new Binding("Auftrag.AdrBau.DetailanzeigeString")));
                auftragOrtLabel.FormattedText = auftragOrtText;
                // Mirrors projektOrtLabel but tests KdLfdnr with IntGreaterZeroBoolConverter
                // instead of IntIsZeroConverter. The two location rows therefore depend on KdLfdnr
                // in opposite ways.
                auftragOrtLabel.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
                {
                    Converter = (IMultiValueConverter)FindResource("AllTrueMultiConverter"),
                    Bindings =
                    {
                        new Binding("KdLfdnr", converter: Converter("IntGreaterZeroBoolConverter")),
                        new Binding("Auftrag.AdrBau", converter: Converter("ObjectNotNullBoolConverter")),
                        new Binding("Auftrag.AdrBau.DetailanzeigeString", converter: Converter("StringNotNullOrEmptyBoolConverter"))
                    }
                });

                // StringWithoutNewLiner is applied to the bound text, and the label is capped at
                // two lines with tail truncation, so long work texts stay compact.
                var arbeitLabel = new Label { MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation };
                arbeitLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Arbeitstext", converter: Converter("StringNotNullOrEmptyBoolConverter")));
                var arbeitText = new FormattedString();
                arbeitText.Spans.Add(CaptionSpan("Arbeit: ", 15));
                arbeitText.Spans.Add(BoundSpan(new Binding("Arbeitstext", converter: Converter("StringWithoutNewLiner"))));
                arbeitLabel.FormattedText = arbeitText;

                var hinweisLabel = new Label();
                hinweisLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Buchungshinweis", converter: Converter("StringNotNullOrEmptyBoolConverter")));
                var hinweisText = new FormattedString();
                hinweisText.Spans.Add(new Span { Text = "Hinweis zur Buchung: ", FontAttributes = FontAttributes.Bold });
                hinweisText.Spans.Add(BoundSpan(new Binding("Buchungshinweis")));
                hinweisLabel.FormattedText = hinweisText;

                var zeitZeile = new StackLayout { Orientation = StackOrientation.Horizontal };

                var erfasstLabel = new Label { HorizontalOptions = LayoutOptions.Start };
                // Visibility uses ObjectNullBoolConverter on Dauer, while the text shows
                // ZeiterfassungText rather than Dauer itself.
                erfasstLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Dauer", converter: Converter("ObjectNullBoolConverter")));
                var erfasstText = new FormattedString();
                erfasstText.Spans.Add(CaptionSpan("Erfasst: ", 15));
                erfasstText.Spans.Add(BoundSpan(new Binding("ZeiterfassungText")));
                erfasstLabel.FormattedText = erfasstText;
                zeitZeile.Children.Add(erfasstLabel);

                // EndAndExpand pushes this label to the right end of the row, opposite the erfasst
                // label.
                var gebuchtLabel = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
                gebuchtLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("GebuchteZeit", converter: Converter("ObjectNotNullBoolConverter")));
                var gebuchtText = new FormattedString();
                gebuchtText.Spans.Add(CaptionSpan("Gebucht: ", 15));
                gebuchtText.Spans.Add(BoundSpan(new Binding("GebuchteZeit", converter: Converter("TimeSpanToHoursStringConverter"))));
                gebuchtText.Spans.Add(new Span { Text = " Std." });
                gebuchtLabel.FormattedText = gebuchtText;
                zeitZeile.Children.Add(gebuchtLabel);

                var zulagenZeile = new StackLayout();
                // The row is hidden through CollectionHasEntrysConverter. The collection is shown
                // as one string through IEnumerableToCommaSeparatedStringConverter, which uses
                // each entry's text.
                zulagenZeile.SetBinding(VisualElement.IsVisibleProperty, new Binding("ZulagenCollection", converter: Converter("CollectionHasEntrysConverter")));
                var zulagenLabel = new Label();
                var zulagenText = new FormattedString();
                zulagenText.Spans.Add(CaptionSpan("Zulagen: ", 15));
                zulagenText.Spans.Add(BoundSpan(new Binding("ZulagenCollection", converter: Converter("IEnumerableToCommaSeparatedStringConverter"))));
                zulagenLabel.FormattedText = zulagenText;
                zulagenZeile.Children.Add(zulagenLabel);

                // The order in which children are added fixes the order of the rows from top to
                // bottom in the tile.
                var inhalt = new StackLayout { Spacing = 5 };
                inhalt.Children.Add(kopfZeile);
                inhalt.Children.Add(projektZeile);
                inhalt.Children.Add(projektOrtLabel);
                inhalt.Children.Add(auftragOrtLabel);
                inhalt.Children.Add(arbeitLabel);
                inhalt.Children.Add(hinweisLabel);
                inhalt.Children.Add(zeitZeile);
                inhalt.Children.Add(zulagenZeile);

                var tile = new Tile { Content = inhalt };
                return new ViewCell { View = tile };
            });
        }

        /// <summary>
        /// Bold fixed caption text. Every caller in the template passes font size 15.
        /// </summary>
        private static Span CaptionSpan(string text, double fontSize)
        {
            return new Span { Text = text, FontAttributes = FontAttributes.Bold, FontSize = fontSize };
        }

        /// <summary>
        /// The span has no binding context of its own, so the binding resolves against the item of
        /// the label that holds it, like the label's own bindings.
        /// </summary>
        private static Span BoundSpan(BindingBase binding)
        {
            var span = new Span();
            span.SetBinding(Span.TextProperty, binding);
            return span;
        }

        /// <summary>
        /// The "as" cast yields null for a missing key or for a resource that is not an
        /// IValueConverter. The binding then runs without conversion, so the raw value reaches the
        /// target.
        /// </summary>
        private IValueConverter Converter(string key)
        {
            return FindResource(key) as IValueConverter;
        }

        /// <summary>
        /// The page's own Resources take precedence over application resources when both hold the
        /// same key. Returns null when neither holds the key.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // Application.Current may be null, for example outside a running application, so it is
            // checked before its Resources are accessed.
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
	}
}
