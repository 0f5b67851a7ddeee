/*
 * A Xamarin.Forms view lets the user describe a time span in one of three modes: a concrete date
 * range, a calendar month or a calendar week, the latter two optionally with a duration. The three
 * toggles pick the mode and are kept mutually exclusive. Setting one of the selections
 * (CalendarMonth, Kalenderwoche, DatetimeInterval, Dauer) clears the competing ones and rebuilds
 * CalendarInterval, the combined result bound two-way to the outside. Before the view is
 * initialized, an incoming CalendarInterval is unpacked the other way to preselect mode, year and
 * selection. OnPropertyChanged then cascades toggles into picker visibility and button border
 * colours, and the commands only flip single flags to start that cascade.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CalendarIntervalPicker : ContentView
{
    #region Properties

    /// <summary>
    /// Two-way mode flag for the concrete date range; setting it true switches the month and week
    /// flags off in OnPropertyChanged.
    /// </summary>
    public static readonly BindableProperty IsDatumToggledProperty =
        BindableProperty.Create(nameof(IsDatumToggled), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.TwoWay);

    public bool IsDatumToggled
    {
        get { return (bool)GetValue(IsDatumToggledProperty); }
        set { SetValue(IsDatumToggledProperty, value); }
    }

    public static readonly BindableProperty IsMonatToggledProperty =
        BindableProperty.Create(nameof(IsMonatToggled), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.TwoWay);

    public bool IsMonatToggled
    {
        get { return (bool)GetValue(IsMonatToggledProperty); }
        set { SetValue(IsMonatToggledProperty, value); }
    }

    public static readonly BindableProperty IsWocheToggledProperty =
        BindableProperty.Create(nameof(IsWocheToggled), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.TwoWay);

    public bool IsWocheToggled
    {
        get { return (bool)GetValue(IsWocheToggledProperty); }
        set { SetValue(IsWocheToggledProperty, value); }
    }

    /// <summary>
    /// The visibility flags are one-way outputs that OnPropertyChanged recomputes from the toggles
    /// and from each other.
    /// </summary>
    public static readonly BindableProperty IsDauerButtonVisibleProperty =
        BindableProperty.Create(nameof(IsDauerButtonVisible), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWay);

    public bool IsDauerButtonVisible
    {
        get { return (bool)GetValue(IsDauerButtonVisibleProperty); }
        set { SetValue(IsDauerButtonVisibleProperty, value); }
    }

    public static readonly BindableProperty IsMonatpickerVisibleProperty =
        BindableProperty.Create(nameof(IsMonatpickerVisible), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWay);

    public bool IsMonatpickerVisible
    {
        get { return (bool)GetValue(IsMonatpickerVisibleProperty); }
        set { SetValue(IsMonatpickerVisibleProperty, value); }
    }

    public static readonly BindableProperty IsKalenderwochePickerVisibleProperty =
       BindableProperty.Create(nameof(IsKalenderwochePickerVisible), typeof(bool),
           typeof(CalendarIntervalPicker),
           defaultValue: default(bool),
           defaultBindingMode: BindingMode.OneWay);

    public bool IsKalenderwochePickerVisible
    {
        get { return (bool)GetValue(IsKalenderwochePickerVisibleProperty); }
        set { SetValue(IsKalenderwochePickerVisibleProperty, value); }
    }

    public static readonly BindableProperty IsTimepickerVisibleProperty =
       BindableProperty.Create(nameof(IsTimepickerVisible), typeof(bool),
           typeof(CalendarIntervalPicker),
           defaultValue: default(bool),
           defaultBindingMode: BindingMode.OneWay);

    public bool IsTimepickerVisible
    {
        get { return (bool)GetValue(IsTimepickerVisibleProperty); }
        set { SetValue(IsTimepickerVisibleProperty, value); }
    }

    /// <summary>
    /// Year shown by the pickers; it is set from the incoming interval or from today's date and is
    /// not read back anywhere in this class.
    /// </summary>
    public static readonly BindableProperty JahrProperty =
        BindableProperty.Create(nameof(Jahr), typeof(int),
            typeof(CalendarIntervalPicker),
            defaultValue: default(int),
            defaultBindingMode: BindingMode.TwoWay);

    public int Jahr
    {
        get { return (int)GetValue(JahrProperty); }
        set { SetValue(JahrProperty, value); }
    }

    public static readonly BindableProperty CalendarMonthProperty =
        BindableProperty.Create(nameof(CalendarMonth), typeof(CalendarMonth),
            typeof(CalendarIntervalPicker),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnCalendarMonthChanged);

    public CalendarMonth CalendarMonth
    {
        get { return (CalendarMonth)GetValue(CalendarMonthProperty); }
        set { SetValue(CalendarMonthProperty, value); }
    }

    /// <summary>
    /// Acts only on a non-null month, so the nulls that the week and date handlers assign here stop
    /// at once instead of bouncing back. The competing selections are cleared before the result is
    /// rebuilt with the current Dauer, so CalendarInterval never mixes a month with an old week or
    /// date range.
    /// </summary>
    private static void OnCalendarMonthChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CalendarIntervalPicker)bindable;
        if (view.CalendarMonth is not null)
        {
            view.DatetimeInterval = null;
            view.Kalenderwoche = null;
            view.CalendarInterval = new CalendarInterval(view.CalendarMonth, view.Dauer);
        }
    }

    public static readonly BindableProperty KalenderwocheProperty =
        BindableProperty.Create(nameof(Kalenderwoche), typeof(Kalenderwoche),
            typeof(CalendarIntervalPicker),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnKalenderwocheChanged);

    public Kalenderwoche Kalenderwoche
    {
        get { return (Kalenderwoche)GetValue(KalenderwocheProperty); }
        set { SetValue(KalenderwocheProperty, value); }
    }

    /// <summary>
    /// Mirror of the month handler: a non-null week clears the date range and month, then builds
    /// the result from week and Dauer; a null week does nothing.
    /// </summary>
    private static void OnKalenderwocheChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CalendarIntervalPicker)bindable;
        if (view.Kalenderwoche is not null)
        {
            view.DatetimeInterval = null;
            view.CalendarMonth = null;
            view.CalendarInterval = new CalendarInterval(view.Kalenderwoche, view.Dauer);
        }
    }

    public static readonly BindableProperty DauerProperty =
        BindableProperty.Create(nameof(Dauer), typeof(TimeSpan),
            typeof(CalendarIntervalPicker),
            defaultValue: default(TimeSpan),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnDauerChanged);

    public TimeSpan Dauer
    {
        get { return (TimeSpan)GetValue(DauerProperty); }
        set { SetValue(DauerProperty, value); }
    }

    /// <summary>
    /// Only week and month modes react; in date mode a duration change leaves CalendarInterval
    /// untouched. Without a selected week or month, an interval holding only the duration is built.
    /// Xamarin raises this only when the value actually changes, so assigning the same TimeSpan
    /// again rebuilds nothing.
    /// </summary>
    private static void OnDauerChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CalendarIntervalPicker)bindable;

        if (view.IsWocheToggled)
        {
            view.DatetimeInterval = null;
            if (view.Kalenderwoche is not null)
            {
                view.CalendarInterval = new CalendarInterval(view.Kalenderwoche, view.Dauer);
            }
            else
            {
                view.CalendarInterval = new CalendarInterval(view.Dauer);
            }
        }
        else if (view.IsMonatToggled)
        {
            view.DatetimeInterval = null;
            if (view.CalendarMonth is not null)
            {
                // In month mode a zero or negative Dauer falls back to the month-only constructor,
                // e.g. Dauer = 0 with March selected yields new CalendarInterval(March) instead of
                // a zero-length duration.
                if (view.Dauer > TimeSpan.Zero)
                    view.CalendarInterval = new CalendarInterval(view.CalendarMonth, view.Dauer);
                else
                    view.CalendarInterval = new CalendarInterval(view.CalendarMonth);
            }
            else
                view.CalendarInterval = new CalendarInterval(view.Dauer);
        }
    }

    /// <summary>
    /// Nullable because null is the cleared state that the month, week and duration handlers assign
    /// when leaving date mode.
    /// </summary>
    public static readonly BindableProperty DatetimeIntervalProperty =
        BindableProperty.Create(nameof(DatetimeInterval), typeof(DatetimeInterval?),
            typeof(CalendarIntervalPicker),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnDatetimeIntervalChanged);

    public DatetimeInterval? DatetimeInterval
    {
        get { return (DatetimeInterval?)GetValue(DatetimeIntervalProperty); }
        set { SetValue(DatetimeIntervalProperty, value); }
    }

    /// <summary>
    /// A concrete range replaces any week or month selection. Dauer is zeroed last, after
    /// CalendarInterval has been built from the range; its handler only rebuilds when the week or
    /// month toggle is on.
    /// </summary>
    private static void OnDatetimeIntervalChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CalendarIntervalPicker)bindable;
        if (view.DatetimeInterval is DatetimeInterval interval)
        {
            view.Kalenderwoche = null;
            view.CalendarMonth = null;
            view.CalendarInterval = new CalendarInterval(interval);
            view.Dauer = TimeSpan.Zero;
        }
    }

    public static readonly BindableProperty IsTimeEditableProperty =
        BindableProperty.Create(nameof(IsTimeEditable), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWay);

    public bool IsTimeEditable
    {
        get { return (bool)GetValue(IsTimeEditableProperty); }
        set { SetValue(IsTimeEditableProperty, value); }
    }

    /// <summary>
    /// The combined result. Selection handlers write it from inside; from outside it is read back
    /// into the view only before initialization.
    /// </summary>
    public static readonly BindableProperty CalendarIntervalProperty =
        BindableProperty.Create(nameof(CalendarInterval), typeof(CalendarInterval),
            typeof(CalendarIntervalPicker),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnCalendarIntervalChanged);

    public CalendarInterval CalendarInterval
    {
        get { return (CalendarInterval)GetValue(CalendarIntervalProperty); }
        set { SetValue(CalendarIntervalProperty, value); }
    }

    /// <summary>
    /// Mode precedence is date, then month, then week; with none of them set and no toggle already
    /// on, date mode on the current year is the default. Dauer is copied first, while no toggle may
    /// be on yet. Each later assignment re-enters the selection handlers, which assign a new
    /// CalendarInterval and so run this handler again while still uninitialized.
    /// </summary>
    private static void OnCalendarIntervalChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CalendarIntervalPicker)bindable;
        if (view.CalendarInterval is CalendarInterval value)
        {
            // Der View muss die Auswahl vorgeben, in der View muss SelectedItem konfiguriert sein.
            // Deshalb kann hier nur im Initialisierungsfall die Properties von View geändert werden.
            if (!view.IsInitialized)
            {
                view.Dauer = value.Dauer;
                if (value.IsDatumtermin)
                {
                    // Relies on IsDatumtermin implying a value; .Value throws if the range is
                    // null.
                    var interval = value.DatetimeInterval.Value;
                    view.DatetimeInterval = interval;
                    view.Jahr = interval.Start.Year;
                    view.IsDatumToggled = true;
                }
                else if (value.IsMonatstermin)
                {
                    view.CalendarMonth = value.CalendarMonth;
                    view.Jahr = value.Jahr;
                    view.IsMonatToggled = true;
                }
                else if (value.IsWochentermin)
                {
                    view.Kalenderwoche = value.Kalenderwoche;
                    view.Jahr = value.Jahr;
                    view.IsWocheToggled = true;
                }
                else if (!view.IsDatumToggled && !view.IsWocheToggled && !view.IsMonatToggled)
                {
                    // Only used when the interval carries none of the three kinds and no mode was
                    // chosen yet, so an existing toggle is left alone.
                    view.Jahr = DateTime.Today.Year;
                    view.IsDatumToggled = true; // Default
                }
            }
        }
    }

    public static readonly BindableProperty IsKalenderIntervallWaehlbarProperty =
        BindableProperty.Create(nameof(IsKalenderIntervallWaehlbar), typeof(bool),
            typeof(CalendarIntervalPicker),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWay);

    public bool IsKalenderIntervallWaehlbar
    {
        get { return (bool)GetValue(IsKalenderIntervallWaehlbarProperty); }
        set { SetValue(IsKalenderIntervallWaehlbarProperty, value); }
    }
    #endregion Properties
    /// <summary>
    /// False from construction until the Renderer property is reported, i.e. while bindings deliver
    /// their first values; afterwards the view, not the bound interval, owns the selection.
    /// </summary>
    private bool IsInitialized { get; set; }

    /// <summary>
    /// Jahr gets a default here because CalendarInterval starts as null and seeds nothing until a
    /// binding supplies it.
    /// </summary>
    public CalendarIntervalPicker()
    {
        InitializeComponent();
        Jahr = DateTime.Today.Year; // Default.
    }


    /// <summary>
    /// All derived state is driven by property names here rather than per-property handlers.
    /// Assignments inside re-enter this method, which produces the cascade. Example: IsMonatToggled
    /// = true sets the duration button from IsTimeEditable and shows the month picker, whose
    /// re-entry hides the week and time pickers and colours the month button. Then date and week
    /// are set false, and those re-entries do nothing because the toggles react only to true.
    /// </summary>
    protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        // The platform's attached Renderer property being set marks the view as initialized, which
        // ends the seeding in OnCalendarIntervalChanged.
        if (propertyName == "Renderer")
        {
            IsInitialized = true;
        }
        else if (propertyName == IsDatumToggledProperty.PropertyName)
        {
            // Only the true case reacts; false always comes from another toggle that already did
            // the work, which also prevents endless ping-pong.
            if (IsDatumToggled)
            {
                // Date mode has no duration, so the duration button is hidden whatever
                // IsTimeEditable says.
                IsDauerButtonVisible = false;
                IsMonatToggled = false;
                IsWocheToggled = false;
            }
        }
        else if (propertyName == IsMonatToggledProperty.PropertyName)
        {
            if (IsMonatToggled)
            {
                IsDauerButtonVisible = IsTimeEditable;
                IsMonatpickerVisible = true;
                IsDatumToggled = false;
                IsWocheToggled = false;
            }
        }
        else if (propertyName == IsWocheToggledProperty.PropertyName)
        {
            if (IsWocheToggled)
            {
                IsDauerButtonVisible = IsTimeEditable;
                IsKalenderwochePickerVisible = true;
                IsDatumToggled = false;
                IsMonatToggled = false;
            }
        }
        else if (propertyName == IsTimeEditableProperty.PropertyName)
        {
            // Keeps the duration button in step when editability changes after a mode was already
            // chosen; it is only offered in month or week mode.
            if (!IsTimeEditable)
            {
                IsDauerButtonVisible = false;
            }
            else
            {
                IsDauerButtonVisible = IsMonatToggled || IsWocheToggled;
            }
        }
        else if (propertyName == IsKalenderwochePickerVisibleProperty.PropertyName)
        {
            // The three pickers share one slot: showing one hides the other two. Those re-entries
            // with false reset their buttons' borders, so only the active picker's button stays
            // highlighted.
            if (IsKalenderwochePickerVisible)
            {
                IsTimepickerVisible = false;
                IsMonatpickerVisible = false;
                WochenauswahlButton.SetDynamicResource(Button.BorderColorProperty, "SelectedItemColor");
            }
            else
            {
                // Colours are set as dynamic resources by key, so they follow theme changes and
                // must exist in the application resources.
                WochenauswahlButton.SetDynamicResource(Button.BorderColorProperty, "BorderColorInteractiveFrame");
            }
        }
        else if (propertyName == IsMonatpickerVisibleProperty.PropertyName)
        {
            if (IsMonatpickerVisible)
            {
                IsKalenderwochePickerVisible = false;
                IsTimepickerVisible = false;
                MonatauswahlButton.SetDynamicResource(Button.BorderColorProperty, "SelectedItemColor");
            }
            else
            {
                MonatauswahlButton.SetDynamicResource(Button.BorderColorProperty, "BorderColorInteractiveFrame");
            }
        }
        else if (propertyName == IsTimepickerVisibleProperty.PropertyName)
        {
            if (IsTimepickerVisible)
            {
                IsKalenderwochePickerVisible = false;
                IsMonatpickerVisible = false;
                // The duration button is a TextImageButton, hence its own BorderColorProperty
                // instead of Button's.
                DauerauswahlButton.SetDynamicResource(TextImageButton.BorderColorProperty, "SelectedItemColor");
            }
            else
            {
                DauerauswahlButton.SetDynamicResource(TextImageButton.BorderColorProperty, "BorderColorInteractiveFrame");
            }
        }
    }

    /// <summary>
    /// Each get creates a new Command; the action only sets a visibility flag and lets
    /// OnPropertyChanged do the rest.
    /// </summary>
    public ICommand AktiviereDauerauswahlCommand => new Command(AktiviereDauerauswahl);
    private void AktiviereDauerauswahl()
    {
        IsTimepickerVisible = true;
    }

    public ICommand AktiviereMonatauswahlCommand => new Command(AktiviereMonatauswahl);
    private void AktiviereMonatauswahl()
    {
        IsMonatpickerVisible = true;
    }

    public ICommand AktiviereWochenauswahlCommand => new Command(AktiviereWochenauswahl);
    private void AktiviereWochenauswahl()
    {
        IsKalenderwochePickerVisible = true;
    }

    /// <summary>
    /// These only ever set true; switching the other modes off is left to OnPropertyChanged, so a
    /// toggle cannot be cleared directly by these commands.
    /// </summary>
    public ICommand ToggleDatumCommand => new Command(() => IsDatumToggled = true);
    public ICommand ToggleMonatCommand => new Command(() => IsMonatToggled = true);
    public ICommand ToggleWocheCommand => new Command(() => IsWocheToggled = true);
}
