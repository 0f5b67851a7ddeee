/*
 * A radio-style toggle whose circle and border colors follow its checked and enabled states. The
 * constructor reads the colors from application resources. OnPropertyChanged swaps the circle
 * color when IsChecked changes and the border color when IsEnabled changes. When no ToggleCommand
 * is bound, a fallback command flips IsChecked.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RadioButton : ContentView
    {
        /// <summary>
        /// IsChecked binds two-way by default, so a flip made by the fallback command flows back to
        /// the bound source.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty =
                                    BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioButton), false, BindingMode.TwoWay);
        public static readonly BindableProperty CircleColorProperty =
                                    BindableProperty.Create(nameof(CircleColor), typeof(Color), typeof(RadioButton), defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty BorderColorProperty =
                                    BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(RadioButton), defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty ToggleCommandProperty =
                                    BindableProperty.Create(nameof(ToggleCommand), typeof(ICommand), typeof(RadioButton), defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty ToggleCommandParameterProperty =
                                    BindableProperty.Create(nameof(ToggleCommandParameter), typeof(object), typeof(RadioButton), defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Both colors are read from resources once in the constructor, and OnPropertyChanged
        /// reuses them on every toggle.
        /// </summary>
        Color CheckColor { get; set; }
        Color UncheckColor { get; set; }

        public RadioButton()
        {
            InitializeComponent();

            SetBorderColor();

            // Both resource keys must exist and hold Color values for the unboxing casts to
            // succeed.
            Application.Current.Resources.TryGetValue("SelectedItemColor", out var colorCheck);
            CheckColor = (Color)colorCheck;

            Application.Current.Resources.TryGetValue("BackgroundColorFrame", out var colorUncheck);
            UncheckColor = (Color)colorUncheck;

            // The circle starts in the unchecked color to match IsChecked's default of false;
            // later changes to IsChecked, including from a binding, recolor it through
            // OnPropertyChanged.
            CircleColor = UncheckColor;
        }

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public Color CircleColor
        {
            get => (Color)GetValue(CircleColorProperty);
            set => SetValue(CircleColorProperty, value);
        }

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }

        public ICommand ToggleCommand
        {
            // When nothing is bound, each read builds a new Command wrapping Toggle, so a tap just
            // inverts IsChecked; ToggleCommandParameter is not passed to it.
            get => GetValue(ToggleCommandProperty) == null ? (ICommand)(new Command(Toggle)) : (ICommand)GetValue(ToggleCommandProperty);
            set => SetValue(ToggleCommandProperty, value);
        }

        public object ToggleCommandParameter
        {
            get => GetValue(ToggleCommandParameterProperty);
            set => SetValue(ToggleCommandParameterProperty, value);
        }

        void Toggle()
        {
            IsChecked = !IsChecked;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // The property names match because each property was registered with nameof.
            if (propertyName == IsCheckedProperty.PropertyName)
            {
                if (IsChecked)
                    CircleColor = CheckColor;
                else
                    CircleColor = UncheckColor;
            }

            // The border is re-evaluated whenever IsEnabled flips, so disabling switches it to
            // BorderColorDisabledFrame.
            if (propertyName == Xamarin.Forms.VisualElement.IsEnabledProperty.PropertyName)
            {
                SetBorderColor();
            }
        }

        /// <summary>
        /// Chooses between the two resource colors by the current IsEnabled. It runs once in the
        /// constructor and again on each IsEnabled change.
        /// </summary>
        void SetBorderColor()
        {
            if (IsEnabled)
            {
                Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out var color);
                BorderColor = (Color)color;
            }
            else
            {
                Application.Current.Resources.TryGetValue("BorderColorDisabledFrame", out var color);
                BorderColor = (Color)color;
            }
        }
    }
}
