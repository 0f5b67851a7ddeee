/*
 * Turns a tap into a brief dimming flash and a command call. OnTapped sets opacity to 0.3 and
 * fades back to 1 over 300 ms. If a Command is set, OnTapped passes CommandParameter, or the tap's
 * EventArgs when that is null. Only if CanExecute accepts that value does it raise Tapped and then
 * execute the command.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;


namespace PrisaRo.Controls {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeftArrowTile : ContentView {

        public event EventHandler<EventArgs> Tapped;
        
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(LeftArrowTile), null);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create("CommandParameter", typeof(object), typeof(LeftArrowTile), null);

        public LeftArrowTile() {
            InitializeComponent();
        }

        public ICommand Command
        {
            set{ SetValue(CommandProperty, value); }
            get{ return (ICommand)GetValue(CommandProperty); }
        }

        public object CommandParameter {
            get{ return GetValue(CommandParameterProperty); }
            set{ SetValue(CommandParameterProperty, value); }
        }

        private void OnTapped(object sender, EventArgs e) {
            Opacity = 0.3;
            // The fade is not awaited, so the command check and execution run while the animation
            // is still in progress.
            Parallel.Invoke(
                async () => await this.FadeTo(1, 300)
            );
            // With no command bound, Tapped is never raised and only the flash happens.
            if (Command == null) return;
            object parameter = e;
            if (CommandParameter != null)
                parameter = CommandParameter;
            if (Command.CanExecute(parameter)) {
                Tapped?.Invoke(this, e);
                Command.Execute(parameter);
            }
        }

    }
    
}
