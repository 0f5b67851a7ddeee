using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules;
using PrisaRo.Modules.Aufgaben;
using PrisaRo.Modules.Buchungen;
using PrisaRo.Modules.Einstellungen;
using PrisaRo.Modules.Informationen;
using PrisaRo.Modules.KD;
using PrisaRo.Modules.Lager;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.Adressen;
using PrisaRo.Modules.Projekte;
using PrisaRo.Modules.Spielwiese;
using PrisaRo.Modules.Stempeluhr;
using PrisaRo.Overlays;
using Microsoft.EntityFrameworkCore;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using PrisaRo.Data.FileSystem;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using PrisaRo.Modules.FeatureTester;
using static PrisaRo.Models.Feature;

namespace PrisaRo.Modules.ModuleSelection
{
    public class ModuleSelectionViewModel : ModulePageViewModel, IStempeluhrDelegate
    {
        private int _NumberUploadableObjects;
        public ICommand ShowProjekteCommand { get; protected set; }
        public ICommand ShowAdressenCommand { get; protected set; }
        public ICommand ShowAufgabenCommand { get; protected set; }
        public ICommand ShowKalenderCommand { get; protected set; }
        public ICommand ShowKDCommand { get; protected set; }
        public ICommand ShowEinstellungenCommand { get; protected set; }
        public ICommand ShowLagerCommand { get; protected set; }
        public IAsyncCommand HochladenCommand { get; protected set; }

        public bool IsAdressenVisible => AdressenFeatures.AccessAdressen.IsSet();
        public bool IsAufgabenVisible => AufgabenFeatures.AccessAufgaben.IsSet();
        public bool IsProjekteVisible => ProjekteFeatures.AccessProjekte.IsSet();
        public bool IsKundendienstVisible => KundendienstFeatures.AccessKundendienst.IsSet();
        public bool IsKalenderVisible => KalenderFeatures.AccessKalender.IsSet();
        public bool IsStempeluhrVisible => Feature.Stempeluhr;

        public bool PreventPopups { get; set; } = false;

        private int _NumberUnreadNews;
        private string _AreUnreadNewsAvailableText;
        public int NumberUploadableObjects
        {
            get { return _NumberUploadableObjects; }
            set
            {
                _NumberUploadableObjects = value;
                NotifyPropertyChanged("NumberUploadableObjects");
            }
        }
        public int NumberUnreadNews
        {
            get { return _NumberUnreadNews; }
            set
            {
                _NumberUnreadNews = value;
                NotifyPropertyChanged("NumberUnreadNews");
            }
        }
        public string AreUnreadNewsAvailableText
        {
            get { return _AreUnreadNewsAvailableText; }
            set
            {
                _AreUnreadNewsAvailableText = value;
                NotifyPropertyChanged("AreUnreadNewsAvailableText");
            }
        }
        public ModuleSelectionModel ModuleSelectionModel { get; protected set; }

        private readonly string PreviousPageTitleForNextPages = "Start";
        public ModuleSelectionViewModel(string previousPageTitle)
        {
            ModuleSelectionModel = new ModuleSelectionModel(previousPageTitle);
            Model = ModuleSelectionModel;

            ShowProjekteCommand = new Command(ShowProjekte);
            ShowAdressenCommand = new Command(ShowAdressen);
            ShowAufgabenCommand = new Command(ShowAufgaben);
            ShowKalenderCommand = new Command(ShowKalender);
            ShowKDCommand = new Command(ShowKD);
            ShowEinstellungenCommand = new Command(ShowEinstellungen);
            ShowLagerCommand = new Command(ShowLager);
            HochladenCommand = new AsyncCommand(Hochladen);

            RefreshNumberUploadableObjects();
            Tools.OnlineLog(GetType().Name
#if DEBUG
                , forceTrigger: true
#endif
                );
        }

