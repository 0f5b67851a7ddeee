/*
 * A tappable bar control that shows a label and an image, configured through bindable properties.
 * OnPropertyChanged copies Text and Source into the XAML children and recolors them when IsEnabled
 * or TextColor changes. IsHidden sets opacity and enabled state together. A tap flashes the view,
 * then runs Command and/or AsyncCommand with the parameter, guarded by IsProcessing. The
 * constructor registers the control with App.ThemeChangedDelegates so that theme switches reach
 * OnThemeChanged, which reapplies colors from the application resources.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BarButton : ContentView, IThemeChangedDelegate
    {

        public BarButton()
        {
            InitializeComponent();

            // Registering here lets OnThemeChanged reach this instance whenever the theme changes.
            App.ThemeChangedDelegates.Add(this);
        }

        public IAsyncCommand AsyncCommand
        {
            get => (IAsyncCommand)GetValue(AsyncCommandProperty);
            set => SetValue(AsyncCommandProperty, value);
        }


        public LineBreakMode LineBreakMode
        {
            get => (LineBreakMode)GetValue(LineBreakModeProperty);
            set => SetValue(LineBreakModeProperty, value);
        }

        public int MaxLines
        {
            get => (int)GetValue(MaxLinesProperty);
            set => SetValue(MaxLinesProperty, value);
        }

        public bool IsHidden
        {
            get => (bool)GetValue(IsHiddenProperty);
            set => SetValue(IsHiddenProperty, value);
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

        /// <summary>
        /// Each branch copies one bindable value into the label, the image or derived state.
        /// LineBreakMode and MaxLines get no handling here.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == TextProperty.PropertyName )
            {
                label.Text = Text;
            }
            else if (propertyName == SourceProperty.PropertyName)
            {
                image.Source = Source;
            }
            else if (propertyName == VisualElement.IsEnabledProperty.PropertyName || propertyName == TextColorProperty.PropertyName)
            {
                UpdateColors();
            }
            else if (propertyName == IsHiddenProperty.PropertyName)
            {
                // Hiding keeps the view in layout but makes it invisible and untappable. Assigning
                // IsEnabled re-enters this method through the IsEnabled branch, so UpdateColors
                // also runs for the new state.
                if (IsHidden)
                {
                    Opacity = 0;
                    IsEnabled = false;
                }
                else
                {
                    Opacity = 1;
                    IsEnabled = true;
                }
            }
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }


        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Drops taps that arrive while an earlier tap is still being processed. Command runs
        /// before AsyncCommand, and both run on the same tap if both are set and can execute.
        /// </summary>
        async void OnTapped(object sender, EventArgs e)
        {
            // The flash starts at 0.3 opacity and returns to 1 over 300 ms. The fade is not
            // awaited, so it plays even when the tap is ignored below.
            Opacity = 0.3;

            Parallel.Invoke(async () =>
            {
                await this.FadeTo(1, 300);
            });

            // IsProcessing stays true until 200 ms after the commands finish, so a second tap
            // inside that window does nothing.
            if (IsProcessing)
                return;

            IsProcessing = true;

            if (Command == null && AsyncCommand == null)
            {
                IsProcessing = false;
                return;
            }

            // The parameter stays null unless CommandParameter is set, and each command's
            // CanExecute is checked with that value.
            object parameter = null;

            if (CommandParameter != null)
                parameter = CommandParameter;

            if (Command != null && Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }

            if (AsyncCommand != null && AsyncCommand.CanExecute(parameter))
            {
                await AsyncCommand.ExecuteAsync(parameter);
            }

            // Holding the flag a little longer means a quick double tap fires the commands once,
            // not twice.
            await Task.Delay(200);
            IsProcessing = false;

        }

        /// <summary>
        /// When enabled, an explicitly set TextColor wins; IsSet tells an assigned value apart from
        /// the default, which otherwise falls back to the current "TextColorBarButtonLabel"
        /// resource. When disabled, the label always uses "TextColorDisabled", and the image uses
        /// DisabledSource, falling back to Source.
        /// </summary>
        private void UpdateColors()
        {
            if (IsEnabled)
            {
                Application.Current.Resources.TryGetValue("TextColorBarButtonLabel", out var Color);
                label.TextColor = IsSet(TextColorProperty) ? TextColor : (Xamarin.Forms.Color)Color;


                if (Source != null)
                    image.Source = Source;
            }
            else
            {
                Application.Current.Resources.TryGetValue("TextColorDisabled", out var Color);
                label.TextColor = (Xamarin.Forms.Color)Color;

                if (DisabledSource != null)
                    image.Source = DisabledSource;
                else if (Source != null)
                    image.Source = Source;

            }


        }

        /// <summary>
        /// Set only by OnTapped to mark a tap whose commands are still running.
        /// </summary>
        public bool IsProcessing { get; set; }

        public static readonly BindableProperty IsHiddenProperty =
            BindableProperty.Create("IsHidden", typeof(bool), typeof(BarButton), false, BindingMode.OneWay);


        public static readonly BindableProperty TextProperty =
            BindableProperty.Create("Text", typeof(string), typeof(BarButton), null, BindingMode.TwoWay);

        public static readonly BindableProperty LineBreakModeProperty =
            BindableProperty.Create("LineBreakMode", typeof(LineBreakMode), typeof(BarButton), LineBreakMode.TailTruncation, BindingMode.OneWay);

        public static readonly BindableProperty MaxLinesProperty =
            BindableProperty.Create("MaxLines", typeof(int), typeof(BarButton), 1, BindingMode.OneWay);

        /// <summary>
        /// The default color is read from the application resources once, when the class is first
        /// initialized, so the resource must already exist then. Later theme changes reach the
        /// label only through UpdateColors.
        /// </summary>
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create("TextColor", typeof(Color), typeof(Button), (Color)Application.Current.Resources["TextColorBarButtonLabel"], BindingMode.TwoWay);

        public static readonly BindableProperty SourceProperty =
          BindableProperty.Create("Source", typeof(ImageSource), typeof(BarButton), null, BindingMode.TwoWay);

        public static readonly BindableProperty DisabledSourceProperty =
        BindableProperty.Create("DisabledSource", typeof(ImageSource), typeof(BarButton), null, BindingMode.TwoWay);

        public static readonly BindableProperty AsyncCommandProperty =
            BindableProperty.Create("AsyncCommand", typeof(IAsyncCommand), typeof(BarButton), null, BindingMode.OneWay);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(BarButton), null, BindingMode.OneWay);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create("CommandParameter", typeof(object), typeof(BarButton), null, BindingMode.OneWay);

        /// <summary>
        /// Invoked through App.ThemeChangedDelegates, so the colors follow the resources of the
        /// newly applied theme.
        /// </summary>
        public void OnThemeChanged()
        {
            UpdateColors();
        }
    }
}
