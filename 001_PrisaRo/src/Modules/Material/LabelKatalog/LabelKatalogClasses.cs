/*
 * Backs an article search page. SucheArtikel fills Treffer from two sources in turn. It first
 * takes local SQLite articles whose number starts with the entered text. When
 * IsSolriraSucheToggled is on, it also sends a remote article request and adds the returned
 * articles that are not already listed. A chosen catalog is saved as a setting and restored by the
 * constructor. TakeArtikelCommand hands the tapped row to the Delegate and closes the page.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.Material.LabelKatalog
{
    /// <summary>
    /// Result row filled from both local and remote data. Katalog holds the catalog number,
    /// followed by " - " and the catalog name when the name is known; the duplicate check in
    /// SucheArtikel relies on these two forms.
    /// </summary>
    public class LabelKatalogItem
    {
        public string Artnr { get; set; }
        public string Katalog { get; set; }
        public string EAN { get; set; }
        public string Suchwort { get; set; }
        public string Kurztext { get; set; }
        public string Lme { get; set; }
        public double EK { get; set; }
        public double Preis { get; set; }
        public double Preiseinheit { get; set; }
        public Artikelart Artikelart { get; set; }
    }

    public class LabelKatalogViewModel : ModulePageViewModel
    {
        private string _ArtikelNummer;
        private Data.Katalog _Katalog;
        private bool _IsSolriraSucheToggled;
        private List<Data.Katalog> _Kataloge;

        public ILabelKatalogDelegate Delegate { get; set; }

        public string ArtikelNummer
        {
            get { return _ArtikelNummer; }
            set
            {
                _ArtikelNummer = value;
                NotifyPropertyChanged(nameof(ArtikelNummer));
            }
        }
        public ObservableCollection<LabelKatalogItem> Treffer { get; set; }
        public Data.Katalog Katalog
        {
            get => _Katalog;
            private set
            {
                _Katalog = value;
                NotifyPropertyChanged(nameof(Katalog));
            }
        }
        public bool IsSolriraSucheToggled
        {
            get => _IsSolriraSucheToggled;
            set
            {
                _IsSolriraSucheToggled = value;
                NotifyPropertyChanged(nameof(IsSolriraSucheToggled));
            }
        }
        public List<Data.Katalog> Kataloge
        {
            get => _Kataloge;
            private set
            {
                _Kataloge = value;
                NotifyPropertyChanged(nameof(Kataloge));
            }
        }

        /// <summary>
        /// Each read builds a new Command. Parameters that are not a LabelKatalogItem are ignored.
        /// The delegate is told about the selection before the page is popped.
        /// </summary>
        public ICommand TakeArtikelCommand
        {
            get
            {
                return new Command(async obj =>
                {
                    if (obj is LabelKatalogItem item)
                    {
                        Delegate?.OnArtikelSelected(item);
                        await ModulePage.PopAsync(true);
                    }
                });
            }
        }
        public ICommand ChangeKatalogCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The picker preselects the current catalog by Id, or 0 when none is set. The
                    // callback saves Katalog.Id, not Nummer, and the constructor later matches
                    // that saved text against Katalog.Id.
                    PickerPage.Show(Kataloge, Katalog?.Id ?? 0, result =>
                    {
                        Katalog = (Data.Katalog)result;
                        Data.Einstellung.Schreiben(Data.Einstellung.Keys.ZuletztGewaehlterKatalog, Katalog.Id.ToString());
                    });
                });
            }
        }

        public async Task SucheArtikel()
        {
            // A null or empty number returns before Treffer is cleared, so the previous results
            // stay visible.
            if (String.IsNullOrEmpty(ArtikelNummer))
                return;

            // Clearing here, before both sources run, keeps the list limited to hits for the
            // current number.
            Treffer.Clear();

            using (SqliteDB db = new SqliteDB())
            {
                // Prefix match ignoring case, so "ab1" matches "AB123". The selected Katalog does
                // not filter local rows. Local rows leave Artikelart at its default value.
                foreach (Data.DalveliaArt item in db.DalveliaArtikel.Where(a => a.Artnr.ToLower().StartsWith(ArtikelNummer.ToLower())))
                {
                    LabelKatalogItem lki = new LabelKatalogItem();
                    lki.Artnr = item.Artnr;
                    lki.EAN = item.Ean;
                    lki.Suchwort = item.Suchwort;
                    lki.Kurztext = item.Kurztext;
                    lki.Lme = item.Lme;
                    lki.EK = item.EK.GetValueOrDefault();
                    lki.Preis = item.Preis;
                    lki.Preiseinheit = item.Preiseinheit;
                    lki.Katalog = item.Katnr.ToString();

                    // One catalog lookup per hit. If no catalog has that Nummer, Katalog stays the
                    // bare number, e.g. "12".
                    Data.Katalog katalog = db.Kataloge.FirstOrDefault(k => k.Nummer == item.Katnr);
                    if (katalog != null)
                    {
                        lki.Katalog += " - " + katalog.Name;
                    }
                    Treffer.Add(lki);
                }
            }

            if (IsSolriraSucheToggled)
            {
                IDictionary<string, string> request = new Dictionary<string, string>();
                request.Add("Artikelnr", ArtikelNummer);
                // The catalog number is sent only when it is above 0; otherwise the request
                // carries just the article number.
                if (Katalog != null && Katalog.Nummer > 0)
                {
                    request.Add("Katalognr", Katalog.Nummer.ToString());
                }
                Data.RequestHandler.Instance.PrepareRequestXml(Data.HttpHandler.Request.Artikel, request);
                string result = await Data.RequestHandler.Instance.SendRequestAndValidateResponse();
                // A non-empty result is shown as a message and the method stops, so Treffer keeps
                // only the local hits.
                if (result != "")
                {
                    Popup.Show(result);
                    return;
                }
                foreach (System.Xml.XmlNode xmlArtikel in Data.RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/artikelliste/artikel"))
                {
                    string artnr = xmlArtikel.SelectSingleNode("artnr").InnerText;
                    string katalognr = xmlArtikel.SelectSingleNode("katalognr").InnerText;
                    string katalogname = xmlArtikel.SelectSingleNode("Katalogname").InnerText;

                    // A remote article is skipped when a listed row has the same Artnr and a
                    // Katalog equal to either the bare number or "number - name". For example, a
                    // local row "12 - Basis" blocks remote katalognr 12 with Katalogname Basis.
                    // Rows added from the response use the combined form, so repeats inside the
                    // response are skipped as well.
                    if (Treffer.FirstOrDefault(a => a.Artnr == artnr && (a.Katalog == katalognr || a.Katalog == katalognr + " - " + katalogname)) == null)
                    {
                        LabelKatalogItem lki = new LabelKatalogItem()
                        {
                            Artnr = xmlArtikel.SelectSingleNode("artnr").InnerText,
                            EAN = xmlArtikel.SelectSingleNode("EAN").InnerText,
                            Suchwort = xmlArtikel.SelectSingleNode("SW").InnerText,
                            Kurztext = xmlArtikel.SelectSingleNode("Kurztext").InnerText,
                            Lme = xmlArtikel.SelectSingleNode("LME").InnerText,
                            EK = Tools.Obj2Dbl(xmlArtikel.SelectSingleNode("EK").InnerText),
                            Preis = Tools.Obj2Dbl(xmlArtikel.SelectSingleNode("Preis").InnerText),
                            Preiseinheit = Tools.Obj2Dbl(xmlArtikel.SelectSingleNode("PE").InnerText),
                            Artikelart = (Artikelart)Tools.Obj2Int(xmlArtikel.SelectSingleNode("Artikelart").InnerText),
                            Katalog = xmlArtikel.SelectSingleNode("katalognr").InnerText + " - " + xmlArtikel.SelectSingleNode("Katalogname").InnerText
                        };

                        Treffer.Add(lki);
                    }
                }
            }
        }

        public ICommand SucheArtikelCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await SucheArtikel();
                });
            }
        }

        /// <summary>
        /// Treffer is created here, before any search can call Clear or Add on it. Catalog setup
        /// runs only when GetKataloge returns at least one entry; otherwise Katalog stays null.
        /// </summary>
        public LabelKatalogViewModel(string previousPageTitle, string artikelNummer = "", ILabelKatalogDelegate labelKatalogDelegate = null) : base(previousPageTitle, "Artikelsuche")
        {
            ArtikelNummer = artikelNummer;
            Delegate = labelKatalogDelegate;
            Treffer = new ObservableCollection<LabelKatalogItem>();
            Kataloge = Data.Katalog.GetKataloge();
            if (Kataloge?.Count > 0)
            {
                string letzterKatalog = Data.Einstellung.Lesen(Data.Einstellung.Keys.ZuletztGewaehlterKatalog);
                if (!String.IsNullOrEmpty(letzterKatalog))
                {
                    // Any saved catalog setting turns on the remote search, even one that no
                    // longer matches a loaded catalog.
                    IsSolriraSucheToggled = true;
                }
                // The saved text is converted with Tools.Obj2Int and compared with each Id. When
                // nothing matches, the first catalog in the list is used.
                var katalog = _Kataloge.FirstOrDefault(k => k.Id == Tools.Obj2Int(letzterKatalog));
                if (katalog != null)
                {
                    Katalog = katalog;
                } else
                {
                    Katalog = Kataloge.ElementAt(0);
                }
            }
        }
    }
}
