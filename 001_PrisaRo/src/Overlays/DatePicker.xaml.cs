/*
 * A modal popup that shows one month as a grid of day buttons and lets the user pick a date from
 * it. The constructor seeds a pending suggestion from the given date or today, draws that month
 * and binds the XAML to the popup itself. The month commands change only ShownYear and ShownMonth
 * and then redraw. A tap on a day only moves the highlight and DateSuggestion. Confirm alone
 * writes Date, closes the modal and then passes the date to the callback. Setting Date from
 * outside re-seeds the suggestion and redraws through OnPropertyChanged.
 */
using PrisaRo.Controls;
using Xamarin.Forms.Xaml;
using SelectButton = PrisaRo.Controls.IntervalSelectionButton;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Windows.Input;
using Command = Xamarin.Forms.Command;
using System.Runtime.CompilerServices;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DatePicker : BasePopup
    {
        /// <summary>
        /// The property is two-way and its default is null, meaning no date chosen; any change is
        /// handled in OnPropertyChanged.
        /// </summary>
        public static readonly BindableProperty DateProperty
          = BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(DatePicker), null, BindingMode.TwoWay);

        public ICommand ConfirmCommand { get; set; }
        public Action<DateTime> ConfirmAction { get; set; }

        private ICommand SelectDayCommand { get; set; }
        /// <summary>
        /// Holds the buttons of the shown month only: day d sits at index d - 1, and the list is
        /// rebuilt whenever the month is redrawn.
        /// </summary>
        private List<SelectButton> DayButtons { get; set; }

        /// <summary>
        /// The month on screen, which can drift away from DateSuggestion while the user browses.
        /// </summary>
        private int ShownYear { get; set; }
        private int ShownMonth { get; set; }
        /// <summary>
        /// The pending choice; it is not written to Date until Confirm runs.
        /// </summary>
        private DateTime DateSuggestion { get; set; }

        public ICommand NextMonthCommand { get; set; }
        public ICommand PreviousMonthCommand { get; set; }

        public DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        public DatePicker(DateTime? selectedDate, Action<DateTime> confirmAction, string title = "")
        {
            InitializeComponent();
            

            Title = title;

            ConfirmCommand = new Command(Confirm);
            ConfirmAction = confirmAction;
            SelectDayCommand = new Command(SelectDay);
            NextMonthCommand = new Command(NextMonth);
            PreviousMonthCommand = new Command(PreviousMonth);

            PreviousMonthButton.Command = PreviousMonthCommand;
            NextMonthButton.Command = NextMonthCommand;

            // With no date given, today becomes the suggestion, so confirming without a tap
            // returns today.
            Date = selectedDate;
            if (Date != null)
            {
                DateTime date = Date ?? DateTime.Today;
                UpdateDateSuggestion(date);
            }
            else
            {
                UpdateDateSuggestion(DateTime.Today);
            }

            UpdateYearMonthInfo();
            UpdateDays();

            // Lets the XAML bindings to the commands and Title resolve against this popup.
            BindingContext = this;
        }

        public static void Show(DateTime? selectedDate, Action<DateTime> confirmAction, string title = "")
        {
            // The push is not awaited, so Show returns before the modal is on screen.
            Application.Current.MainPage.Navigation.PushModalAsync(new DatePicker(selectedDate, confirmAction, title), false);
        }

        private void UpdateDateSuggestion(DateTime date)
        {
            DateSuggestion = date;
            ShownYear = DateSuggestion.Year;
            ShownMonth = DateSuggestion.Month;
        }

        /// <summary>
        /// When Date changes, the suggestion and shown month jump to the new date, or to today for
        /// null, and the grid is rebuilt.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == DateProperty.PropertyName)
            {
                DateTime date = Date ?? DateTime.Today;
                UpdateDateSuggestion(date);
                UpdateYearMonthInfo();
                UpdateDays();
            }
        }

        private void NextMonth()
        {
            // At the year edge, month 12 of year Y becomes month 1 of year Y + 1; PreviousMonth
            // mirrors this backwards.
            if (ShownMonth == 12)
            {
                ShownMonth = 1;
                ShownYear = ShownYear + 1;
            }
            else
            {
                ShownMonth = ShownMonth + 1;
            }
            UpdateYearMonthInfo();
            UpdateDays();
        }

        private void PreviousMonth()
        {
            if (ShownMonth == 1)
            {
                ShownMonth = 12;
                ShownYear = ShownYear - 1;
            }
            else
            {
                ShownMonth = ShownMonth - 1;
            }
            UpdateYearMonthInfo();
            UpdateDays();
        }

        private void UpdateYearMonthInfo()
        {
            YearMonthInfo.Text = Tools.IntToGermanMonthString(ShownMonth) + " " + ShownYear.ToString();
        }

        private void SelectDay(object obj)
        {
            // The parameter is the boxed day number that UpdateDays set on each button.
            int day = (int)obj;

            // remove day hightlight
            if (DateSuggestion.Year == ShownYear)
            {
                if (DateSuggestion.Month == ShownMonth)
                {
                    DayButtons[DateSuggestion.Day - 1].Selected = false;
                    DateTime today = DateTime.Today;
                    if (today.Year == ShownYear && today.Month == ShownMonth)
                    {
                        // If the deselected day is today, the gray border that marks today is set
                        // again.
                        if (today.Day == DateSuggestion.Day)
                        {
                            DayButtons[DateSuggestion.Day - 1].BorderColor = Color.Gray;
                        }
                    }
                }
            }

            // hightlight new day
            DayButtons[day - 1].Selected = true;
            DateSuggestion = new DateTime(ShownYear, ShownMonth, day);
        }

        private void UpdateDays()
        {
            // calculating days
            int daysInMonth = DateTime.DaysInMonth(ShownYear, ShownMonth);
            DateTime firstDayInMonth = new DateTime(ShownYear, ShownMonth    , 1);
            int weekRow = 0;
            int currentColumn = 0;
            
            // Columns start on Monday, so a month whose first day is a Wednesday puts day 1 in
            // column 2.
            switch (firstDayInMonth.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    currentColumn = 0;
                    break;
                case DayOfWeek.Tuesday:
                    currentColumn = 1; 
                    break;
                case DayOfWeek.Wednesday:
                    currentColumn = 2;
                    break;
                case DayOfWeek.Thursday:
                    currentColumn = 3;
                    break;
                case DayOfWeek.Friday:
                    currentColumn = 4;
                    break;
                case DayOfWeek.Saturday:
                    currentColumn = 5;
                    break;
                case DayOfWeek.Sunday:
                    currentColumn = 6;
                    break;
                default:
                    currentColumn = 0;
                    break;
            }

            // create new buttons
            DayButtons = new List<SelectButton>();
            GridDays.Children.Clear();
            
            for (int i = 1; i <= daysInMonth; i++)
            {
                SelectButton button = new SelectButton()
                {
                    Text = i.ToString(),
                    Command = SelectDayCommand,
                    CommandParameter = i,
                };

                GridDays.Children.Add(button, currentColumn, weekRow);

                DayButtons.Add(button);
                
                // A row ends after column 6; for example, with a Wednesday start, days 1 to 5 fill
                // columns 2 to 6 and day 6 starts row 1 at column 0.
                if ((currentColumn + 1) % 7 == 0)
                {
                    weekRow = weekRow + 1;
                    currentColumn = 0;
                }
                else
                {
                    currentColumn = currentColumn + 1;
                }
            }

            // highlight today
            var today = DateTime.Today;
            if (today.Year == ShownYear && today.Month == ShownMonth)
            {
                if (today.Day <= DayButtons.Count)
                {
                    DayButtons[today.Day - 1].BorderColor = Color.Gray;
                }
                
            }

            // highlight suggested date
            if (DateSuggestion.Year == ShownYear)
            {
                if (DateSuggestion.Month == ShownMonth)
                {
                    DayButtons[DateSuggestion.Day - 1].Selected = true;
                }
            }
        }

        private async void Confirm()
        {
            // Date is set before the pop, so the cast below never sees null; setting it also fires
            // the redraw in OnPropertyChanged.
            Date = DateSuggestion;
            await FadeOutAndPop();
            ConfirmAction?.Invoke((DateTime)Date);
        }

        public async Task FadeOutAndPop()
        {           
            // Removes the top modal page without animation, which is only this popup when it is on
            // top.
            await Application.Current.MainPage.Navigation.PopModalAsync(false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // TryGetValue returns false and leaves the out value null when the resource key is
            // missing.
            Application.Current.Resources.TryGetValue("OverlayBackgroundColor", out object overlayBackgroundColor);
        }
    }
}
