/*
 * Wraps a KDStatus for a picker with selection and enabled flags that notify bound views. Setting
 * Status builds one child wrapper per sub-status, so a tree of wrappers mirrors the status tree.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PrisaRo.Data;

namespace PrisaRo.Overlays
{
    /// <summary>
    /// Status im StatusPickerPopup mit Auswahl-Zustand; ein Hauptstatus bringt seine Unterstati mit
    /// </summary>
    public class SelectableStatus : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        KDStatus status;
        public KDStatus Status
        {
            get => status;
            set
            {
                status = value;
                // Every assignment replaces the whole child list with fresh, unselected, enabled
                // wrappers; a null status gives an empty list.
                Unterstati = value?.Unterstati.Select(u => new SelectableStatus { Status = u }).ToList() ?? new List<SelectableStatus>();
            }
        }

        public List<SelectableStatus> Unterstati { get; private set; } = new List<SelectableStatus>();

        bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set { isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        bool isEnabled = true;
        public bool IsEnabled
        {
            get => isEnabled;
            set { isEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled))); }
        }
    }
}
