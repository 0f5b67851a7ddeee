/*
 * Provides a tappable button built on a content view whose text and border colors follow the
 * active theme. The constructor caches the light and dark theme's default and disabled text and
 * border colors. It then registers the button for theme-change callbacks and calls UpdateButton.
 * UpdateButton runs again when IsEnabled or BackgroundColor changes and when the theme changes at
 * runtime, so the colors follow the enabled state and the current theme. A tap plays a fade and
 * then raises Tapped and runs the bound Command if the command allows it.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using PrisaRo.Themes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Button : ContentView, IThemeChangedDelegate
    {
        #region BindableProperty
        /// <summary>
        /// Command and its parameter are only read in OnTapped, so binding them has no visual
        /// effect.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), 
                                                                                          typeof(ICommand), 
                                                                                          typeof(Button),
                                                                                          defaultValue: null,
                                                                                          defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), 
                                                                                          typeof(object), 
                                                                                          typeof(Button),
                                                                                          defaultValue: null,
                                                                                          defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// Text, TextColor and FontAttributes bind two-way, so values the button assigns itself,
        /// such as theme colors, flow back to a bound source.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text),
                                                                                       typeof(string), 
                                                                                       typeof(Button),
                                                                                       defaultValue: null,
                                                                                       defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor),
                                                                                       typeof(Color), 
                                                                                       typeof(Button),
                                                                                       defaultValue: default(Color),
                                                                                       defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes),
                                                                                       typeof(FontAttributes), 
                                                                                       typeof(Button),
                                                                                       defaultValue: FontAttributes.None,
                                                                                       defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor),
                                                                                       typeof(Color), 
                                                                                       typeof(Button),
                                                                                       defaultValue: default(Color),
                                                                                       defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// FontSize falls back to 15 when not set.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize),
                                                                                       typeof(double), 
                                                                                       typeof(Button),
                                                                                       defaultValue: 15d,
                                                                                       defaultBindingMode: BindingMode.OneWay);
        #endregion

        /// <summary>
        /// These eight colors hold both themes' values so UpdateButton can tell a color it assigned
        /// itself, under either theme, from one chosen by the user.
        /// </summary>
        Color TextColorLightEnabled;
        Color TextColorLightDisabled;
        Color TextColorDarkEnabled;
        Color TextColorDarkDisabled;
        Color FrameColorLightEnabled;
        Color FrameColorLightDisabled;
        Color FrameColorDarkEnabled;
        Color FrameColorDarkDisabled;

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }
        public FontAttributes FontAttributes
        {
            get { return (FontAttributes)GetValue(FontAttributesProperty); }
            set { SetValue(FontAttributesProperty, value); }
        }
        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }
        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        /// <summary>
        /// Tapped is raised only on a tap where Command is set and CanExecute returns true, just
        /// before Execute.
        /// </summary>
        public event EventHandler<EventArgs> Tapped;

        public Button()
        {
            InitializeComponent();
            // Registering here lets the app call OnThemeChanged on this instance when the theme
            // switches at runtime.
            App.ThemeChangedDelegates.Add(this);

            // Set the default colors for the button title text and frame border
            var lightTheme = new Themes.LightTheme();
            // Each value is read by key from a fresh theme dictionary and cast to Color below, so
            // every key must exist and hold a Color in both themes.
            var lightTextColor = new object();
            lightTheme.TryGetValue("TextColorDefault", out lightTextColor);
            var lightTextColorDisabled = new object();
            lightTheme.TryGetValue("TextColorDisabled", out lightTextColorDisabled);
            var lightBorderColor = new object();
            lightTheme.TryGetValue("BorderColorInteractiveFrame", out lightBorderColor);
            var lightBorderColorDisabled = new object();
            lightTheme.TryGetValue("BorderColorDisabledFrame", out lightBorderColorDisabled);

            var darkTheme = new Themes.DarkTheme();
            var darkTextColor = new object();
            darkTheme.TryGetValue("TextColorDefault", out darkTextColor);
            var darkTextColorDisabled = new object();
            darkTheme.TryGetValue("TextColorDisabled", out darkTextColorDisabled);
            var darkBorderColor = new object();
            darkTheme.TryGetValue("BorderColorInteractiveFrame", out darkBorderColor);
            var darkBorderColorDisabled = new object();
            darkTheme.TryGetValue("BorderColorDisabledFrame", out darkBorderColorDisabled);

            TextColorLightEnabled = (Color)lightTextColor;
            TextColorLightDisabled = (Color)lightTextColorDisabled;
            TextColorDarkEnabled = (Color)darkTextColor;
            TextColorDarkDisabled = (Color)darkTextColorDisabled;
            FrameColorLightEnabled = (Color)lightBorderColor;
            FrameColorLightDisabled = (Color)lightBorderColorDisabled;
            FrameColorDarkEnabled = (Color)darkBorderColor;
            FrameColorDarkDisabled = (Color)darkBorderColorDisabled;

            // At this point TextColor and BorderColor still hold default, so UpdateButton always
            // replaces them with the current resource colors.
            UpdateButton();
        }

        /// <summary>
        /// Enabling, disabling or recoloring the button from outside reaches the inner visuals only
        /// through this override.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // This catches the event when IsEnabled gets set from outside (disable button)
            if (propertyName == VisualElement.IsEnabledProperty.PropertyName)
                UpdateButton();
            // The background goes to the inner frame, and the colors are then rechecked against
            // the current resources.
            if (propertyName == BackgroundColorProperty.PropertyName)
            {
                frame.BackgroundColor = BackgroundColor;
                UpdateButton();
            }
        }

        /// <summary>
        /// Reads the four colors from the current application resources, which hold the active
        /// theme, rather than from the cached dictionaries.
        /// </summary>
        void UpdateButton()
        {
            // Set the default colors for the button title text and frame border
            var lightTextColor = new object();
            Application.Current.Resources.TryGetValue("TextColorDefault", out lightTextColor);
            var lightTextColorDisabled = new object();
            Application.Current.Resources.TryGetValue("TextColorDisabled", out lightTextColorDisabled);
            var lightBorderColor = new object();
            Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out lightBorderColor);
            var lightBorderColorDisabled = new object();
            Application.Current.Resources.TryGetValue("BorderColorDisabledFrame", out lightBorderColorDisabled);

            // The if-conditions make sure when a TextColor or BorderColor is set, it stays unaltered
            if (TextColor == TextColorLightEnabled || TextColor == TextColorLightDisabled ||
                TextColor == TextColorDarkEnabled || TextColor == TextColorDarkDisabled || TextColor == default)
            {
                // IsEnabled picks the enabled or the disabled variant, so this runs again whenever
                // IsEnabled changes.
                TextColor = IsEnabled ? (Color)lightTextColor : (Color)lightTextColorDisabled;
            }
            // The same rule applies to BorderColor, using the frame colors cached in the
            // constructor.
            if (BorderColor == FrameColorLightEnabled || BorderColor == FrameColorLightDisabled ||
                BorderColor == FrameColorDarkEnabled || BorderColor == FrameColorDarkDisabled || BorderColor == default)
            {
                BorderColor = IsEnabled ? (Color)lightBorderColor : (Color)lightBorderColorDisabled;
            }
        }

        /// <summary>
        /// Handles the tap on the inner view.
        /// </summary>
        private void OnTapped(object sender, EventArgs e)
        {
            // The visual feedback runs on every tap, even when no command is bound or the command
            // refuses to run.
            Opacity = 0.3;
            // Starts a 300 ms fade back to full opacity without waiting for it, so the command
            // runs while the fade is still playing.
            Parallel.Invoke(async () => await this.FadeTo(1, 300));

            // With no Command, neither Tapped nor any command runs.
            if (Command == null)
            {
                return;
            }

            // When no CommandParameter is set, the tap's EventArgs is passed to CanExecute and
            // Execute instead.
            var param = CommandParameter == null ? e : CommandParameter;
            if (Command.CanExecute(param))
            {
                // Tapped fires before Execute, so its handlers see the state before the command
                // has run.
                Tapped?.Invoke(this, e);
                Command.Execute(param);
            }
        }

        /// <summary>
        /// Reapplies the theme colors, and UpdateButton's equality check still keeps any custom
        /// color.
        /// </summary>
        public void OnThemeChanged()
        {
            // Only called when the theme was changed during runtime
            UpdateButton();
            // Writes a line to the console on each theme change.
            System.Console.WriteLine("Updated Button because Theme felt different");
        }
    }
}
