using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using PrisaRo.Data;
using LabelMobile.Model;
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
		#endregion
	}
}
