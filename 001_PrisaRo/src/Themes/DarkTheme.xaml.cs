/*
 * Code-behind that builds a resource dictionary from its build-time-compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace PrisaRo.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            // Fills the dictionary with the resources declared in the paired XAML.
            InitializeComponent();
        }
    }
}
