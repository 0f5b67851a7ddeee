/*
 * A Xamarin.Forms ContentView that wraps an inner entry inside a frame and republishes the entry's
 * settings as its own bindable properties. Property-changed callbacks copy each new value into the
 * entry, and OnPropertyChanged covers the properties that have no callback. IsEnabled, Text and
 * BorderColor together decide the frame's border color and IsCrossButtonVisible. LoeschenCommand
 * clears the text and can also run CompletedCommand. Focus and unfocus events from the entry are
 * passed on to the Focused event and to UnfocusedCommand.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BorderedEntry : ContentView
	{
        /// <summary>
        /// Has no changed callback; OnPropertyChanged copies it to the frame, but only while the
        /// control is enabled.
        /// </summary>
        public static readonly BindableProperty BorderColorProperty
            = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(BorderedEntry), default(Color), BindingMode.OneWay);

        /// <summary>
        /// Forwarded to the inner entry's ReturnCommand, so the keyboard's return key runs it with
        /// CompletedCommandParameter.
        /// </summary>
        public static readonly BindableProperty CompletedCommandProperty
            = BindableProperty.Create(nameof(CompletedCommand), typeof(ICommand), typeof(BorderedEntry), null, BindingMode.OneWay, null, HandleCompletedCommandChanged);

        public static readonly BindableProperty CompletedCommandParameterProperty
            = BindableProperty.Create(nameof(CompletedCommandParameter), typeof(object), typeof(BorderedEntry), null, BindingMode.OneWay, null, HandleCompletedCommandParameterChanged);

        /// <summary>
        /// The callback copies every new value into the inner entry. A change from the default also
        /// reaches OnPropertyChanged, which recomputes IsCrossButtonVisible.
        /// </summary>
        public static readonly BindableProperty TextProperty
            = BindableProperty.Create(nameof(Text), typeof(string), typeof(BorderedEntry), default(string), defaultBindingMode: BindingMode.TwoWay, propertyChanged: HandleTextChanged);

        /// <summary>
        /// Declared on this class with default true. When it is false, the entry becomes read-only
        /// and the frame takes the disabled border color from the app resources.
        /// </summary>
        public static readonly BindableProperty IsEnabledProperty
            = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(BorderedEntry), defaultValue: true, defaultBindingMode: BindingMode.OneWay, propertyChanged: HandleIsEnabledChanged);

        /// <summary>
        /// OnPropertyChanged also sets this from Text and IsEnabled, so a value set from outside is
        /// overwritten by the next change to either of them.
        /// </summary>
        public static readonly BindableProperty IsCrossButtonVisibleProperty
            = BindableProperty.Create(nameof(IsCrossButtonVisible), typeof(bool), typeof(BorderedEntry), false, BindingMode.OneWay);

        public static readonly BindableProperty PlaceholderProperty
            = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(BorderedEntry), default(string), defaultBindingMode: BindingMode.TwoWay, propertyChanged: HandlePlaceholderChanged);

        public static readonly BindableProperty IsPasswordProperty
            = BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(BorderedEntry), false, defaultBindingMode: BindingMode.TwoWay, propertyChanged: HandleIsPasswordChanged);

        public static readonly BindableProperty KeyboardProperty
            = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(BorderedEntry), defaultValue: null, BindingMode.OneWay);

        /// <summary>
        /// Callbacks run only when the value actually changes, so the default -1 is never written
        /// to the entry. The entry keeps its own limit until MaxLength is set to something else.
        /// </summary>
        public static readonly BindableProperty MaxLengthProperty
            = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(BorderedEntry), defaultValue: -1, defaultBindingMode: BindingMode.OneWay, propertyChanged: HandleMaxLengthChanged);

        /// <summary>
        /// Not forwarded to the entry; entry_Unfocused reads it when the entry loses focus.
        /// </summary>
        public static readonly BindableProperty UnfocusedCommandProperty
            = BindableProperty.Create(nameof(UnfocusedCommand), typeof(ICommand), typeof(BorderedEntry), default(ICommand), BindingMode.OneWay);

        // Clear-Button löst das CompletedCommand aus, sobald der Text des Entry gelöscht wurde
        public static readonly BindableProperty ShouldClearFireCompletedCommandProperty
            = BindableProperty.Create(nameof(ShouldClearFireCompletedCommand), typeof(bool), typeof(BorderedEntry), defaultValue: false, defaultBindingMode: BindingMode.OneWay);

        public BorderedEntry()
		{
			InitializeComponent();

			// Needs Application.Current and a Color stored under this key. If the key is missing,
			// borderColor is null and the cast on the next line throws.
			Application.Current.Resources.TryGetValue("BorderColorTextInputFrame", out object borderColor);
            // This raises the BorderColor branch of OnPropertyChanged only if the resource differs
            // from default(Color). The explicit frame assignment below covers the case where it
            // does not.
            BorderColor = ((Color)borderColor);

            frame.BorderColor = BorderColor;
        }

        // InputView
        public Keyboard Keyboard
        {
            get => (Keyboard)GetValue(KeyboardProperty);
            set => SetValue(KeyboardProperty, value);
        }

        // InputView
        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }

        public bool IsCrossButtonVisible
        {
            get => (bool)GetValue(IsCrossButtonVisibleProperty);
            set => SetValue(IsCrossButtonVisibleProperty, value);
        }

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }

        public string Text
        {
            // TextInput
            get => (string)GetValue(TextProperty);
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public bool IsPassword
        {
            get => (bool)GetValue(IsPasswordProperty);
            set => SetValue(IsPasswordProperty, value);
        }

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        public ICommand CompletedCommand
        {
            get => (ICommand)GetValue(CompletedCommandProperty);
            set => SetValue(CompletedCommandProperty, value);
        }

        public object CompletedCommandParameter
        {
            get => GetValue(CompletedCommandParameterProperty);
            set => SetValue(CompletedCommandParameterProperty, value);
        }

        /// <summary>
        /// Focus the entry field
        /// </summary>
        public bool Focus()
        {
            // Focusing goes to the inner entry, and its result is returned unchanged.
            return entry.Focus();
        }

        public ICommand UnfocusedCommand
        {
            get => (ICommand)GetValue(UnfocusedCommandProperty);
            set
            {
                SetValue(UnfocusedCommandProperty, value);
            }
        }

        public bool ShouldClearFireCompletedCommand
        {
            get => (bool) GetValue(ShouldClearFireCompletedCommandProperty);
            set => SetValue(ShouldClearFireCompletedCommandProperty, value);
        }

        /// <summary>
        /// Runs for every property change, inherited ones included, and branches on the property
        /// name.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // HandleIsEnabledChanged also reacts to IsEnabled with read-only state and border
            // color; this branch adds the cross-button visibility.
            if (propertyName == IsEnabledProperty.PropertyName)
            {
                if (IsEnabled)
                {
                    frame.BorderColor = BorderColor;

                    // After re-enabling, the cross button comes back only if there is text. With
                    // empty text it stays hidden, as disabling left it.
                    if (Text != null && Text != "")
                    {
                        IsCrossButtonVisible = true;
                    }
                }
                else
                {
                    Application.Current.Resources.TryGetValue("BorderColorDisabledFrame", out object borderColorDisabled);
                    frame.BorderColor = (Color)borderColorDisabled;
                    IsCrossButtonVisible = false;
                }
            }
            else if (propertyName == KeyboardProperty.PropertyName)
            {
                entry.Keyboard = Keyboard;
            }
            else if (propertyName == TextProperty.PropertyName)
            {
                // For example, Text "abc" while enabled shows the cross button. Text "" or null,
                // or a disabled control, hides it.
                if (Text != null && Text != "" && IsEnabled)
                {
                    IsCrossButtonVisible = true;
                }
                else
                {
                    IsCrossButtonVisible = false;
                }
            }
            else if (propertyName == BorderColorProperty.PropertyName)
            {
                // While disabled the frame keeps the disabled color. The new BorderColor is
                // applied when IsEnabled becomes true again.
                if(IsEnabled)
                    frame.BorderColor = BorderColor;
            }

            //IsEnabled == false = crossButton.Visible == false
        }

        /// <summary>
        /// Like the other static callbacks, this runs only when the value changes, so a default of
        /// null is never pushed into the entry.
        /// </summary>
        private static void HandlePlaceholderChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BorderedEntry)bindable).entry.Placeholder = (string)newValue;
        }

        private static void HandleIsPasswordChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BorderedEntry)bindable).entry.IsPassword = (bool)newValue;
        }

        /// <summary>
        /// Writes to entry.Text go in this direction only; this callback does not copy the entry's
        /// typing back into Text.
        /// </summary>
        private static void HandleTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BorderedEntry)bindable).entry.Text = (string)newValue;
        }

        private static void HandleCompletedCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BorderedEntry)bindable).entry.ReturnCommand = (ICommand)newValue;
        }

        private static void HandleCompletedCommandParameterChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BorderedEntry)bindable).entry.ReturnCommandParameter = newValue;
        }

        private static void HandleMaxLengthChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((BorderedEntry)bindable).entry.MaxLength = (int)newValue;
        }

        /// <summary>
        /// The disabled state is mapped to IsReadOnly on the entry instead of disabling it.
        /// </summary>
        private static void HandleIsEnabledChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (BorderedEntry)bindable;
            var value = (bool) newValue;

            control.entry.IsReadOnly = !value;

            if (!value)
            {
                // Uses the same resource lookup as OnPropertyChanged, so the key must exist and
                // hold a Color.
                Application.Current.Resources.TryGetValue("BorderColorDisabledFrame", out object borderColorDisabled);
                control.frame.BorderColor = (Color)borderColorDisabled;
            }
            else
            {
                control.frame.BorderColor = control.BorderColor;
            }
        }

        /// <summary>
        /// Each read of the getter builds a new Command instance.
        /// </summary>
        public ICommand LoeschenCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Clearing Text goes through HandleTextChanged, which empties the entry, and
                    // through OnPropertyChanged, which hides the cross button.
                    Text = "";

                    // Runs CompletedCommand with the same parameter the return key would use, but
                    // only when ShouldClearFireCompletedCommand is true and CanExecute agrees.
                    if (ShouldClearFireCompletedCommand && CompletedCommand.CanExecute(CompletedCommandParameter))
                    {
                        CompletedCommand.Execute(CompletedCommandParameter);
                    }
                });
            }
        }

        /// <summary>
        /// Subscribers receive this control as sender rather than the inner entry.
        /// </summary>
        public event EventHandler<FocusEventArgs> Focused;

        void EntryFocused(object sender, FocusEventArgs e) => Focused?.Invoke(this, e);

        /// <summary>
        /// The FocusEventArgs is passed as the parameter to both CanExecute and Execute. Nothing
        /// happens when no command is set.
        /// </summary>
        void entry_Unfocused(object sender, Xamarin.Forms.FocusEventArgs e)
        {
            if (UnfocusedCommand == null)
                return;
            
            if (UnfocusedCommand.CanExecute(e))
                UnfocusedCommand.Execute(e);
        }
    }
}
