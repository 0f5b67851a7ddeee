/*
 * A content view whose code-behind declares bindable properties for a label text, a toggled state,
 * and separate commands and command parameters for the on and off directions. Each property is
 * stored in a BindableProperty registered with LabeledSwitch as owner, so bindings and styles can
 * set it. The constructor builds the compiled XAML layout.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LabeledSwitch : ContentView
    {
        /// <summary>
        /// Defaults to null, so without a binding no on-command exists; the off command and both
        /// parameters default to null as well.
        /// </summary>
        public static readonly BindableProperty CommandToggleOnProperty = BindableProperty.Create(nameof(CommandToggleOn),
            typeof(ICommand), typeof(LabeledSwitch), null);
        public ICommand CommandToggleOn
        {
            get => (ICommand)GetValue(CommandToggleOnProperty);
            set => SetValue(CommandToggleOnProperty, value);
        }

        public static readonly BindableProperty CommandToggleOffProperty = BindableProperty.Create(nameof(CommandToggleOff),
            typeof(ICommand), typeof(LabeledSwitch), null);
        public ICommand CommandToggleOff
        {
            get => (ICommand)GetValue(CommandToggleOffProperty);
            set => SetValue(CommandToggleOffProperty, value);
        }

        /// <summary>
        /// Typed as object so any value can be passed, and kept apart from the off parameter so the
        /// two directions can carry different arguments.
        /// </summary>
        public static readonly BindableProperty CommandParameterToggleOnProperty = BindableProperty.Create(nameof(CommandParameterToggleOn),
            typeof(object), typeof(LabeledSwitch), null);
        public object CommandParameterToggleOn
        {
            get => GetValue(CommandParameterToggleOnProperty);
            set => SetValue(CommandParameterToggleOnProperty, value);
        }

        public static readonly BindableProperty CommandParameterToggleOffProperty = BindableProperty.Create(nameof(CommandParameterToggleOff),
            typeof(object), typeof(LabeledSwitch), null);

        public object CommandParameterToggleOff
        {
            get => GetValue(CommandParameterToggleOffProperty);
            set => SetValue(CommandParameterToggleOffProperty, value);
        }

        public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText),
            typeof(string), typeof(LabeledSwitch), null);
        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        /// <summary>
        /// Defaults to false and uses the default one-way binding mode, so a bound source is not
        /// updated by this property unless the binding asks for TwoWay.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled),
            typeof(bool), typeof(LabeledSwitch), default(bool));

        public bool IsToggled
        {
            get => (bool)GetValue(IsToggledProperty);
            set => SetValue(IsToggledProperty, value);
        }

        /// <summary>
        /// InitializeComponent builds the children declared in XAML; compile mode means that markup
        /// is compiled at build time rather than parsed at run time.
        /// </summary>
        public LabeledSwitch()
        {
            InitializeComponent();
        }
    }
}
