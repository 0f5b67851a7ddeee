/*
 * Creates the BearbeitungListe view from its compiled XAML layout.
 */
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BearbeitungListe : ContentView {
		public BearbeitungListe() {
			// Builds the XAML-declared elements; named fields stay null until this runs.
			InitializeComponent();

		}
	}
}
