using System;
using System.Windows.Input;
using PrisaRo.Models;
using Xamarin.Forms;

namespace PrisaRo.Modules.FeatureTester
{
	/// <summary>
	/// ViewModel for the Feature Tester page, allows toggling the feature flags
	/// </summary>
	public class FeatureTesterViewModel : ModuleTemplate.ModulePageViewModel
	{
		//Contains all the features of being local
		private string Features { get; set; }

		//Contains all the features of being global
		private string FeaturesGlobal { get; set; }

		//Adressen abfragbar

		public bool AccessAdressen
		{
			// Each flag is one character of Features at a fixed position: '1' means on, any other
			// character reads as off. Positions do not follow the order of the properties
			// (AccessProjekte is 0, ShowDokumente 1, ProjekteNurFoto 29). A new flag needs an
			// index no other flag uses. Reading a flag beyond the end of the string throws.
			get => Features[2] == '1';
			set
			{
				SetFeature(2, value);
			}
		}

		//Anlagen sehen
		public bool ShowAnlagen
		{
			get => Features[3] == '1';
			set
			{
				SetFeature(3, value);
			}
		}

		//Anlagen bearbeiten
		public bool ChangeAnlagen
		{
			get => Features[4] == '1';
			set
			{
				SetFeature(4, value);
			}
		}

		//Karteikarte sehen
		public bool ShowKarteikarte
		{
			get => Features[5] == '1';
			set
			{
				SetFeature(5, value);
			}
		}

		//Karteikarte bearbeiten
		public bool ChangeKarteikarte
		{
			get => Features[6] == '1';
			set
			{
				SetFeature(6, value);
			}
		}

		//Dokumente sehen
		public bool ShowDokumente
		{
			get => Features[1] == '1';
			set
			{
				SetFeature(1, value);
			}
		}

		//Aufgaben sehen
		public bool AccessAufgaben
		{
			get => Features[7] == '1';
			set
			{
				SetFeature(7, value);
			}
		}

		//Aufgaben von anderen sehen
		public bool ShowAufgabenOfOthers
		{
			get => Features[8] == '1';
			set
			{
				SetFeature(8, value);
			}
		}

		//auf andere umstellen
		public bool ChangeAufgabenOfOthers
		{
			get => Features[9] == '1';
			set
			{
				SetFeature(9, value);
			}
		}

		//Termine sehen
		public bool AccessKalender
		{
			get => Features[10] == '1';
			set
			{
				SetFeature(10, value);
			}
		}

		//Termine von anderen
		public bool ShowTermineOfOthers
		{
			get => Features[11] == '1';
			set
			{
				SetFeature(11, value);
			}
		}

		//hinzufuegen
		public bool AddTermineForOthers
		{
			get => Features[12] == '1';
			set
			{
				SetFeature(12, value);
			}
		}

		//bearbeiten
		public bool ChangeTermineOfOthers
		{
			get => Features[13] == '1';
			set
			{
				SetFeature(13, value);
			}
		}

		//Projekte anzeigen
		public bool AccessProjekte
		{
			get => Features[0] == '1';
			set
			{
				SetFeature(0, value);
			}
		}

		//Alle anzeigen
		//auch von anderen
		public bool ShowEntireDatenblatt
		{
			get => Features[14] == '1';
			set
			{
				SetFeature(14, value);
			}
		}

		//Adressen anzeigen
		public bool ShowAdressen
		{
			get => Features[15] == '1';
			set
			{
				SetFeature(15, value);
			}
		}

		//Ansprechpartner anzeigen
		public bool ShowAnsprechpartner
		{
			get => Features[16] == '1';
			set
			{
				SetFeature(16, value);
			}
		}

		//Dokumente Projekt anzeigen
		public bool ShowProjektDokumente
		{
			get => Features[17] == '1';
			set
			{
				SetFeature(17, value);
			}
		}


		//Nur fotos zuweisen
		public bool ProjekteNurFoto
		{
			get => Features[29] == '1';
			set
			{
				SetFeature(29, value);
			}
		}

		//Kundendienst anzeigen
		public bool AccessKundendienst
		{
			get => Features[18] == '1';
			set
			{
				SetFeature(18, value);
			}
		}

		//Auftraege von anderen anzeigen
		public bool ShowAuftraegeOfOthers
		{
			get => Features[19] == '1';
			set
			{
				SetFeature(19, value);
			}
		}

		//An sich ziehen
		public bool TakeAuftraegeFromOthers
		{
			get => Features[20] == '1';
			set
			{
				SetFeature(20, value);
			}
		}

