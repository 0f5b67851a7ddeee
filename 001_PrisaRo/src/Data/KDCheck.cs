/*
 * Maps one checklist row to a database entity that also raises change notifications for UI
 * binding. Property setters store a value and then announce it through NotifyPropertyChanged. The
 * OK, NichtOK and Korrigiert setters keep at most one of the three flags true, and they also
 * announce the computed StatusColor. KarteiLabelId and the lazily loaded Karteieintrag are kept in
 * step with each other. SaveToDb persists the row and its linked Karteieintrag, either in a
 * context the caller passes in or in one it creates, saves and disposes itself.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Xamarin.Forms;

namespace PrisaRo.Data
{
    public class KDCheck :INotifyPropertyChanged
    {
        [NotMapped]
        private int _LabelId;
        [NotMapped]
        private int _KdAuftragId;
        [NotMapped]
        private int _AnlageId;
        [NotMapped]
        private int _Reihenfolge;
        [NotMapped]
        private string _Leistungstext;
        [NotMapped]
        private int _Zeilenart;
        [NotMapped]
        private bool _OK;
        [NotMapped]
        private bool _NichtOK;
        [NotMapped]
        private bool _Korrigiert;
        [NotMapped]
        private DateTime _Ausgefuehrt;
        [NotMapped]
        private string _Bemerkung;
        [NotMapped]
        private string _Merkmal;
        [NotMapped]
        private string _Artikelnr;
        [NotMapped]
        private int _Katnr;
        [NotMapped]
        private double _Anzahl;
        [NotMapped]
        private bool _Aktiv;
        [NotMapped]
        private bool _Unsichtbar;
        [NotMapped]
        private int _KarteiLabelId;
        [NotMapped]
        private Karteieintrag _Karteieintrag;
        [NotMapped]
        private bool _Ueberschrift;
        [NotMapped]
        private bool _Anmerkung;
        [NotMapped]
        private string _Eingabetext;
        [NotMapped]
        private ChecklisteArt _Art;
        [NotMapped]
        private bool _Bearbeitet;

        /// <summary>
        /// Zero means the row has not been stored yet. SaveToDb then tries to take the Id of an
        /// existing row that has the same LabelId.
        /// </summary>
        [Key]
        public int Id { get; set; } // ID für DB

        public int LabelId
        {
            get
            {
                return _LabelId;
            }
            set
            {
                _LabelId = value;
                // With no argument, CallerMemberName passes "LabelId". The other plain setters
                // below work the same way.
                NotifyPropertyChanged();
            }
        }
        public int KdAuftragId
        {
            get
            {
                return _KdAuftragId;
            }
            set
            {
                _KdAuftragId = value;
                NotifyPropertyChanged();
            }
        }
        public int AnlageId
        {
            get
            {
                return _AnlageId;
            }
            set
            {
                _AnlageId = value;
                NotifyPropertyChanged();
            }
        }
        public int Reihenfolge
        {
            get
            {
                return _Reihenfolge;
            }
            set
            {
                _Reihenfolge = value;
                NotifyPropertyChanged();
            }
        }
        public string Leistungstext
        {
            get
            {
                return _Leistungstext;
            }
            set
            {
                _Leistungstext = value;
                NotifyPropertyChanged();
            }
        }
        public int Zeilenart
        {
            get
            {
                return _Zeilenart;
            }
            set
            {
                _Zeilenart = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Checked in a fixed order: OK wins over NichtOK, which wins over Korrigiert. The color is
        /// Transparent only when all three are false. It has no setter, so the three flag setters
        /// announce it themselves.
        /// </summary>
        [NotMapped]
        public Color StatusColor
        {
            get
            {
                if (this.OK)
                {
                    return Color.Green;
                }
                if (this.NichtOK)
                {
                    return Color.Red;
                }
                if (this.Korrigiert)
                {
                    return Color.Yellow;
                }
                return Color.Transparent;
            }
        }
        /// <summary>
        /// A row can be ticked only if it is active, is neither a remark nor a heading, and has no
        /// article number. For example, Aktiv with Artikelnr "" gives true, but Artikelnr "4711"
        /// gives false.
        /// </summary>
        [NotMapped]
        public bool IsAnkreuzbar
        {
            get
            {
                return this.Aktiv && !this.Anmerkung && !this.Ueberschrift && string.IsNullOrEmpty(this.Artikelnr);
            }
        }

        public bool OK
        {
            get
            {
                return _OK;
            }
            set
            {
                _OK = value;
                this.NotifyPropertyChanged("OK");
                // Only setting true clears the other two flags. Setting false leaves them as they
                // are, so all three may end up false. The backing fields are written directly, so
                // the other setters' clearing logic does not run again.
                if(_OK)
                {
                    _NichtOK = false;
                    _Korrigiert = false;
                    NotifyPropertyChanged("NichtOK");
                    NotifyPropertyChanged("Korrigiert");
                }
                    
                // Always raised, even when the value did not change, because the color depends on
                // all three flags.
                this.NotifyPropertyChanged("StatusColor");
            }
        }
        public bool NichtOK
        {
            get
            {
                return _NichtOK;
            }
            set
            {
                // Mirrors the OK setter: when true, it clears OK and Korrigiert.
                _NichtOK = value;
                this.NotifyPropertyChanged("NichtOK");
                if (_NichtOK)
                {
                    _OK = false;
                    _Korrigiert = false;
                    NotifyPropertyChanged("OK");
                    NotifyPropertyChanged("Korrigiert");
                }
                    
                this.NotifyPropertyChanged("StatusColor");
            }
        }
        public bool Korrigiert
        {
            get
            {
                return _Korrigiert;
            }
            set
            {
                // Mirrors the OK setter: when true, it clears OK and NichtOK.
                _Korrigiert = value;
                this.NotifyPropertyChanged("Korrigiert");
                if (_Korrigiert)
                {
                    _OK = false;
                    _NichtOK = false;
                    NotifyPropertyChanged("OK");
                    NotifyPropertyChanged("NichtOK");
                }
                    
                this.NotifyPropertyChanged("StatusColor");
            }
        }
        public DateTime Ausgefuehrt
        {
            get
            {
                return _Ausgefuehrt;
            }
            set
            {
                _Ausgefuehrt = value;
                NotifyPropertyChanged();
            }
        }
        public string Bemerkung
        {
            get
            {
                return _Bemerkung;
            }
            set
            {
                _Bemerkung = value;
                NotifyPropertyChanged();
            }
        }
        public string Merkmal
        {
            get
            {
                return _Merkmal;
            }
            set
            {
                _Merkmal = value;
                NotifyPropertyChanged();
            }
        }
        public string Artikelnr
        {
            get
            {
                return _Artikelnr;
            }
            set
            {
                _Artikelnr = value;
                NotifyPropertyChanged();
            }
        }
        public int Katnr
        {
            get
            {
                return _Katnr;
            }
            set
            {
                _Katnr = value;
                NotifyPropertyChanged();
            }
        }
        public double Anzahl
        {
            get
            {
                return _Anzahl;
            }
            set
            {
                _Anzahl = value;
                NotifyPropertyChanged();
            }
        }
        public bool Aktiv
        {
            get
            {
                return _Aktiv;
            }
            set
            {
                _Aktiv = value;
                NotifyPropertyChanged();
            }
        }
        public bool Unsichtbar
        {
            get
            {
                return _Unsichtbar;
            }
            set
            {
                _Unsichtbar = value;
                NotifyPropertyChanged();
            }
        }

        public int KarteiLabelId
        {
            get
            {
                return _KarteiLabelId;
            }
            set
            {
                _KarteiLabelId = value;
                // Drops a cached Karteieintrag that belongs to a different label, so the next
                // getter call loads the matching one. When this is called from the Karteieintrag
                // setter, the ids already match and the new object is kept.
                if (_Karteieintrag != null && _Karteieintrag.LabelId != KarteiLabelId)
                {
                    _Karteieintrag = null;
                    NotifyPropertyChanged("Karteieintrag");
                }
                NotifyPropertyChanged();
            }
        }
        [NotMapped]
        public Karteieintrag Karteieintrag
        {
            get
            {
                // Loads lazily and only for a nonzero id. If the lookup returns null, the field
                // stays null and each later read tries the lookup again.
                if (_Karteieintrag == null && KarteiLabelId != 0)
                {
                    _Karteieintrag = Karteieintrag.GetFromDb(KarteiLabelId);
                }
                return _Karteieintrag;
            }
            set
            {
                _Karteieintrag = value;
                // Keeps the id in step with the object: assigning null sets KarteiLabelId to 0,
                // and an entry with LabelId 12 sets it to 12.
                if (KarteiLabelId != (_Karteieintrag?.LabelId ?? 0))
                {
                    KarteiLabelId = _Karteieintrag?.LabelId ?? 0;
                }
                NotifyPropertyChanged();
            }
        }
        public bool Ueberschrift
        {
            get
            {
                return _Ueberschrift;
            }
            set
            {
                _Ueberschrift = value;
                NotifyPropertyChanged();
            }
        }
        public bool Anmerkung
        {
            get
            {
                return _Anmerkung;
            }
            set
            {
                _Anmerkung = value;
                NotifyPropertyChanged();
            }
        }
        public string Eingabetext
        {
            get
            {
                return _Eingabetext;
            }
            set
            {
                _Eingabetext = value;
                NotifyPropertyChanged();
            }
        }
        public ChecklisteArt Art
        {
            get
            {
                return _Art;
            }
            set
            {
                _Art = value;
                NotifyPropertyChanged();
            }
        }
        public bool Bearbeitet
        {
            get
            {
                return _Bearbeitet;
            }
            set
            {
                _Bearbeitet = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Uses its own short-lived context, so the returned entity is not tracked by any context
        /// the caller holds. Returns null when no row has that LabelId.
        /// </summary>
        public static KDCheck GetFromDb(int labelId)
        {
            using (var dbContext = new SqliteDB())
            {
                return  dbContext.Checklisten.FirstOrDefault(c => c.LabelId == labelId);
            }
        }
        /// <summary>
        /// A caller that passes a context keeps ownership of it. The entity is only staged with
        /// Update, and the caller must call SaveChanges. Without a context, one is created here,
        /// saved and disposed.
        /// </summary>
        public void SaveToDb(SqliteDB dbContext = null)
        {
            bool disposeDbContext = false;
            if (dbContext == null)
            {
                dbContext = new SqliteDB();
                disposeDbContext = true;
            }
            if(Id == 0)
            {
                // Adopting the stored Id makes Update modify the existing row for this LabelId.
                // Otherwise it would be handled as a new entity whose key is still 0.
                var existing = KDCheck.GetFromDb(this.LabelId);
                if(existing != null)
                {
                    this.Id = existing.Id;
                }
            }
            // Reading Karteieintrag here may trigger its lazy load. The linked entry is saved by
            // its own SaveToDb, not through the context passed in.
            if(_KarteiLabelId != 0 && Karteieintrag != null)
            {
                Karteieintrag.SaveToDb();
            }
            dbContext.Update(this);
            // Changes are committed only when this method created the context. A caller-supplied
            // context is neither saved nor disposed.
            if(disposeDbContext)
            {
                dbContext.SaveChanges();
                dbContext.Dispose();
            }
        }
        public KDCheck Copy()
        {
            // MemberwiseClone makes a shallow copy. The clone shares the same Karteieintrag
            // instance and the PropertyChanged subscribers present at copy time.
            return (KDCheck)this.MemberwiseClone();
        }

        public virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Raises the event only when there is at least one subscriber.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The numbering starts at 1, so the default value 0 of an unset Art matches no named
        /// member.
        /// </summary>
        public enum ChecklisteArt
        {
            KD = 1,
            ANLAGE = 2,
            VORLAGE = 3,
            KDABSCHLUSS = 4
        }
    }
}
