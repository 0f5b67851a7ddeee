/*
 * A tappable view that flashes when tapped and passes the tap on to a bindable command. OnTapped
 * dims the view and starts a fade back. It then runs Command with CommandParameter, or with the
 * tap's event args when that is null. Tapped is raised just before Execute, and only when
 * CanExecute allows it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
   [XamlCompilation(XamlCompilationOptions.Compile)]
   public partial class CircleArrowTile : ContentView
   {
      public static readonly BindableProperty CommandProperty =
         BindableProperty.Create("Command", typeof(ICommand), typeof(CircleArrowTile), null);

      public static readonly BindableProperty CommandParameterProperty =
         BindableProperty.Create("CommandParameter", typeof(object), typeof(CircleArrowTile), null);

      public static readonly BindableProperty CircleBackgroundColorProperty =
         BindableProperty.Create(nameof(CircleBackgroundColor), typeof(Color), typeof(CircleArrowTile));

      public event EventHandler<EventArgs> Tapped;

      public CircleArrowTile()
      {
         InitializeComponent();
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

      public Color CircleBackgroundColor
      {
         get => (Color)GetValue(CircleBackgroundColorProperty);
         set => SetValue(CircleBackgroundColorProperty, value);
      }

      void OnTapped(object sender, EventArgs e)
      {
         // The view drops to 30% opacity, and the 300 ms fade back to full is not awaited, so the
         // command below runs while the animation plays.
         Opacity = 0.3;
         Parallel.Invoke(async () => await this.FadeTo(1, 300));

         if (Command == null)
         {
            return;
         }

         // When CommandParameter is null, the tap's EventArgs are used as the argument instead.
         object parameter = e;
         if (CommandParameter != null)
         {
            parameter = CommandParameter;
         }

         // Tapped fires only when a command exists and can execute, so a tile with no command
         // never raises it.
         if (Command.CanExecute(parameter))
         {
            Tapped?.Invoke(this, e);
            Command.Execute(parameter);
         }
      }
   }
}
