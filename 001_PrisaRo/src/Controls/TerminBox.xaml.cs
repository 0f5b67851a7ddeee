/*
 * A tappable content view that flashes on tap by dropping to 0.3 opacity and fading back in. It
 * then forwards the tap to a bindable Command. The Tapped event is raised only when a Command is
 * set and accepts the parameter, and it fires just before Execute.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TerminBox : ContentView {

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TerminBox), null, BindingMode.OneWay);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TerminBox), null, BindingMode.OneWay);

        public TerminBox() {
            InitializeComponent();
        }

        public event EventHandler<EventArgs> Tapped;

        public ICommand Command {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        private void OnTapped(object sender, EventArgs e) {
            Opacity = 0.3;
            // The fade is started without being awaited, so the command runs while the view is
            // still fading back in.
            Parallel.Invoke(async () => await this.FadeTo(1, 300));
            if (Command == null)
                return;
            // The bound CommandParameter takes precedence. When it is null, the tap's EventArgs is
            // passed to CanExecute and Execute instead.
            object parameter = e;
            if (CommandParameter != null)
                parameter = CommandParameter;
            // If CanExecute refuses, neither Tapped nor Execute happens, although the flash has
            // already played.
            if (Command.CanExecute(parameter)) {
                Tapped?.Invoke(this, e);
                Command.Execute(parameter);
            }
        }
    }
}
