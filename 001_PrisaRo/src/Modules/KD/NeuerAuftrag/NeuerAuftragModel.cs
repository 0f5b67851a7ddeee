/*
 * Holds the input for a new order: building address, billing address, plant, staff member, and the
 * date and time window. Each property change is raised through NotifyPropertyChanged.
 * SelectAdresse and SelectAnlage take in a chosen address or plant, and the two Selecting flags
 * decide which address slot an address fills. Setting RgAdresse and selecting a plant both call
 * into neuerAuftragViewModel, so that field must be assigned before either runs. Update sends the
 * collected values to KDAuftr.SaveAndUploadNeuerAuftrag and, when a positive label id comes back,
 * stores the same values in the local database.
 */
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrisaRo.Modules.KD.NeuerAuftrag
{
    public class NeuerAuftragModel : BaseModel, IAdresseSelectable, IAnlageSelectable
    {
        #region properties
        /// <summary>
        /// The constructor does not set this field, yet the RgAdresse setter and SelectAnlage both
        /// dereference it, so it must be assigned before the first address or plant selection.
        /// </summary>
        public NeuerAuftragViewModel neuerAuftragViewModel;

        /// <summary>
        /// Billing is checked before building in SelectAdresse, so if both flags are true the
        /// address goes to RgAdresse; if neither is set, SelectAdresse changes nothing.
        /// </summary>
        public bool SelectingBauAdresse { get; set; } = false;
        public bool SelectingRechnungsAdresse { get; set; } = false;

        private Anlage _Anlage;
        public Anlage Anlage { get { return _Anlage; } set { _Anlage = value; NotifyPropertyChanged("Anlage"); } }

        private Adresse _ObjAdresse;
        public Adresse ObjAdresse { get { return _ObjAdresse; } set { _ObjAdresse = value; NotifyPropertyChanged("ObjAdresse"); } }

        private Adresse _RgAdresse;
        public Adresse RgAdresse
        {
            get
            {
                return _RgAdresse;
            }
            set
            {
                _RgAdresse = value;
                NotifyPropertyChanged("RgAdresse");
                // Runs after the backing field is stored and the change is raised, so the view
                // model sees the new value.
                neuerAuftragViewModel.RgAdresseChanged();
            }
        }

        /// <summary>
        /// Starts as new KDAuftr(0) and collects the free-text fields that Update sends; it is
        /// saved directly only when no matching stored record is found after upload.
        /// </summary>
        public KDAuftr Auftrag { get; protected set; }

        private string _AdrBauSuchwort;
        public string AdrBauSuchwort
        {
            get
            {
                return _AdrBauSuchwort;
            }
            set
            {
                _AdrBauSuchwort = value;
                NotifyPropertyChanged("AdrBauSuchwort");
            }
        }

        private string _AnlageName;
        public string AnlageName
        {
            get
            {
                return _AnlageName;
            }
            set
            {
                _AnlageName = value;
                NotifyPropertyChanged("AnlageName");
            }
        }

        private List<Personal> _Personalliste;
        public List<Personal> Personalliste
        {
            get
            {
                return _Personalliste;
            }
            set
            {
                _Personalliste = value;
                NotifyPropertyChanged("Personalliste");
            }
        }

        private Personal _Personal;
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

        private DateTime? _Datum;
        public DateTime? Datum
        {
            get
            {
                return _Datum;
            }
            set
            {
                _Datum = value;
                NotifyPropertyChanged("Datum");
            }
        }

        private string _Termin;
        public string Termin
        {
            get
            {
                return _Termin;
            }
            set
            {
                _Termin = value;
                NotifyPropertyChanged("Termin");
            }
        }

        private bool _IsKarteikarteEnabled;
        public bool IsKarteikarteEnabled
        {
            get
            {
                return _IsKarteikarteEnabled;
            }
            set
            {
                _IsKarteikarteEnabled = value;
                NotifyPropertyChanged("IsKarteikarteEnabled");
            }
        }

        private bool _IsWartungstermineEnabled;
        public bool IsWartungstermineEnabled
        {
            get
            {
                return _IsWartungstermineEnabled;
            }
            set
            {
                _IsWartungstermineEnabled = value;
                NotifyPropertyChanged("IsWartungstermineEnabled");
            }
        }

        private bool _IsLogbuchEnabled;
        public bool IsLogbuchEnabled
        {
            get
            {
                return _IsLogbuchEnabled;
            }
            set
            {
                _IsLogbuchEnabled = value;
                NotifyPropertyChanged("IsLogbuchEnabled");
            }
        }

        private TimeSpan? _Biszeit;
        public TimeSpan? Biszeit
        {
            get
            {
                return _Biszeit;
            }
            set
            {
                _Biszeit = value;
                NotifyPropertyChanged("Biszeit");
            }
        }

        private TimeSpan? _Vonzeit;
        public TimeSpan? Vonzeit
        {
            get
            {
                return _Vonzeit;
            }
            set
            {
                _Vonzeit = value;
                NotifyPropertyChanged("Vonzeit");
            }
        }
        #endregion
        /// <summary>
        /// Defaults the appointment to today from 07:00 to 08:00, and Termin holds the text form of
        /// that date.
        /// </summary>
        public NeuerAuftragModel(string previousPageTitle, List<Personal> personalliste, Personal personal) : base(previousPageTitle)
        {
            PageTitle = "Neuer Auftrag";
            Auftrag = new KDAuftr(0);
            Personal = personal;
            Personalliste = personalliste;

            Datum = DateTime.Today;
            Vonzeit = TimeSpan.FromHours(7);
            Biszeit = TimeSpan.FromHours(8);
            Termin = Datum.ToString();
        }

        public void SelectAdresse(Adresse adresse)
        {
            if (SelectingRechnungsAdresse)
            {
                RgAdresse = adresse;
            }
            else if (SelectingBauAdresse)
            {
                // A previously chosen plant is dropped when its location address has a different
                // LabelId than the new building address, so the plant and building address always
                // refer to the same site.
                if (Anlage != null && Anlage.StandortAdr.LabelId != adresse.LabelId)
                {
                    Anlage = null;
                    AnlageName = "";
                }
                ObjAdresse = adresse;
                AdrBauSuchwort = ObjAdresse.Suchwort;
                // A building address whose AdrRg has LabelId 0 bills to itself. Otherwise AdrRg is
                // used, so a null AdrRg leaves RgAdresse null, because null?.LabelId does not
                // equal 0.
                RgAdresse = ObjAdresse.AdrRg?.LabelId == 0 ? ObjAdresse : ObjAdresse.AdrRg;
            }
        }

        /// <summary>
        /// Also accepts null. With null, AnlageName becomes empty and all three Is…Enabled flags
        /// become false.
        /// </summary>
        public void SelectAnlage(Anlage selectedAnlage)
        {
            Anlage = selectedAnlage;
            AnlageName = Anlage?.Anzeigename ?? "";
            neuerAuftragViewModel.DeviceId = "";
            // Each tab is enabled only when there is something to show: index card entries,
            // maintenance dates, or log entries. The log entry count is checked only when an index
            // card exists.
            IsKarteikarteEnabled = (Anlage?.Karteikarte != null && Anlage.Karteikarte.Eintraege.Count > 0);
            IsWartungstermineEnabled = (Anlage?.WartungstermineList != null && Anlage.WartungstermineList.Count > 0);
            IsLogbuchEnabled = (Anlage?.Karteikarte != null && Anlage.AnzLogEintraege > 0);
            neuerAuftragViewModel.AnlageChanged();
        }

        /// <summary>
        /// Missing references are sent as 0. Datum, Vonzeit and Biszeit are passed separately, and
        /// the upload call returns the new label id together with a message.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            (int labelId, string msg) = await KDAuftr.SaveAndUploadNeuerAuftrag(Personal.LabelId, Auftrag.Anrufer,
                 Auftrag.Verantwortlicher?.LabelId ?? 0, Auftrag.Auftragtext, Auftrag.Anmerkung,
                 RgAdresse?.LabelId ?? 0, ObjAdresse?.LabelId ?? 0, Anlage?.LabelId ?? 0, Auftrag.Auftragsdatum,
                 Datum, Vonzeit, Biszeit, Auftrag.Terminanmerkung);

			// A label id of zero or less means no local write happens, and only the message is
			// returned.
			if (labelId > 0)
			{
				// If the uploaded order already exists locally, its record is overwritten with the
				// form values, so the local copy matches what was sent.
				var gespeicherterAuftrag = KDAuftrProperties.GetFromDb(labelId);
				if (gespeicherterAuftrag != null)
				{
					gespeicherterAuftrag.LabelId = labelId;
					gespeicherterAuftrag.MonteurLabelId = Personal.LabelId;
					gespeicherterAuftrag.Anrufer = Auftrag.Anrufer;
					gespeicherterAuftrag.VerantwortlicherLabelId = Auftrag.Verantwortlicher?.LabelId ?? 0;
					gespeicherterAuftrag.Auftragtext = Auftrag.Auftragtext;
					gespeicherterAuftrag.Anmerkung = Auftrag.Anmerkung;
					gespeicherterAuftrag.AdrRgLabelId = RgAdresse?.LabelId ?? 0; ;
					gespeicherterAuftrag.AdrBauLabelId = ObjAdresse?.LabelId ?? 0;
					gespeicherterAuftrag.AnlageLabelId = Anlage?.LabelId ?? 0;
					gespeicherterAuftrag.Auftragsdatum = Auftrag.Auftragsdatum;
					// Start and end are combined from the date and each time. With the defaults,
					// this gives today 07:00 to today 08:00; a null time falls back to midnight of
					// that day.
					gespeicherterAuftrag.Termineingrenzung = new CalendarInterval(new DatetimeInterval((Datum ?? DateTime.Today) + (Vonzeit ?? TimeSpan.Zero),
                                                              (Datum ?? DateTime.Today) + (Biszeit ?? TimeSpan.Zero)));
					gespeicherterAuftrag.Terminanmerkung = Auftrag.Terminanmerkung;
					gespeicherterAuftrag.SaveToDb();
				}
				else
				{
					// When no local record exists, the form's own order takes the returned id and
					// is saved instead.
					Auftrag.LabelId = labelId;
					Auftrag.SaveToDb();
				}
			}

            // The message is returned whether or not the upload produced a label id.
            return msg;
        }
    }
}
