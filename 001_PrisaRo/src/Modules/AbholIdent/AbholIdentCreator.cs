/*
 * Builds a pickup-ident QR code for either a customer order or a project: it checks connectivity,
 * loads the distributors from the server, lets the user pick one, optionally asks about a new
 * order, and then pushes a QR code page. Instances come only from the two factory methods, each
 * setting either KdLabelId or ProjectNumber, and CreateAbholIdentData later uses that to choose
 * how the data is built. The picker callback stores the chosen distributor before any data is
 * built. The creator registers itself as delegate on that data and forwards change notifications
 * to its own optional AbholIdentDelegate.
 */
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.QrCode;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace PrisaRo.Modules.AbholIdent
{
    public class AbholIdentCreator : IAbholIdentDelegate
    {
        string CurrentPageTitle { get; set; }
        int KdLabelId { get; set; }
        string ProjectNumber { get; set; }
        List<Adresse> Distributors { get; set; }
        Adresse SelectedDistributor { get; set; }

        public IAbholIdentDelegate AbholIdentDelegate { get; set; } // optional delegate

        /// <summary>
        /// Private so callers must use the factory methods; Distributors starts empty so the count
        /// check after loading works even when the request fails before the list is filled.
        /// </summary>
        AbholIdentCreator()
        {
            Distributors = new List<Adresse>();
        }

        public static AbholIdentCreator CreateForCustomerOrder(int kdLabelId, string currentPageTitle)
        {
            return new AbholIdentCreator
            {
                KdLabelId = kdLabelId,
                CurrentPageTitle = currentPageTitle,
            };
        }

        public static AbholIdentCreator CreateForProject(string projectNumber, string currentPageTitle)
        {
            return new AbholIdentCreator
            {
                ProjectNumber = projectNumber,
                CurrentPageTitle = currentPageTitle,
            };
        }

        /// <summary>
        /// Declared async void, so callers cannot await the flow and any exception it throws does
        /// not reach them.
        /// </summary>
        public async void CreateAbholIdent()
        {
            if (!(await DependencyService.Get<ConnectionStatus>().IsConnectedAsync()))
            {
                Popup.Show("Sie sind offline. Die Abhol-Ident-Funktion ist nur online verfügbar.");
                return;
            }

            var loadingOverlay = new LoadingOverlay("", "Infos der Großhändler werden geladen");
            await loadingOverlay.Show();

            var errorMessage = await InitializeDistributorsFromSolrira();

            // The overlay is removed before any popup, so messages are not shown beneath it.
            await loadingOverlay.FadeOutAndPop();

            // An error is only reported when no distributors are present; an empty list without an
            // error message means the server answered with no distributors.
            if (Distributors.Count == 0)
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Popup.Show(errorMessage);
                    return;
                }

                Popup.Show("Derzeit sind keine Großhändler für Abhol-Ident eingerichtet. Wenden Sie sich an Ihr Büro.");
                return;
            }

            await ModulePage.PushAsync(new AddressSelectionPickerPage(CurrentPageTitle, Distributors, async (result) =>
            {
                SelectedDistributor = result;

                // Unless the setting is exactly "1", the user is first asked about a new order;
                // otherwise the QR code is built at once with no new order and an empty remark.
                if (Einstellung.Lesen(Einstellung.Keys.AbholidentKeineBestellungAnlegen) != "1")
                {
                    await ShowAbholIdentOverlay();
                }
                else
                {
                    await ShowQrCodePage(CreateAbholIdentData(false));
                }
            }, "Abhol-Ident"));
        }

        AbholIdentData CreateAbholIdentData(bool neueBestellung = false, string bestellanmerkung = "")
        {
            AbholIdentData data;

            // KdLabelId takes precedence over ProjectNumber; with neither set, for example
            // KdLabelId 0 and an empty ProjectNumber, an exception is thrown. SelectedDistributor
            // must already have been set by the picker callback.
            if (KdLabelId > 0)
            {
                data = AbholIdentData.CreateAbholIdentDataByAuftragLabelId(SelectedDistributor.LabelId, KdLabelId, neueBestellung, bestellanmerkung);
            }
            else if (!string.IsNullOrEmpty(ProjectNumber))
            {
                data = AbholIdentData.CreateAbholIdentDataByProjektNr(SelectedDistributor.LabelId, ProjectNumber, neueBestellung, bestellanmerkung);
            }
            else
            {
                throw new NotImplementedException("Unbekannte Entität für Abhol-Ident");
            }

            // Lets later server-side changes to this data reach OnDataChangedBySolrira below.
            data.AbholIdentDelegate = this;
            return data;
        }

        /// <summary>
        /// load distributors from solrira webserver
        /// </summary>
        /// <returns>Empty string on success, otherwise an error message (never null).</returns>
        async System.Threading.Tasks.Task<string> InitializeDistributorsFromSolrira()
        {
            using (var httpHandler = new HttpHandler())
            {
                var parameters = new Dictionary<string, string>
                {
                    { "abhol_ident", "1" },
                };
                httpHandler.PrepareRequestXml(HttpHandler.Request.Adressen, parameters);
                var errorMessage = await httpHandler.SendRequestAndValidateResponse(true);
                // On failure the method returns before Clear, so Distributors keeps its earlier
                // contents.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return errorMessage;
                }

                // actually initialize
                Distributors.Clear();
                // A response without the adrn container counts as success with an empty list.
                var contentNode = httpHandler.ResponseXml.SelectSingleNode("labelmobile/content/adrn");
                if (contentNode == null)
                {
                    return "";
                }
                foreach (System.Xml.XmlNode adrn in contentNode.SelectNodes("adr"))
                {
                    // Each entry needs id and every child except fav: a missing element makes
                    // InnerText throw on null, and a non-numeric id makes int.Parse throw; a
                    // missing fav defaults to 0.
                    Distributors.Add(new Adresse
                    {
                        LabelId = int.Parse(adrn.Attributes.GetNamedItem("id").InnerText),
                        Suchwort = adrn.SelectSingleNode("sw").InnerText,
                        Anrede = adrn.SelectSingleNode("anr").InnerText,
                        Name = adrn.SelectSingleNode("name").InnerText,
                        Name2 = adrn.SelectSingleNode("name2").InnerText,
                        Ort = adrn.SelectSingleNode("ort").InnerText,
                        Strasse = adrn.SelectSingleNode("str").InnerText,
                        Favorit = int.Parse(adrn.SelectSingleNode("fav")?.InnerText ?? "0"),
                        PLZ = adrn.SelectSingleNode("plz").InnerText,
                    });
                }

                return "";
            }
        }

        async System.Threading.Tasks.Task ShowAbholIdentOverlay()
        {
            await AbholIdentOverlay.Show(async (result) =>
            {
                var (neueBestellung, bestellanmerkung) = result;
                // A remark is only kept when a new order is requested, otherwise it is replaced by
                // an empty string.
                bestellanmerkung = neueBestellung ? bestellanmerkung : "";

                var abholIdentData = CreateAbholIdentData(neueBestellung, bestellanmerkung);

                await ShowQrCodePage(abholIdentData);
            });
        }

        async System.Threading.Tasks.Task ShowQrCodePage(AbholIdentData abholIdentData)
        {           
            await ModulePage.PushAsync(new QrCodePage(CurrentPageTitle, "Abhol-Ident", abholIdentData));
        }

        public void OnDataChangedBySolrira(AbholIdentData abholidentData)
        {
            // Does nothing when no delegate was assigned.
            AbholIdentDelegate?.OnDataChangedBySolrira(abholidentData);
        }
    }
}
