using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Dependencies;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.WebBrowser;
using Xamarin.Forms;

namespace PrisaRo.Modules.Informationen
{
    public class InformationenViewModel : ModulePageViewModel
    {
        public InformationenViewModel(string previousPageTitle) : base(previousPageTitle, "Informationen") { }

        private string _AreUnreadNewsAvailableText;
        public string AreUnreadNewsAvailableText
        {
            get
            {
                return _AreUnreadNewsAvailableText;
            }
            set
            {
                _AreUnreadNewsAvailableText = value;
                NotifyPropertyChanged("AreUnreadNewsAvailableText");
            }
        }

        public string Version
        {
            get
            {
                return "Label Mobile " + DependencyService.Get<IAppVersion>().GetAppVersion();
            }
        }

        public string Build
        {
            get
            {
                return DependencyService.Get<IAppVersion>().GetAppBuild();
            }
        }

        public string Kdnr
        {
            get
            {
                return Einstellung.Lesen(Einstellung.Keys.Kdnr, null);
            }
        }

        public string IdentNr
        {
            get
            {
                return Einstellung.Lesen(Einstellung.Keys.Identnr, null);
            }
        }

        public ICommand ShowHandbuchCommand
        {
            get => new Command(async () =>
            {
                string guidMd5 = HttpHandler.GetMd5Hash(DateTime.Today.ToString("dd.MM.yyyy"));
                string minorVersion = Einstellung.Lesen(Einstellung.Keys.LabelMinorVersionNumber, null);
                if (string.IsNullOrEmpty(minorVersion))
                    minorVersion = "97";

                WebBrowserPage webBrowserPage = new WebBrowserPage(PageTitle, "https://handbuch.example/" + minorVersion + "/label_mobile.php?guid=" + guidMd5);
                CookieContainer cookieContainer = new CookieContainer();
                Cookie cookie = new Cookie();
                cookie.Name = "guid";
                cookie.Expires = DateTime.Now.AddDays(1);
                cookie.Value = guidMd5;
                cookie.Domain = "handbuch.example";
                cookie.Path = "/";
                cookieContainer.Add(cookie);
                webBrowserPage.WebBrowserViewModel.WebView.Cookies = cookieContainer;
                await ModulePage.PushAsync(webBrowserPage, true);
            });
        }
        public ICommand ShowVideosCommand
        {
            get => new Command(async () =>
            {
                await ModulePage.PushAsync(new WebBrowserPage(PageTitle, "https://www.vendor.example/mobile-loesungen/labelmobile"), true);
            });
        }
        public ICommand ShowNewsCommand
        {
            get => new Command(async () =>
            {
                string nowString = DateTime.Now.ToString("dd.MM.yyyy, HH:mm");
                Einstellung.Schreiben(Einstellung.Keys.NewsAbgleichDatetime, nowString);

                await ModulePage.PushAsync(new WebBrowserPage(PageTitle, "https://www.vendor.example/label-mobile-news-infos-wuensche?pass=YOUR_NEWS_PASS"), true);
            });
        }

        public async Task UpdateUnreadNews()
        {
            DateTime lastNewsDownload;
            if(DateTime.TryParse(Einstellung.Lesen(Einstellung.Keys.NewsAbgleichDatetime, null), CultureInfo.CreateSpecificCulture("de-DE"),
                DateTimeStyles.None, out lastNewsDownload))
            {
                if (await (new NewsCrawler()).AreUnreadNewsAvailable(lastNewsDownload))
                {
                    AreUnreadNewsAvailableText = "!";
                }
                else
                {
                    AreUnreadNewsAvailableText = "";
                }
            }
            else
            {
                AreUnreadNewsAvailableText = "!";
            }
        }
    }
}
