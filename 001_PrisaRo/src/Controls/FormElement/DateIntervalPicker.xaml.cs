/*
 * A month calendar control for choosing a date interval, with a grid of day buttons for one shown
 * month. The constructor shows today's month and builds the grid; the previous/next commands move
 * the month and rebuild it. A tap on a day runs SelectDayCommand, which sets StartDate or EndDate
 * according to Selection and keeps start no later than end. The property-change overrides clear
 * the old endpoint's button before a date changes, then mark the new one and recompute the
 * interval. DayButtons must exist before either date changes, because those overrides index into
 * it by day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateIntervalPicker : ContentView
    {
        #region DependencyProperties

        /// <summary>
        /// Chooses which endpoint the next tapped day sets.
        /// </summary>
        public enum DateSelection
        {
            StartDate,
            EndDate
        };

        /// <summary>
        /// Cycle flips Selection to the other endpoint after each date is set; KeepSelection leaves
        /// it as it is.
        /// </summary>
        public enum DateSelectionBehavior
        {
            Cycle,
            KeepSelection
        };

        public static readonly BindableProperty SelectionProperty =
            BindableProperty.Create("Selection", typeof(DateSelection), typeof(DateIntervalPicker), DateSelection.StartDate, BindingMode.OneWay);
        public static readonly BindableProperty SelectionBehaviorProperty =
            BindableProperty.Create("SelectionBehavior", typeof(DateSelectionBehavior), typeof(DateIntervalPicker), DateSelectionBehavior.Cycle, BindingMode.OneWay);
        /// <summary>
        /// A null StartDate or EndDate means that endpoint is unset; UpdateInterval then marks no
        /// day as inside the interval.
        /// </summary>
        public static readonly BindableProperty StartDateProperty =
            BindableProperty.Create("StartDate", typeof(DateTime?), typeof(DateIntervalPicker), null, BindingMode.OneWay);
        public static readonly BindableProperty EndDateProperty =
            BindableProperty.Create("EndDate", typeof(DateTime?), typeof(DateIntervalPicker), null, BindingMode.OneWay);
        /// <summary>
        /// Each picked command is run with the new date after both dates have been updated.
        /// </summary>
        public static readonly BindableProperty StartDatePickedCommandProperty =
            BindableProperty.Create("StartDatePickedCommand", typeof(ICommand), typeof(DateIntervalPicker), null, BindingMode.TwoWay);
        public static readonly BindableProperty EndDatePickedCommandProperty =
            BindableProperty.Create("EndDatePickedCommand", typeof(ICommand), typeof(DateIntervalPicker), null, BindingMode.TwoWay);

        public DateSelection Selection
        {
            get { return (DateSelection)GetValue(SelectionProperty); }
            set { SetValue(SelectionProperty, value); }
        }
        public DateSelectionBehavior SelectionBehavior
        {
            get { return (DateSelectionBehavior)GetValue(SelectionBehaviorProperty); }
            set { SetValue(SelectionBehaviorProperty, value); }
        }
        public DateTime? StartDate
        {
            get { return (DateTime?)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }
        public DateTime? EndDate
        {
            get { return (DateTime?)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }
        public ICommand StartDatePickedCommand
        {
            get { return (ICommand)GetValue(StartDatePickedCommandProperty); }
            set { SetValue(StartDatePickedCommandProperty, value); }
        }
        public ICommand EndDatePickedCommand
        {
            get { return (ICommand)GetValue(EndDatePickedCommandProperty); }
            set { SetValue(EndDatePickedCommandProperty, value); }
        }

        #endregion

        /// <summary>
        /// Holds one button per day of the shown month, so the button for day d is at index d - 1.
        /// It is replaced on every call to UpdateDays.
        /// </summary>
        private List<IntervalSelectionButton> DayButtons { get; set; }
        /// <summary>
        /// ShownYear and ShownMonth name the displayed month, with the month in the range 1 to 12.
        /// </summary>
        private int ShownYear { get; set; }
        private int ShownMonth { get; set; }

        public DateIntervalPicker()
        {
            InitializeComponent();

            ShownYear = DateTime.Today.Year;
            ShownMonth = DateTime.Today.Month;
            // This setter runs before UpdateDays, which is harmless because only date changes read
            // DayButtons.
            Selection = DateSelection.StartDate;

            UpdateYearMonthInfo();
            UpdateDays();
        }

        public ICommand PreviousMonthCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Going back from January moves to December of the previous year;
                    // NextMonthCommand mirrors this at December.
                    if (ShownMonth == 1)
                    {
                        ShownMonth = 12;
                        ShownYear -= 1;
                    }
                    else
                    {
                        ShownMonth -= 1;
                    }

                    UpdateYearMonthInfo();
                    // UpdateDays creates new buttons, so it also re-applies the selection and
                    // interval marks for the new month.
                    UpdateDays();
                });
            }
        }

        public ICommand NextMonthCommand
        {
            get
            {
                return new Command(() =>
                {
                    if (ShownMonth == 12)
                    {
                        ShownMonth = 1;
                        ShownYear += 1;
                    }
                    else
                    {
                        ShownMonth += 1;
                    }

                    UpdateYearMonthInfo();
                    UpdateDays();
                });
            }
        }

        public ICommand SelectDayCommand
        {
            get
            {
                return new Command((obj) =>
                {
                    // The parameter is the int day number that UpdateDays stores as
                    // CommandParameter.
                    int day = (int)obj;
                    DateTime dateTime = new DateTime(ShownYear, ShownMonth, day);

                    if (Selection == DateSelection.StartDate)
                    {
                        // A start picked after the current end, or with no end set, also moves the
                        // end to the same day. The other endpoint is set first on purpose: in
                        // Cycle mode, setting EndDate while Selection is StartDate does not flip
                        // Selection, and the following StartDate change flips it once. Example:
                        // start 5, end 9, pick 12 leaves start 12, end 12 and Selection EndDate.
                        if (EndDate == null || dateTime > (DateTime)EndDate)
                            EndDate = dateTime;

                        StartDate = dateTime;
                        StartDatePickedCommand?.Execute(StartDate);
                    }
                    else
                    {
                        // An end picked before the current start, or with no start set, pulls the
                        // start to the same day, so the interval never inverts.
                        if (StartDate == null || (DateTime)StartDate > dateTime)
                            StartDate = dateTime;

                        EndDate = dateTime;
                        EndDatePickedCommand?.Execute(EndDate);
                    }
                });
            }
        }

        private void UpdateInterval()
        {
            // if there is no interval, no day is part of one
            if (StartDate == null || EndDate == null || StartDate == EndDate)
            {
                // No interval exists when either date is unset or both are the same, so every day
                // is cleared.
                for (int i = 0; i < DayButtons.Count; i++)
                {
                    DayButtons[i].IsIntervalOpenLeft = false;
                    DayButtons[i].IsIntervalOpenRight = false;
                }
                return;
            }

            DateTime start = (DateTime)StartDate;
            DateTime end = (DateTime)EndDate;
            // monthEnd uses DayButtons.Count as its day, which is the last day of the shown month
            // because UpdateDays makes one button per day.
            DateTime monthStart = new DateTime(ShownYear, ShownMonth, 1);
            DateTime monthEnd = new DateTime(ShownYear, ShownMonth, DayButtons.Count);

            // there is an interval, but it is not visible in the current month
            if (start > monthEnd || end < monthStart)
            {
                // The interval lies wholly before or after the shown month.
                for (int i = 0; i < DayButtons.Count; i++)
                {
                    DayButtons[i].IsIntervalOpenLeft = false;
                    DayButtons[i].IsIntervalOpenRight = false;
                }
                return;
            }

            // interval starts BEFORE this month
            if (start < monthStart)
            {
                // interval spans over this month
                if (end > monthEnd)
                {
                    // Both flags set on every day show the interval running through the whole
                    // month.
                    for (int i = 0; i < DayButtons.Count; i++)
                    {
                        DayButtons[i].IsIntervalOpenLeft = true;
                        DayButtons[i].IsIntervalOpenRight = true;
                    }
                    return;
                }
                // interval ends WITHIN this month
                else
                {
                    // all entries up until the ending point are part of the interval
                    for (int i = 0; i < (end.Day - 1); i++)
                    {
                        DayButtons[i].IsIntervalOpenLeft = true;
                        DayButtons[i].IsIntervalOpenRight = true;
                    }
                    DayButtons[end.Day - 1].IsIntervalOpenLeft = true;
                    DayButtons[end.Day - 1].IsIntervalOpenRight = false;
                    for (int i = end.Day; i < DayButtons.Count; i++)
                    {
                        DayButtons[i].IsIntervalOpenLeft = false;
                        DayButtons[i].IsIntervalOpenRight = false;
                    }
                    return;
                }
            }
            // interval starts WITHIN this month
            else
            {
                // all entries up until the starting point are not part of the interval
                for (int i = 0; i < (start.Day - 1); i++)
                {
                    DayButtons[i].IsIntervalOpenLeft = false;
                    DayButtons[i].IsIntervalOpenRight = false;
                }
                DayButtons[start.Day - 1].IsIntervalOpenLeft = false;
                DayButtons[start.Day - 1].IsIntervalOpenRight = true;

                // interval spans over this month
                if (end > monthEnd)
                {
                    for (int i = start.Day; i < DayButtons.Count; i++)
                    {
                        DayButtons[i].IsIntervalOpenLeft = true;
                        DayButtons[i].IsIntervalOpenRight = true;
                    }
                    return;
                }
                // interval ends WITHIN this month
                else
                {
                    // Example: start 5, end 9 marks days 6 to 8 (indices 5 to 7) open on both
                    // sides, day 9 open only to the left, and clears days 10 onward.
                    for (int i = start.Day; i < (end.Day - 1); i++)
                    {
                        DayButtons[i].IsIntervalOpenLeft = true;
                        DayButtons[i].IsIntervalOpenRight = true;
                    }
                    DayButtons[end.Day - 1].IsIntervalOpenLeft = true;
                    DayButtons[end.Day - 1].IsIntervalOpenRight = false;
                    for (int i = end.Day; i < DayButtons.Count; i++)
                    {
                        DayButtons[i].IsIntervalOpenLeft = false;
                        DayButtons[i].IsIntervalOpenRight = false;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Marks the buttons for whichever endpoints fall in the shown month. It is needed after a
        /// rebuild, because the new buttons start unselected.
        /// </summary>
        private void UpdateSelection()
        {
            if (StartDate != null)
            {
                DateTime d = (DateTime)StartDate;
                if (d.Year == ShownYear && d.Month == ShownMonth)
                    DayButtons[d.Day - 1].Selected = true;
            }
            if (EndDate != null)
            {
                DateTime d = (DateTime)EndDate;
                if (d.Year == ShownYear && d.Month == ShownMonth)
                    DayButtons[d.Day - 1].Selected = true;
            }
        }

        private void UpdateDays()
        {
            // length of month in days
            int lengthOfMonth = DateTime.DaysInMonth(ShownYear, ShownMonth);
                
            // day of week of first day in the month
            DateTime firstOfMonth = new DateTime(ShownYear, ShownMonth, 1);
            // The switch maps DayOfWeek to a Monday-first column, with Monday as 0 and Sunday as
            // 6.
            int col = (int)firstOfMonth.DayOfWeek;
            switch (firstOfMonth.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    col = 0;
                    break;
                case DayOfWeek.Tuesday:
                    col = 1;
                    break;
                case DayOfWeek.Wednesday:
                    col = 2;
                    break;
                case DayOfWeek.Thursday:
                    col = 3;
                    break;
                case DayOfWeek.Friday:
                    col = 4;
                    break;
                case DayOfWeek.Saturday:
                    col = 5;
                    break;
                case DayOfWeek.Sunday:
                    col = 6;
                    break;
                default:
                    break;
            }
            int row = 0;

            DayButtons = new List<IntervalSelectionButton>();
            // Old buttons are cleared before the new month's buttons are added.
            GridDays.Children.Clear();

            for (int day = 1; day <= lengthOfMonth; day++)
            {
                IntervalSelectionButton b = new IntervalSelectionButton()
                {
                    Text = day.ToString(),
                    Command = SelectDayCommand,
                    CommandParameter = day
                };

                GridDays.Children.Add(b, col, row);
                DayButtons.Add(b);

                // After column 6 the layout wraps to column 0 of the next row. Example: a month
                // starting on Wednesday puts day 1 at column 2, and day 6 at row 1, column 0.
                if ((col + 1) % 7 == 0)
                {
                    row++;
                    col = 0;
                }
                else
                {
                    col++;
                }
            }

            //  highlight current day if month is displayed
            DateTime today = DateTime.Today;
            // Today's button gets a gray border only when the shown month is the current one.
            if (today.Year == ShownYear && today.Month == ShownMonth && today.Day <= DayButtons.Count)
                DayButtons[today.Day - 1].BorderColor = Color.Gray;

            UpdateSelection();
            UpdateInterval();
        }

        /// <summary>
        /// This runs before the value changes, so StartDate and EndDate still return their old
        /// values here. The old endpoint's button is deselected.
        /// </summary>
        protected override void OnPropertyChanging([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanging(propertyName);

            if (propertyName == StartDateProperty.PropertyName)
            {
                // When both dates share a day, that button stays selected, because the other
                // endpoint still points at it.
                if (StartDate != EndDate)
                {
                    if (StartDate != null)
                    {
                        DateTime d = (DateTime)StartDate;
                        if (d.Year == ShownYear && d.Month == ShownMonth)
                        {
                            DayButtons[d.Day - 1].Selected = false;

                            // When the deselected day is today, the gray border marking today is
                            // set again on that button.
                            if (DateTime.Today.Year == ShownYear && DateTime.Today.Month == ShownMonth && DateTime.Today.Day == d.Day)
                                DayButtons[d.Day - 1].BorderColor = Color.Gray;
                        }
                    }
                }
            }
            else if (propertyName == EndDateProperty.PropertyName)
            {
                if (StartDate != EndDate)
                {
                    if (EndDate != null)
                    {
                        DateTime d = (DateTime)EndDate;
                        if (d.Year == ShownYear && d.Month == ShownMonth)
                        {
                            DayButtons[d.Day - 1].Selected = false;

                            if (DateTime.Today.Year == ShownYear && DateTime.Today.Month == ShownMonth && DateTime.Today.Day == d.Day)
                                DayButtons[d.Day - 1].BorderColor = Color.Gray;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This runs after the value changes: it marks the new endpoint's button, recomputes the
        /// interval and, in Cycle mode, flips Selection. Example: with both dates unset, a tap in
        /// StartDate mode first sets EndDate and marks that day. It then sets StartDate, which
        /// recomputes an empty interval because the dates are equal and flips Selection to EndDate.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == StartDateProperty.PropertyName)
            {
                if (StartDate != null)
                {
                    DateTime d = (DateTime)StartDate;
                    if (d.Year == ShownYear && d.Month == ShownMonth)
                        DayButtons[d.Day - 1].Selected = true;
                }

                UpdateInterval();
                // Selection only flips when the endpoint just set is the one Selection pointed at,
                // so the other endpoint's earlier change in SelectDayCommand does not toggle it.
                if (SelectionBehavior == DateSelectionBehavior.Cycle && Selection == DateSelection.StartDate)
                    Selection = DateSelection.EndDate;
            }
            else if (propertyName == EndDateProperty.PropertyName)
            {
                // When the dates are equal, the start change has already selected that day's
                // button.
                if (StartDate != EndDate)
                {
                    if (EndDate != null)
                    {
                        DateTime d = (DateTime)EndDate;
                        if (d.Year == ShownYear && d.Month == ShownMonth)
                            DayButtons[d.Day - 1].Selected = true;
                    }
                }

                UpdateInterval();
                if (SelectionBehavior == DateSelectionBehavior.Cycle && Selection == DateSelection.EndDate)
                    Selection = DateSelection.StartDate;
            }
        }

        /// <summary>
        /// Sets the header label to the text from Tools.IntToGermanMonthString for ShownMonth,
        /// followed by a space and ShownYear.
        /// </summary>
        private void UpdateYearMonthInfo()
        {
            YearMonthInfo.Text = Tools.IntToGermanMonthString(ShownMonth) + " " + ShownYear;
        }
        

    }
}
