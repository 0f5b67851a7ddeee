/*
 * Sets up a checklist page. The constructor picks the checklist kind from its arguments and passes
 * everything to a view model. Initialize binds that model and shows either an editing or a viewing
 * list, depending on its mode. When the page is pushed, it may fetch newer changes from Solrira
 * and show them in a popup. When it reappears after a pop, it reloads linked index-card entries
 * from the database.
 */
using PrisaRo.Data;
using static PrisaRo.Data.KDCheck;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChecklistePage : ModulePage
	{
		public ChecklisteViewModel ViewModel { get; set; }

		private ChecklisteArt ChecklisteArt;

		public ChecklistePage(string previousPageTitle, KDAuftr auftr = null, Anlage anlage = null, ItemObservableCollection<KDCheckGroup> kdCheckObservableCollection = null, bool fromChecklisten = false, bool kdabschluss = false)
		{
			InitializeComponent();
			// A closing checklist wins: with kdabschluss true the kind is KDABSCHLUSS even when an
			// anlage is also passed, and KD is used only when neither applies.
			if (kdabschluss) {
				ChecklisteArt = ChecklisteArt.KDABSCHLUSS;
			} else if (anlage != null) {
				ChecklisteArt = ChecklisteArt.ANLAGE;
			} else {
				ChecklisteArt = ChecklisteArt.KD;
			}

			ViewModel = new ChecklisteViewModel(previousPageTitle, ChecklisteArt, auftr, anlage, kdCheckObservableCollection, fromChecklisten);
			Initialize();
		}

		private void Initialize()
		{
			BindingContext = ViewModel;

			//listview Zusammenbau  
			if (ViewModel.IsBearbeitungsModusAktiv)
			{
				NativeBackAllowed = false;
				ChecklisteContentView.Content = new BearbeitungListe(ViewModel);
			}
			else
			{
				NativeBackAllowed = true;
				ChecklisteContentView.Content = new AnsichtListe(ViewModel);
			}
			ChecklisteContentView.BindingContext = ViewModel;
		}

		/// <summary>
		/// OnPush, falls es noch Änderungen im Solrira gibt, werden diese abgeholt
		/// </summary>
		public override async void OnPush()
		{
			bool isConnected = DependencyService.Get<ConnectionStatus>().IsConnected();
			// Nothing is fetched when the page was opened from the checklists, when offline, or
			// for closing checklists.
			if (ViewModel.FromChecklisten || !isConnected)
				return;

			if (ChecklisteArt == ChecklisteArt.KDABSCHLUSS)
				return;

			var changes = await ViewModel.UpdateFromSolrira();
			if (!string.IsNullOrEmpty(changes))
				PrisaRo.Overlays.Popup.Show(changes);
		}

		public override void OnAppearingAfterPop()
		{
			// Karteikartenverknüpftung aktualisieren
			foreach (var checkitemgroup in ViewModel.Checkliste.CheckItemGroups)
			{
				foreach (var checkItem in checkitemgroup)
				{
					// Items with an id of zero or less keep their current Karteieintrag. All other
					// items get theirs re-read from the database every time the page reappears.
					if (checkItem.KarteiLabelId > 0)
					{
						checkItem.Karteieintrag = Karteieintrag.GetFromDb(checkItem.KarteiLabelId);
					}
				}
			}
		}
	}
}
