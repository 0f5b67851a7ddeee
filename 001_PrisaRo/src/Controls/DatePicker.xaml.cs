/*
 * A month-view calendar control that shows one day button per day of the displayed month and keeps
 * a nullable, two-way bindable Date in step with the buttons. The previous and next commands move
 * the shown month, and each move rebuilds the grid. A day tap writes Date, and every Date change,
 * from a tap or a binding, resets the shown month to that date (or to today when null) and
 * rebuilds the grid. The rebuild then marks the selected day and outlines today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelectButton = PrisaRo.Controls.IntervalSelectionButton;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatePicker : ContentView
    {
        /// <summary>
        /// Two-way by default, so a tap that sets Date flows back to the bound source.
        /// </summary>
        public static readonly BindableProperty DateProperty =
            BindableProperty.Create("Date", typeof(DateTime?), typeof(DatePicker), null, BindingMode.TwoWay);

        public DateTime? Date
        {
            get => (DateTime?)GetValue(DateProperty);
            set => SetValue(DateProperty, value);
        }

        /// <summary>
        /// Index i holds the button for day i + 1 of the shown month. The list is replaced on every
        /// rebuild.
        /// </summary>
        private List<SelectButton> DayButtons
        {
            get;
            set;
        }

        /// <summary>
        /// ShownYear and ShownMonth pick the month drawn in the grid. They move apart from Date
        /// when the user pages through months.
        /// </summary>
        private int ShownYear
        {
            get;
            set;
        }

        private int ShownMonth
        {
            get;
            set;
        }

        public DatePicker()
        {
            this.InitializeComponent();

            this.ShownYear = DateTime.Today.Year;
            this.ShownMonth = DateTime.Today.Month;
            this.UpdateYearMonthInfo();
            this.UpdateDays();
        }

        /// <summary>
        /// A new Command is built on every read of this property. Going back from January wraps to
        /// December of the previous year.
        /// </summary>
        public ICommand PreviousMonthCommand => new Command(() =>
        {
            if (this.ShownMonth == 1)
            {
                this.ShownMonth = 12;
                this.ShownYear -= 1;
            }
            else
            {
                this.ShownMonth -= 1;
            }
            this.UpdateYearMonthInfo();
            this.UpdateDays();
        });

        /// <summary>
        /// Going forward from December wraps to January of the next year.
        /// </summary>
        public ICommand NextMonthCommand => new Command(() =>
        {
            if (this.ShownMonth == 12)
            {
                this.ShownMonth = 1;
                this.ShownYear += 1;
            }
            else
            {
                this.ShownMonth += 1;
            }
            this.UpdateYearMonthInfo();
            this.UpdateDays();
        });

        /// <summary>
        /// The parameter is the 1-based day number given to each button as CommandParameter.
        /// </summary>
        public ICommand SelectDayCommand => new Command(
            (obj) =>
            {
                int day = (int)obj;

                if (Date is DateTime dateVal)
                {
                    if (dateVal.Year == this.ShownYear && dateVal.Month == this.ShownMonth)
                    {
                        // The old selection is cleared only when it lies in the shown month,
                        // because DayButtons holds only this month's buttons.
                        this.DayButtons[dateVal.Day - 1].Selected = false;

                        if (DateTime.Today is DateTime today)
                        {
                            if (today.Year == this.ShownYear && today.Month == this.ShownMonth && today.Day == dateVal.Day)
                            {
                                // Clearing the selection of today's button restores today's gray
                                // outline.
                                this.DayButtons[dateVal.Day - 1].BorderColor = Color.Gray;
                            }
                        }

                    }
                }
                this.DayButtons[day - 1].Selected = true;
                // Setting Date raises OnPropertyChanged, which rebuilds the grid and re-marks this
                // day from Date.
                this.Date = new DateTime(this.ShownYear, this.ShownMonth, day);

            }
        );

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Any change of Date, including one from a binding, moves the view to that date's
            // month. A null Date moves it to today's month.
            if (propertyName == DateProperty.PropertyName)
            {
                if (Date is DateTime val)
                {
                    this.ShownYear = val.Year;
                    this.ShownMonth = val.Month;
                }
                else
                {
                    this.ShownYear = DateTime.Today.Year;
                    this.ShownMonth = DateTime.Today.Month;
                }
                this.UpdateYearMonthInfo();
                this.UpdateDays();
            }
        }

        private void UpdateDays()
        {
            // The grid is Monday-first. The switch turns the weekday of the 1st into its starting
            // column, for example Wednesday → 2.
            int numberOfDays = DateTime.DaysInMonth(this.ShownYear, this.ShownMonth);
            DateTime firstDayOfMonth = new DateTime(this.ShownYear, this.ShownMonth, 1);

            int rowCount = 0;
            int columnCount;

            switch (firstDayOfMonth.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    columnCount = 0;
                    break;
                case DayOfWeek.Tuesday:
                    columnCount = 1;
                    break;
                case DayOfWeek.Wednesday:
                    columnCount = 2;
                    break;
                case DayOfWeek.Thursday:
                    columnCount = 3;
                    break;
                case DayOfWeek.Friday:
                    columnCount = 4;
                    break;
                case DayOfWeek.Saturday:
                    columnCount = 5;
                    break;
                case DayOfWeek.Sunday:
                    columnCount = 6;
                    break;
                default:
                    columnCount = 0;
                    break;
            }

            // Old buttons are dropped and the grid is emptied before rebuilding, so leftover days
            // never stay.
            this.DayButtons = new List<SelectButton>();

            this.GridDays.Children.Clear();
            for (int i = 1; i <= numberOfDays; i++)
            {
                SelectButton day = new SelectButton
                {
                    Text = i.ToString(),
                    Command = this.SelectDayCommand,
                    CommandParameter = i
                };

                this.GridDays.Children.Add(day, columnCount, rowCount);
                this.DayButtons.Add(day);

                // After column 6 (Sunday) the next day wraps to column 0 of a new row. A month
                // starting on Wednesday puts days 1–5 in row 0 and day 6 at row 1, column 0.
                if ((columnCount + 1) % 7 == 0)
                {
                    rowCount++;
                    columnCount = 0;
                }
                else
                {
                    columnCount++;
                }
            }

            if (this.Date is DateTime dateVal)
            {
                if (dateVal.Year == this.ShownYear && dateVal.Month == this.ShownMonth)
                {
                    this.DayButtons[dateVal.Day - 1].Selected = true;
                }
            }

            if (DateTime.Today is DateTime today)
            {
                // The Count bound keeps the index inside the list.
                if (today.Year == this.ShownYear && today.Month == this.ShownMonth && today.Day <= this.DayButtons.Count)
                {
                    this.DayButtons[today.Day - 1].BorderColor = Color.Gray;
                }
            }
        }

        private void UpdateYearMonthInfo()
        {
            // The header reads "<German month name> <year>".
            this.YearMonthInfo.Text = Tools.IntToGermanMonthString(this.ShownMonth) + " " + this.ShownYear.ToString();
        }
    }
}
