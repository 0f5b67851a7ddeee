/*
 * Holds one task with its subject, text, dates, time range, contacts and assignee, and several
 * setters raise PropertyChanged through BaseNotifyPropertyChanged. The assignee is either a person
 * or a team: SetPersonal and SetTeam set one label id, zero the other and fill PersonalOrTeam,
 * either from the passed object or by a lookup on the id. Copy and Equals work together, so a copy
 * taken before editing can be compared with the edited task to detect any change of a public
 * property.
 */
using System;
using System.Collections.Generic;
using PrisaRo.Interfaces;
using PrisaRo.Data;
using System.Threading.Tasks;
using System.Reflection;

namespace PrisaRo.Models
{
	public class Aufgabe : BaseNotifyPropertyChanged
	{
		private Personal _Personal;
		private Farbe _Farbe;
		/// <summary>
		/// Because this is a public field, assigning it directly raises no Taetigkeit notification.
		/// </summary>
		public Taetigkeit _Taetigkeit;
		private string _Thema;
		public string _Text;
		private string _Erfasser;
		private DateTime _AnlageDatum;
		private DateTime? _FaelligDatum;
		private TimeSpan? _VonZeit;
		private TimeSpan? _BisZeit;
		private bool _EmailSenden;
		public int LabelId { get; set; }
		[System.Obsolete("Nur für die Legacy Version")]
		public Personal Personal
        {
			get
            {
				return _Personal;
            }

			set
            {
				_Personal = value;
				NotifyPropertyChanged("Personal");
            }
        }
		public string Suchwort { get; set; }
		public Farbe Farbe
		{
			get { return _Farbe; }
			set
			{
				_Farbe = value;
				NotifyPropertyChanged("Farbe");
			}
		}
		public Taetigkeit Taetigkeit
		{
			get { return _Taetigkeit; }
			set
			{
				_Taetigkeit = value;
				NotifyPropertyChanged("Taetigkeit");
			}

		}
		public string Thema
		{
			get { return _Thema; }
			set
			{
				_Thema = value;
				NotifyPropertyChanged("Thema");
			}
		}
		public string Text
		{
			get { return _Text; }
			set
			{
				_Text = value;
				NotifyPropertyChanged("Text");
			}
		}

		public string Anrufer { get; set; }
		public string Erfasser
		{
			get { return _Erfasser; }
			set
			{
				_Erfasser = value;
				NotifyPropertyChanged("Erfasser");
			}
		}
		public string Telefonnummer { get; set; }
		public Adtel Ansprechpartner { get; set; }
		public string DatumBezeichnung { get; set; }
		public string StatusBezeichnung { get; set; }
		public bool Erledigt { get; set; }
		public DateTime AnlageDatum
		{
			get { return _AnlageDatum; }
			set
			{
				_AnlageDatum = value;
				NotifyPropertyChanged("AnlageDatum");
			}
		}
		public DateTime? FaelligDatum
		{
			get { return _FaelligDatum; }
			set
			{
				_FaelligDatum = value;
				NotifyPropertyChanged("FaelligDatum");
			}
		}

		public TimeSpan? VonZeit
		{
			get { return _VonZeit; }
			set
			{
				_VonZeit = value;
				NotifyPropertyChanged("VonZeit");
			}
		}
		public TimeSpan? BisZeit
		{
			get { return _BisZeit; }
			set
			{
				_BisZeit = value;
				NotifyPropertyChanged("BisZeit");
			}
		}
		public Personal AnlagePersonal { get; set; }
		public IPersonalOrTeam PersonalOrTeam { get; private set; }
		public int PersonalLabelId
        {
			get; private set;
        }

		public int TeamLabelId
		{
			get; private set;
		}
		public Adresse Adresse { get; set; }
		public Adresse ObjektAdresse { get; set; }
		public List<PhoneCategory> PhoneCategoryList { get; set; }
		public int KalendereintragLabelID { get; set; }
		public bool EmailSenden
		{
			get { return _EmailSenden; }
			set
			{
				_EmailSenden = value;
				NotifyPropertyChanged("EmailSenden");
			}
		}

		/// <summary>
		/// Zeroing PersonalLabelId makes SetPersonalOrTeam take the team branch and load the team
		/// by its id.
		/// </summary>
		public void SetTeam(int teamLabelId)
        {
			TeamLabelId = teamLabelId;
			PersonalLabelId = 0;
			SetPersonalOrTeam();
        }

		/// <summary>
		/// Uses the given team as PersonalOrTeam without a lookup; none of these assignments raises
		/// PropertyChanged.
		/// </summary>
		public void SetTeam(Team team)
        {
			TeamLabelId = team.LabelId;
			PersonalLabelId = 0;
			PersonalOrTeam = team;
        }

		public void SetPersonal(int persNr)
        {
			TeamLabelId = 0;
			PersonalLabelId = persNr;
			SetPersonalOrTeam();
		}

		public void SetPersonal(Personal personal)
        {
			TeamLabelId = 0;
			PersonalLabelId = personal.LabelId;
			PersonalOrTeam = personal;
		}

		/// <summary>
		/// A PersonalLabelId above 0 wins; otherwise the team is looked up with TeamLabelId, even
		/// when that is 0.
		/// </summary>
		private void SetPersonalOrTeam()
        {
			if (PersonalLabelId > 0)
            {
				PersonalOrTeam = Personal.GetPersonalByLabelId (PersonalLabelId);
			}
			else
            {
				PersonalOrTeam = Team.GetFromDbByLabelId (TeamLabelId);
            }
        }

		public async Task<string> UpdateFromSolrira ()
        {
			return await Task.FromResult (string.Empty);
        }

		/// <summary>
		/// Makes a shallow copy: reference values such as Adresse, Ansprechpartner and
		/// PhoneCategoryList, and the PropertyChanged subscribers stored in the base class, are
		/// shared with the original.
		/// </summary>
		public Aufgabe Copy ()
        {
			return (Aufgabe)this.MemberwiseClone ();
        }

		/// <summary>
		/// Compares every public instance property with object.Equals, so shared references count
		/// as equal. For example, x.Copy().Equals(x) is true, but after setting Thema on the copy
		/// it is false. The public fields _Text and _Taetigkeit are compared through their
		/// properties.
		/// </summary>
		public override bool Equals(object obj)
		{
			var aufgabe = obj as Aufgabe;
			if (aufgabe is null)
            {
				return false;
            }

			foreach (PropertyInfo info in this.GetType ().GetProperties ())
            {
				var propertyValueUser = info.GetValue (this);
				var propertyValueCompareted = info.GetValue (aufgabe);

				if (!object.Equals (propertyValueUser, propertyValueCompareted))
                {
					return false;
                }
            }

			return true;
		}


	}
}
