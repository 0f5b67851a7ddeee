/*
 * Entry subclass that turns each text change into a call on a bindable command. The constructor
 * loads the XAML and then subscribes EntryTextChanged. That handler picks the command parameter
 * and runs the command only when CanExecute allows it.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WhiteEntry : Entry
    {
        public WhiteEntry()
        {
            InitializeComponent();

            TextChanged += EntryTextChanged;
        }

        public static BindableProperty TextChangedCommandProperty =
            BindableProperty.Create(nameof(TextChangedCommand), typeof(ICommand), typeof(WhiteEntry), null);

        public ICommand TextChangedCommand
        {
            get { return (ICommand)GetValue(TextChangedCommandProperty); }
            set { SetValue(TextChangedCommandProperty, value); }
        }

        public static BindableProperty TextChangedCommandParameterProperty =
            BindableProperty.Create(nameof(TextChangedCommandParameter), typeof(object), typeof(WhiteEntry), default(object));

        public object TextChangedCommandParameter
        {
            get { return GetValue(TextChangedCommandParameterProperty); }
            set { SetValue(TextChangedCommandParameterProperty, value); }
        }

        public void EntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // With no command bound, text changes are simply ignored.
            if (TextChangedCommand == null)
            {
                return;
            }

            // The event args are the default parameter, so the command can read the old and new
            // text.
            object parameter = e;

            // A null parameter counts as unset, so binding null explicitly still sends the
            // TextChangedEventArgs.
            if (TextChangedCommandParameter != null)
            {
                parameter = TextChangedCommandParameter;
            }

            if (TextChangedCommand.CanExecute(parameter))
            {
                TextChangedCommand.Execute(parameter);
            }
        }
    }
}
