/*
 * A tappable Xamarin.Forms view that shows a text label inside a frame and marks whether each end
 * of an interval is open. Bindable properties hold the state, set from XAML or bindings.
 * OnPropertyChanged copies each change onto the child elements frame, label, LeftBound and
 * RightBound. Selection switches the frame between theme resources and transparency, and the
 * border color goes through BorderColor, so that it reaches the frame by the same route. OnTapped
 * runs the bound Command, passing CommandParameter or the tap's event args.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IntervalSelectionButton : ContentView
    {
        /// <summary>
        /// Defaults to null, and the label is written only when Text changes, so until then it
        /// keeps whatever text its own markup gives it.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(IntervalSelectionButton), default);

        public static readonly BindableProperty SelectedProperty =
          BindableProperty.Create(nameof(Selected), typeof(bool), typeof(IntervalSelectionButton), default(bool));

        public static readonly BindableProperty IsIntervalOpenLeftProperty =
          BindableProperty.Create(nameof(IsIntervalOpenLeft), typeof(bool), typeof(IntervalSelectionButton), default(bool));

        public static readonly BindableProperty IsIntervalOpenRightProperty =
          BindableProperty.Create(nameof(IsIntervalOpenRight), typeof(bool), typeof(IntervalSelectionButton), default(bool));

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(IntervalSelectionButton));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(IntervalSelectionButton));

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(IntervalSelectionButton), new Color());

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public bool Selected
        {
            get { return (bool)GetValue(SelectedProperty); }
            set { SetValue(SelectedProperty, value); }
        }
        public bool IsIntervalOpenLeft
        {
            get { return (bool)GetValue(IsIntervalOpenLeftProperty); }
            set { SetValue(IsIntervalOpenLeftProperty, value); }
        }

        public bool IsIntervalOpenRight
        {
            get { return (bool)GetValue(IsIntervalOpenRightProperty); }
            set { SetValue(IsIntervalOpenRightProperty, value); }
        }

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

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public IntervalSelectionButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles only these five property names and ignores all others. A bindable property that
        /// is set to its current value raises no change, so the starting false values never reach
        /// this code and the children keep their markup look.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SelectedProperty.PropertyName)
            {
                if (Selected)
                {
                    // Dynamic resources keep both colors following later changes to the theme
                    // dictionaries.
                    frame.SetDynamicResource(BackgroundColorProperty, "BackgroundColorFrame");
                    // Setting BorderColor raises its own change, which comes back into this method
                    // and is copied to frame.BorderColor in the branch below.
                    this.SetDynamicResource(BorderColorProperty, "TextColorClickable");
                }
                else
                {
                    frame.BackgroundColor = Color.Transparent;
                    // Setting BorderColor also re-enters this method, which clears the frame
                    // border.
                    BorderColor = Color.Transparent;
                }
            }
            else if (propertyName == IsIntervalOpenLeftProperty.PropertyName)
            {
                if (IsIntervalOpenLeft)
                {
                    // An open end is painted with a fixed color, and a closed end is shown as
                    // transparent.
                    LeftBound.BackgroundColor = Color.FromRgb(179, 106, 179);
                }
                else
                {
                    LeftBound.BackgroundColor = Color.Transparent;
                }
            }
            else if (propertyName == IsIntervalOpenRightProperty.PropertyName)
            {
                if (IsIntervalOpenRight)
                {
                    RightBound.BackgroundColor = Color.FromRgb(179, 106, 179);
                }
                else
                {
                    RightBound.BackgroundColor = Color.Transparent;
                }
            }
            else if (propertyName == BorderColorProperty.PropertyName)
            {
                    frame.BorderColor = BorderColor;
            }
            else if (propertyName == TextProperty.PropertyName)
            {
                label.Text = Text;
            }
        }
        
        private void OnTapped(object sender, EventArgs e)
        {
            // Without a command, taps do nothing.
            if (Command == null)
            {
                return;
            }

            // Falls back to the tap's EventArgs. For example, with CommandParameter unset, Execute
            // receives e.
            object parameter = e;
            if (CommandParameter != null)
            {
                parameter = CommandParameter;
            }

            // CanExecute is checked with the same argument that is later passed to Execute. When
            // it returns false, the tap is dropped.
            if (Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }
        }
    }
}
