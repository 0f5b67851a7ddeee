/*
 * One titled document group for a grouped list. Gesamt holds the total the source reports, so
 * while paging, Anzahl (the loaded count) can stay below it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PrisaRo.Modules.Dokumente
{
    public class DokumenteListe : ObservableCollection<object>, INotifyPropertyChanged
    {
        public string Gruppenname { get; set; }
        public int Anzahl => this.Count;
        public int Gesamt { get; set; }

        /// <summary>
        /// Because the class re-implements INotifyPropertyChanged, interface subscribers are bound
        /// to this event. They see only what NotifyPropertyChanged raises, not the collection's own
        /// Count notifications.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
