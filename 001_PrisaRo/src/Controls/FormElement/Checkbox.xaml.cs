/*
 * A checkbox view with a two-way bindable checked state, flipped by a command, and a border colour
 * that follows the current theme. The constructor registers the view with
 * App.ThemeChangedDelegates and reads reference colours from new LightTheme and DarkTheme
 * dictionaries. It then calls UpdateCheckbox, which runs again on enable, background and theme
 * changes. UpdateCheckbox replaces the border only when it is unset or equals one of those
 * reference colours, so a custom colour the consumer set is kept.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using PrisaRo.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Checkbox : ContentView, IThemeChangedDelegate
    {
        /// <summary>
        /// These colours are read once in the constructor and never change; UpdateCheckbox checks
        /// the border against them to tell whether the theme owns it.
        /// </summary>
        private Color SelectedItemColor;
        private Color FrameColorLightDisabled;
        private Color FrameColorDarkDisabled;

        public bool IsChecked
        {
            get => (bool) GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(
                nameof(IsChecked),
                typeof(bool),
                typeof(Checkbox),
                false,
                BindingMode.TwoWay);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            propertyName: "Command",
            returnType: typeof(ICommand),
            declaringType: typeof(Button),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public ICommand ToggleCommand {
            // With nothing bound, the getter returns a command that wraps Toggle, so by default
            // invoking it flips IsChecked.
            get => GetValue(ToggleCommandProperty) == null ? new Command(Toggle) : (ICommand) GetValue(ToggleCommandProperty);
            set => SetValue(ToggleCommandProperty, value);
        }

        public object ToggleCommandParameter
        {
            get => GetValue(ToggleCommandParameterProperty);
            set => SetValue(ToggleCommandParameterProperty, value);
        }

        public static readonly BindableProperty ToggleCommandProperty =
            BindableProperty.Create(
                nameof(ToggleCommand),
                typeof(ICommand),
                typeof(Checkbox),
                null,
                BindingMode.OneWay);

        public static readonly BindableProperty ToggleCommandParameterProperty =
            BindableProperty.Create(
                nameof(ToggleCommandParameter),
                typeof(object),
                typeof(Checkbox),
                null,
                BindingMode.OneWay);

        private void Toggle()
        {
            // This goes through the bindable property, so with the TwoWay binding the new value
            // also reaches the bound source.
            IsChecked = !IsChecked;
        }

        public Color BorderColor
        {
            get
            {
                return (Color)GetValue(BorderColorProperty);
            }
            set
            {
                SetValue(BorderColorProperty, value);
            }
        }

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(
                nameof(BorderColor),
                typeof(Color),
                typeof(Button),
                defaultValue: default(Color),
                defaultBindingMode: BindingMode.OneWay);

        public Checkbox()
        {
            InitializeComponent();
            App.ThemeChangedDelegates.Add(this);
            this.frame.BackgroundColor = BackgroundColor;
            var lightTheme = new LightTheme();
            // The keys are read and then cast to Color below, so each dictionary must contain
            // them; a missing key leaves null, and unboxing null throws.
            lightTheme.TryGetValue("SelectedItemColor", out var selectedItem);
            lightTheme.TryGetValue("BorderColorDisabledFrame", out var lightBorderColorDisabled);
            var darkTheme = new DarkTheme();
            darkTheme.TryGetValue("BorderColorDisabledFrame", out object darkBorderColorDisabled);

            SelectedItemColor = (Color) selectedItem;
            FrameColorLightDisabled = (Color) lightBorderColorDisabled;
            FrameColorDarkDisabled = (Color)darkBorderColorDisabled;
            // This runs only after the reference colours are stored, because UpdateCheckbox
            // compares against them.
            UpdateCheckbox();
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                // Toggling IsEnabled switches the border between the selected colour and the
                // disabled colour.
                UpdateCheckbox();
            }
            if (propertyName == VisualElement.BackgroundColorProperty.PropertyName)
            {
                // The inner frame mirrors the view's BackgroundColor.
                this.frame.BackgroundColor = BackgroundColor;
                UpdateCheckbox();
            }
        }

        private void UpdateCheckbox()
        {
            // These colours come from the resources applied right now, so after a theme switch the
            // new theme's values are used.
            Application.Current.Resources.TryGetValue("SelectedItemColor", out var selectedColor);
            Application.Current.Resources.TryGetValue("BorderColorDisabledFrame", out var disabledBorderColor);

            // Example: a border set to a custom red matches none of these, so it stays red. A
            // default border, or one equal to the light selected colour or either disabled colour,
            // is replaced.
            if (BorderColor == SelectedItemColor || BorderColor == FrameColorLightDisabled || BorderColor == FrameColorDarkDisabled ||
                BorderColor == default(Color))
            {
                BorderColor = (IsEnabled ? (Color) selectedColor : (Color) disabledBorderColor);
            }
        }

        public void OnThemeChanged()
        {
            // This is reached through the registration in App.ThemeChangedDelegates made in the
            // constructor.
            UpdateCheckbox();
        }
    }
}
