/*
 * Lets the user edit a date-time range as four parts, a start date, end date, start time and end
 * time, and keeps them in step with one two-way bound DatetimeInterval. Button commands choose
 * which part is being edited, show either the date picker or the time picker, and paint that
 * part's border purple. When a date is picked or a time changes, the Fix methods fill in missing
 * parts, repair an inverted range and write a new DatetimeInterval. OnPropertyChanged splits any
 * new DatetimeInterval back into the four parts and forwards AktiveUhrzeit, the time picker's
 * value, to whichever time is being gathered. The two private gathering flags are the shared state
 * that decides whether a time change rebuilds the interval.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using PrisaRo.Models;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatetimeIntervalPicker : ContentView
    {

        /// <summary>
        /// Two-way, so a range set from outside is split into the parts, and a range built here is
        /// passed back out.
        /// </summary>
        public static readonly BindableProperty DatetimeIntervalProperty =
          BindableProperty.Create(nameof(DatetimeInterval), typeof(DatetimeInterval?), typeof(DatetimeIntervalPicker), default(DatetimeInterval), BindingMode.TwoWay);

        public static readonly BindableProperty StartdatumProperty =
          BindableProperty.Create(nameof(Startdatum), typeof(DateTime?), typeof(DatetimeIntervalPicker), default(DateTime?), BindingMode.TwoWay);

        public static readonly BindableProperty EnddatumProperty =
          BindableProperty.Create(nameof(Enddatum), typeof(DateTime?), typeof(DatetimeIntervalPicker), default(DateTime?), BindingMode.TwoWay);

        /// <summary>
        /// OneWay. Inside this control, Startzeit and Endzeit are written from the interval and
        /// from AktiveUhrzeit, and their changes are handled in OnPropertyChanged.
        /// </summary>
        public static readonly BindableProperty StartzeitProperty =
          BindableProperty.Create(nameof(Startzeit), typeof(TimeSpan?), typeof(DatetimeIntervalPicker), default(TimeSpan?), BindingMode.OneWay);

        public static readonly BindableProperty EndzeitProperty =
          BindableProperty.Create(nameof(Endzeit), typeof(TimeSpan?), typeof(DatetimeIntervalPicker), default(TimeSpan?), BindingMode.OneWay);

        public static readonly BindableProperty IsDatepickerVisibleProperty =
          BindableProperty.Create(nameof(IsDatepickerVisible), typeof(bool), typeof(DatetimeIntervalPicker), false, BindingMode.OneWay);

        /// <summary>
        /// Tells the date picker whether the start date or the end date is being picked. The
        /// Activate methods switch it.
        /// </summary>
        public static readonly BindableProperty DateSelectionProperty =
          BindableProperty.Create(nameof(DateSelection), typeof(DateIntervalPicker.DateSelection), typeof(DatetimeIntervalPicker), DateIntervalPicker.DateSelection.StartDate, BindingMode.OneWay);

        public static readonly BindableProperty IsTimepickerVisibleProperty =
          BindableProperty.Create(nameof(IsTimepickerVisible), typeof(bool), typeof(DatetimeIntervalPicker), false, BindingMode.OneWay);

        public static readonly BindableProperty StartdatumBorderColorProperty =
          BindableProperty.Create(nameof(StartdatumBorderColor), typeof(Color), typeof(DatetimeIntervalPicker), default(Color), BindingMode.OneWay);

        public static readonly BindableProperty StartzeitBorderColorProperty =
          BindableProperty.Create(nameof(StartzeitBorderColor), typeof(Color), typeof(DatetimeIntervalPicker), default(Color), BindingMode.OneWay);

        public static readonly BindableProperty EnddatumBorderColorProperty =
          BindableProperty.Create(nameof(EnddatumBorderColor), typeof(Color), typeof(DatetimeIntervalPicker), default(Color), BindingMode.OneWay);

        public static readonly BindableProperty EndzeitBorderColorProperty =
          BindableProperty.Create(nameof(EndzeitBorderColor), typeof(Color), typeof(DatetimeIntervalPicker), default(Color), BindingMode.OneWay);

        /// <summary>
        /// Holds the time shown in the time picker. On activation it is loaded from Startzeit or
        /// Endzeit, and a later change is copied back to the time whose gathering flag is set.
        /// </summary>
        public static readonly BindableProperty AktiveUhrzeitProperty =
          BindableProperty.Create(nameof(AktiveUhrzeit), typeof(TimeSpan?), typeof(DatetimeIntervalPicker), default(TimeSpan?), BindingMode.TwoWay);

        /// <summary>
        /// When true, picking an end date moves on to the start time instead of returning to the
        /// start date.
        /// </summary>
        public static readonly BindableProperty IsTimeEditableProperty = 
            BindableProperty.Create(nameof(IsTimeEditable), typeof(bool), typeof(DatetimeIntervalPicker), false, BindingMode.OneWay);


        public DatetimeInterval? DatetimeInterval
        {
            get { return (DatetimeInterval?)GetValue(DatetimeIntervalProperty); }
            set { SetValue(DatetimeIntervalProperty, value); }
        }

        public DateTime? Startdatum
        {
            get { return (DateTime?)GetValue(StartdatumProperty); }
            set { SetValue(StartdatumProperty, value); }
        }

        /// <summary>
        /// Each read builds a new Command. After the start date is picked, the range is rebuilt
        /// with the start side winning any conflict, and the end date is offered next.
        /// </summary>
        public ICommand StartDatePickedCommand
        {
            get
            {
                return new Command((object obj) =>
                {
                    // Startdatum.Value throws InvalidOperationException if no start date is set,
                    // so a date must already be in Startdatum when the command runs.
                    FixTimeComponentsAndSetDateTimeSpanFromStartDate(Startdatum.Value);
                    ActivateEndDateSelection();
                });
            }
        }

        public DateTime? Enddatum
        {
            get { return (DateTime?)GetValue(EnddatumProperty); }
            set { SetValue(EnddatumProperty, value); }
        }

        /// <summary>
        /// After the end date is picked, the range is rebuilt with the end date and end time
        /// winning any conflict.
        /// </summary>
        public ICommand EndDatePickedCommand
        {
            get
            {
                return new Command((object obj) =>
                {
                    FixTimeComponentsAndSetDateTimeSpanFromEndDate(Enddatum.Value);
                    // Ends the date sequence. With editable times the start time is offered next;
                    // otherwise the cycle returns to the start date.
                    if (IsTimeEditable)
                    {
                        ActivateStartTimeSelection();
                    }
                    else
                    {
                        ActivateStartDateSelection();
                    }
                });
            }
        }

        public TimeSpan? Startzeit
        {
            get { return (TimeSpan?)GetValue(StartzeitProperty); }
            set { SetValue(StartzeitProperty, value); }
        }

        public TimeSpan? Endzeit
        {
            get { return (TimeSpan?)GetValue(EndzeitProperty); }
            set { SetValue(EndzeitProperty, value); }
        }

        public bool IsDatepickerVisible
        {
            get { return (bool)GetValue(IsDatepickerVisibleProperty); }
            set { SetValue(IsDatepickerVisibleProperty, value); }
        }

        public DateIntervalPicker.DateSelection DateSelection
        {
            get { return (DateIntervalPicker.DateSelection)GetValue(DateSelectionProperty); }
            set { SetValue(DateSelectionProperty, value); }
        }

        public bool IsTimepickerVisible
        {
            get { return (bool)GetValue(IsTimepickerVisibleProperty); }
            set { SetValue(IsTimepickerVisibleProperty, value); }
        }

        public Color StartdatumBorderColor
        {
            get { return (Color)GetValue(StartdatumBorderColorProperty); }
            set { SetValue(StartdatumBorderColorProperty, value); }
        }

        public Color StartzeitBorderColor
        {
            get { return (Color)GetValue(StartzeitBorderColorProperty); }
            set { SetValue(StartzeitBorderColorProperty, value); }
        }

        public Color EnddatumBorderColor
        {
            get { return (Color)GetValue(EnddatumBorderColorProperty); }
            set { SetValue(EnddatumBorderColorProperty, value); }
        }

        public Color EndzeitBorderColor
        {
            get { return (Color)GetValue(EndzeitBorderColorProperty); }
            set { SetValue(EndzeitBorderColorProperty, value); }
        }

        public TimeSpan? AktiveUhrzeit
        {
            get { return (TimeSpan?)GetValue(AktiveUhrzeitProperty); }
            set { SetValue(AktiveUhrzeitProperty, value); }
        }

        /// <summary>
        /// True while the time picker edits the start time. It routes AktiveUhrzeit into Startzeit
        /// and lets a Startzeit change rebuild the interval.
        /// </summary>
        private bool IsStartTimeGatheringActive
        {
            get; set;
        }

        /// <summary>
        /// Counterpart for the end time. Each Activate method sets at most one of the two flags.
        /// </summary>
        private bool IsEndTimeGatheringActive
        {
            get; set;
        }

        public bool IsTimeEditable
        {
            get { return (bool)GetValue(IsTimeEditableProperty); }
            set { SetValue(IsTimeEditableProperty, value); }
        }


        /// <summary>
        /// Border color for the parts that are not active, read once from the application
        /// resources.
        /// </summary>
        private Color BorderColorInteractiveFrame { get; set; }


        public DatetimeIntervalPicker()
        {
            InitializeComponent();


            // The cast unboxes the resource, so construction fails if the key is missing or does
            // not hold a Color.
            Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out var resource);
            BorderColorInteractiveFrame = (Color)resource;

            // The control starts with the date picker on the start date.
            ActivateStartDateSelection();
        }

        /// <summary>
        /// Makes both dates non-null, with Startdatum not later than Enddatum. Example: start 10
        /// May and end 8 May with preferStartDateIfRangeInvalid true sets the end to 10 May; with
        /// false the start becomes 8 May. If both dates are null, both become today.
        /// </summary>
        private void FixDateComponents(bool preferStartDateIfRangeInvalid)
        {
            // Stelle sicher dass alle erforderlichen Datumskomponenten definiert sind
            if ((Startdatum == null && Enddatum == null))
            {
                // Nur falls beide Datums undefined: Nimm heute
                DateTime timeNow = DateTime.Today;
                Startdatum = timeNow.Date;
                Enddatum = Startdatum;
            }
            else if (Startdatum == null)
            {
                // Falls Startdatum undefined, setze auf Enddatum
                Startdatum = Enddatum;
            }
            else if (Enddatum == null)
            {
                // Falls Enddatum undefined, setze auf Startdatum
                Enddatum = Startdatum;
            }
            else if (Startdatum <= Enddatum)
            {
                // Vermutlich ein gültiges Datumsintervall, nichts ändern!
            }
            else
            {
                // Ungültiges Intervall: gleiche das nicht bevorzugte Datum an
                if (preferStartDateIfRangeInvalid)
                    Enddatum = Startdatum;
                else
                    Startdatum = Enddatum;
            }
        }

        /// <summary>
        /// Makes both times non-null, then builds DatetimeInterval from each date plus its time of
        /// day. A missing time copies the other one, and that range is written without checking its
        /// order. When both times are present and the end falls before the start, the non-preferred
        /// time is set equal to the preferred one and the interval collapses to a single instant.
        /// </summary>
        private void FixTimeComponentsAndSetDateTimeSpan(DateTime startDate, DateTime endDate, bool preferStartTimeIfRangeInvalid)
        {
            // Stelle sicher dass alle erforderlichen Zeitkomponenten definiert sind
            if ((Startzeit == null) && (Endzeit == null))
            {
                // If no time has been chosen yet, both become midnight.
                Startzeit = Endzeit = new TimeSpan(0, 0, 0);
                this.DatetimeInterval = new DatetimeInterval(startDate + Startzeit.Value, endDate + Endzeit.Value);
                return;
            }

            if (Startzeit == null)
            {
                Startzeit = Endzeit;
                this.DatetimeInterval = new DatetimeInterval(startDate + Startzeit.Value, endDate + Endzeit.Value);
                return;
            }

            if (Endzeit == null)
            {
                Endzeit = Startzeit;
                this.DatetimeInterval = new DatetimeInterval(startDate + Startzeit.Value, endDate + Endzeit.Value);
                return;
            }

            // Example: on the same date, a start of 14:00 and an end of 09:00 give a difference of
            // minus five hours, so the range is repaired below.
            var fixedStartTime = Startzeit.Value;
            var fixedEndTime = Endzeit.Value;
            var fixedStartDateTime = startDate + fixedStartTime;
            var fixedEndDateTime = endDate + fixedEndTime;

            if (fixedEndDateTime - fixedStartDateTime >= TimeSpan.Zero)
            {
                this.DatetimeInterval = new DatetimeInterval(fixedStartDateTime, fixedEndDateTime);
                return;
            }

            // With preferStartTimeIfRangeInvalid true, that example gives Endzeit 14:00 and an
            // interval from the date at 14:00 to the same instant; with false, both times become
            // 09:00. The collapsed interval uses only the preferred side's date and time.
            if (preferStartTimeIfRangeInvalid)
            {
                Endzeit = Startzeit;
                this.DatetimeInterval = new DatetimeInterval(fixedStartDateTime, fixedStartDateTime);
            }
            else
            {
                Startzeit = Endzeit;
                this.DatetimeInterval = new DatetimeInterval(fixedEndDateTime, fixedEndDateTime);
            }
        }

        /// <summary>
        /// FixDateComponents runs first, so Enddatum is non-null and not before the start when it
        /// is read.
        /// </summary>
        private void FixTimeComponentsAndSetDateTimeSpanFromStartDate(DateTime startDate)
        {
            FixDateComponents(preferStartDateIfRangeInvalid: true);

            var endDate = Enddatum.Value;

            FixTimeComponentsAndSetDateTimeSpan(startDate, endDate, preferStartTimeIfRangeInvalid: true);
        }

        /// <summary>
        /// Mirror of the start-date variant. Startdatum is read after the dates are fixed, so it is
        /// not null here.
        /// </summary>
        private void FixTimeComponentsAndSetDateTimeSpanFromEndDate(DateTime endDate)
        {
            FixDateComponents(preferStartDateIfRangeInvalid: false);

            var startDate = Startdatum.Value;

            FixTimeComponentsAndSetDateTimeSpan(startDate, endDate, preferStartTimeIfRangeInvalid: false);
        }

        /// <summary>
        /// Called when Startzeit changes during start-time gathering. Both dates come from the
        /// properties after they are fixed, and the start side wins conflicts.
        /// </summary>
        private void FixTimeComponentsAndSetDateTimeSpanFromStartTime()
        {
            FixDateComponents(preferStartDateIfRangeInvalid: true);

            var startDate = Startdatum.Value;
            var endDate = Enddatum.Value;

            FixTimeComponentsAndSetDateTimeSpan(startDate, endDate, preferStartTimeIfRangeInvalid: true);
        }

        /// <summary>
        /// Called when Endzeit changes during end-time gathering, and the end side wins conflicts.
        /// </summary>
        private void FixTimeComponentsAndSetDateTimeSpanFromEndTime()
        {
            FixDateComponents(preferStartDateIfRangeInvalid: false);

            var startDate = Startdatum.Value;
            var endDate = Enddatum.Value;

            FixTimeComponentsAndSetDateTimeSpan(startDate, endDate, preferStartTimeIfRangeInvalid: false);
        }



        public ICommand StartdatumButtonCommand
        {
            get
            {
                return new Command(ActivateStartDateSelection);
            }
        }

        /// <summary>
        /// Clearing both flags means a time picker change no longer writes Startzeit or Endzeit.
        /// </summary>
        private void ActivateStartDateSelection()
        {
            IsStartTimeGatheringActive = false;
            IsEndTimeGatheringActive = false;

            IsDatepickerVisible = true;
            IsTimepickerVisible = false;
            DateSelection = DateIntervalPicker.DateSelection.StartDate;
            StartdatumBorderColor = Color.Purple;
            EnddatumBorderColor = BorderColorInteractiveFrame;
            StartzeitBorderColor = BorderColorInteractiveFrame;
            EndzeitBorderColor = BorderColorInteractiveFrame;
        }


        public ICommand StartzeitButtonCommand
        {
            get
            {
                return new Command(ActivateStartTimeSelection);
            }
        }

        /// <summary>
        /// The flag is set before AktiveUhrzeit is loaded, so the AktiveUhrzeit change is routed
        /// back into Startzeit.
        /// </summary>
        private void ActivateStartTimeSelection()
        {
            IsStartTimeGatheringActive = true;
            IsEndTimeGatheringActive = false;

            // The time picker starts at the current start time. If Startzeit is null, the
            // AktiveUhrzeit branch in OnPropertyChanged ignores the value.
            AktiveUhrzeit = Startzeit;

            IsDatepickerVisible = false;
            IsTimepickerVisible = true;
            StartdatumBorderColor = BorderColorInteractiveFrame;
            EnddatumBorderColor = BorderColorInteractiveFrame;
            StartzeitBorderColor = Color.Purple;
            EndzeitBorderColor = BorderColorInteractiveFrame;
        }


        public ICommand EnddatumButtonCommand
        {
            get
            {
                return new Command(ActivateEndDateSelection);
            }
        }

        /// <summary>
        /// Marks the end date as the one being picked and clears both flags, so the time picker is
        /// detached.
        /// </summary>
        private void ActivateEndDateSelection()
        {
            IsStartTimeGatheringActive = false;
            IsEndTimeGatheringActive = false;

            IsDatepickerVisible = true;
            IsTimepickerVisible = false;
            DateSelection = DateIntervalPicker.DateSelection.EndDate;
            StartdatumBorderColor = BorderColorInteractiveFrame;
            EnddatumBorderColor = Color.Purple;
            StartzeitBorderColor = BorderColorInteractiveFrame;
            EndzeitBorderColor = BorderColorInteractiveFrame;
        }


        /// <summary>
        /// Same as ActivateStartTimeSelection, but for the end side. It is reached only through
        /// EndzeitButtonCommand, because the picked-date commands never move to the end time.
        /// </summary>
        private void ActivateEndTimeSelection()
        {
            IsStartTimeGatheringActive = false;
            IsEndTimeGatheringActive = true;

            AktiveUhrzeit = Endzeit;

            IsDatepickerVisible = false;
            IsTimepickerVisible = true;
            StartdatumBorderColor = BorderColorInteractiveFrame;
            EnddatumBorderColor = BorderColorInteractiveFrame;
            StartzeitBorderColor = BorderColorInteractiveFrame;
            EndzeitBorderColor = Color.Purple;
        }


        public ICommand EndzeitButtonCommand
        {
            get
            {
                return new Command(() => ActivateEndTimeSelection());
            }
        }

        /// <summary>
        /// Bindable property changes arrive here with the property's name, and each branch reacts
        /// to one property.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == DatetimeIntervalProperty.PropertyName)
            {
                // The flags are saved and cleared while the parts are rewritten. This keeps the
                // Startzeit and Endzeit writes below from triggering a rebuild that would write
                // DatetimeInterval again. The flags are restored afterwards so gathering
                // continues.
                var startGathering = IsStartTimeGatheringActive;
                var endGathering = IsEndTimeGatheringActive;
                IsStartTimeGatheringActive = false;
                IsEndTimeGatheringActive = false;

                // Example: an interval from 3 June 08:30 to 4 June 17:00 gives dates of 3 and 4
                // June and times of 08:30 and 17:00.
                if (DatetimeInterval != null)
                {
                    var currentDatetimeInterval = DatetimeInterval.GetValueOrDefault();
                    Startdatum = currentDatetimeInterval.Start.Date;
                    Startzeit = currentDatetimeInterval.Start.TimeOfDay;
                    Enddatum = currentDatetimeInterval.Ende.Date;
                    Endzeit = currentDatetimeInterval.Ende.TimeOfDay;
                }
                else
                {
                    // A null interval clears all parts, including the time picker value.
                    Startdatum = null;
                    Startzeit = null;
                    Enddatum = null;
                    Endzeit = null;
                    AktiveUhrzeit = null;
                }

                IsStartTimeGatheringActive = startGathering;
                IsEndTimeGatheringActive = endGathering;
            }
            else if (propertyName == StartzeitProperty.PropertyName)
            {
                // A disabled control keeps the new time without rebuilding the interval.
                if (!IsEnabled)
                {
                    return;
                }

                // Only a change made while the start time is being gathered rebuilds the interval.
                // A change coming from the interval branch has the flag cleared.
                if (IsStartTimeGatheringActive)
                {
                    FixTimeComponentsAndSetDateTimeSpanFromStartTime();
                }
            }
            else if (propertyName == EndzeitProperty.PropertyName)
            {
                if (!IsEnabled)
                {
                    return;
                }

                if (IsEndTimeGatheringActive)
                {
                    FixTimeComponentsAndSetDateTimeSpanFromEndTime();
                }
            }
            else if (propertyName == AktiveUhrzeitProperty.PropertyName)
            {
                // A null AktiveUhrzeit, as set when the interval is cleared, is not copied to
                // either time.
                if (AktiveUhrzeit != null)
                {
                    var uhrzeit = AktiveUhrzeit.GetValueOrDefault();

                    // The copy triggers the Startzeit or Endzeit branch above, which rebuilds the
                    // interval while the same flag is still set.
                    if (IsStartTimeGatheringActive)
                    {
                        Startzeit = uhrzeit;
                    }
                    else if (IsEndTimeGatheringActive)
                    {
                        Endzeit = uhrzeit;
                    }
                }
            }
        }
    }

}
