/*
 * Loads the task list for the overview. `Update` posts the address filter, team-only flag and end
 * date to the server and reads the `count` and `sent` totals from the response XML. It turns each
 * returned task node into a new `Aufgabe` and replaces the `Aufgaben` list with a new one. Then it
 * raises the property change and `OnListUpdated`. The constructors set only the filter fields, and
 * every one of them runs `Initialize` first.
 */
using static PrisaRo.Data.HttpHandler;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms;
using static PrisaRo.Modules.ModuleTemplate.BaseModel;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
    public class LegacyAufgabenModel : BaseModel
    {
        private int _Count;
        private int _Sent;

        public List<Aufgabe> Aufgaben { get; set; }
        public int AdresseId { get; set; }
        public bool NurTeam { get; set; }
        public DateTime BisDatum { get; set; }
        /// <summary>
        /// Raised after `Aufgaben` has been replaced by a successful `Update`. Error returns do not
        /// raise it.
        /// </summary>
        public event EventHandler<EventArgs> OnListUpdated;

        public int Count
        {
            get { return _Count; }
            set
            {
                _Count = value;
                NotifyPropertyChanged(nameof(Count));
            }
        }

        public int Sent
        {
            get { return _Sent; }
            set
            {
                _Sent = value;
                NotifyPropertyChanged("Sent");
            }
        }

        public Action UpdatedCommand { get; set; }

        /// <summary>
        /// Every constructor calls `Initialize` before setting its own filters, so the title, the
        /// empty list and today's end date are always set first.
        /// </summary>
        public LegacyAufgabenModel(string previousPageTitle) : base(previousPageTitle)
        {
            Initialize();
        }

        public LegacyAufgabenModel(string previousPageTitle, int adresseLabelId) : base(previousPageTitle)
        {
            Initialize();
            this.AdresseId = adresseLabelId;
        }

        public LegacyAufgabenModel(string previousPageTitle, bool nurTeam) : base(previousPageTitle)
        {
            Initialize();
            this.NurTeam = nurTeam;
        }

        public LegacyAufgabenModel(string previousPageTitle, int adresseLabelId, bool nurTeam) : base(previousPageTitle)
        {
            Initialize();
            this.AdresseId = adresseLabelId;
            this.NurTeam = nurTeam;
        }

        private void Initialize()
        {
            this.PageTitle = "Aufgaben";
            this.Aufgaben = new List<Aufgabe>();
            // The end date is the current day with no time part. It is sent as `dd.MM.yyyy`.
            this.BisDatum = DateTime.Today;
        }

        /// <summary>
        /// `updateParameters` is not read here; the request is built only from `AdresseId`,
        /// `NurTeam` and `BisDatum`. An `AdresseId` of 0 is sent as "0". A non-empty result from
        /// `SendRequestAndValidateResponse` is an error text and is returned unchanged, and the
        /// list stays as it was.
        /// </summary>
        public async override Task<string> Update(UpdateParameters updateParameters = null)
        {
            //make request
            IDictionary<string, string> requestContent = new Dictionary<string, string>()
            {
                { "adnr", AdresseId.ToString() }, { "nurteam", NurTeam ? "1" : "0" }, { "bisdatum", BisDatum.ToString("dd.MM.yyyy") },
            };

            var requestHandler = Data.RequestHandler.Instance;
            requestHandler.PrepareRequestXml(Request.Aufgaben, requestContent);

            string result = await requestHandler.SendRequestAndValidateResponse();
            if (result != "")
                return result;

            //update count and sent
            System.Xml.XmlNode aufgabenNode = requestHandler.ResponseXml.SelectSingleNode("labelmobile/content/aufgn");
            // Both attributes are parsed with `int.Parse`. A missing node or attribute, or text
            // that is not a number, throws instead of returning an error string.
            this.Count = int.Parse(aufgabenNode.Attributes.GetNamedItem("count").InnerText);
            this.Sent = int.Parse(aufgabenNode.Attributes.GetNamedItem("sent").InnerText);

            //update aufgabenliste and aufgaben-overviews
            System.Xml.XmlNodeList nodelist = requestHandler.ResponseXml.SelectNodes("labelmobile/content/aufgn/aufg");
            // A new list object is assigned rather than clearing the old one, so any holder of the
            // old reference keeps the previous tasks.
            this.Aufgaben = new List<Aufgabe>();

            foreach (System.Xml.XmlNode node in nodelist)
            {
                //saving datetime and setting its prefix in case of it isnt available
                string datumPrefix = "";
                string status = "";
                DateTime? faelligDatum = null;

                System.Xml.XmlNode datumNode = node.SelectSingleNode("tdatum");

                // With no `tdatum` element the prefix stays empty. An empty `tdatum` gives
                // "angelegt " and no due date. A value such as "15.03.2024" is parsed as German
                // culture and gives the prefix "fällig ".
                if (datumNode != null)
                {
                    if (datumNode.InnerText != "")
                    {
                        faelligDatum = DateTime.Parse(datumNode.InnerText, new CultureInfo("de-DE"));
                        datumPrefix = "fällig ";
                    }
                    else
                    {
                        datumPrefix = $"angelegt ";
                    }
                }

                //saving status in case available
                System.Xml.XmlNode statusNode = node.SelectSingleNode("statuszahl");
                // Only the exact text "1" counts as done; any other present value gives "offen",
                // and a missing node leaves the status empty. `Erledigt` below uses `int.Parse`
                // instead, so non-numeric status text throws there.
                if (statusNode != null)
                {
                    if (statusNode.InnerText == "1")
                    {
                        status = "erledigt";
                    }
                    else
                    {
                        status = "offen";
                    }
                }

                this.Aufgaben.Add(new Aufgabe
                {
                    LabelId = int.Parse(node.Attributes.GetNamedItem("id").InnerText),
                    Thema = node.SelectSingleNode("thema").InnerText,
                    Suchwort = node.SelectSingleNode("sw").InnerText,
                    Farbe = new Farbe { Wert = Color.FromHex(node.SelectSingleNode("farbe").InnerText) },
                    Taetigkeit = new Taetigkeit() { Name = node.SelectSingleNode("taetigkeit").InnerText },
                    AnlageDatum = DateTime.Parse(node.SelectSingleNode("adatum").InnerText, new CultureInfo("de-DE")),
                    Erledigt = statusNode != null && int.Parse(statusNode.InnerText) == 1 ? true : false,
                    FaelligDatum = faelligDatum,
                    DatumBezeichnung = datumPrefix,
                    StatusBezeichnung = status
                });
            }

            this.NotifyPropertyChanged(nameof(Aufgaben));
            OnListUpdated?.Invoke(this, new EventArgs());

            return "";
        }
    }
}
