/*
 * Drives the project list page: search, the favourites filter and opening a single project. The
 * search and favourites commands each build ProjekteParameters and run UpdateModel on the list
 * model. Opening a project depends on the feature package: in the Basis or Grund package it leads
 * to the stamp-clock popup instead of the detail page. The column visibility flags are read once
 * from the settings in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PrisaRo.Data;

using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.ProjektDetails;
using PrisaRo.Modules.Projekte;
using PrisaRo.Models;

using Xamarin.Forms;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Projekte
{
	public class ProjekteViewModel : ModulePageViewModel
    {
		public ICommand ShowProjektDetailsCommand { get; protected set; }
		public ICommand SendRequestProjekteCommand { get; protected set; }
		public ICommand ProjekteFavoritenCommand { get; protected set; }

		public string Suchwort {get; set;}

		public bool ShowBeschreibung { get; private set; }
		public bool ShowStatus { get; private set; }
		public bool ShowVerantwortlicher { get; private set; }

		public ProjekteModel ProjekteModel { get; protected set; }

		public ProjekteViewModel(ProjekteModel projekteModel) : base(projekteModel)
		{
			ProjekteModel = projekteModel;
			ShowProjektDetailsCommand = new Command(ShowProjektDetails);
			SendRequestProjekteCommand = new Command(SendRequestProjekte);
			ProjekteFavoritenCommand = new Command(ShowProjekteFavoriten);

			// Was sollen wir hinter den einzelnen Projekten anzeigen?
			var einstellungen = Einstellung.Lesen(new List<Einstellung.Keys.Key>()
			{
				Einstellung.Keys.ProjListeShowBeschreibung,
				Einstellung.Keys.ProjListeShowStatus,
				Einstellung.Keys.ProjListeShowVerantwortlichen
			});
			// Any stored value other than "0", e.g. "1", shows the column. Because the flags are
			// read only here, a changed setting takes effect with a new view model.
			ShowBeschreibung = einstellungen[Einstellung.Keys.ProjListeShowBeschreibung] != "0";
			ShowStatus = einstellungen[Einstellung.Keys.ProjListeShowStatus] != "0";
			ShowVerantwortlicher = einstellungen[Einstellung.Keys.ProjListeShowVerantwortlichen] != "0";
		}

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

		public async void ShowProjekteFavoriten()
		{
            var param = new ProjekteModel.ProjekteParameters() { Favoriten = true };
			await UpdateModel(param);
		}

        public async void SendRequestProjekte()
        {
			Console.WriteLine(Suchwort);
			var param = new ProjekteModel.ProjekteParameters() { Suchwort = Suchwort };
			await UpdateModel(param);
        }

		/// <summary>
		/// obj must be a boxed int label id; any other type throws InvalidCastException.
		/// </summary>
		public async void ShowProjektDetails(object obj)
		{
			var projektId = (int)obj;
			if (Feature.Paket == Feature.Pakete.Basis || Feature.IsGrundPaket)
			{
				if (Feature.Stempeluhr)
				{
					// The entry from the list in memory is preferred, and the database is the
					// fallback.
					var projekt = ProjekteModel.Projekte.FirstOrDefault(p => p.LabelId == projektId);
					if (projekt == null)
					{
						projekt = Projekt.GetFromDb(projektId);
					}

					if (projekt != null)
					{
						// The project is saved and recorded as the last project before the stamp
						// clock targets it.
						projekt.SaveToDb();
						Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, projektId.ToString());
						ProjekteModel.UpdateLetztesProjekt();

						Models.StampStatus.Current.SetCurrentObjective(projekt);
						await StempeluhrPopup.Show(projekt);
					}
					else
					{
						await StempeluhrPopup.Show(true);
						return;
					}
				}
				else
				{
					// Picks the wording for the message from the package: Grund gets its own
					// phrase, and every other package the general one.
					var pakettext = Feature.Paket == Feature.Pakete.Grund ? "im Grund-Paket" : "in Ihrem Paket";
					Overlays.Popup.Show("Die Projekte sind " + pakettext + " nur in Verbindung mit der Stempeluhr verfügbar.", "Nicht verfügbar");
				}
				return;
			}

            // A new detail model is created for each open and gets the current page title as its
            // previous page title.
            var projektDetailsModel = new ProjektDetailsModel(Model.PageTitle);
            var param = new ProjektDetailsModel.ProjektDetailsParameters() { LabelId = projektId };
            await UpdateModel(projektDetailsModel, param, async () =>
            {
                await ModulePage.PushAsync(new ProjektDetailsPage(projektDetailsModel, this));

                return true;
            });
			// Refreshes the list's last project, since a successful detail load stores this
			// project's id as the last one.
			ProjekteModel.UpdateLetztesProjekt();
		}
    }
}
