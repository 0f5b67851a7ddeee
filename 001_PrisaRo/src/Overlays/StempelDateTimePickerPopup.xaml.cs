/*
 * Shows a popup where the user picks the date and time for a stamp of the given node's type and
 * then confirms it. Show builds the popup. The constructor refreshes the shared stamp validation
 * for the current moment, picks a starting time, and derives the hint text and button states from
 * it. The starting time comes from the stored personal schedule for that weekday when one fits,
 * otherwise from the allowed range. The date commands and OnPropertyChanged keep the date, time,
 * hint text and confirm button in step. Confirm passes the chosen SelectedDateTime to the supplied
 * action.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Data;
using PrisaRo.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StempelDateTimePickerPopup : BasePopup
    {
        // Bindable Properties
        public static readonly BindableProperty SelectedDateTimeProperty = BindableProperty.Create(nameof(SelectedDateTime), typeof(DateTime), typeof(StempelDateTimePickerPopup), default(DateTime), Xamarin.Forms.BindingMode.TwoWay);
        /// <summary>
        /// Two-way so the time picker can write back. OnPropertyChanged then copies a changed time
        /// of day into SelectedDateTime.
        /// </summary>
        public static readonly BindableProperty SelectedTimeProperty = BindableProperty.Create(nameof(SelectedTime), typeof(TimeSpan), typeof(StempelDateTimePickerPopup), default(TimeSpan), Xamarin.Forms.BindingMode.TwoWay);
        /// <summary>
        /// Derived by GetIsDateDecrementPossible and recomputed after every date change; the
        /// increment flag below works the same way.
        /// </summary>
        public static readonly BindableProperty IsDateDecrementPossibleProperty = BindableProperty.Create(nameof(IsDateDecrementPossible), typeof(bool), typeof(StempelDateTimePickerPopup), false, Xamarin.Forms.BindingMode.OneWay);
        public static readonly BindableProperty IsDateIncrementPossibleProperty = BindableProperty.Create(nameof(IsDateIncrementPossible), typeof(bool), typeof(StempelDateTimePickerPopup), false, Xamarin.Forms.BindingMode.OneWay);
        /// <summary>
        /// Holds the validation message for SelectedDateTime, or an empty string when the stamp is
        /// valid. Every change to it re-derives IsConfirmButtonEnabled.
        /// </summary>
        public static readonly BindableProperty HinweisTextProperty = BindableProperty.Create(nameof(HinweisText), typeof(string), typeof(StempelDateTimePickerPopup), null, Xamarin.Forms.BindingMode.OneWay);
        public static readonly BindableProperty IsConfirmButtonEnabledProperty = BindableProperty.Create(nameof(IsConfirmButtonEnabled), typeof(bool), typeof(StempelDateTimePickerPopup), false, Xamarin.Forms.BindingMode.OneWay);
        /// <summary>
        /// Stays null unless at least two schedule suggestions exist for the selected day, so a
        /// list is only offered when there is a choice to make.
        /// </summary>
        public static readonly BindableProperty PersonalzeitSuggestionsProperty = BindableProperty.Create(nameof(PersonalzeitSuggestions), typeof(List<PersonalzeitSuggestion>), typeof(StempelDateTimePickerPopup), null, Xamarin.Forms.BindingMode.OneWay);

        // Bindable Properties - Inhalt

        public DateTime SelectedDateTime
        {
            get => (DateTime)GetValue(SelectedDateTimeProperty);
            set => SetValue(SelectedDateTimeProperty, value);
        }
        public TimeSpan SelectedTime
        {
            get => (TimeSpan)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }
        public bool IsDateDecrementPossible
        {
            get => (bool)GetValue(IsDateDecrementPossibleProperty);
            set => SetValue(IsDateDecrementPossibleProperty, value);
        }
        public bool IsDateIncrementPossible
        {
            get => (bool)GetValue(IsDateIncrementPossibleProperty);
            set => SetValue(IsDateIncrementPossibleProperty, value);
        }

        public string HinweisText
        {
            get => (string)GetValue(HinweisTextProperty);
            set => SetValue(HinweisTextProperty, value);
        }

        public bool IsConfirmButtonEnabled
        {
            get => (bool)GetValue(IsConfirmButtonEnabledProperty);
            set => SetValue(IsConfirmButtonEnabledProperty, value);
        }
        public List<PersonalzeitSuggestion> PersonalzeitSuggestions
        {
            get => (List<PersonalzeitSuggestion>)GetValue(PersonalzeitSuggestionsProperty);
            set => SetValue(PersonalzeitSuggestionsProperty, value);
        }

        private string _LetzterStempelText;
        public string LetzterStempelText
        {
            get
            {
                // Built on first read and cached. A later change of the last time report is not
                // reflected in this text.
                if (_LetzterStempelText == null)
                {
                    _LetzterStempelText = GetLetzterStempelText();
                }
                return _LetzterStempelText;
            }
        }

        /// <summary>
        /// Nullable so that a lookup returning no report is cached as well. The getter then checks
        /// the database-backed user state only once, even when the result is null.
        /// </summary>
        private bool? IsLetzteZeitmeldungVorhanden;

        private Data.Database.Zeitmeldung _LetzteZeitmeldung;
        public Data.Database.Zeitmeldung LetzteZeitmeldung
        {
            get
            {
                if (!IsLetzteZeitmeldungVorhanden.HasValue)
                {
                    _LetzteZeitmeldung = GetLetzteZeitmeldung();
                    IsLetzteZeitmeldungVorhanden = _LetzteZeitmeldung != null;
                }
                return _LetzteZeitmeldung;
            }
        }
        public ICommand ConfirmCommand { get; private set; }
        public Action<DateTime> ConfirmAction { get; set; }

        private ZeitmeldungNode StampNode { get; set; }
        private StampType StampType { get; set; }

        private StempelDateTimePickerPopup(ZeitmeldungNode stampNode, Action<DateTime> confirmAction)
        {
            InitializeComponent();
            this.StampNode = stampNode;
            // Both the range choice and the validation calls below depend on this type, so it is
            // set before anything else is computed.
            this.StampType = StampNode.Meldungsart;
            this.ConfirmAction = confirmAction;

            // Refreshes the shared validation state for the current moment. The stamp ranges read
            // below must be current before the initial time is chosen.
            StampStatus.Current.StampValidation.Update(DateTime.Now);

            // Setting SelectedDateTime here already syncs SelectedTime and the hint through
            // OnPropertyChanged. The next lines set them explicitly, once the initial value is
            // final.
            SetSelectedDateTimeAndInitializeSuggestions(null);
            SelectedTime = SelectedDateTime.TimeOfDay;
            HinweisText = GetHinweisText();
            IsConfirmButtonEnabled = string.IsNullOrEmpty(HinweisText);
            ConfirmCommand = new Command(Confirm);

            IsDateDecrementPossible = GetIsDateDecrementPossible();
            IsDateIncrementPossible = GetIsDateIncrementPossible();
            // Set last, so bindings attach only after every value has been initialized.
            BindingContext = this;
        }

        /// <summary>
        /// Chooses the selected moment for a day and refreshes the suggestion list. A null argument
        /// means the initial choice: the range minimum when the user is clocked in, otherwise now.
        /// If the schedule gives suggestions, the first one always wins. Otherwise a value outside
        /// the range is pulled back: to the range minimum when it falls on the minimum's date, or
        /// else to midnight of its own date. For example, with a minimum of 08:15 today, 06:00
        /// today becomes 08:15, while 17:00 on an out-of-range earlier day becomes 00:00 of that
        /// day.
        /// </summary>
        private void SetSelectedDateTimeAndInitializeSuggestions(DateTime? dateTime)
        {
            Modules.Stempeluhr.StampRange stampRange;
            // End-of-work stamps are checked against their own range. Every other stamp type uses
            // the general range.
            if (this.StampType == StampType.Arbeitsende)
            {
                stampRange = StampStatus.Current.StampValidation.StampRangeEndOfWork;
            }
            else
            {
                stampRange = StampStatus.Current.StampValidation.StampRange;
            }

            if (dateTime == null)
            {
                if (AttendanceRecorder.CurrentUser.IsClockedIn)
                {
                    dateTime = stampRange.MinDatetime;
                }
                else
                {
                    dateTime = DateTime.Now;
                }
            }

            List<PersonalzeitSuggestion> suggestions = GetPersonalzeitSuggestions(dateTime.Value);
            // Cleared first so a list from the previous day never remains when the new day has
            // zero or one suggestion.
            PersonalzeitSuggestions = null;
            if (suggestions.Count > 0)
            {
                dateTime = suggestions[0].DateTime;
                if (suggestions.Count > 1)
                {
                    PersonalzeitSuggestions = suggestions;
                }
            }
            else
            {
                if (dateTime < stampRange.MinDatetime || dateTime > stampRange.MaxDatetime)
                {
                    if (dateTime.Value.Date == stampRange.MinDatetime.Date)
                    {
                        dateTime = stampRange.MinDatetime;
                    }
                    else
                    {
                        dateTime = dateTime.Value.Date;
                    }
                }
            }
            SelectedDateTime = dateTime.Value;
        }

        /// <summary>
        /// gibt es für das angefragte Datum einen von unseren Vorschlägen
        /// </summary>
        /// <param name="date"></param>
        private List<PersonalzeitSuggestion> GetPersonalzeitSuggestions(DateTime date)
        {
            // Branches on the node's stamp type and, for types other than end of work and pause,
            // on the user's clock-in state. The clocked-in branch only suggests pause ends, and
            // the clocked-out branch suggests the start of work.
            if (this.StampNode.Meldungsart == StampType.Arbeitsende)
            {
                return GetEndOfWorkSuggestion(date);
            }
            else
            {
                if (this.StampNode.Meldungsart == StampType.Pause)
                {
                    return GetPauseSuggestions(date);
                }
                else
                {
                    if (AttendanceRecorder.CurrentUser.IsClockedIn)
                    {
                        return GetStampedSuggestion(date);
                    }
                    else
                    {
                        return GetStartOfWorkSuggestion(date);
                    }
                }
            }
        }

        /// <summary>
        /// Yields suggestions only while the user's last active report is a pause; otherwise the
        /// list is empty. A zero Pause1Until or Pause2Until counts as not set and is skipped. Pause
        /// 1 is added first, so its end becomes the preselected time when both are valid.
        /// </summary>
        private List<PersonalzeitSuggestion> GetStampedSuggestion(DateTime date)
        {
            Data.Database.Zeitmeldung currentZeitmeldung = AttendanceRecorder.CurrentUser.LastActiveTimeReport;
            if (currentZeitmeldung == null)
            {
                return new List<PersonalzeitSuggestion>();
            }
            if (currentZeitmeldung.Meldungsart != StampType.Pause)
            {
                return new List<PersonalzeitSuggestion>();
            }

            // The schedule is looked up by weekday name, so the same entry applies to every week.
            Data.Database.Personalzeit personalzeit = Data.Database.Personalzeit.GetFromDbByDay(date.Date.GetDayOfWeekGerman());
            if (personalzeit == null)
            {
                return new List<PersonalzeitSuggestion>();
            }

            var suggestions = new List<PersonalzeitSuggestion>();

            if (personalzeit.Pause1Until > TimeSpan.Zero)
            {
                DateTime suggestionTime = date.Date + personalzeit.Pause1Until;
                // Each candidate must pass the same validation as a manual stamp of this node's
                // type. An invalid schedule time is dropped, not clamped.
                bool isSuggestionValid = StampStatus.Current.StampValidation.IsStampValid(suggestionTime, StampNode.Meldungsart);
                if (isSuggestionValid)
                {
                    suggestions.Add(new PersonalzeitSuggestion() { Name = "Ende Pause 1", DateTime = suggestionTime });
                }
            }
            if (personalzeit.Pause2Until > TimeSpan.Zero)
            {
                DateTime suggestionTime = date.Date + personalzeit.Pause2Until;
                bool isSuggestionValid = StampStatus.Current.StampValidation.IsStampValid(suggestionTime, StampNode.Meldungsart);
                if (isSuggestionValid)
                {
                    suggestions.Add(new PersonalzeitSuggestion() { Name = "Ende Pause 2", DateTime = suggestionTime });
                }
            }

            return suggestions;
        }

        /// <summary>
        /// Suggests the configured pause start times for the date's weekday, pause 1 before pause
        /// 2. A zero value means not configured, and a candidate is kept only if it validates for
        /// this stamp type.
        /// </summary>
        private List<PersonalzeitSuggestion> GetPauseSuggestions(DateTime date)
        {
            Data.Database.Personalzeit personalzeit = Data.Database.Personalzeit.GetFromDbByDay(date.Date.GetDayOfWeekGerman());
            if (personalzeit == null)
            {
                return new List<PersonalzeitSuggestion>();
            }

            var suggestions = new List<PersonalzeitSuggestion>();

            if (personalzeit.Pause1From > TimeSpan.Zero)
            {
                DateTime suggestionTime = date.Date + personalzeit.Pause1From;
                bool isSuggestionValid = StampStatus.Current.StampValidation.IsStampValid(suggestionTime, StampNode.Meldungsart);
                if (isSuggestionValid)
                {
                    suggestions.Add(new PersonalzeitSuggestion() { Name = "Beginn Pause 1", DateTime = suggestionTime });
                }
            }
            if (personalzeit.Pause2From > TimeSpan.Zero)
            {
                DateTime suggestionTime = date.Date + personalzeit.Pause2From;
                bool isSuggestionValid = StampStatus.Current.StampValidation.IsStampValid(suggestionTime, StampNode.Meldungsart);
                if (isSuggestionValid)
                {
                    suggestions.Add(new PersonalzeitSuggestion() { Name = "Beginn Pause 2", DateTime = suggestionTime });
                }
            }

            return suggestions;
        }

        /// <summary>
        /// Returns at most one suggestion: the scheduled end of work, if set and valid for the
        /// date.
        /// </summary>
        private List<PersonalzeitSuggestion> GetEndOfWorkSuggestion(DateTime date)
        {
            Data.Database.Personalzeit personalzeit = Data.Database.Personalzeit.GetFromDbByDay(date.Date.GetDayOfWeekGerman());
            if (personalzeit == null)
            {
                return new List<PersonalzeitSuggestion>();
            }
            
            var suggestions = new List<PersonalzeitSuggestion>();

            if(personalzeit.End > TimeSpan.Zero)
            {
                DateTime suggestionTime = date.Date + personalzeit.End;
                bool isSuggestionValid = StampStatus.Current.StampValidation.IsStampValid(suggestionTime, StampNode.Meldungsart);
                if (isSuggestionValid)
                {
                    suggestions.Add(new PersonalzeitSuggestion() { Name = "Arbeitsende", DateTime = suggestionTime });
                }
            }

            return suggestions;
        }

        /// <summary>
        /// Returns at most one suggestion: the scheduled start of work, if set and valid for the
        /// date.
        /// </summary>
        private List<PersonalzeitSuggestion> GetStartOfWorkSuggestion(DateTime date)
        {
            Data.Database.Personalzeit personalzeit = Data.Database.Personalzeit.GetFromDbByDay(date.Date.GetDayOfWeekGerman());
            if (personalzeit == null)
            {
                return new List<PersonalzeitSuggestion>();
            }

            var suggestions = new List<PersonalzeitSuggestion>();

            if (personalzeit.Start > TimeSpan.Zero)
            {
                DateTime suggestionTime = date.Date + personalzeit.Start;
                bool isSuggestionValid = StampStatus.Current.StampValidation.IsStampValid(suggestionTime, StampNode.Meldungsart);
                if (isSuggestionValid)
                {
                    suggestions.Add(new PersonalzeitSuggestion() { Name = "Arbeitsbeginn", DateTime = suggestionTime });
                }
            }

            return suggestions;
        }

        /// <summary>
        /// Gives an empty text when there is no last report or when it ended the work day.
        /// Otherwise it shows "HH:mm Uhr" for a stamp from today and the full day, date and time
        /// for an older one.
        /// </summary>
        private string GetLetzterStempelText()
        {
            if (LetzteZeitmeldung != null)
            {
                if(LetzteZeitmeldung.Meldungsart == StampType.Arbeitsende)
                {
                    return "";
                }
                else
                {
                    if (LetzteZeitmeldung.Stempel.Date == DateTime.Today)
                    {
                        return LetzteZeitmeldung.Stempel.ToString("HH:mm") + " Uhr";
                    }
                    else
                    {
                        return LetzteZeitmeldung.Stempel.DayDateAndTimeString();
                    }
                }
            }

            return "";
        }

        private string GetHinweisText()
        {
            // ValidateStamp returns a pair: whether the stamp is valid, and a message. Only the
            // message of a failed check is shown.
            var check = StampStatus.Current.StampValidation.ValidateStamp(SelectedDateTime, this.StampType);
            if (!check.Item1)
            {
                return check.Item2;
            }
            return "";
        }

        /// <summary>
        /// Probes one minute before midnight of the selected date, which is 23:59 of the previous
        /// day. The previous day is reachable if at least that late moment is a valid stamp.
        /// </summary>
        private bool GetIsDateDecrementPossible()
        {
            DateTime date = SelectedDateTime.Date.AddMinutes(-1);
            return StampStatus.Current.StampValidation.IsStampValid(date, this.StampType);
        }

        private bool GetIsDateIncrementPossible()
        {
            // Probes midnight of the following day: moving forward is allowed if that earliest
            // moment is valid.
            DateTime date = SelectedDateTime.Date.AddDays(1);
            return StampStatus.Current.StampValidation.IsStampValid(date, this.StampType);
        }

        /// <summary>
        /// Returns the user's last active time report, or null when there is none.
        /// </summary>
        private Data.Database.Zeitmeldung GetLetzteZeitmeldung()
        {
            Data.Database.Zeitmeldung zeitmeldung = AttendanceRecorder.CurrentUser.LastActiveTimeReport;

            if (zeitmeldung != null)
            {
                var stempel = zeitmeldung.Stempel;
            }
            else
            {
                return null;
            }
            return zeitmeldung;
        }

        /// <summary>
        /// A new Command is created on each read of this property. Parameters that are not a
        /// DateTime, such as null, are ignored. Unlike the date commands, it keeps the given time
        /// as it is and does not rebuild the suggestion list.
        /// </summary>
        public ICommand ChangeSelectedDateTimeCommand => new Command(obj =>
        {
            if (obj is DateTime)
            {
                SelectedDateTime = (DateTime)obj;
                IsDateDecrementPossible = GetIsDateDecrementPossible();
                IsDateIncrementPossible = GetIsDateIncrementPossible();
                HinweisText = GetHinweisText();
            }
        });

        public ICommand DecrementDateCommand => new Command(() =>
        {
            // Moves back one day and runs the full selection logic again. The time is kept unless
            // the new day has a schedule suggestion or the value falls outside the range.
            SetSelectedDateTimeAndInitializeSuggestions(SelectedDateTime.AddDays(-1));
            IsDateDecrementPossible = GetIsDateDecrementPossible();
            IsDateIncrementPossible = GetIsDateIncrementPossible();
            HinweisText = GetHinweisText();
        });

        public ICommand IncrementDateCommand => new Command(() =>
        {
            // Same as decrementing, one day forward. The button flags are recomputed afterwards
            // from the newly chosen date.
            SetSelectedDateTimeAndInitializeSuggestions(SelectedDateTime.AddDays(1));
            IsDateDecrementPossible = GetIsDateDecrementPossible();
            IsDateIncrementPossible = GetIsDateIncrementPossible();
            HinweisText = GetHinweisText();
        });

        /// <summary>
        /// Keeps SelectedTime and SelectedDateTime mirrored in both directions. Each branch writes
        /// only when the two differ, so the write it triggers finds them equal and the
        /// back-and-forth stops after one round. Each real change also re-validates the hint, which
        /// in turn updates the confirm button.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SelectedTimeProperty.PropertyName)
            {
                if (SelectedDateTime.TimeOfDay != SelectedTime)
                {
                    // Keeps the selected date and replaces only the time of day. For example, a
                    // date at 07:00 combined with a picked 07:45 gives that date at 07:45.
                    SelectedDateTime = SelectedDateTime.Date + SelectedTime;
                    HinweisText = GetHinweisText();
                }
            }
            else if (propertyName == SelectedDateTimeProperty.PropertyName)
            {
                if (SelectedDateTime.TimeOfDay != SelectedTime)
                {
                    SelectedTime = SelectedDateTime.TimeOfDay;
                    HinweisText = GetHinweisText();
                }
            }
            else if (propertyName == HinweisTextProperty.PropertyName)
            {
                IsConfirmButtonEnabled = string.IsNullOrEmpty(HinweisText);
            }
        }

        /// <summary>
        /// The constructor is private, so this is the only way to open the popup. The action
        /// receives the confirmed date and time.
        /// </summary>
        public static void Show(ZeitmeldungNode stampNode, Action<DateTime> confirmAction)
        {
            Popup.Show(new StempelDateTimePickerPopup(stampNode, confirmAction));
        }

        async void Confirm()
        {
            // Passes the action and the value of SelectedDateTime at the moment of confirming to
            // the base popup helper.
            await PopAndInvokeAction(ConfirmAction, SelectedDateTime);
        }
    }
}
