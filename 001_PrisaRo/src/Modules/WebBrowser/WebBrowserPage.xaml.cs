/*
 * Code-behind that builds the page from XAML, then creates a WebBrowserViewModel for it and makes
 * that view model the binding context.
 */
using PrisaRo.Controls;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.WebBrowser
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebBrowserPage : ModulePage
    {
        public WebBrowserViewModel WebBrowserViewModel { get; set; }

        public WebBrowserPage(string previousPageTitle, string url)
        {
            InitializeComponent();

            // This runs after InitializeComponent because that call assigns the webView field;
            // before it, null would be passed to the view model.
            WebBrowserViewModel = new WebBrowserViewModel(previousPageTitle, url, webView);
            BindingContext = WebBrowserViewModel;
        }
    }
}
