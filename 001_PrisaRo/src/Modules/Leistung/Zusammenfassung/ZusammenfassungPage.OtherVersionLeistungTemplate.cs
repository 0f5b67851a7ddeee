/*
 * Builds the Leistung summary page and a factory for item templates. Each template creates
 * controls whose bindings resolve against the binding context of the view it produces.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Data;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZusammenfassungPage : ModulePage
    {
		public ZusammenfassungPage()
		{
			// Loads the compiled XAML for the page, so controls declared there exist only after
			// this call.
			InitializeComponent();
		}

		private DataTemplate CreateLeistungTemplate()
		{
			// The lambda runs each time a view is created from the template, so every item gets
			// its own control instances.
			return new DataTemplate(() =>
			{
				// Returns a fresh label whose text follows the given property path; an unresolved
				// path leaves the text empty.
				Label BoundLabel(string path)
				{
					var label = new Label();
					label.SetBinding(Label.TextProperty, path);
					return label;
				}

				var datumPicker = new DatePicker();
				// Both pickers bind to Datum, so a change in one updates the item and then the
				// other.
				datumPicker.SetBinding(DatePicker.DateProperty, "Datum");
				var datumPickerKompakt = new DatePicker();
				datumPickerKompakt.SetBinding(DatePicker.DateProperty, "Datum");

				var arbeitstextEditor = new Editor();
				arbeitstextEditor.SetBinding(Editor.TextProperty, "Arbeitstext");
				var arbeitstextEditorKompakt = new Editor();
				arbeitstextEditorKompakt.SetBinding(Editor.TextProperty, "Arbeitstext");

				var monteurEntry = new Entry();
				// The dotted path reads Name through Monteur; if Monteur is null, the entry stays
				// empty.
				monteurEntry.SetBinding(Entry.TextProperty, "Monteur.Name");

				var anfahrtEntry = new Entry();
				anfahrtEntry.SetBinding(Entry.TextProperty, "Auftrag.Anfahrt");

				// Controls are stacked vertically in exactly the order listed.
				var layout = new StackLayout
				{
					Children =
					{
						datumPicker,
						datumPickerKompakt,
						arbeitstextEditor,
						arbeitstextEditorKompakt,
						monteurEntry,
						BoundLabel("ZeitspanneText"),
						BoundLabel("PauseText"),
						BoundLabel("PauseText"),
						BoundLabel("ArbeitszeitText"),
						BoundLabel("ArbeitszeitText"),
						BoundLabel("FahrtZeitText"),
						BoundLabel("AnfahrtKmText"),
						BoundLabel("FahrtZeitText"),
						BoundLabel("AnfahrtKmText"),
						BoundLabel("AnfahrtKmText"),
						BoundLabel("AnfahrtKmText"),
						anfahrtEntry,
						BoundLabel("BerechneteZulagenJeMonteurText"),
						BoundLabel("BerechneteZulagenJeMonteurText")
					}
				};

				return layout;
			});
		}
	}
}
