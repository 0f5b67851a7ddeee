/*
 * Defines a XAML-built view that shows a string given through a bindable property, so pages can
 * bind text into it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextCircle : ContentView
    {
        /// <summary>
        /// Defaults to null and binds two-way unless a binding sets another mode.
        /// </summary>
        public static readonly BindableProperty CircleTextProperty
           = BindableProperty.Create(
               "CircleText",
               typeof(string),
               typeof(TextCircle),
               null,
               BindingMode.TwoWay,
               null);

        public string CircleText
        {
            get { return (string)GetValue(CircleTextProperty); }
            set { SetValue(CircleTextProperty, value); }
        }

        public TextCircle()
        {
            // Builds the child views declared in the XAML half of this class.
            InitializeComponent();
        }
    }
}
