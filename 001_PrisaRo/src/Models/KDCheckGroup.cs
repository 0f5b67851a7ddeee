/*
 * Groups KDCheck items as an observable collection linked to an Auftrag, an Anlage, both or
 * neither, each identified by a label id. A linked object loads from the database on first access
 * when its id is positive, and setting an object keeps its id in sync. Title builds a heading from
 * whichever link is set. Copy yields a separate group with copied items and copied linked objects.
 */
using PrisaRo.Data;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaRo.Models
{
    public class KDCheckGroup : ItemObservableCollection<KDCheck>
    {
        /// <summary>
        /// Hides an inherited NotifyPropertyChanged and raises PropertyChanged through
        /// OnPropertyChanged.
        /// </summary>
        public new virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public bool IsKdabschluss { get; set; }


        public string Title
        {
            get
            {
                // An Anlage link takes precedence over an Auftrag link. These checks use != 0
                // while loading needs a positive id, so a negative id or a failed load falls back
                // to the generic text. Reading Title can trigger the database loads.
                if (AnlageLabelId != 0)
                {
                    if (Anlage == null)
                    {
                        return $"{(IsKdabschluss ? "Abschluss-Checkliste" : "Checkliste")} zur Anlage oder zum Gerät";
                    }

                    var titletext = Anlage.IsGeraet ? "Gerät: " + Anlage.Anzeigename : "Anlage: " + Anlage.Anzeigename;
                    if (IsKdabschluss)
                    {
                        // Appending m or r forms the German zum Gerät or zur Anlage.
                        titletext = "Abschluss-Checkliste zu"+(Anlage.IsGeraet?"m ":"r ") + titletext;
                    }

                    if (!string.IsNullOrEmpty(Anlage.Standorttext))
                        titletext += System.Environment.NewLine + "Standort: " + Anlage.Standorttext;

                    return titletext;
                }
                else if (AuftragLabelId != 0)
                {
                    if (Auftrag == null)
                    {
                        return $"{(IsKdabschluss ? "Abschluss-Checkliste" : "Checkliste")} zum Auftrag";
                    }

                    if (IsKdabschluss)
                    {
                        return "Abschluss-Checkliste zum Auftrag: " + Auftrag.Auftrnr;
                    }
                    else
                    {
                        return "Auftrag: " + Auftrag.Auftrnr;
                    }
                }
                else
                {
                    if (IsKdabschluss)
                    {
                        return "Abschluss-Checkliste";
                    }

                    return "Checkliste";
                }
            }
        }

        public int AuftragLabelId { get; set; }

        private KDAuftr _Auftrag;
        public KDAuftr Auftrag
        {
            get
            {
                // The object is loaded once and then cached, but a null result is retried on every
                // access. Changing AuftragLabelId later does not replace an already cached object.
                if (AuftragLabelId > 0 && _Auftrag == null)
                {
                    _Auftrag = KDAuftrProperties.GetFromDb(AuftragLabelId);
                }
                return _Auftrag;
            }
            set
            {
                // Setting null resets the id to 0, and only Auftrag is notified, not Title.
                _Auftrag = value;
                AuftragLabelId = _Auftrag?.LabelId ?? 0;
                NotifyPropertyChanged();
            }
        }

        public int AnlageLabelId { get; set; }
        private Anlage _Anlage;
        public Anlage Anlage
        {
            get
            {
                if (AnlageLabelId > 0 && _Anlage == null)
                {
                    _Anlage = Anlage.GetFromDb(AnlageLabelId);
                }
                return _Anlage;
            }
            set
            {
                _Anlage = value;
                AnlageLabelId = _Anlage?.LabelId ?? 0;
                NotifyPropertyChanged();
            }
        }



        //Konstruktoren
        public KDCheckGroup(int auftragLabelId, int anlageLabelId) : base()
        {
            AuftragLabelId = auftragLabelId;
            AnlageLabelId = anlageLabelId;
        }

        public KDCheckGroup(int auftragLabelId, int anlageLabelId, ItemObservableCollection<KDCheck> list) : base(list)
        {
            AuftragLabelId = auftragLabelId;
            AnlageLabelId = anlageLabelId;
        }

        public KDCheckGroup(KDAuftr auftrag, Anlage anlage, ItemObservableCollection<KDCheck> list) : base(list)
        {
            Auftrag = auftrag;
            Anlage = anlage;
        }

        public KDCheckGroup Copy()
        {
            // Items are copied one by one. The initializer then sets Auftrag and Anlage, which
            // overwrite the ids passed to the constructor, so a link whose load returned null ends
            // with id 0 in the copy.
            return new KDCheckGroup(this.AuftragLabelId, this.AnlageLabelId, new ItemObservableCollection<KDCheck>(this.Select(checkItem => checkItem.Copy()).ToList()))
            {
                Auftrag = this.Auftrag?.Copy(),
                Anlage = this.Anlage?.Copy(),
                IsKdabschluss = this.IsKdabschluss
            };
        }
    }
}
