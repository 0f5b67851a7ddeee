/*
 * Holds a priority number and its display text, filled from the database lookup by number; the
 * change event fires only when a caller invokes NotifyPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrisaRo.Models
{
    public class KDPrioritaet : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public int LabelID { get; set; }
        public string Priotext { get; set; }

        public static KDPrioritaet FromDB(int labelId)
        {
            var obj = new KDPrioritaet();
            var prio = Data.Prioritaet.GetFromDbByNummer(labelId);

            obj.LabelID = labelId;

            // An unknown number still yields an object, with LabelID set and Priotext left null.
            if (prio != null)
            {
                obj.Priotext = prio.Text;
            }

            return obj;
        }
    }
}
