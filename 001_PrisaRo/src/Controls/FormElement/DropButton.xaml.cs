/*
 * Shows a tappable label and image, copying the bindable Text and image sources into the child
 * elements label and image whenever those properties change. The enabled state picks both the
 * image source and a text color from application resources. A tap dims the view and fades it back
 * over 300 ms. If a command is set and accepts the tap's event args, the tap then raises Tapped
 * and runs the command.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropButton : ContentView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(DropButton), null, BindingMode.TwoWay);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(DropButton), new Color(), BindingMode.OneWay);

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(string), typeof(DropButton), null, BindingMode.TwoWay);

        public static readonly BindableProperty DisabledSourceProperty =
            BindableProperty.Create(nameof(DisabledSource), typeof(string), typeof(DropButton), null, BindingMode.TwoWay);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(DropButton), null, BindingMode.OneWay);

        public DropButton()
        {
            // IsEnabled is read before InitializeComponent, so the starting color follows the
            // default enabled state; both resource keys must exist in
            // Application.Current.Resources or the lookup throws.
            if (IsEnabled)
                TextColor = (Color)Application.Current.Resources["SelectedItemColor"];
            else
                TextColor = (Color)Application.Current.Resources["TextColorDisabled"];
            InitializeComponent();
        }

        public string Text
        {
            set => SetValue(TextProperty, value);
            get => (string)GetValue(TextProperty);
        }

        public Color TextColor
        {
            set => SetValue(TextColorProperty, value);
            get => (Color)GetValue(TextColorProperty);
        }

        public string Source
        {
            set => SetValue(SourceProperty, value);
            get => (string)GetValue(SourceProperty);
        }

        public string DisabledSource
        {
            set => SetValue(DisabledSourceProperty, value);
            get => (string)GetValue(DisabledSourceProperty);
        }

        /// <summary>
        /// Runs for every property change, including inherited ones such as IsEnabled; the base
        /// call comes first so PropertyChanged is raised before the children are updated.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == TextProperty.PropertyName)
            {
                label.Text = Text;
            }
            else if (propertyName == SourceProperty.PropertyName)
            {
                // Source and DisabledSource use the same choice, so setting Source while disabled
                // leaves the disabled image showing.
                image.Source = IsEnabled ? Source : DisabledSource;
            }
            else if (propertyName == DisabledSourceProperty.PropertyName)
            {
                image.Source = IsEnabled ? Source : DisabledSource;
            }
            else if (propertyName == IsEnabledProperty.PropertyName)
            {
                // Setting TextColor here re-enters this method, but that pass matches no branch.
                if (IsEnabled)
                {
                    TextColor = (Color)Application.Current.Resources["SelectedItemColor"];
                    image.Source = Source;
                }
                else
                {
                    TextColor = (Color)Application.Current.Resources["TextColorDisabled"];
                    image.Source = DisabledSource;
                }
            }
        }

        public event EventHandler<EventArgs> Tapped;

        public ICommand Command
        {
            set => SetValue(CommandProperty, value);
            get => (ICommand)GetValue(CommandProperty);
        }

        void OnTapped(object sender, EventArgs e)
        {
            // The immediate drop to 0.3 is the tap feedback that FadeTo then animates back to full
            // opacity.
            Opacity = 0.3;

            // The async lambda runs as a fire-and-forget action, so Parallel.Invoke returns at its
            // first await and the command check proceeds while the fade is still running.
            Parallel.Invoke(async () => await this.FadeTo(1, 300));

            // With no command bound, a tap only animates and Tapped is never raised.
            if (Command == null)
            {
                return;
            }

            // Tapped fires only when the command accepts the args, and always before Execute.
            if (Command.CanExecute(e))
            {
                Tapped?.Invoke(this, e);
                Command.Execute(e);
            }
        }
    }
}
