/*
 * Keeps three bindable values in step: a two-way CalendarMonth, the displayed year Jahr, and the
 * highlighted SelectedMonat, which is taken from a fixed list of twelve months. OnPropertyChanged
 * reacts to each of them and writes the others. A month set through the binding moves the year and
 * the highlight, and tapping a month builds a new CalendarMonth from the shown year. The year
 * commands only change Jahr, and the highlight is hidden while the shown year differs from the
 * bound month's year. Writes made inside the handler re-enter it, and the comparisons in each
 * branch stop the chain once the values agree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Converters;
using PrisaRo.Models;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MonatPicker : ContentView
    {
        /// <summary>
        /// Two-way by default, so a month picked here flows back to the binding source; null means
        /// no month is chosen.
        /// </summary>
        public static readonly BindableProperty CalendarMonthProperty =
            BindableProperty.Create(
                propertyName: nameof(CalendarMonth),
                returnType: typeof(CalendarMonth),
                declaringType: typeof(MonatPicker),
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// The default comes from the clock once, when the static field is initialized, not when
        /// each instance is created.
        /// </summary>
        public static readonly BindableProperty JahrProperty =
            BindableProperty.Create(
                propertyName: nameof(Jahr),
                returnType: typeof(int),
                declaringType: typeof(MonatPicker),
                defaultValue: DateTime.Today.Year,
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Filled once in the constructor, where index i holds month i+1; the Monatszahl - 1
        /// lookups below rely on that order.
        /// </summary>
        protected static readonly BindableProperty MonateProperty =
            BindableProperty.Create(
                propertyName: nameof(Monate),
                returnType: typeof(List<SelectableMonat>),
                declaringType: typeof(MonatPicker),
                defaultBindingMode: BindingMode.OneTime);

        protected static readonly BindableProperty SelectedMonatProperty =
            BindableProperty.Create(
                propertyName: nameof(SelectedMonat),
                returnType: typeof(SelectableMonat),
                declaringType: typeof(MonatPicker),
                defaultBindingMode: BindingMode.TwoWay);

        public CalendarMonth CalendarMonth { get => (CalendarMonth)GetValue(CalendarMonthProperty); set => SetValue(CalendarMonthProperty, value); }
        public int Jahr { get => (int)GetValue(JahrProperty); set => SetValue(JahrProperty, value); }
        public List<SelectableMonat> Monate { get => (List<SelectableMonat>)GetValue(MonateProperty); private set => SetValue(MonateProperty, value); }
        public SelectableMonat SelectedMonat { get => (SelectableMonat)GetValue(SelectedMonatProperty);  set => SetValue(SelectedMonatProperty, value); }

        public MonatPicker()
        {
            InitializeComponent();

            this.Monate = new List<SelectableMonat>()
            {
                new SelectableMonat() { Monat = 1 },
                new SelectableMonat() { Monat = 2 },
                new SelectableMonat() { Monat = 3 },
                new SelectableMonat() { Monat = 4 },
                new SelectableMonat() { Monat = 5 },
                new SelectableMonat() { Monat = 6 },
                new SelectableMonat() { Monat = 7 },
                new SelectableMonat() { Monat = 8 },
                new SelectableMonat() { Monat = 9 },
                new SelectableMonat() { Monat = 10 },
                new SelectableMonat() { Monat = 11 },
                new SelectableMonat() { Monat = 12 },
            };
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == MonatPicker.CalendarMonthProperty.PropertyName)
            {
                if (this.CalendarMonth == null)
                {
                    this.Jahr = DateTime.Today.Year;
                    this.SelectedMonat = null;
                }
                else
                {
                    // Jahr must match before the selection is set, because the SelectedMonat
                    // branch compares against Jahr. With a stale year, that branch would replace
                    // CalendarMonth with a month in the old year.
                    if (this.Jahr != this.CalendarMonth.Jahr)
                    {
                        this.Jahr = this.CalendarMonth.Jahr;
                    }

                    // Monatszahl 3 picks Monate[2], whose Monat is 3; a value outside 1 to 12
                    // makes the list indexer throw.
                    this.SelectedMonat = this.Monate[this.CalendarMonth.Monatszahl - 1];
                }
            }
            else if (propertyName == MonatPicker.JahrProperty.PropertyName)
            {
                if (this.CalendarMonth == null)
                {
                    return;
                }

                else
                {
                    // Paging away, for example from a bound 2024 to a shown 2025, clears the
                    // highlight, and paging back to 2024 restores it through the else branch.
                    if (this.CalendarMonth.Jahr != this.Jahr)
                    {
                        if (this.SelectedMonat != null)
                        {
                            this.SelectedMonat = null;
                        }
                    }
                    else
                    {
                        this.SelectedMonat = this.Monate[this.CalendarMonth.Monatszahl - 1];
                    }
                }
            }
            else if (propertyName == MonatPicker.SelectedMonatProperty.PropertyName)
            {
                // A cleared selection leaves CalendarMonth untouched, so paging through years
                // keeps the bound month.
                if (this.SelectedMonat == null)
                {
                    return;
                }

                else if (this.CalendarMonth == null)
                {
                    // With nothing bound yet, the first tap creates the month in the currently
                    // shown year.
                    this.CalendarMonth = CalendarMonth.GetFromMonatszahl(jahr: this.Jahr, monatszahl: this.SelectedMonat.Monat);
                }

                else if (this.SelectedMonat.Monat != this.CalendarMonth.Monatszahl || this.Jahr != this.CalendarMonth.Jahr)
                {
                    // A new month is built only when month or year differs. This ends the loop
                    // when the CalendarMonth branch has just set this selection itself.
                    this.CalendarMonth = CalendarMonth.GetFromMonatszahl(jahr: this.Jahr, monatszahl: this.SelectedMonat.Monat);
                }
            }
        }

        public ICommand PreviousYearCommand
        {
            get
            {
                // A new Command is built on each read of the property; the decrement then runs
                // through the Jahr branch of OnPropertyChanged.
                return new Command(() =>
                {
                    this.Jahr--;
                });
            }
        }

        public ICommand NextYearCommand
        {
            get
            {
                // Mirrors the previous-year command, moving one year forward.
                return new Command(() =>
                {
                    this.Jahr++;
                });
            }
        }
    }
}
