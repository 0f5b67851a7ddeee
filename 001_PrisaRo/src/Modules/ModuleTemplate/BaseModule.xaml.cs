/*
 * A Xamarin.Forms content view whose layout is defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.ModuleTemplate
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseModule : ContentView
    {
        public BaseModule()
        {
            // Builds the XAML-declared content; without it the view stays empty.
            InitializeComponent();
        }
    }
}
