/*
 * Presents the legacy task list (Aufgaben) and keeps a filtered copy of the model's list for the
 * page. Changing BisDatum or NurTeamAufgaben writes the value into LegacyAufgabenModel and starts
 * a model update. When the model raises OnListUpdated, the list is reloaded and the search and
 * open-only filters are reapplied. Filtering always starts from the model's full list, so
 * narrowing and widening the search both work without a reload. Selecting a task loads a
 * LegacyAufgabeDetailsModel and pushes the details page.
 */
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using Xamarin.Forms;

using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;

using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
    public class LegacyAufgabenViewModel : ModulePageViewModel
    {
        private string _FilterSuchwort;
        private List<Aufgabe> _Aufgaben;
        private bool _IsFilterOffeneAufgaben;

        #region Commands
        public ICommand ShowAufgabeDetailsCommand { get; protected set; }
        public ICommand OffeneAufgabenToggleOnCommand { get; protected set; }
        public ICommand OffeneAufgabenToggleOffCommand { get; protected set; }
        /// <summary>
        /// Private and created in the constructor; the BisDatum and NurTeamAufgaben setters depend
        /// on it.
        /// </summary>
        private ICommand UpdateAufgabenModelCommand { get; set; }
        #endregion

        public LegacyAufgabenModel AufgabenModel { get; protected set; }

        #region Properties
		public string FilterSuchwort
		{
			get
			{
				return _FilterSuchwort;
			}
			set
			{
                _FilterSuchwort = value;
                Filtern();

				NotifyPropertyChanged("FilterSuchwort");
			}
		}

        public string MonteurName
        {
			get
			{
                // Read from stored settings on every get; no change notification is raised for it.
                return Data.Einstellung.Lesen(Data.Einstellung.Keys.Persname);
			}
		}

		public List<Aufgabe> Aufgaben
		{
			get
			{
				return _Aufgaben;
			}

			set
			{
				_Aufgaben = value;
				NotifyPropertyChanged("Aufgaben");
			}
		}

		public DateTime BisDatum
		{
			get
			{
                return AufgabenModel.BisDatum;
			}
			set
			{
				// Only a real change triggers a reload, so picking the same date again sends no
				// request.
				if (AufgabenModel.BisDatum != value)
                {
                    AufgabenModel.BisDatum = value;
                    UpdateAufgabenModelCommand.Execute(null);
                    NotifyPropertyChanged("BisDatum");
				}
			}
		}

		public bool NurTeamAufgaben
		{
			get
			{
                return AufgabenModel.NurTeam;
			}
			set
			{
				if (AufgabenModel.NurTeam != value)
				{
                    AufgabenModel.NurTeam = value;
                    UpdateAufgabenModelCommand.Execute(null);
					NotifyPropertyChanged("NurTeamAufgaben");
				}
			}
		}

		public ICommand ShowDatepickerCommand
		{
			get
			{
				// A new Command is built on each get; the picker's result goes through the
				// BisDatum setter, so the list reloads only when the date differs.
				return new Command(() =>
				{
					Overlays.DatePicker.Show(BisDatum,
                                             result => BisDatum = result,
											 "");
				});
			}
		}

        public bool IsFilterOffeneAufgaben
        {
            get
            {
                return _IsFilterOffeneAufgaben;
            }
            set
            {
                _IsFilterOffeneAufgaben = value;
                Filtern();
                NotifyPropertyChanged("IsFilterOffeneAufgaben");
            }
        }
        #endregion

        /***** Konstruktor ***************************************************/
        public LegacyAufgabenViewModel(LegacyAufgabenModel aufgabenModel) : base(aufgabenModel)
        {
            AufgabenModel = aufgabenModel;
            // Each list update from the model replaces Aufgaben with the refiltered result.
            AufgabenModel.OnListUpdated += OnListUpdated;

            UpdateAufgabenModelCommand = new Command(UpdateAufgabenModel);
            ShowAufgabeDetailsCommand = new Command(ShowAufgabeDetails);
            OffeneAufgabenToggleOnCommand = new Command(OffeneAufgabenToggleOn);
            OffeneAufgabenToggleOffCommand = new Command(OffeneAufgabenToggleOff);

            // Starts unfiltered; the search text is null and the open-only flag false here, so
            // this equals what Filtern would return.
            Aufgaben = AufgabenModel.Aufgaben;
        }

        private void OnListUpdated(object sender, EventArgs e)
        {
            Aufgaben = AufgabenModel.Aufgaben;
            Filtern();
        }

        // UpdateAufgabenModel wird aufgerufen, wenn der Benutzer Einstellungen in der GUI manipuliert (nur Team, bisDatum)
        private async void UpdateAufgabenModel()
        {
            // async void, so Execute returns before the update completes.
            await UpdateModel();
        }

        private async void ShowAufgabeDetails(object obj)
        {
            int labelId = 0;
            // Any parameter that is not a boxed int leaves labelId at 0.
            if (obj is int) labelId = ((int) obj);

            var aufgabeDetailsModel = new LegacyAufgabeDetailsModel(Model.PageTitle);
            var parameters = new LegacyAufgabeDetailsModel.AufgabeDetailsParameters() { LabelId = labelId };

            // The details page is pushed from the callback handed to UpdateModel and receives both
            // the details model and the list model.
            await UpdateModel(aufgabeDetailsModel, parameters, async () =>
            {
                await ModulePage.PushAsync(new LegacyAufgabeDetailsPage(aufgabeDetailsModel, AufgabenModel), true);
                return true;
             });
        }

        private void Filtern()
        {
            var query = AufgabenModel.Aufgaben.AsEnumerable();

            // Both sides are trimmed and lowercased: a search of " Wartung " becomes "wartung" and
            // keeps a task whose Thema is "Wartung Heizung"; a match in any one field is enough.
            // Dates are compared through ToString, so their text follows the current culture.
            if (_FilterSuchwort != null && _FilterSuchwort != "")
            {
                string filter = _FilterSuchwort.ToLower().Trim();
                query = query.Where(a => a.StatusBezeichnung.Trim().ToLower().Contains(filter)
                                || a.DatumBezeichnung.Trim().ToLower().Contains(filter)
                                || a.FaelligDatum.ToString().Trim().ToLower().Contains(filter)
                                || a.Suchwort.Trim().ToLower().Contains(filter)
                                || a.Taetigkeit.Name.Trim().ToLower().Contains(filter)
                                || a.AnlageDatum.ToString().Trim().ToLower().Contains(filter)
                                || a.Thema.Trim().ToLower().Contains(filter));
            }

            // Applied after the text search, so both conditions must hold for a task to stay.
            if (_IsFilterOffeneAufgaben)
            {
                query = query.Where(a => a.Erledigt == false);
            }

            Aufgaben = query.ToList();
        }

        private void OffeneAufgabenToggleOn()
        {
            // Goes through the property setter so the list is refiltered and the change announced.
            IsFilterOffeneAufgaben = true;
        }

        private void OffeneAufgabenToggleOff()
        {
            IsFilterOffeneAufgaben = false;
        }


        #region Overrides
        //Menü anzeigen
        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        #endregion
    }
}