		//An andere weitergeben
		public bool PassAuftraegeToOthers
		{
			get => Features[21] == '1';
			set
			{
				SetFeature(21, value);
			}
		}

		//Auftrag hinzufuegen
		public bool AddAuftrag
		{
			get => Features[22] == '1';
			set
			{
				SetFeature(22, value);
			}
		}

		//Auftraege fuer andere anlegen
		public bool AddAuftragForOthers
		{
			get => Features[23] == '1';
			set
			{
				SetFeature(23, value);
			}
		}

		//Materialerfassung
		public bool ShowMaterialerfassung
		{
			get => Features[24] == '1';
			set
			{
				SetFeature(24, value);
			}
		}

		//Unterschrift wird benoetigt
		public bool ForceUnterschriftTechniker
		{
			get => Features[25] == '1';
			set
			{
				SetFeature(25, value);
			}
		}

		//Fahrt/Pickzeit wird angezeigt
		public bool ShowFahrtZeit
		{
			get => Features[26] == '1';
			set
			{
				SetFeature(26, value);
			}
		}

		//Ort ist optional
		public bool IsOrtOptional
		{
			get => Features[27] == '1';
			set
			{
				SetFeature(27, value);
			}
		}

		//Kundedienst nur fotos
		public bool KundendienstNurFoto
		{
			get => Features[28] == '1';
			set
			{
				SetFeature(28, value);
			}
		}

		//Arbeitsbereiche
		public bool ShowArbeitsbereiche
		{
			// Global flags live in their own string, FeaturesGlobal, with their own positions 0 to
			// 2, and are saved separately from Features.
			get => FeaturesGlobal[0] == '1';
			set
			{
				SetFeatureGlobal(0, value);
			}
		}

		//Ort soll angegeben werden
		public bool ShowOrt
		{
			get => FeaturesGlobal[1] == '1';
			set
			{
				SetFeatureGlobal(1, value);
			}
		}

		//Unterschrift vom Techniker im PDF
		public bool ShowTechnikerUnterschrift
		{
			get => FeaturesGlobal[2] == '1';
			set
			{
				SetFeatureGlobal(2, value);
			}
		}

		/// <summary>
		/// Sets one feature to a new value
		/// </summary>
		/// <param name="index">The index of the feature</param>
		/// <param name="value">The new value of the feature</param>
		private void SetFeature(int index, bool value)
		{
			// Replaces exactly one character. For example, "0110" with index 2 set to false
			// becomes "01" + "0" + "0" = "0100". index must be below the string length, otherwise
			// Substring throws.
			var before = Features.Substring(0, index);
			var current = BoolToString(value);
			var after = Features.Substring(index + 1);
			Features = before + current + after;
		}

		/// <summary>
		/// Sets one global feature to a new value
		/// </summary>
		/// <param name="index">The index of the global feature</param>
		/// <param name="value">The new value of the feature</param>
		private void SetFeatureGlobal(int index, bool value)
		{
			// Same single-character replacement as SetFeature, applied to FeaturesGlobal.
			var before = FeaturesGlobal.Substring(0, index);
			var current = BoolToString(value);
			var after = FeaturesGlobal.Substring(index + 1);
			FeaturesGlobal = before + current + after;
		}

		/// <summary>
		/// Converts a bool value to a string
		/// </summary>
		/// <param name="value">Bool value to convert</param>
		/// <returns>True %> 1 | False %> 0</returns>
		private string BoolToString(bool value)
		{
			return value ? "1" : "0";
		}

		/// <summary>
		/// Returns the width of the labels
		/// </summary>
		public double LabelWidth => 200;

		/// <summary>
		/// Provides a model for the set of user features
		/// </summary>
		public FeatureTesterModel FeatureTesterModel { get; protected set; }

		/// <summary>
		/// Works on local copies of both strings. Feature is not touched until SaveFeaturesCommand
		/// runs, so leaving the page without saving discards every toggle.
		/// </summary>
		public FeatureTesterViewModel(FeatureTesterModel featureTesterModel) : base(featureTesterModel)
		{
			FeatureTesterModel = featureTesterModel;
			Features = Feature.GetFeatureString();
			FeaturesGlobal = Feature.GetFeaturesGlobal();
		}

		/// <summary>
		/// Sets the custom set of features
		/// </summary>
		public ICommand SaveFeaturesCommand => new Command(
			execute: async () =>
			{
				// Both strings are stored before the page is popped, so the previous page already
				// sees the new flags.
				Feature.SetFeatureString(Features);
				Feature.SetFeaturesGlobal(FeaturesGlobal);
				await ModuleTemplate.ModulePage.PopAsync(true);
			}
		);
	}
}
