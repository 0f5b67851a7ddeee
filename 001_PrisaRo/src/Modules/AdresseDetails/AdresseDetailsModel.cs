/*
 * Loads one address from the server into a page model and switches its favourite flag. Update
 * picks one of three paths from its parameters: a favourite toggle, a full object-address load by
 * LabelId, or a short billing-address load by AdrRgLabelId. Every path sends a parameter
 * dictionary through the shared RequestHandler.Instance and returns the error message, or an empty
 * string on success. The load paths parse RequestHandler.Instance.ResponseXml into a new Adresse
 * that replaces the previous one. The toggle path reads Adresse.LabelId and Adresse.Favorit, so an
 * address must already be loaded.
 */
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;

namespace PrisaRo.Modules.AdresseDetails
{
    public class AdresseDetailsModel: BaseModel
    {
        /// <summary>
        /// Read by Update, where ToggleFavorit wins over LabelId, and LabelId wins over
        /// AdrRgLabelId.
        /// </summary>
        public class AdresseDetailsParameters: UpdateParameters
        {
            public int LabelId { get; set; }
            public int AdrRgLabelId { get; set; }
            public bool ToggleFavorit { get; set; }
            public bool UploadFotos { get; set; }
        }

        private int _NumberFotos;
        public PhoneCategory PhoneCategory { get; set; }

        public AdresseDetailsModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Adresse";
        }

        public Data.Adresse Adresse { get; set; }

        /// <summary>
        /// Decodes Adresse.SmileyBase64 again on every get and returns null when the string is null
        /// or empty. The stream factory wraps the same decoded bytes in a new MemoryStream each
        /// time it is called, so the image can be read more than once. Text that is not valid
        /// Base64 makes Convert.FromBase64String throw.
        /// </summary>
        public ImageSource Smiley
        {
            get
            {
                ImageSource res = null;
                if (!string.IsNullOrEmpty(Adresse.SmileyBase64))
                {
                    byte[] Base64Stream = System.Convert.FromBase64String(Adresse.SmileyBase64);
                    res = ImageSource.FromStream(() => { return new System.IO.MemoryStream(Base64Stream); });
                }
                return res;
            }
        }

        public int NumberFotos
        {
            get
            {
                return _NumberFotos;
            }
            set
            {
                _NumberFotos = value;
                NotifyPropertyChanged("NumberFotos");
            }
        }

        /// <summary>
        /// The local Favorit flag is flipped only after the server accepts the request, so a failed
        /// request leaves it unchanged.
        /// </summary>
        private async Task<string> HandleToggleFavorit()
        {
            var parameters = new System.Collections.Generic.Dictionary<string, string>
            {
                {"module", "adressen"},
                {"id", Adresse.LabelId.ToString()}
            };
            // Example: Favorit 1 sends cmd "del", and success turns Favorit to 0. Any other value
            // sends "add" and then becomes 0 or 1 by the same rule, so 2 would become 1.
            if (Adresse.Favorit == 1)
            {
                parameters.Add("cmd", "del");
            }
            else
            {
                parameters.Add("cmd", "add");
            }

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Favoriten, parameters);
            string errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if(errorMessage != "")
            {
                return errorMessage;
            }
            Adresse.Favorit = Adresse.Favorit == 1 ? 0 : 1;