        public Task UpdateGrunddaten()
        {
            return Task.Run(async () =>
            {
                ModuleSelectionModel.GrunddatenParameters updateParameters = new ModuleSelectionModel.GrunddatenParameters
                {
                    Kdnr = Einstellung.Lesen(Einstellung.Keys.Kdnr),
                    Mandant = Einstellung.Lesen(Einstellung.Keys.Mandant),
                    Auth = Einstellung.Lesen(Einstellung.Keys.Authkey)
                };
                string result = await ModuleSelectionModel.Update(updateParameters);
                ReloadFeatures();
                if(result != "" && result != "Sie sind offline. Derzeit können keine Daten mit Solrira ausgetauscht werden.")
                    Tools.OnlineLog(GetType().Name, new Dictionary<string, string>{["GrunddatenFehler"] = result }
#if DEBUG
                    , forceTrigger: true
#endif
                    );
            });
        }
        
        public void RefreshNumberUploadableObjects()
        {
            using (Uploader uploader = new Uploader(null))
            {
                (int, bool) result = uploader.GetNumberUploadableObjects();

                if (!result.Item2)
                {
                    if (Application.Current.MainPage?.Navigation?.NavigationStack?.Count > 0 && !PreventPopups)
                    {
                        Popup.Show("Beim Überprüfen der hochzuladenen Daten ist ein Fehler aufgetreten. " +
                                   "Versuchen Sie zunächst alle Daten hochzuladen. " +
                                   "Sollten danach noch wichtige Daten auf dem Gerät verbleiben, " +
                                   "kontaktieren Sie den Support um diese zu exportieren. " +
                                   "Anschließend sollten Sie die App neu installieren.");
                        PreventPopups = true;
                    }
                }

                NumberUploadableObjects = result.Item1;
            }
        }

        public void ReloadFeatures() 
        {
            NotifyPropertyChanged(nameof(IsAdressenVisible));
            NotifyPropertyChanged(nameof(IsAufgabenVisible));
            NotifyPropertyChanged(nameof(IsProjekteVisible));
            NotifyPropertyChanged(nameof(IsKundendienstVisible));
            NotifyPropertyChanged(nameof(IsLagerVisible));
            NotifyPropertyChanged(nameof(IsKalenderVisible));
            NotifyPropertyChanged(nameof(IsStempeluhrVisible));
            NotifyPropertyChanged(nameof(IsDeveloper));
        }

        public async Task UpdateUnreadNews()
        {
            if (DateTime.TryParse(Einstellung.Lesen(Einstellung.Keys.NewsAbgleichDatetime), CultureInfo.CreateSpecificCulture("de-DE"), DateTimeStyles.None, out DateTime lastLookup))
            {
                NewsCrawler crawler = new NewsCrawler();
                if (await crawler.AreUnreadNewsAvailable(lastLookup))
                {
                    NumberUnreadNews = 1;
                    AreUnreadNewsAvailableText = "!";
                }
                else
                {
                    NumberUnreadNews = 0;
                    AreUnreadNewsAvailableText = "";
                }
            }
            else
            {
                NumberUnreadNews = 1;
                AreUnreadNewsAvailableText = "!";
            }
        }

        private async Task Hochladen()
        {
            using (Uploader uploader = new Uploader(null)) {
                List<string> unsuccessfulDokuments = await uploader.UploadAll();
                if (unsuccessfulDokuments.Count == 0)
                {
                    Popup.Show("Die Daten wurden erfolgreich hochgeladen.");
                }
                else
                {
                    Popup.Show(unsuccessfulDokuments.Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine));
                }
                RefreshNumberUploadableObjects();
            }
        }

        public ICommand ShowBuchungenCommand => new Command(async () =>
        {
            await ModulePage.PushAsync(new BuchungenPage(PreviousPageTitleForNextPages));
        });

        public async void ShowEinstellungen()
        {
            await ModulePage.PushAsync(new EinstellungenPage(this, PreviousPageTitleForNextPages));
        }

        public async void ShowKD()
        {
            if (!KundendienstFeatures.AccessKundendienst.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung für den Kundendienst!";
                ShowMessageBox = true;
                return;
            }

            using (SqliteDB db = new SqliteDB())
            {
                int personalLabelId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
                Personal mitarbeiter = Personal.GetQueryableGewerblichPersonal(db).FirstOrDefault(p => p.LabelId == personalLabelId);
                if (mitarbeiter == null)
                {
                    MessageBoxText = "Sie sind nicht als gewerblicher Mitarbeiter eingetragen!";
                    ShowMessageBox = true;
                    return;
                }
            }

            await ModulePage.PushAsync(() => new KDPage(PreviousPageTitleForNextPages));
        }

