/*
 * A tappable bar button that shows a label, an image and a number badge, and changes its label
 * color and image when it is disabled or when the app theme switches. The constructor registers
 * the control in App.ThemeChangedDelegates, so each theme change calls OnThemeChanged, which
 * reruns UpdateColors. OnPropertyChanged keeps CircleText in step with CircleNumber and refreshes
 * colors when IsEnabled or TextColor changes. OnTapped blocks re-entry with IsProcessing, plays a
 * fade, runs Command and then AsyncCommand with CommandParameter, and releases the guard after a
 * short delay.
 */
using PrisaRo.Converters;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CircleBarButton : ContentView, IThemeChangedDelegate
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
         propertyName: nameof(Text),
         returnType: typeof(string),
         declaringType: typeof(CircleBarButton),
         defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// The default comes from the application resource "TextColorBarButtonLabel" when the
        /// static field is initialized, so Application.Current must already hold that key before
        /// this control type is first used.
        /// </summary>
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            propertyName: nameof(TextColor),
            returnType: typeof(Color),
            declaringType: typeof(Button),
            defaultValue: Application.Current.Resources["TextColorBarButtonLabel"],
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            propertyName: nameof(Source),
            returnType: typeof(ImageSource),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty DisabledSourceProperty = BindableProperty.Create(
            propertyName: nameof(DisabledSource),
            returnType: typeof(ImageSource),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// CircleNumber drives CircleText through OnPropertyChanged, so bindings should normally
        /// set the number rather than the text.
        /// </summary>
        public static readonly BindableProperty CircleNumberProperty = BindableProperty.Create(
            propertyName: nameof(CircleNumber),
            returnType: typeof(int),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CircleTextProperty = BindableProperty.Create(
            propertyName: nameof(CircleText),
            returnType: typeof(string),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty IsCircleHiddenProperty = BindableProperty.Create(
            propertyName: nameof(IsCircleHidden),
            returnType: typeof(bool),
            declaringType: typeof(CircleBarButton),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            propertyName: nameof(Command),
            returnType: typeof(ICommand),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty AsyncCommandProperty = BindableProperty.Create(
            propertyName: nameof(AsyncCommand),
            returnType: typeof(IAsyncCommand),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            propertyName: nameof(CommandParameter),
            returnType: typeof(object),
            declaringType: typeof(CircleBarButton),
            defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Re-entry guard for OnTapped. It is true from the start of a handled tap until its
        /// commands and the trailing delay finish.
        /// </summary>
        private bool IsProcessing { get; set; }

        public CircleBarButton()
        {
            InitializeComponent();
            // Zero means no badge. OnPropertyChanged turns any value of zero or less into an empty
            // CircleText.
            CircleNumber = 0;
            // After this registration, a theme switch calls OnThemeChanged and reapplies the
            // colors from the current resources.
            App.ThemeChangedDelegates.Add(this);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public IAsyncCommand AsyncCommand
        {
            get => (IAsyncCommand)GetValue(AsyncCommandProperty);
            set => SetValue(AsyncCommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public string CircleText
        {
            get => (string)GetValue(CircleTextProperty);
            set => SetValue(CircleTextProperty, value);
        }

        public int CircleNumber
        {
            get => (int)GetValue(CircleNumberProperty);
            set => SetValue(CircleNumberProperty, value);
        }

        public bool IsCircleHidden
        {
            get => (bool)GetValue(IsCircleHiddenProperty);
            set => SetValue(IsCircleHiddenProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public ImageSource DisabledSource
        {
            get => (ImageSource)GetValue(DisabledSourceProperty);
            set => SetValue(DisabledSourceProperty, value);
        }

        public void OnThemeChanged()
        {
            UpdateColors();
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // For example, CircleNumber 5 gives CircleText "5", and 0 or -3 gives "". CircleText
            // is TwoWay, so a bound source also receives this string.
            if (propertyName == CircleNumberProperty.PropertyName)
            {
                if (CircleNumber <= 0)
                {
                    CircleText = "";
                }
                else
                {
                    CircleText = CircleNumber.ToString();
                }
            }

            // IsEnabled is inherited from VisualElement. Toggling it swaps between the normal look
            // and the disabled look.
            if (propertyName == IsEnabledProperty.PropertyName || propertyName == TextColorProperty.PropertyName)
            {
                UpdateColors();
            }
        }

        private void UpdateColors()
        {
            // The disabled look applies only when DisabledSource is set. Without it, a disabled
            // button keeps its normal color and image.
            if (!IsEnabled && DisabledSource != null)
            {
                // The color is read from the resources on every call, so a color replaced by a
                // theme switch takes effect here.
                Application.Current.Resources.TryGetValue("TextColorDisabled", out object c);
                label.TextColor = (Color)c;
                image.Source = DisabledSource;
                return;
            }

            Application.Current.Resources.TryGetValue("TextColorBarButtonLabel", out object c2);
            // IsSet is true only when TextColor was assigned explicitly. Otherwise the current
            // theme color is used instead of the default captured at type initialization.
            label.TextColor = IsSet(TextColorProperty) ? TextColor : (Color)c2;
            image.Source = Source;
        }

        private async void OnTapped(object sender, EventArgs e)
        {

            // A tap that arrives while an earlier tap is still being handled is dropped.
            if (IsProcessing)
            {
                return;
            }
           
            IsProcessing = true;

            // The view drops to 0.3 opacity and fades back to 1 over 300 ms as tap feedback.
            CircleBarButtonView.Opacity = 0.3;

            // The async lambda returns at its first await, so the fade starts without being
            // awaited and the commands run while it plays.
            Parallel.Invoke(
               async () => { await CircleBarButtonView.FadeTo(1, 300); }
            );


            // With nothing to execute, the guard is released at once and no delay follows.
            if (Command == null && AsyncCommand == null)
            {
                IsProcessing = false;
                return;
            }

            // The parameter equals CommandParameter, which may be null. Both commands receive the
            // same value.
            object parameter = null;
            if (CommandParameter != null)
                parameter = CommandParameter;

            // If both commands are set and allowed, both run: Command synchronously first, then
            // AsyncCommand is awaited.
            if (Command != null && Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }

            if (AsyncCommand != null && AsyncCommand.CanExecute(parameter))
            {
                await AsyncCommand.ExecuteAsync(parameter);
            }

            // The guard stays set for 200 ms after the commands finish, so a quick second tap does
            // not run them again.
            await Task.Delay(200);
            IsProcessing = false;
        }
    }
}
