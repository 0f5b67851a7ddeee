/*
 * A Xamarin.Forms date picker subclass with no added logic; its constructor only loads its
 * compiled XAML markup.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace PrisaRo.Controls {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WhiteDatePicker : Xamarin.Forms.DatePicker
    {
        public WhiteDatePicker() {
            InitializeComponent();
        }

    }
    
}
