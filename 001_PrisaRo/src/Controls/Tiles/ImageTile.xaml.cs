/*
 * Shows an image as a tile whose border color follows the app's resources and the tile's enabled
 * state, and turns taps into a command call. The bindable properties hold the command, its
 * parameter, the image path and the border color. The border color is read from application
 * resources in the constructor and read again whenever IsEnabled changes. A tap flashes the tile's
 * opacity, then runs the command if it allows execution.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageTile : ContentView
    {
        #region Properties
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ImageTile));
        public ICommand Command
        {
            set { SetValue(CommandProperty, value); }
            get { return (ICommand)GetValue(CommandProperty); }
        }

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ImageTile));
        public object CommandParameter
        {
            set { SetValue(CommandParameterProperty, value); }
            get { return GetValue(CommandParameterProperty); }
        }

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(string), typeof(ImageTile), defaultBindingMode: BindingMode.TwoWay);
        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(ImageTile));
        public Color BorderColor
        {
            set { SetValue(BorderColorProperty, value); }
            get { return (Color)GetValue(BorderColorProperty); }
        }
        #endregion

        #region Event
        public event EventHandler<EventArgs> Tapped;
        #endregion

        public ImageTile()
        {
            InitializeComponent();

            // Expects the application resources to define this key as a Color; the cast below
            // relies on it.
            Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out object color);
            BorderColor = (Color)color;
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SourceProperty.PropertyName)
            {
                Source = this.Source;
            }
            else if (propertyName == IsEnabledProperty.PropertyName)
            {
                // A disabled tile takes its border from a separate resource, so enabled and
                // disabled tiles look different.
                string key = this.IsEnabled ? "BorderColorInteractiveFrame" : "BorderColorDisabledFrame";
                Application.Current.Resources.TryGetValue(key, out object color);
                BorderColor = (Color)color;
            }
        }

        private void OnTapped(object sender, EventArgs e)
        {
            this.Opacity = 0.3;
            // The fade back to full opacity over 300 ms is started but not awaited, so the command
            // runs while the fade plays.
            Parallel.Invoke(async () => await this.FadeTo(1, 300));
            if (Command == null)
            {
                return;
            }

            // With no CommandParameter set, the tap's EventArgs become the parameter.
            object parameter = CommandParameter ?? e;

            if (Command.CanExecute(parameter))
            {
                // Tapped fires only when a command exists and CanExecute returns true, so a tile
                // without a command never raises it.
                Tapped?.Invoke(this, e);
                Command.Execute(parameter);
            }
        }
    }
}
