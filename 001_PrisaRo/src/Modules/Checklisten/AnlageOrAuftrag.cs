/*
 * Wraps either a plant record or a customer order as the subject of a checklist entry. It exposes
 * a display title, a subtitle and a completed flag, and raises PropertyChanged when any of its
 * three settable properties changes so bound views refresh. Title and Subtitle are worked out on
 * each read from whichever reference is set. When both are set, the plant takes precedence.
 */
namespace PrisaRo.Modules.Checklisten
{
    public class AnlageOrAuftrag : System.ComponentModel.INotifyPropertyChanged
    {

        #region Properties

        PrisaRo.Data.Anlage _Anlage;
        public PrisaRo.Data.Anlage Anlage
        {
            get { return _Anlage; }
            set
            {
                _Anlage = value;
                NotifyPropertyChanged("Anlage");
            }
        }

        PrisaRo.Data.KDAuftr _Auftrag;
        public PrisaRo.Data.KDAuftr Auftrag
        {
            get { return _Auftrag; }
            set
            {
                _Auftrag = value;
                NotifyPropertyChanged(nameof(Auftrag));
            }
        }

        /// <summary>
        /// Falls back to "Checkliste" only when both references are null. For example, an order
        /// with Auftrnr 4711 and no plant yields "Auftrag 4711".
        /// </summary>
        public string Title
        {
            get
            {
                if (Anlage != null)
                {
                    return Anlage.Anzeigename;
                }
                else if (Auftrag != null)
                {
                    return "Auftrag " + Auftrag.Auftrnr;
                }
                return "Checkliste";
            }
        }

        /// <summary>
        /// Title and Subtitle raise no change notification of their own, so views bound to them do
        /// not refresh when Anlage or Auftrag is reassigned.
        /// </summary>
        public string Subtitle
        {
            get
            {
                string result = "";
                if (Anlage != null)
                {
                    // A device with Standorttext "Halle 2" yields "Gerät, Standort: Halle 2". A
                    // null or empty location leaves just the kind.
                    result = Anlage.IsGeraet ? "Gerät" : "Anlage";
                    if (!string.IsNullOrEmpty(Anlage.Standorttext))
                    {
                        result += ", Standort: " + Anlage.Standorttext;
                    }
                    return result;
                }
                else if (Auftrag != null)
                {
                    if (!string.IsNullOrEmpty(Auftrag.Auftragtext))
                    {
                        result = Auftrag.Auftragtext;
                    }
                    return result;
                }
                return "";
            }
        }

        bool _IsFertig;
        public bool IsFertig
        {
            get { return _IsFertig; }
            set
            {
                _IsFertig = value;
                NotifyPropertyChanged("IsFertig");
            }
        }
        #endregion
        /// <summary>
        /// Either argument may be null. The setters raise PropertyChanged here, but no handler can
        /// be attached yet during construction.
        /// </summary>
        public AnlageOrAuftrag(PrisaRo.Data.Anlage anlage, PrisaRo.Data.KDAuftr auftrag)
        {
            this.Anlage = anlage;
            this.Auftrag = auftrag;
        }
        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When the argument is omitted, CallerMemberName fills propertyName with the name of the
        /// calling member.
        /// </summary>
        public virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
