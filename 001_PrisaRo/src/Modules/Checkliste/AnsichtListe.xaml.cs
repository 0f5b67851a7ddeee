using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Controls;


namespace PrisaRo.Modules.Checkliste
{
	/// <summary>
	/// Ansicht der Checkliste als Liste
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AnsichtListe : ContentView
	{
		#region Öffentliche Methoden
		/// <summary>
		/// Konstruktor
		/// </summary>
		public AnsichtListe ()
		{
			this.InitializeComponent ();
		}

		/// <summary>
		/// The call to this () runs InitializeComponent first, so Resources already holds the
		/// template selector read below.
		/// </summary>
		public AnsichtListe (ChecklisteViewModel viewModel) : this ()
		{
			// die Vorlagen der .xaml binden ein anderes Datenmodell: die Zellen für KDCheck stehen im Code
			var vorlagen = (ChecklisteItemTemplateSelector)Resources["ChecklisteItemTemplateSelector"];
			// One shared DataTemplate covers five item kinds; LoadDataTemplate runs again for
			// every cell created.
			vorlagen.NormalTemplate = vorlagen.AnkreuzTemplate = vorlagen.ArtikelTemplate = vorlagen.KarteieintragTemplate = vorlagen.UeberschriftTemplate = new DataTemplate (LoadDataTemplate);
			vorlagen.TextTemplate = LoadEingabeDataTemplate ();
			vorlagen.InaktivTemplate = CreateDisabledCheckTemplate ();
			vorlagen.AnmerkungTemplate = CreateCheckItemTemplate ();
			// Set last, so the list binds only after all selector templates are replaced.
			BindingContext = viewModel;
		}

		// the list is only shown outside editing: the remark is shown, a tap on an article row says why nothing can be changed here
		private void Nachtrag_Bearbeiten (object sender, System.EventArgs e) => (BindingContext as ChecklisteViewModel)?.BemerkungCommand.Execute ((sender as BindableObject)?.BindingContext);

		private void Kontakt_Oeffnen (object sender, System.EventArgs e) => (BindingContext as ChecklisteViewModel)?.StatusFrameCommand.Execute (null);
		#endregion
	}
}
