/*
 * Builds in code an item template for a work summary, showing per item a formatted date, an
 * editable work text, the team entries and a fixed stack of read-only text lines, each bound by
 * property name to the item's binding context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LabelMobile.Services;
using PrisaRo.Data;
using LabelMobile.Objects;
using LabelMobile.PdfBuilder;
using PrisaRo.Modules.DatePicker;       
using PrisaRo.Modules.ModuleTemplate;


namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZusammenfassungPage : ModulePage
    {
        public ZusammenfassungPage()
        {
            InitializeComponent();
        }

        private DataTemplate CreateLeistungTemplate()
        {
            // The factory runs for each item the template creates, so every item gets its own
            // controls bound to that item.
            return new DataTemplate(() =>
            {
                var layout = new StackLayout();

                var datumLabel = new Label();
                // Formats the date as two-digit day, two-digit month and four-digit year,
                // separated by dots.
                datumLabel.SetBinding(Label.TextProperty, new Binding("Datum", stringFormat: "{0:dd.MM.yyyy}"));
                layout.Children.Add(datumLabel);

                var arbeitstextEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
                // TwoWay writes edits back into the item's Arbeitstext, and the editor grows as
                // the text changes.
                arbeitstextEditor.SetBinding(Editor.TextProperty, new Binding("Arbeitstext", BindingMode.TwoWay));
                layout.Children.Add(arbeitstextEditor);

                var teamLayout = new StackLayout();
                // The child views follow the items of the TeamListe collection.
                teamLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("TeamListe"));
                layout.Children.Add(teamLayout);

                layout.Children.Add(CreateTextLabel("ZeitspanneText"));
                layout.Children.Add(CreateTextLabel("PauseText"));
                layout.Children.Add(CreateTextLabel("ArbeitszeitText"));
                layout.Children.Add(CreateTextLabel("FahrtZeitText"));
                layout.Children.Add(CreateTextLabel("BerechneteZulagenJeMonteurText"));
                layout.Children.Add(CreateTextLabel("AuszuweisendeLeistungszeitAllerMonteure"));
                layout.Children.Add(CreateTextLabel("ArbeitszeitAllerMonteureText"));
                layout.Children.Add(CreateTextLabel("FahrtzeitAllerMonteureText"));
                layout.Children.Add(CreateTextLabel("BerechneteZulagenAllerMonteureText"));

                return layout;
            });
        }

        /// <summary>
        /// Builds a label whose text mirrors the given property; the label never writes back to the
        /// item.
        /// </summary>
        private static Label CreateTextLabel(string path)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, new Binding(path, BindingMode.OneWay));
            return label;
        }
    }
}
