/*
 * Shows a summary page for either a customer order or a project. Each constructor puts a matching
 * detail view into contextView and binds a ZusammenfassungViewModel that holds the previous page
 * title, the record and the callback run when a signature is finished.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data;
using PrisaRo.Modules.Leistung.Zusammenfassung.AuftragView;
using PrisaRo.Modules.Leistung.Zusammenfassung.ProjektView;
using PrisaRo.Modules.Unterschrift;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ZusammenfassungPage : ModulePage
	{
		public ZusammenfassungPage(string previousPageTitle, KDAuftr auftrag, System.Action<object, UnterschriftModel.UnterschriftEventArgs> unterschriftFertig)
		{
			// Runs before contextView is used, since contextView is set up by InitializeComponent.
			InitializeComponent();
			var auftragView = new AuftragView.AuftragView(auftrag);
            contextView.Content = auftragView;
			BindingContext = new ZusammenfassungViewModel(previousPageTitle, auftrag, unterschriftFertig);
		}

 		/// <summary>
 		/// Same steps as the order constructor, but shows a ProjektView for the project.
 		/// </summary>
 		public ZusammenfassungPage(string previousPageTitle, Projekt projekt, Action<object, UnterschriftModel.UnterschriftEventArgs> unterschriftFertig)
		{
			InitializeComponent();
			var projektView = new ProjektView.ProjektView(projekt);
			contextView.Content = projektView;
			BindingContext = new ZusammenfassungViewModel(previousPageTitle, projekt, unterschriftFertig);
		}
    }
}