            return "";
        }

        /// <summary>
        /// Fetches the full address, then replaces Adresse, PhoneCategory and the contacts built
        /// from the reply. Only debi, smiley, rgadr and the adtels list may be missing. Any other
        /// missing element gives a null from SelectSingleNode and throws on InnerText. Count fields
        /// that are not integers make int.Parse throw.
        /// </summary>
        private async Task<string> SetAsObjektadresse(int adresseLabelId)
        {
            var parameters = new System.Collections.Generic.Dictionary<string, string>
            {
                {"id", adresseLabelId.ToString()}
            };

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AdresseDetails, parameters);
            string errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (errorMessage != "")
            {
                return errorMessage;
            }

            PageTitle = "Adresse";

            XmlNode adrNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/adr");
            // Rechnungsadresse
            var rgAdrNode = adrNode.SelectSingleNode("rgadr");
            // rgAdr is created even when no rgadr element exists, so AdrRg is never null. In that
            // case it carries no id or Suchwort from the reply.
            var rgAdr = new Data.Adresse();
            if (rgAdrNode != null)
            {
                rgAdr.LabelId = int.Parse(rgAdrNode.Attributes.GetNamedItem("id").InnerText);
                rgAdr.Suchwort = rgAdrNode.InnerText;
            }

            Adresse = new Data.Adresse
            {
                LabelId = int.Parse(adrNode.Attributes.GetNamedItem("id").InnerText),
                Suchwort = adrNode.SelectSingleNode("sw").InnerText,
                Anrede = adrNode.SelectSingleNode("anr").InnerText,
                Name = adrNode.SelectSingleNode("name").InnerText,
                Name2 = adrNode.SelectSingleNode("name2").InnerText,
                Strasse = adrNode.SelectSingleNode("str").InnerText,
                PLZ = adrNode.SelectSingleNode("plz").InnerText,
                Ort = adrNode.SelectSingleNode("ort").InnerText,
                Tel1 = adrNode.SelectSingleNode("tel1").InnerText,
                Tel2 = adrNode.SelectSingleNode("tel2").InnerText,
                Tel3 = adrNode.SelectSingleNode("tel3").InnerText,
                Email = adrNode.SelectSingleNode("email").InnerText,
                DebitorenNummer = adrNode.SelectSingleNode("debi")?.InnerText,
                EigeneKundennummer = adrNode.SelectSingleNode("eigenekd").InnerText,
                Info = adrNode.SelectSingleNode("info").InnerText,
                Anmerkung = adrNode.SelectSingleNode("anmerk").InnerText,
                Sondervereinbarung = adrNode.SelectSingleNode("sonderv").InnerText,
                KdAnmerkung = adrNode.SelectSingleNode("kdanm").InnerText,
                AnzFotos = int.Parse(adrNode.SelectSingleNode("anzfotos").InnerText),
                AnzAnlagen = int.Parse(adrNode.SelectSingleNode("anzanlagen").InnerText),
                AnzAnlagenRG = int.Parse(adrNode.SelectSingleNode("anzanlagenrg").InnerText),
                AnzKdLog = int.Parse(adrNode.SelectSingleNode("anzkdlog").InnerText),
                AnzKdLogOffen = int.Parse(adrNode.SelectSingleNode("anzkdlogoffen").InnerText),
                RgAdrId = rgAdr?.LabelId ?? 0,
                AdrRg = rgAdr,
                Favorit = int.Parse(adrNode.SelectSingleNode("fav").InnerText)
            };

            var smileyNode = adrNode.SelectSingleNode("smiley");
            if (smileyNode != null)
            {
                Adresse.SmileyBase64 = smileyNode.SelectSingleNode("icon").InnerText;
                // Joins the icon's name attribute and the text element with "|". For example, name
                // "ok" and text "Pünktlich" give "ok|Pünktlich".
                Adresse.SmileyText = smileyNode.SelectSingleNode("icon").Attributes.GetNamedItem("name").InnerText + "|" + smileyNode.SelectSingleNode("text").InnerText;
            }

            // Built after Adresse is assigned, so the phone numbers come from the reply just
            // parsed.
            PhoneCategory = new PhoneCategory { Name = Adresse.Suchwort, Tel1 = Adresse.Tel1, Tel2 = Adresse.Tel2, Tel3 = Adresse.Tel3 };

            if (Adresse.Favorit == 1)
            {
                Adresse.FavoritToggleText = "Aus Favoriten entfernen";
            }
            else
            {
                Adresse.FavoritToggleText = "Zu Favoriten hinzufügen";
            }


            // Rebuilds Contacts from each adtels/adtel. Each contact's criteria come from
            // sels/sel, using the nr and na attributes and the element text. The criteria list is
            // then saved via SelectionCriterion.SaveListToDb, keyed by the same contact id as
            // LabelId.
            var adtelNodes = adrNode.SelectNodes("adtels/adtel");
            Adresse.Contacts = new System.Collections.Generic.List<Data.Adtel>();
            foreach (XmlNode adtelNode in adtelNodes)
            {
                var selNodes = adtelNode.SelectNodes("sels/sel");
                var selList = new System.Collections.Generic.List<SelectionCriterion>();
                var id = int.Parse(adtelNode.Attributes.GetNamedItem("id").InnerText);
                foreach (XmlNode selNode in selNodes)
                {
                    selList.Add(new SelectionCriterion(id, int.Parse(selNode.Attributes.GetNamedItem("nr").InnerText), selNode.Attributes.GetNamedItem("na").InnerText, selNode.InnerText));
                }
                Adresse.Contacts.Add(new Data.Adtel
                {
                    LabelId = int.Parse(adtelNode.Attributes.GetNamedItem("id").InnerText),
                    Name = adtelNode.SelectSingleNode("name").InnerText,
                    Suchwort = adtelNode.SelectSingleNode("sn").InnerText,
                    Tel1 = adtelNode.SelectSingleNode("tel1").InnerText,
                    Tel2 = adtelNode.SelectSingleNode("tel2").InnerText,
                    Tel3 = adtelNode.SelectSingleNode("tel3").InnerText,
                    EMail = adtelNode.SelectSingleNode("email").InnerText,
                    Funktion = adtelNode.SelectSingleNode("fkt").InnerText,
                    AddressLabelId = Adresse.LabelId,
                    Selektionskriterien = selList,
                });
                SelectionCriterion.SaveListToDb(selList, id);
            }

            return "";
        }

        /// <summary>
        /// Loads only the billing address's id, its whole element text as Suchwort, and the overdue
        /// amount. The result replaces Adresse, and PhoneCategory is left unchanged.
        /// </summary>
        private async Task<string> SetAsRechnungsadresse(int adresseLabelId)
        {
            var parameters = new System.Collections.Generic.Dictionary<string, string>
            {
                {"id", adresseLabelId.ToString()}
            };

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AdresseRgdetails, parameters);
            string errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (errorMessage != "")
            {
                return errorMessage;
            }

            XmlNode adrNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/adr");

            var overdueNode = adrNode.SelectSingleNode("opueberfaellig");
            double overdueAmount = 0;
            if(overdueNode != null)
            {
                // Commas become dots before the invariant-culture parse, so "12,50" gives 12.5. If
                // parsing fails, TryParse leaves overdueAmount at 0. For example, "1.234,50"
                // becomes "1.234.50", which fails, so the amount is 0.
                double.TryParse(adrNode.SelectSingleNode("opueberfaellig").InnerText.Replace(',','.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out overdueAmount);
            }
            
            Adresse = new Data.Adresse
            {
                LabelId = int.Parse(adrNode.Attributes.GetNamedItem("id").InnerText),
                Suchwort = adrNode.InnerText,
                OverduePaymentAmount = overdueAmount,
            };

            return "";
        }

        /// <summary>
        /// Overwritten on every Update, including toggle and billing calls, where it may be 0.
        /// </summary>
        public int LabelId { get; set; }

        /// <summary>
        /// The argument must be an AdresseDetailsParameters, or the cast throws. If no flag or
        /// positive id is set, nothing is requested and an empty string is returned.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            var parameters = (AdresseDetailsParameters)updateParameters;
            LabelId = parameters.LabelId;
            if (parameters.ToggleFavorit)
            {
                return await HandleToggleFavorit();
            }
            else if (parameters.LabelId > 0)
            {
                return await SetAsObjektadresse(parameters.LabelId);
            }
            else if (parameters.AdrRgLabelId > 0)
            {
                return await SetAsRechnungsadresse(parameters.AdrRgLabelId);
            }
            return "";
        }
    }
}
