/*
 * Code-behind that builds the AI request page and binds it to its view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.KIChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KIChatPage : ModulePage
    {
        KIChatViewModel KIChatViewModel { get; set; }

        public KIChatPage(string previousPageTitle)
        {
            InitializeComponent();
            // The previous page's title is passed through to the base view model.
            KIChatViewModel = new KIChatViewModel(previousPageTitle);
            BindingContext = KIChatViewModel;
        }
    }
}
