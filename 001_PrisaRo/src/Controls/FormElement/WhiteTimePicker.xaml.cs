/*
 * TimePicker subclass that only loads its compiled XAML markup, adding no behaviour.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WhiteTimePicker : TimePicker
    {
        public WhiteTimePicker()
        {
            InitializeComponent();
        }
    }
}
