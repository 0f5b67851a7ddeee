using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Modules.DokumentDetails
{
    /// <summary>
    /// Loads one document by its label id and maps the XML response onto Dokument for the view.
    /// </summary>
    public class DokumentDetailsModel : BaseModel
    {
        public DokumentDetailsModel(string previousPageTitle)
                : base(previousPageTitle)
        {
            PageTitle = "Dokument";
        }

        #region properties

        public Models.Dokument Dokument { get; set; }
        #endregion

        /// <summary>
        /// The update method retreives all data, that is to be displayed in the View, according to the given parameters.
        /// The return parameter is an empty string, when no error occured during the data retrieving or the error message.
        /// </summary>
        /// <param name="updateParameters">According to the instancing module, the parameters have to be castet accordingly.
        /// All neccessary parameters for the update are given and therefore need to be set accordingly.</param>
        /// <returns>Returns an empty string, when no error occured. Otherwise returns the error occured.</returns>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            // This throws an InvalidCastException if the caller passes any other UpdateParameters
            // type.
            DokumentDetailsParameters reqParams = (DokumentDetailsParameters)updateParameters;
            string errMsg;

            IDictionary<string, string> requestParameters = new Dictionary<string, string>()
            {
                { "id", reqParams.LabelId.ToString() },
            };

            //Preparing the xml request, that should be send to the server.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.DokumentDetails, requestParameters);

            //Send the xml request, get the response and check for errors.
            errMsg = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            // A non-empty string is the error text. Returning here ensures ResponseXml is never
            // read after a failed request.
            if (errMsg != "")
            {
                return errMsg;
            }

            // All later lookups are relative to this node. If it is missing, the next line throws.
            XmlNode selectedElement = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content");
            // These three address elements and their id attributes must be present. A missing node
            // throws a NullReferenceException and a non-numeric id throws a FormatException.
            // Neither is caught here, so it leaves Update as an exception, not as a returned
            // message.
            Adresse schreibAdresse = new Adresse()
            {
                LabelId = Int32.Parse(selectedElement.SelectSingleNode("adressanschreiben").Attributes.GetNamedItem("id").InnerText),
                Suchwort = selectedElement.SelectSingleNode("adressanschreiben").InnerText
            };
            Adresse anlageAdresse = new Adresse()
            {
                LabelId = Int32.Parse(selectedElement.SelectSingleNode("adressanlage").Attributes.GetNamedItem("id").InnerText),
                Suchwort = selectedElement.SelectSingleNode("adressanlage").InnerText
            };
            Adresse versandAdresse = new Adresse()
            {
                LabelId = Int32.Parse(selectedElement.SelectSingleNode("adressversand").Attributes.GetNamedItem("id").InnerText),
                Suchwort = selectedElement.SelectSingleNode("adressversand").InnerText
            };

            // The totals are optional and stay null when the element is absent. They are kept as
            // raw strings, not parsed into numbers.
            XmlNode gesBrutNode = selectedElement.SelectSingleNode("gesamtbruttoeuro");
            string gesBrutto = null;
            if (gesBrutNode != null)
            {
                gesBrutto = gesBrutNode.InnerText;
            }

            XmlNode gesNettNode = selectedElement.SelectSingleNode("gesamtnettoeuro");
            string gesNetto = null;
            if (gesNettNode != null)
            {
                gesNetto = gesNettNode.InnerText;
            }

            // When there are no zusatz elements the list stays empty, never null.
            XmlNodeList zusatzNodes = selectedElement.SelectNodes("zusaetze/zusatz");
            List<Models.Dokument.Zusatz> zusaetze = new List<Models.Dokument.Zusatz>();

            foreach (XmlNode node in zusatzNodes)
            {
                // Each zusatz element needs a key attribute, otherwise this throws.
                zusaetze.Add(new Models.Dokument.Zusatz()
                {
                    Key = node.Attributes.GetNamedItem("key").InnerText,
                    Value = node.InnerText
                });
            }

            // Map the xml response onto the model.
            Dokument = new Models.Dokument()
            {
                LabelId = Int32.Parse(selectedElement.SelectSingleNode("id").InnerText),
                ArtText = selectedElement.SelectSingleNode("arttext").InnerText,
                Nummer = selectedElement.SelectSingleNode("nr").InnerText,
                Status = selectedElement.SelectSingleNode("status").InnerText,
                ProjektNr = selectedElement.SelectSingleNode("projektnr").InnerText,
                ProjektName = selectedElement.SelectSingleNode("projektname").InnerText,
                KDAuftrag = selectedElement.SelectSingleNode("kdauftrag").InnerText,
                Register = selectedElement.SelectSingleNode("reg").InnerText,
                GesamtBrutto = gesBrutto,
                GesamtNetto = gesNetto,
                Bemerkung = selectedElement.SelectSingleNode("bemerkung").InnerText,
                Anschreibeadresse = schreibAdresse,
                Anlageadresse = anlageAdresse,
                Versandadresse = versandAdresse,
                Zusaetze = zusaetze,
                Anmerkung = selectedElement.SelectSingleNode("anmerk").InnerText,
                Vorbemerkung = selectedElement.SelectSingleNode("vorbem").InnerText,
                Nachbemerkung = selectedElement.SelectSingleNode("nachbem").InnerText,
                Dateityp = selectedElement.SelectSingleNode("dateityp").InnerText,
                AnzPositionen = Int32.Parse(selectedElement.SelectSingleNode("anzpositionen").InnerText),
            };

            // This must run after Dokument is assigned, because the dates are set on that
            // instance.
            XmlNode druckDatumNode = selectedElement.SelectSingleNode("druckdatum");
            // Date elements are optional. A missing or empty node leaves the property at its
            // default value. The text is parsed with de-DE rules, so the day comes before the
            // month.
            if (druckDatumNode != null && druckDatumNode.InnerText != "")
            {
                Dokument.Druckdatum = DateTime.Parse(druckDatumNode.InnerText, new CultureInfo("de-DE"));
            }

            XmlNode nachfDatumNode = selectedElement.SelectSingleNode("nachfdatum");
            if (nachfDatumNode != null && nachfDatumNode.InnerText != "")
            {
                Dokument.Nachfassdatum = DateTime.Parse(nachfDatumNode.InnerText, new CultureInfo("de-DE"));
            }

            XmlNode aendDatum = selectedElement.SelectSingleNode("aenddatum");
            if (aendDatum != null && aendDatum.InnerText != "")
            {
                Dokument.Aenderungsdatum = DateTime.Parse(aendDatum.InnerText, new CultureInfo("de-DE"));
            }

            XmlNode anlageDatum = selectedElement.SelectSingleNode("anlagedatum");
            if (anlageDatum != null && anlageDatum.InnerText != "")
            {
                Dokument.Anlagedatum = DateTime.Parse(anlageDatum.InnerText, new CultureInfo("de-DE"));
            }

            // An empty string signals success to the caller.
            return "";
        }

        /// <summary>
        /// Class, for defining the paramters, that need to be updated by the update method are in.
        /// </summary>
        public class DokumentDetailsParameters : UpdateParameters
        {
            /// <summary>
            /// The label id of the dokument, according to the docuemnt type.
            /// </summary>
            public int LabelId { get; set; }
        }
    }
}
