/*
 * View model for a positions list that can filter locally and request a new load. Typing into
 * FilterText runs Filtern, which rebuilds PositionenModel.FilteredPositionen from the full
 * Positionen list. SendRequestPositionenCommand wraps Suchwort in PositionenParameters and passes
 * it to the base class's UpdateModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PrisaRo.Modules.ModuleTemplate;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PrisaRo.Modules.Positionen.PositionenModel;
using Image = Xamarin.Forms.Image;

namespace PrisaRo.Modules.Positionen
{
    internal class PositionenViewModel : ModulePageViewModel
    {
        public ICommand SendRequestPositionenCommand { get; protected set; }

        private string _FilterText;

        public string Suchwort { get; set; }

		public PositionenModel PositionenModel { get; protected set; }

		public string FilterText
        {
            get
            {
                return _FilterText;
            }
            set
            {
                // When the value is unchanged, filtering and notification are both skipped, so
                // assigning the same text again does no work.
                if (_FilterText != value)
                {
                    _FilterText = value;
                    Filtern();
                    NotifyPropertyChanged();
                }
            }
        }

		/// <summary>
		/// Always returns false, whatever the model holds.
		/// </summary>
		public bool ShowPreise { get { return false; } }

		public PositionenViewModel(PositionenModel positionenModel) : base(positionenModel)
		{
			PositionenModel = positionenModel;
			
			SendRequestPositionenCommand = new Command(SendRequestPositionen);
		}
      
        private void Filtern()
        {
            string filtertextToLower = FilterText.ToLower();
            // Filtering always starts from the unfiltered list, so shortening the filter text
            // widens the result again.
            IEnumerable<Models.Position> positionen = PositionenModel.Positionen;
	        // Matches substrings without regard to case in the position number, the article number
	        // or the short text. For example, the filter "ab" keeps a Kurztext of "Abdeckung".
	        positionen = positionen.Where(p =>
		        p.Positionsnummer.ToLower().Contains(filtertextToLower)
		        || p.Artikelnummer.ToLower().Contains(filtertextToLower)
		        || p.Kurztext.ToLower().Contains(filtertextToLower));
            // The filtered list is replaced with a new collection each time rather than changed in
            // place.
            this.PositionenModel.FilteredPositionen = new System.Collections.ObjectModel.ObservableCollection<Models.Position>(positionen);
        }
        
		public async void SendRequestPositionen()
		{
			PositionenParameters parameters = new PositionenParameters
			{
				Suchwort = Suchwort
			};
			// Because the method is async void, the command returns before UpdateModel finishes.
			await UpdateModel(parameters);
		}
	}
}
