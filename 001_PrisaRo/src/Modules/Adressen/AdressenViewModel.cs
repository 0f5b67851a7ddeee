/*
 * Backs the address list page. It fetches either the user's favourites or a search by Suchwort,
 * fills Adressen from the XML reply, and opens a detail page for a tapped address. Both list
 * commands set Favoriten and then call Update, which runs the request on a background task with
 * its own HttpHandler and raises change notifications for the bound properties. ShowAdresseDetails
 * loads the details through AdresseDetailsModel before pushing the page. It refuses non-favourite
 * addresses when the user lacks the address right. Request errors are shown in a popup.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using static PrisaRo.Models.Feature;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using PrisaRo.Models;
using PrisaRo.Modules.AdresseDetails;

namespace PrisaRo.Modules.Adressen
{
    public class AdressenViewModel: ModulePageViewModel
    {
        private bool _IsCollectionEmptyAndFavoritenActive;

        public string Suchwort { get; set; }

        public ICommand AdressenFavoritenCommand { get; protected set; }
        public ICommand SendRequestAdressenCommand { get; protected set; }
        public ICommand ShowAdresseDetailsCommand { get; protected set; }
        /// <summary>
        /// Evaluated once when the instance is constructed, so later changes to the feature are not
        /// seen by this view model.
        /// </summary>
        public bool HasAdressenRecht { get; } = AdressenFeatures.AccessAdressen.IsSet();

        public AdressenViewModel() : base("Adressen")
        {
            InitializeViewModel();
        }

        public AdressenViewModel(string previousPageTitle) : base(previousPageTitle, "Adressen")
        {
            InitializeViewModel();
        }

        private void InitializeViewModel()
        {
            // Starts in favourites mode so the first Update loads favourites. Adressen is created
            // empty because Update's error path reads its Count.
            Favoriten = true;
            AdressenFavoritenCommand = new Command(ShowAdressenFavoriten);
            SendRequestAdressenCommand = new Command(SendRequestAdressen);
            ShowAdresseDetailsCommand = new Command(ShowAdresseDetails);
            Adressen = new ObservableCollection<Adresse>();
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// The search word is cleared only after favourites load successfully, so a failed load
        /// keeps the text the user typed.
        /// </summary>
        public async void ShowAdressenFavoriten()
        {
            Favoriten = true;
            var errorMessage = await Update();
            if (errorMessage != string.Empty)
            {
                Popup.Show(errorMessage);
            }
            else
            {
                Suchwort = "";
                NotifyPropertyChanged("Suchwort");
            }
        }

        public async void SendRequestAdressen()
        {
            Favoriten = false;
            var errorMessage = await Update();
            if (errorMessage != string.Empty)
            {
                Popup.Show(errorMessage);
            }
        }

        /// <summary>
        /// obj is the tapped item, cast to Adresse. Without the address right, only addresses whose
        /// Favorit is not 0 can be opened.
        /// </summary>
        public async void ShowAdresseDetails(object obj)
        {
            Adresse selectedAdresse = (Adresse)obj;
            if (!HasAdressenRecht && selectedAdresse.Favorit == 0)
            {
                Popup.Show("Sie haben keine Berechtigung auf Adressen zuzugreifen, die nicht in Ihrer Favoritenliste sind");
                return;
            }
            var model = new AdresseDetailsModel(PageTitle);
            var loadingOverlay = new LoadingOverlay("", "", false) { Message = "Adresse wird geladen"};
            await loadingOverlay.Show();
            string errorMessage = await model.Update(new AdresseDetailsModel.AdresseDetailsParameters
            {
                LabelId = selectedAdresse.LabelId
            });
            // The overlay is removed before the error check, so it disappears whether the load
            // fails or succeeds.
            await loadingOverlay.FadeOutAndPop();
            if (errorMessage != "")
            {
                Popup.Show(errorMessage);
                return;
            }
            // The new page receives the loaded model together with this view model.
            await ModulePage.PushAsync(new AdresseDetailsPage(model, this));
        }

        public ObservableCollection<Adresse> Adressen { get; set; }
        public int Count { get; set; }
        public int Sent { get; set; }
        public bool ShowFavoritenButton { get; set; }
        public string ErgebnisText { get; set; }
        public bool Favoriten { get; set; }
        public bool IsCollectionEmptyAndFavoritenActive {
            get
            {
                return _IsCollectionEmptyAndFavoritenActive;
            }
            set
            {
                _IsCollectionEmptyAndFavoritenActive = value;
                NotifyPropertyChanged("IsCollectionEmptyAndFavoritenActive");
            } 
        }

        public string SuchwortPlaceholder { get { return "Suchen"; } }

        /// <summary>
        /// Runs the request and XML parsing inside Task.Run, so the property changes are raised
        /// from that background task. Favourites mode sends module "adressen" with cmd "get".
        /// Search mode sends only "sw" with the current Suchwort.
        /// </summary>
        public async Task<string> Update()
        {
            return await Task.Run(async() => 
            {
                IsLoading = true;
                System.Collections.Generic.IDictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
                string ergebnisText;
                HttpHandler.Request req;
                if (Favoriten)
                {
                    parameters.Add("module", "adressen");
                    parameters.Add("cmd", "get");
                    req = HttpHandler.Request.Favoriten;
                    ergebnisText = "Favoriten";
                }
                else
                {
                    parameters.Add("sw", Suchwort);
                    req = HttpHandler.Request.Adressen;
                    ergebnisText = "Suchergebnis";
                }
                using(HttpHandler handler = new HttpHandler())
                {
                    handler.PrepareRequestXml(req, parameters);
                    string errorMessage = await handler.SendRequestAndValidateResponse(true);
                    if (errorMessage != "")
                    {
                        // On failure the existing list is kept. The empty-favourites flag is set
                        // only if favourites mode is active and nothing is shown yet.
                        IsCollectionEmptyAndFavoritenActive = Favoriten && Adressen.Count == 0;
                        IsLoading = false;
                        return errorMessage;
                    }

                    ShowFavoritenButton = !Favoriten;
                    ErgebnisText = ergebnisText;
                    // Replaces the collection instead of clearing it, so bindings see the new list
                    // only through the "Adressen" notification in NotifyAll.
                    Adressen = new ObservableCollection<Adresse>();

                    var adr_n = handler.ResponseXml.SelectSingleNode("labelmobile/content/adrn");
                    // A reply without adrn counts as an empty result. Count and Sent become 0, and
                    // the empty-favourites flag is true only in favourites mode.
                    if (adr_n == null)
                    {
                        Count = 0;
                        Sent = 0;
                        NotifyAll();
                        IsCollectionEmptyAndFavoritenActive = Favoriten;
                        IsLoading = false;
                        return "";
                    }
                    Count = int.Parse(adr_n.Attributes.GetNamedItem("count").InnerText);
                    Sent = int.Parse(adr_n.Attributes.GetNamedItem("sent").InnerText);
                    foreach (System.Xml.XmlNode adrnode in handler.ResponseXml.SelectNodes("labelmobile/content/adrn/adr"))
                    {
                        // fav is the only optional element here and defaults to "0". Every other
                        // missing element or attribute throws during parsing.
                        Adressen.Add(new Adresse { LabelId = int.Parse(adrnode.Attributes.GetNamedItem("id").InnerText),
                            Suchwort = adrnode.SelectSingleNode("sw").InnerText,
                            Anrede = adrnode.SelectSingleNode("anr").InnerText,
                            Name = adrnode.SelectSingleNode("name").InnerText,
                            Name2 = adrnode.SelectSingleNode("name2").InnerText,
                            Ort = adrnode.SelectSingleNode("ort").InnerText,
                            Strasse = adrnode.SelectSingleNode("str").InnerText,
                            Favorit = int.Parse(adrnode.SelectSingleNode("fav")?.InnerText ?? "0"),
                            PLZ = adrnode.SelectSingleNode("plz").InnerText});
                    }
                }

                // Reached only when adrn exists, so the flag is false even if adrn held no adr
                // entries. For example, an adrn with count 0 and no children gives an empty list
                // with the flag false.
                NotifyAll();
                IsCollectionEmptyAndFavoritenActive = false;
                IsLoading = false;
                return "";
            });
        }

        /// <summary>
        /// Leaves out IsCollectionEmptyAndFavoritenActive because its own setter already raises the
        /// notification.
        /// </summary>
        private void NotifyAll()
        {
            NotifyPropertyChanged("Adressen");
            NotifyPropertyChanged("Count");
            NotifyPropertyChanged("Sent");
            NotifyPropertyChanged("ShowFavoritenButton");
            NotifyPropertyChanged("ErgebnisText");
        }
    }
}