        public ICommand ShowStempeluhrCommand => new Command(async () =>
        {
            await ModulePage.PushAsync(new StempeluhrPage(PreviousPageTitleForNextPages));
        });

        public async void ShowKalender()
        {
            if (!KalenderFeatures.AccessKalender.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung für den Kalender!";
                ShowMessageBox = true;
                return;
            }

            KalenderModel calendarModel = new KalenderModel(PreviousPageTitleForNextPages);
            KalenderModel.KalenderUpdateParameters updateParameters = new KalenderModel.KalenderUpdateParameters
            {
                PersonalLabelId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr))
            };
            await UpdateModel(calendarModel, updateParameters, async () =>
            {
                await ModulePage.PushAsync(new KalenderPage(calendarModel, true));
                App.BaseModule = App.BaseModules.kalender;
                return true;
            });
        }

        public async void ShowAufgaben()
        {
            if (await AufgabenPage.Show("", PreviousPageTitleForNextPages))
                App.BaseModule = App.BaseModules.aufgaben;
        }

        public async void ShowProjekte()
        {
            if (!ProjekteFeatures.AccessProjekte.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung für die Projekte!";
                ShowMessageBox = true;
                return;
            }

            ProjekteModel projekteModel = new ProjekteModel(PreviousPageTitleForNextPages);
            ProjekteModel.ProjekteParameters projekteUpdateParameters = new ProjekteModel.ProjekteParameters() { Favoriten = true };
            await projekteModel.Update(projekteUpdateParameters);

            await ModulePage.PushAsync(new ProjektePage(projekteModel));
            App.BaseModule = App.BaseModules.projekte;
        }

        public async void ShowAdressen()
        {
            if (!AdressenFeatures.AccessAdressen.IsSet())
            {
                MessageBoxText = "Sie haben keine Berechtigung für das Adressen-Modul!";
                ShowMessageBox = true;
                return;
            }

            App.BaseModule = App.BaseModules.adressen;
            await ModulePage.PushAsync(new AdressenPage(PreviousPageTitleForNextPages));
        }

        public bool IsLagerVisible => CustomFeatures.ShowLagerscanner.IsSet();

        public async void ShowLager()
        {
            await ModulePage.PushAsync(new LagerPage(PreviousPageTitleForNextPages));
        }

        public ICommand ShowSpielwieseCommand => new Command(async () =>
        {
            await ModulePage.PushAsync(new SpielwiesePage());
        });

        public ICommand ShowInformationenCommand => new Command(async () =>
        {
            await ModulePage.PushAsync(new InformationenPage(PreviousPageTitleForNextPages));
        });

        public ICommand ShowFeatureTesterCommand => new Command(async () =>
        {
            await ModulePage.PushAsync(new FeatureTesterPage(new FeatureTesterModel(PreviousPageTitleForNextPages)));
        });

        public async Task<string> UploadDatei(string filePath, int dokumentLabelId)
        {
            IsLoadingSpinnerRunning = true;
            string result = "";
            if(result != "")
            {
                MessageBoxText = "Die Datei konnte nicht hochgeladen werden.\nBitte navigieren Sie vor dem Teilen zu einer Detailansicht eines Dokuments, dessen Datei Sie ersetzen möchten.";
                ShowMessageBox = true;
            }

            await Task.Delay(3000);
            IsLoadingSpinnerRunning = false;
            return "";
        }

        public void ZeitmeldungenCountChanged()
        {
            RefreshNumberUploadableObjects();
        }
    }

    public class NewsCrawler
    {
        public Task<int> GetNumberUnreadNews(DateTime lastLookup)
        {
            return Task.Run<int>(async () =>
            {
                using (HttpClient client = new HttpClient())
                {
                    try
                    {
                        var response = await client.GetAsync("https://news.example/app-news");
                        var responseCode = response.StatusCode.ToString();
                        response.EnsureSuccessStatusCode();
                        var content = await response.Content.ReadAsStringAsync();

                        return GetNumberUnreadNews(lastLookup, content);
                    }
                    catch (Exception exc)
                    {
                        return 0;
                    }
                }
            });
        }

        public Task<bool> AreUnreadNewsAvailable(DateTime lastLookup)
        {
            return Task.Run<bool>(async () =>
            {
                using (HttpClient client = new HttpClient())
                {
                    try
                    {
                        var response = await client.GetAsync("https://news.example/app-news");
                        var responseCode = response.StatusCode.ToString();
                        response.EnsureSuccessStatusCode();
                        var content = await response.Content.ReadAsStringAsync();

                        DateTime? lastContentUpdate = GetLastUpdateDate(content);
                        if (lastContentUpdate != null)
                            return lastContentUpdate.Value > lastLookup;
                        else
                            return false;
                    }
                    catch (Exception exc)
                    {
                        Tools.OnlineLog(GetType().Name, new Dictionary<string,string>{["Exc"] = exc.Message }
#if DEBUG
                            , forceTrigger: false
#endif
                            );
                        return false;
                    }
                }
            });
        }

        private int GetNumberUnreadNews(DateTime lastLookup, string htmlResponse)
        {
            DateTime? lastContentUpdate = GetLastUpdateDate(htmlResponse);

            string startTag = "<div class=\"et_pb_tab_content\">";
            string endTag = "</div>";

            string innerHtml = GetInnerHtml(ref htmlResponse, startTag, endTag);
            string innerHtml2 = GetInnerHtml(ref htmlResponse, startTag, endTag);

            List<DateTime> innerList = GetDatesFromHtmlList(innerHtml);
            List<DateTime> innerList2 = GetDatesFromHtmlList(innerHtml2);

            int count = 0;
            foreach (DateTime newsDate in innerList)
            {
                if (newsDate > lastLookup)
                    count++;
            }
            foreach (DateTime newsDate in innerList2)
            {
                if (newsDate > lastLookup)
                    count++;
            }
            if (count == 0 && lastContentUpdate != null && lastContentUpdate.Value > lastLookup)
            {
                count = 1;
            }
            return count;
        }

        private DateTime? GetLastUpdateDate(string htmlResponse)
        {
            string requiredFormat = "yyyy-MM-ddTHH:mm:ss+01:00";
            string expectedText = "<meta property=\"og:updated_time\" content=\"";
            int updateIndex = htmlResponse.IndexOf(expectedText);
            if (updateIndex == -1)
                return null;

            updateIndex += expectedText.Length;

            try
            {
                if (DateTime.TryParse(htmlResponse.Substring(updateIndex, requiredFormat.Length), out DateTime lastContentUpdate))
                {
                    return lastContentUpdate;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception exc)
            {
                return null;
            }
        }

        private string GetInnerHtml(ref string html, string tagStart, string tagEnd)
        {
            int index = html.IndexOf(tagStart);
            if (index == -1)
                return "";

            string inner = html.Substring(index + tagStart.Length);
            int endIndex = inner.IndexOf(tagEnd);
            if (endIndex == -1)
                return "";

            inner = inner.Substring(0, endIndex);

            html = html.Substring(index + tagStart.Length + endIndex);
            return inner;
        }

        private List<DateTime> GetDatesFromHtmlList(string content)
        {
            List<DateTime> dates = new List<DateTime>();
            int dateFormatLength = 10;
            int dateTimeFormatLength = 16;
            while (true)
            {
                string currentLi = GetInnerHtml(ref content, "<li>", "</li>");
                if (currentLi == "")
                    break;
                else if (currentLi.Length >= dateFormatLength)
                {
                    DateTime result = new DateTime();
                    bool interpreted = false;
                    if (currentLi.Length >= dateTimeFormatLength)
                    {
                        interpreted = DateTime.TryParse(currentLi.Substring(0, dateTimeFormatLength), new CultureInfo("de-DE"), DateTimeStyles.None, out result);
                    }
                    if (!interpreted)
                        interpreted = DateTime.TryParse(currentLi.Substring(0, dateFormatLength), new CultureInfo("de-DE"), DateTimeStyles.None, out result);


                    if (interpreted)
                    {
                        dates.Add(result);
                    }
                }
            }
            return dates;
        }
    }
}
