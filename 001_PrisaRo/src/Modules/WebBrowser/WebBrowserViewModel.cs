/*
 * Exposes a URL and back/forward navigation for a WebView control, with the sidebar hidden. Each
 * navigation member goes through the optional WebView reference, so the view model also works
 * without a control.
 */
using System.Windows.Input;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using PrisaRo.Models;

namespace PrisaRo.Modules.WebBrowser
{
    public class WebBrowserViewModel : ModulePageViewModel
    {
        public string Url { get; protected set; }

        public WebView WebView { get; set; }

        public WebBrowserViewModel(string previousPageTitle, string url, WebView webView = null)
        {
            PreviousPageTitle = previousPageTitle;
            Url = url;
            // If no control is given, WebView stays null. The null-conditional calls below then do
            // nothing, and both Can properties return false.
            if (webView != null)
                this.WebView = webView;

            IsSidebarVisible = false;
        }

        /// <summary>
        /// These are computed on each read from the control's current state.
        /// </summary>
        public bool WebViewCanGoBack { get { return WebView?.CanGoBack ?? false; } }

        public bool WebViewCanGoForward { get { return WebView?.CanGoForward ?? false; } }

        public ICommand WebViewBackCommand
        {
            get
            {
                // A new Command is created on every read of the property, with no CanExecute
                // check.
                return new Command(() => 
                {
                    WebView?.GoBack();
                });
            }
        }

        public ICommand WebViewForwardCommand
        {
            get
            {
                return new Command(() => 
                {
                    WebView?.GoForward();
                });
            }
        }
    }
}
