/*
 * On press, replaces the whole main page with a new navigation page rooted at the module selection
 * page, which drops the current navigation stack.
 */
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeButton : BarButton
    {
        public HomeButton()
        {
            InitializeComponent();
            Command = new Command(CommandFunction);
        }

        private void CommandFunction()
        {
            Application.Current.MainPage = new ModuleNavigationPage(new ModuleSelectionPage("", false));
        }
    }
}
