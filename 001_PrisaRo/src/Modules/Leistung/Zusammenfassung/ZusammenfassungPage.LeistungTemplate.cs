/*
 * Builds, in code rather than XAML, the item template for one Leistung entry on the summary page:
 * a Tile holding a vertical stack of labels bound to the item's properties. CreateLeistungTemplate
 * hands CreateLeistungTile to a DataTemplate, so each item gets its own freshly built view tree.
 * Every converter is fetched through GetPageResource, which checks the page's resources before the
 * application's. Section visibility is driven by bindings, some combining several conditions
 * through a multi-converter, and a few read the page's own BindingContext via source: this instead
 * of the item.
 */
using System;

using Xamarin.Forms;

using PrisaRo.Models;
using PrisaRo.Data;
using PrisaRo.Controls;
using Xamarin.Essentials;

#pragma warning disable XLS0412 // Cannot resolve reference 'DataTrigger', conditional compilation symbols might not match the current build
namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    public partial class ZusammenfassungPage : ModuleTemplate.ModulePage
    {
        private DataTemplate CreateLeistungTemplate()
        {
            // Passing the method group as the factory builds a new tile per item; the bindings
            // inside resolve against whichever item becomes that tile's BindingContext.
            return new DataTemplate(CreateLeistungTile);
        }

        private View CreateLeistungTile()
        {
            var content = new StackLayout { Spacing = 10d };

            var datumLabel = new Label();
            // Two bindings on the same Datum path: one converter decides visibility from whether
            // the value is null, the other formats it as the label text.
            datumLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Datum", converter: GetPageResource<IValueConverter>("ObjectNotNullBoolConverter")));
            datumLabel.SetBinding(Label.TextProperty, new Binding("Datum", converter: GetPageResource<IValueConverter>("DateTimeToDateStringConverter")));
            content.Children.Add(datumLabel);

            var arbeitStack = new StackLayout();
            // The whole "Ausgeführte Arbeit" section, caption included, is hidden through its
            // container rather than per label, so an empty work text leaves no orphan caption.
            arbeitStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("Arbeitstext", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            arbeitStack.Children.Add(new TileLabel { Text = "Ausgeführte Arbeit" });
            var arbeitLabel = new Label();
            arbeitLabel.SetBinding(Label.TextProperty, new Binding("Arbeitstext"));
            arbeitStack.Children.Add(arbeitLabel);
            content.Children.Add(arbeitStack);

            // This section has no visibility binding, so the "Mitarbeiter" caption stays visible
            // even when Monteur or its Name yields no value.
            var mitarbeiterStack = new StackLayout();
            mitarbeiterStack.Children.Add(new TileLabel { Text = "Mitarbeiter" });
            var mitarbeiterLabel = new Label();
            mitarbeiterLabel.SetBinding(Label.TextProperty, new Binding("Monteur.Name"));
            mitarbeiterStack.Children.Add(mitarbeiterLabel);
            content.Children.Add(mitarbeiterStack);

            var zeitenStack = new StackLayout { Spacing = 10d };
            // The first binding targets the page, not the item: source: this plus the
            // BindingContext prefix reads LMOption from the page view model's Auftrag, so one
            // page-wide option and the per-item OhneBerechnung value together gate every
            // time-related section below.
            zeitenStack.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
            {
                Converter = GetPageResource<IMultiValueConverter>("AllTrueMultiConverter"),
                Bindings =
                {
                    new Binding("BindingContext.Auftrag.LMOption.ShowArbeitszeiten", source: this),
                    new Binding("OhneBerechnung", converter: GetPageResource<IValueConverter>("IntIsZeroConverter"))
                }
            });

            var zeitspanneStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 30d };
            // Binding with path "." and a non-bindable source uses the source value itself, read
            // once when this Binding is constructed; because tiles are built per item, the feature
            // value is sampled at each tile's creation.
            zeitspanneStack.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
            {
                Converter = GetPageResource<IMultiValueConverter>("AllTrueMultiConverter"),
                Bindings =
                {
                    new Binding("ZeitspanneText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")),
                    new Binding(".", source: Feature.IsZeitVorOrtPauseAnzeigenSet)
                }
            });

            var zeitspanneInnerStack = new StackLayout();
            zeitspanneInnerStack.Children.Add(new TileLabel { Text = "Arbeitszeit" });
            var zeitspanneLabel = new Label();
            zeitspanneLabel.SetBinding(Label.TextProperty, new Binding("ZeitspanneText"));
            zeitspanneInnerStack.Children.Add(zeitspanneLabel);
            zeitspanneStack.Children.Add(zeitspanneInnerStack);

            // Pause sits beside the time span in the horizontal stack and has its own visibility,
            // so the span can show without a pause column.
            var pauseStack = new StackLayout();
            pauseStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("PauseText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            pauseStack.Children.Add(new TileLabel { Text = "davon Pause" });
            var pauseLabel = new Label();
            pauseLabel.SetBinding(Label.TextProperty, new Binding("PauseText"));
            pauseStack.Children.Add(pauseLabel);
            zeitspanneStack.Children.Add(pauseStack);

            zeitenStack.Children.Add(zeitspanneStack);

            // This section uses the same "Arbeitszeit" caption as the time span section; nothing
            // here makes them exclusive, so both appear when both texts are present and the span's
            // conditions hold.
            var arbeitszeitStack = new StackLayout();
            arbeitszeitStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("ArbeitszeitText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            arbeitszeitStack.Children.Add(new TileLabel { Text = "Arbeitszeit" });
            var arbeitszeitLabel = new Label();
            arbeitszeitLabel.SetBinding(Label.TextProperty, new Binding("ArbeitszeitText"));
            arbeitszeitStack.Children.Add(arbeitszeitLabel);
            zeitenStack.Children.Add(arbeitszeitStack);

            var fahrtzeitStack = new StackLayout();
            // The inverted page flag makes this standalone travel-time section and the km section
            // below the counterpart of the combined "Anfahrt" block built further down: the page
            // flag selects exactly one of the two layouts.
            fahrtzeitStack.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
            {
                Converter = GetPageResource<IMultiValueConverter>("AllTrueMultiConverter"),
                Bindings =
                {
                    new Binding("BindingContext.IsAnfahrtTextInLeistungVisible", converter: GetPageResource<IValueConverter>("InverseBoolConverter"), source: this),
                    new Binding("FahrtzeitAusweisen"),
                    new Binding("FahrtZeitText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter"))
                }
            });
            fahrtzeitStack.Children.Add(new TileLabel { Text = "Fahrt-/Rüstzeit" });
            var fahrtzeitLabel = new Label();
            fahrtzeitLabel.SetBinding(Label.TextProperty, new Binding("FahrtZeitText"));
            fahrtzeitStack.Children.Add(fahrtzeitLabel);
            zeitenStack.Children.Add(fahrtzeitStack);

            var anfahrtKmStack = new StackLayout();
            // Same three-part condition as the travel-time section, differing only in checking
            // AnfahrtKmText.
            anfahrtKmStack.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
            {
                Converter = GetPageResource<IMultiValueConverter>("AllTrueMultiConverter"),
                Bindings =
                {
                    new Binding("BindingContext.IsAnfahrtTextInLeistungVisible", converter: GetPageResource<IValueConverter>("InverseBoolConverter"), source: this),
                    new Binding("FahrtzeitAusweisen"),
                    new Binding("AnfahrtKmText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter"))
                }
            });
            anfahrtKmStack.Children.Add(new TileLabel { Text = "Anfahrt" });
            var anfahrtKmLabel = new Label();
            anfahrtKmLabel.SetBinding(Label.TextProperty, new Binding("AnfahrtKmText"));
            anfahrtKmStack.Children.Add(anfahrtKmLabel);
            zeitenStack.Children.Add(anfahrtKmStack);

            var anfahrtTextStack = new StackLayout();
            // Shown only when the page flag is true, the opposite of the inverted bindings above,
            // so travel time and distance are grouped under a single "Anfahrt" caption instead.
            anfahrtTextStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsAnfahrtTextInLeistungVisible", source: this));
            anfahrtTextStack.Children.Add(new TileLabel { Text = "Anfahrt" });

            var anfahrtFahrtzeitStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Unlike the standalone section, no page-flag term is needed here because the
            // enclosing stack already depends on it.
            anfahrtFahrtzeitStack.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
            {
                Converter = GetPageResource<IMultiValueConverter>("AllTrueMultiConverter"),
                Bindings =
                {
                    new Binding("FahrtzeitAusweisen"),
                    new Binding("FahrtZeitText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter"))
                }
            });
            var anfahrtFahrtzeitLabel = new Label();
            anfahrtFahrtzeitLabel.SetBinding(Label.TextProperty, new Binding("FahrtZeitText"));
            anfahrtFahrtzeitStack.Children.Add(anfahrtFahrtzeitLabel);
            // The static text starts with a space because it follows the bound time label
            // horizontally, so the line reads as the time text followed by the caption.
            anfahrtFahrtzeitStack.Children.Add(new Label { Text = " Fahrt-/Rüstzeit" });
            anfahrtTextStack.Children.Add(anfahrtFahrtzeitStack);

            var anfahrtKmTextStack = new StackLayout();
            anfahrtKmTextStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("AnfahrtKmText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            var anfahrtKmTextLabel = new Label();
            anfahrtKmTextLabel.SetBinding(Label.TextProperty, new Binding("AnfahrtKmText"));
            anfahrtKmTextStack.Children.Add(anfahrtKmTextLabel);
            anfahrtTextStack.Children.Add(anfahrtKmTextStack);

            var auftragAnfahrtStack = new StackLayout();
            // Opposite converter to the km section above: when AnfahrtKmText is empty, the order's
            // Anfahrt text is shown in its place, so at most one of the two appears.
            auftragAnfahrtStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("AnfahrtKmText", converter: GetPageResource<IValueConverter>("StringIsEmptyBoolConverter")));
            var auftragAnfahrtLabel = new Label();
            auftragAnfahrtLabel.SetBinding(Label.TextProperty, new Binding("Auftrag.Anfahrt"));
            auftragAnfahrtStack.Children.Add(auftragAnfahrtLabel);
            anfahrtTextStack.Children.Add(auftragAnfahrtStack);

            zeitenStack.Children.Add(anfahrtTextStack);

            var zulagenStack = new StackLayout();
            // Zulagen is inside zeitenStack, so it is hidden whenever the outer time conditions
            // fail, even if the Zulagen text itself is non-empty.
            zulagenStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("BerechneteZulagenJeMonteurText", converter: GetPageResource<IValueConverter>("StringNotNullOrEmptyBoolConverter")));
            zulagenStack.Children.Add(new TileLabel { Text = "Zulagen" });
            var zulagenLabel = new Label();
            zulagenLabel.SetBinding(Label.TextProperty, new Binding("BerechneteZulagenJeMonteurText"));
            zulagenStack.Children.Add(zulagenLabel);
            zeitenStack.Children.Add(zulagenStack);

            content.Children.Add(zeitenStack);

            // The tile receives all sections in fixed order: date, work, employee, then the time
            // block.
            return new Tile { Content = content };
        }

        /// <summary>
        /// Page-level keys win over application-level ones. A key missing from both makes the
        /// application dictionary's indexer throw, and an entry of the wrong type fails the cast;
        /// since this runs on every tile build, such errors surface when the first item is
        /// rendered.
        /// </summary>
        private T GetPageResource<T>(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }
    }
}
