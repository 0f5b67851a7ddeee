/*
 * Extends the platform switch so that flipping it runs one of two bindable commands: the new
 * IsToggled value picks CommandToggleOn or CommandToggleOff, each run with its own parameter. The
 * four properties default to null and have no change callbacks, so setting them runs nothing; only
 * a change of IsToggled, seen in OnPropertyChanged, triggers a command.
 */
namespace PrisaRo.Controls
{
	[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class Switch : global::Xamarin.Forms.Switch
	{
		public Switch()
		{
			// Loads the paired XAML, compiled at build time as the class attribute asks.
			InitializeComponent();
		}

		public global::System.Windows.Input.ICommand CommandToggleOn {
			get => (global::System.Windows.Input.ICommand)GetValue(CommandToggleOnProperty);
			set => SetValue(CommandToggleOnProperty, value);
		}

		public global::System.Windows.Input.ICommand CommandToggleOff {
			get => (global::System.Windows.Input.ICommand)GetValue(CommandToggleOffProperty);
			set => SetValue(CommandToggleOffProperty, value);
		}

		public object CommandParameterToggleOn {
			get => GetValue(CommandParameterToggleOnProperty);
			set => SetValue(CommandParameterToggleOnProperty, value);
		}

		public object CommandParameterToggleOff {
			get => GetValue(CommandParameterToggleOffProperty);
			set => SetValue(CommandParameterToggleOffProperty, value);
		}

        /// <summary>
        /// Registered under the same names as the wrapper properties above, so XAML bindings and
        /// GetValue/SetValue share one stored value.
        /// </summary>
        public static readonly global::Xamarin.Forms.BindableProperty CommandToggleOnProperty = global::Xamarin.Forms.BindableProperty.Create("CommandToggleOn", typeof(global::System.Windows.Input.ICommand), typeof(Switch), default(global::System.Windows.Input.ICommand), validateValue: null, propertyChanged: null, propertyChanging: null, coerceValue: null, defaultValueCreator: null);
        public static readonly global::Xamarin.Forms.BindableProperty CommandToggleOffProperty = global::Xamarin.Forms.BindableProperty.Create("CommandToggleOff", typeof(global::System.Windows.Input.ICommand), typeof(Switch), default(global::System.Windows.Input.ICommand), validateValue: null, propertyChanged: null, propertyChanging: null, coerceValue: null, defaultValueCreator: null);
        public static readonly global::Xamarin.Forms.BindableProperty CommandParameterToggleOnProperty = global::Xamarin.Forms.BindableProperty.Create("CommandParameterToggleOn", typeof(object), typeof(Switch), default(object), validateValue: null, propertyChanged: null, propertyChanging: null, coerceValue: null, defaultValueCreator: null);
        public static readonly global::Xamarin.Forms.BindableProperty CommandParameterToggleOffProperty = global::Xamarin.Forms.BindableProperty.Create("CommandParameterToggleOff", typeof(object), typeof(Switch), default(object), validateValue: null, propertyChanged: null, propertyChanging: null, coerceValue: null, defaultValueCreator: null);

		protected override void OnPropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            // Calling the base first lets bindings and PropertyChanged listeners see the new
            // toggle state before a command runs.
            base.OnPropertyChanged(propertyName);
			// Changes to any other property, including the commands themselves, pass through here
			// without running anything.
			if (propertyName == global::Xamarin.Forms.Switch.IsToggledProperty.PropertyName)
            {
                if (IsToggled)
                {
                    // A null command, or an ICommand that is not a Xamarin.Forms.Command, fails
                    // this check and is skipped; CanExecute gets the same parameter Execute will.
                    if (CommandToggleOn is global::Xamarin.Forms.Command && CommandToggleOn.CanExecute(CommandParameterToggleOn))
                    {
                        CommandToggleOn.Execute(CommandParameterToggleOn);
                    }
                }
                else
                {
                    // Turning the switch off follows the same rule with the off command and its
                    // parameter.
                    if (CommandToggleOff is global::Xamarin.Forms.Command && CommandToggleOff.CanExecute(CommandParameterToggleOff))
                    {
                        CommandToggleOff.Execute(CommandParameterToggleOff);
                    }
                }
            }
        }
	}
}
