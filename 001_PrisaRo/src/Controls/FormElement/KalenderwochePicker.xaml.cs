/*
 * Shows the calendar weeks of one year as a list and lets the user step between years. The week
 * list is first built when the "Renderer" property changes. Until then, a newly bound
 * Kalenderwoche only sets Jahr, so the list opens on that week's year. InitializeKalenderwochen
 * works out each week's Monday, labels it, stores the list in Kalenderwochen and scrolls to a
 * chosen week. The year commands change Jahr and rebuild the list.
 */
using PrisaRo.Models;
using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KalenderwochePicker : ContentView
    {
        #region Bindable Properties

        /// <summary>
        /// Replaced as a whole list on every rebuild.
        /// </summary>
        protected static readonly BindableProperty KalenderwochenProperty =
            BindableProperty.Create(nameof(Kalenderwochen), typeof(System.Collections.Generic.List<Models.Kalenderwoche>), typeof(KalenderwochePicker), null, BindingMode.OneWay);
        public System.Collections.Generic.List<Models.Kalenderwoche> Kalenderwochen
        {
            get { return (System.Collections.Generic.List<Models.Kalenderwoche>)GetValue(KalenderwochenProperty); }
            set { SetValue(KalenderwochenProperty, value); }
        }


        public static readonly BindableProperty JahrProperty =
            BindableProperty.Create(nameof(Jahr), typeof(int), typeof(KalenderwochePicker), 0, BindingMode.TwoWay);
        public int Jahr
        {
            get { return (int)GetValue(JahrProperty); }
            set { SetValue(JahrProperty, value); }
        }


        public static readonly BindableProperty KalenderwocheProperty =
            BindableProperty.Create(nameof(Kalenderwoche), typeof(Kalenderwoche), typeof(KalenderwochePicker), null, BindingMode.TwoWay);
        public Kalenderwoche Kalenderwoche
        {
            get { return (Kalenderwoche)GetValue(KalenderwocheProperty); }
            set
            {
                SetValue(KalenderwocheProperty, value);
            }
        }
        /// <summary>
        /// Set after the first build; from then on a change of Kalenderwoche no longer moves Jahr.
        /// </summary>
        private bool IsInitialized { get; set; }
        #endregion

        public KalenderwochePicker()
        {
            InitializeComponent();
            Jahr = DateTime.Today.Year;
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Only the first "Renderer" change builds the list; later ones are ignored.
            if (propertyName == "Renderer")
            {
                if (!IsInitialized)
                {
                    InitializeKalenderwochen();
                    IsInitialized = true;
                }
                return;

            }
            if (propertyName == KalenderwocheProperty.PropertyName)
            {
                // Erst der Renderer!
                if (!IsInitialized)
                {
                    if (Kalenderwoche != null)
                        Jahr = Kalenderwoche.Jahr;
                    else
                        Jahr = DateTime.Today.Year;
                }
                return;
            }
        }


        void InitializeKalenderwochen()
        {
            // Zero is the property's default; new DateTime(0, ...) would throw.
            if (Jahr == 0)
                return;
            var kws = new System.Collections.Generic.List<Kalenderwoche>();
            var today = DateTime.Today;
            // 28 December always lies in a year's last week, so the loop ends with the week
            // holding it.
            DateTime maxDate = new DateTime(Jahr, 12, 28);
            // Jan 1 on Monday to Thursday moves back to that week's Monday, possibly in the
            // previous year; on Friday to Sunday it moves ahead to the next Monday, e.g. Wednesday
            // 1 Jan 2020 gives 30 Dec 2019.
            DateTime startDate = new DateTime(Jahr, 1, 1);
            // Führe zum Montag 
            if (startDate.DayOfWeek <= DayOfWeek.Thursday)
                startDate = startDate.AddDays(-(int)startDate.DayOfWeek + 1);
            else
                startDate = startDate.AddDays(7 - (int)startDate.DayOfWeek + 1);
            int kw = 1;
            int selectedkw = 0;
            if (Kalenderwoche != null)
            {
                selectedkw = Kalenderwoche.Woche;
            }
            while (true)
            {
                // The bound instance itself goes into the list instead of a new one.
                if (Kalenderwoche != null && Jahr == Kalenderwoche.Jahr && kw == Kalenderwoche.Woche)
                {
                    kws.Add(Kalenderwoche);
                }
                else
                {
                    kws.Add(new Kalenderwoche(Jahr, kw) { String = "KW " + kw.ToString() + ": " + startDate.ToString("dd.MM.yyyy") });
                }
                // With no week bound, the first week starting after today selects the week before
                // it, at least 1: today in week 10 makes week 11 select 10.
                if (selectedkw == 0 && today < startDate)
                    selectedkw = Math.Max(1, kw - 1);
                DateTime enddate = startDate.AddDays(7);
                // In 2020 week 53 starts 28 Dec and its end, 4 Jan, passes maxDate, giving 53
                // weeks; week 52 ended exactly on 28 Dec and did not stop the loop.
                if (enddate > maxDate)
                {
                    if (selectedkw == 0 && today < enddate)
                        selectedkw = kw;
                    break;
                }
                kw++;
                startDate = enddate;
            }
            // Reached e.g. for a past year, where no week starts after today.
            if (selectedkw == 0)
                selectedkw = 1;
            Kalenderwochen = kws;
            // Positions are zero-based, so week n sits at n - 1.
            selectableList.ScrollTo(selectedkw - 1);
        }

        #region Commands
        public ICommand PreviousYearCommand
        {
            get
            {
                // A new Command is created on every read of the getter.
                return new Command(() =>
                {
                    Jahr--;
                    InitializeKalenderwochen();
                });
            }
        }
        public ICommand NextYearCommand
        {
            get
            {
                return new Command(() =>
                {
                    Jahr++;
                    InitializeKalenderwochen();
                });
            }
        }
        #endregion
    }
}
