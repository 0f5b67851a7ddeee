/*
 * Hosts the execution screen for a customer-service order. It builds a view model from the order,
 * document collector and optional delegate, and binds the page to it. Its lifecycle handlers
 * re-raise property notifications so texts and counts shown on the page refresh after navigation.
 * On the first appearance it can open a time-clock popup. On push it loads the order's checklist
 * through UpdateFromSolrira when the stored one has no groups.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Kundendienst.Ausfuehrung
{
	public partial class KDAusfuehrungPage : ModulePage
	{
		private KDAusfuehrungViewModel KdAusfuehrungViewModel { get; set; }
		public KDAusfuehrungPage( string previousPageTitle, KDAuftr auftrag, KdDocumentCollector documentCollector, KDAuftraegeDelegate kdAuftraegeDelegate = null, bool showStempeluhrPopup = false )
		{
			// The view model exists before InitializeComponent runs and is set as BindingContext
			// right after, so bindings resolve against it.
			KdAusfuehrungViewModel = new KDAusfuehrungViewModel(previousPageTitle, auftrag, documentCollector, kdAuftraegeDelegate);
			InitializeComponent();
			BindingContext = KdAusfuehrungViewModel;
			_ShowStempeluhrPopup = showStempeluhrPopup;
		}

		/// <summary>
		/// One-shot flag: OnAppearing clears it, so the popup can open only on the first
		/// appearance.
		/// </summary>
		private bool _ShowStempeluhrPopup;

		public override async void OnAppearingAfterPushOrPop()
		{
			KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.NumberUploadableLeistungen));
		}

		public override void OnAppearingAfterPop()
		{
			KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.ChecklisteText));
			KdAusfuehrungViewModel.SetLocalImagesCountToDefault();
			KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.FotosText));

			if(!KdAusfuehrungViewModel.IsNewGalleryFeatureSupported)
			{
				// LocalImagesCount is re-announced only when the new gallery feature is
				// unsupported.
				KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.LocalImagesCount));
			}

			StampStatus.Current.SetCurrentObjective(KdAusfuehrungViewModel.Auftrag);
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			if(_ShowStempeluhrPopup)
			{
				_ShowStempeluhrPopup = false;

				Zeitmeldung lastActiveTimeReport = AttendanceRecorder.CurrentUser?.LastActiveTimeReport;

				// Setting values are compared as strings, and "1" suppresses the popup or allows
				// order and project work.
				if(Feature.Stempeluhr && Einstellung.Lesen(Einstellung.Keys.StempeluhrPopupUnterdruecken) != "1" && Einstellung.Lesen(Einstellung.Keys.StempeluhrAuftragsOderProjektArbeitMoeglich) == "1")
				{
					// The popup is skipped only when the last active report is project or order
					// work linked to this order's label as type Auftrag. For example, the same
					// LabelId with a different Meldungsart still shows it.
					if(lastActiveTimeReport == null || (lastActiveTimeReport != null && (lastActiveTimeReport.LinkedLabelId != KdAusfuehrungViewModel.Auftrag.LabelId || lastActiveTimeReport.LinkedLabelType != (int)LinkedLabelTypes.Auftrag || lastActiveTimeReport.Meldungsart != StampType.ProjektAuftragsarbeit)))
					{
						await Task.Delay(200);
						await StempeluhrPopup.Show(KdAusfuehrungViewModel.Auftrag);
					}
				}
			}

			KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.LeistungserfassungText));
			KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.AbschlusschecklisteText));
		}

		public override async void OnPush()
		{
			base.OnPush();

			Models.Checkliste checklist = Models.Checkliste.GetFromDbByAuftrag(KdAusfuehrungViewModel.Auftrag);

			// With zero groups, the checklist is refreshed through UpdateFromSolrira, then its
			// text and enabled state are re-announced.
			if(checklist.CheckItemGroups.Count <= 0)
			{
				await checklist.UpdateFromSolrira();

				KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.ChecklisteText));
				KdAusfuehrungViewModel.NotifyPropertyChanged(nameof(KdAusfuehrungViewModel.IsChecklisteEnabled));
			}
		}
	}
}
