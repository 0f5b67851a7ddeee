/*
 * Shows the installations from AnlagenModel, filtered by a search word and by a switch for
 * including devices, and opens the detail page for a chosen entry. Setting FilterSuchwort or
 * IsInklusiveGeraeteToggled reruns Filtern, which builds a new SuchAnlageList from Anlagen and
 * updates FormattedCountText.
 */
using PrisaRo.Data;
using PrisaRo.Modules.AnlageDetails;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;
using System.Collections.ObjectModel;

namespace PrisaRo.Modules.Anlagen
{
    class AnlagenViewModel : ModulePageViewModel
    {
        public ICommand SendRequestAnlagenCommand { get; protected set; }
        public ICommand ShowAnlageDetailsCommand { get; protected set; }

        private string _FormattedCountText;
        public string FormattedCountText
        {
            get { return _FormattedCountText; }
            set
            {
                _FormattedCountText = value;
                NotifyPropertyChanged("FormattedCountText");
            }
        }


		public AnlagenModel AnlagenModel { get; set; }

		private string _FilterSuchwort;
		public string FilterSuchwort
		{
			get { return _FilterSuchwort; }
			set
			{
				_FilterSuchwort = value;
				Filtern();
				NotifyPropertyChanged("FilterSuchwort");
			}
		}

		private bool _IsInklusiveGeraeteToggled;
		public bool IsInklusiveGeraeteToggled
        {
			get { return _IsInklusiveGeraeteToggled; }
			set
			{
				_IsInklusiveGeraeteToggled = value;
				Filtern();
				NotifyPropertyChanged("IsInklusiveGeraeteToggled");
			}
		}

		/// <summary>
		/// The switch is shown only when the server version check passes and the list shows
		/// installations for an address.
		/// </summary>
		public bool IsInklusiveGeraeteSwitchVisible
		{
            get
            {
				return
					LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 8, 11))
					&&
					AnlagenModel.Mode == AnlagenModel.AnlagenMode.AnlagenZurAdresse;
            }
		}

		private ObservableCollection<Anlage> _SuchAnlageList;
		public ObservableCollection<Anlage> SuchAnlageList
        {
			get { return _SuchAnlageList; }
			set
			{
				_SuchAnlageList = value;
				NotifyPropertyChanged("SuchAnlageList");
			}
		}

		/// <summary>
		/// Assigning Anlagen does not run Filtern, so SuchAnlageList keeps its old entries until a
		/// filter value changes.
		/// </summary>
		public ObservableCollection<Anlage> Anlagen
		{
			get { return AnlagenModel.Anlagen; }
			set
			{
				AnlagenModel.Anlagen = value;
				NotifyPropertyChanged("Anlagen");
			}
		}

		public AnlagenViewModel(AnlagenModel anlagenModel) : base(anlagenModel)
		{
			SendRequestAnlagenCommand = new Command(SendRequestAnlagen);
			ShowAnlageDetailsCommand = new Command<object>(ShowAnlageDetails);

			AnlagenModel = anlagenModel;
			// The backing fields are set directly so the setters do not run Filtern before the
			// model is assigned; the single call below does it once.
			_SuchAnlageList = AnlagenModel.Anlagen;
			_IsInklusiveGeraeteToggled = true;
			Filtern();
		}








		public override bool IsHomebuttonVisible()
		{
			return true;
		}



		public async void SendRequestAnlagen()
		{
			AnlagenModel.AnlagenParameters anlagenParameters = new AnlagenModel.AnlagenParameters();
			await UpdateModel(anlagenParameters);
		}

		public async void ShowAnlageDetails(object obj)
		{
			// The command parameter must be a boxed int label id, otherwise the cast throws.
			int selectedLabelId = (int)obj;
			// The location group is opened in every mode except devices of an installation.
			bool openStandortCollapseGroup = (AnlagenModel.Mode != AnlagenModel.AnlagenMode.GeraeteZurAnlage);
			await AnlageDetailsPage.Show(selectedLabelId, Model.PageTitle, openStandortCollapseGroup);
		}

        private void Filtern()
        {
            List<Anlage> zuFilternListe;
            if(IsInklusiveGeraeteToggled)
            {
                zuFilternListe = Anlagen.ToList();
            }
            else
            {
                zuFilternListe = Anlagen.Where(a => !a.IsGeraet).ToList();
            }

            List<Anlage> suchErgebnisListe;

            if(!string.IsNullOrEmpty(_FilterSuchwort))
            {
                string suchwort = _FilterSuchwort.ToLower().Trim();
                // Matching ignores case and surrounding spaces; StandortAdr and DeviceId may be
                // null, while Anlagename, Standorttext and Anlagenart must not be.
                suchErgebnisListe = zuFilternListe.Where(a => a.Anlagename.Trim().ToLower().Contains(suchwort)
                                    || (a.StandortAdr != null && a.StandortAdr.Suchwort.Trim().ToLower().Contains(suchwort))
                                    || a.Standorttext.Trim().ToLower().Contains(suchwort)
                                    || a.Anlagenart.Trim().ToLower().Contains(suchwort)
                                    || (a.DeviceId != null && a.DeviceId.Trim().ToLower().Contains(suchwort))
                                    ).ToList();
                // With a search word the text shows hits over the prefiltered total, e.g. 3
                // matches among 12 give "3 / 12"; without one it shows just "12".
                FormattedCountText = string.Format("{0} / {1}", suchErgebnisListe.Count, zuFilternListe.Count);

            }
            else
            {
                suchErgebnisListe = zuFilternListe;
                FormattedCountText = zuFilternListe.Count.ToString();
            }
            SuchAnlageList = new ObservableCollection<Anlage>(suchErgebnisListe);

        }
    }
}
