/*
 * Shows a modal popup for choosing one or several KDStatus entries, with each main status listed
 * together with its substatuses. Either constructor fills SelectableStati, marks the entries whose
 * status numbers were passed in and collects them in SelectedStati, and the popup then binds to
 * itself. ToggleStatusSelectedCommand keeps SelectedStati and IsUebernehmenButtonEnabled in step
 * as the user taps entries. ConfirmCommand hands the chosen statuses to the callback that matches
 * the mode, and the static Show methods build the popup and push it modally on the main page.
 */
using PrisaRo.Data;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusPickerPopup : BasePopup
    {
        /// <summary>
        /// Backs IsUebernehmenButtonEnabled as a bindable property so the view sees changes; it
        /// starts false and becomes true once at least one status is selected.
        /// </summary>
        public static readonly BindableProperty IsUebernehmenButtonEnabledProperty =
          BindableProperty.Create("IsUebernehmenButtonEnabled", typeof(bool), typeof(StatusPickerPopup), false, BindingMode.OneWay, null);

        public bool IsMultiselectionEnabled { get; set; }

        public Action<KDStatus> ConfirmActionSingleSelection { get; set; }
        public Action<List<KDStatus>> ConfirmActionMultiSelection { get; set; }

        /// <summary>
        /// Holds the main statuses in list order; substatuses are reached through each entry's
        /// Unterstati rather than listed here.
        /// </summary>
        public List<SelectableStatus> SelectableStati { get; set; }

        /// <summary>
        /// Holds the selected entries, main statuses and substatuses alike; in single-selection
        /// mode each tap leaves at most one entry here.
        /// </summary>
        public List<SelectableStatus> SelectedStati { get; set; }

        public bool IsUebernehmenButtonEnabled
        {
            get => (bool)GetValue(IsUebernehmenButtonEnabledProperty);
            set => SetValue(IsUebernehmenButtonEnabledProperty, value);
        }

        /// <summary>
        /// Single-selection mode starts from one preselected status number and offers only the list
        /// from GetHauptstatiBelowErledigt. It passes true so that every entry is enabled
        /// regardless of MobilUnsichtbar.
        /// </summary>
        public StatusPickerPopup(int selectedStatusnummer, Action<KDStatus> confirmAction)
        {
            InitializeComponent();

            IsMultiselectionEnabled = false;
            ConfirmActionSingleSelection = confirmAction;

            List<KDStatus> hauptstati = KDStatus.GetHauptstatiBelowErledigt();
            List<int> initialStatusnummern = new List<int>() { selectedStatusnummer };

            Initialize(initialStatusnummern, hauptstati, true);
            BindingContext = this;
        }

        /// <summary>
        /// Multi-selection mode offers the full main-status list and passes false, so entries with
        /// a nonzero MobilUnsichtbar are shown disabled.
        /// </summary>
        public StatusPickerPopup(List<int> selectedStatusnummern, Action<List<KDStatus>> confirmAction)
        {
            InitializeComponent();

            IsMultiselectionEnabled = true;
            ConfirmActionMultiSelection = confirmAction;

            List<KDStatus> hauptstati = KDStatus.GetHauptstatusliste();
            Initialize(selectedStatusnummern, hauptstati, false);
            BindingContext = this;
        }

        /// <summary>
        /// Builds both lists in one pass over the main statuses. A passed number that matches no
        /// status is ignored, and an empty number list leaves the confirm button disabled.
        /// </summary>
        void Initialize(List<int> selectedStatusnummern, List<KDStatus> hauptstati, bool enableInvisibleStati)
        {
            Title = "Status wählen";

            FrameHorizontalLayoutOptions = new LayoutOptions(LayoutAlignment.Fill, true);

            SelectableStati = new List<SelectableStatus>();
            SelectedStati = new List<SelectableStatus>();

            foreach (KDStatus hauptstatus in hauptstati)
            {
                // An entry stays enabled when its MobilUnsichtbar is 0 or when hidden statuses are
                // allowed; for example, MobilUnsichtbar 1 with enableInvisibleStati false gives
                // IsEnabled false.
                SelectableStatus selectableHauptstatus =
                    new SelectableStatus
                    {
                        Status = hauptstatus,
                        IsEnabled = hauptstatus.MobilUnsichtbar == 0 || enableInvisibleStati
                    };

                if (selectedStatusnummern.Contains(hauptstatus.Statusnummer))
                {
                    selectableHauptstatus.IsSelected = true;
                    SelectedStati.Add(selectableHauptstatus);
                }

                // Substatuses get the same enable rule and the same preselection check as their
                // main status; selecting a main status does not select its substatuses.
                foreach (SelectableStatus selectableUnterstatus in selectableHauptstatus.Unterstati)
                {
                    selectableUnterstatus.IsEnabled = selectableUnterstatus.Status.MobilUnsichtbar == 0
                        || enableInvisibleStati;

                    if (selectedStatusnummern.Contains(selectableUnterstatus.Status.Statusnummer))
                    {
                        selectableUnterstatus.IsSelected = true;
                        SelectedStati.Add(selectableUnterstatus);
                    }
                }

                SelectableStati.Add(selectableHauptstatus);
            }

            // Preselected statuses make the popup confirmable straight away.
            if (SelectedStati.Count > 0)
                IsUebernehmenButtonEnabled = true;
        }

        /// <summary>
        /// Expects the tapped SelectableStatus as the command parameter, because the value is cast
        /// to that type.
        /// </summary>
        public ICommand ToggleStatusSelectedCommand
        {
            get
            {
                return new Command(
                    (obj) =>
                    {
                        SelectableStatus selectableStatus = (SelectableStatus)obj;
                        bool isStatusSelected = selectableStatus.IsSelected;

                        if (IsMultiselectionEnabled)
                        {
                            // Multi mode flips only the tapped entry, and the button turns off
                            // only when the last selection is removed.
                            if (isStatusSelected)
                            {
                                selectableStatus.IsSelected = false;
                                SelectedStati.Remove(selectableStatus);

                                if (SelectedStati.Count == 0)
                                    IsUebernehmenButtonEnabled = false;
                            }
                            else
                            {
                                selectableStatus.IsSelected = true;
                                SelectedStati.Add(selectableStatus);
                                IsUebernehmenButtonEnabled = true;
                            }
                        }
                        else
                        {
                            // Single mode clears every selection first and then reselects the
                            // tapped entry only if it was not selected before. So tapping A and
                            // then B leaves only B selected, and tapping B again leaves nothing
                            // selected.
                            foreach (SelectableStatus ss in SelectedStati)
                                ss.IsSelected = false;

                            SelectedStati.Clear();

                            if (!isStatusSelected)
                            {
                                selectableStatus.IsSelected = true;
                                SelectedStati.Add(selectableStatus);
                                IsUebernehmenButtonEnabled = true;
                            }
                            else
                            {
                                IsUebernehmenButtonEnabled = false;
                            }
                        }
                    });
            }
        }

        public ICommand ConfirmCommand
        {
            get
            {
                return new Command(
                    async (obj) =>
                    {
                        // Does nothing while nothing is selected, which also keeps the index
                        // access below in range.
                        if (SelectedStati.Count == 0)
                            return;

                        if (IsMultiselectionEnabled)
                        {
                            // Copies the underlying statuses in the order they were added to
                            // SelectedStati.
                            List<KDStatus> selectedStati = new List<KDStatus>();
                            foreach (SelectableStatus selectableStatus in SelectedStati)
                                selectedStati.Add(selectableStatus.Status);

                            await PopAndInvokeAction(ConfirmActionMultiSelection, selectedStati);
                        }
                        else
                        {
                            // In single mode the first entry is the one passed on.
                            await PopAndInvokeAction(ConfirmActionSingleSelection, SelectedStati[0].Status);
                        }
                    });
            }
        }

        /// <summary>
        /// Pushes the popup without animation and does not wait for the push to finish; the chosen
        /// status reaches the caller through confirmAction.
        /// </summary>
        public static void ShowSingleSelection(int selectedStatusnummer, Action<KDStatus> confirmAction)
        {
            StatusPickerPopup statusPickerPopup = new StatusPickerPopup(selectedStatusnummer, confirmAction);
            Application.Current.MainPage.Navigation.PushModalAsync(statusPickerPopup, false);
        }

        public static void ShowMultiSelection(List<int> selectedStatusnummern, Action<List<KDStatus>> confirmAction)
        {
            StatusPickerPopup statusPickerPopup = new StatusPickerPopup(selectedStatusnummern, confirmAction);
            Application.Current.MainPage.Navigation.PushModalAsync(statusPickerPopup, false);
        }
    }
}
