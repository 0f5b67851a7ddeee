/*
 * Backs the page that shows and edits a single Aufgabe. Update either loads the Aufgabe and the
 * lookup lists of Personal, Farben and Taetigkeiten from one server response, or, when its
 * parameters ask for a save, builds and sends a save request instead. Both paths use the shared
 * RequestHandler instance: a request is prepared into RequestXml and sent, and ResponseXml is read
 * before the next request replaces it. Selection pages call back through SelectFarbe and
 * SelectAdresse, and the SelectingAdresse and SelectingObjektAdresse flags set beforehand decide
 * which address is overwritten. The document count adds the server's number to matching rows in
 * the local SQLite database.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Forms;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using Farbe = PrisaRo.Models.Farbe;
using System.Linq;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
    public class LegacyAufgabeDetailsModel : BaseModel, IAdresseSelectable, IFarbeSelectable
    {
        /// <summary>
        /// Document count from the server's anzdoks element, kept on its own so
        /// CalculateDokumenteSum can add a fresh local count without another request.
        /// </summary>
        private int _numberServerDokumente;
        /// <summary>
        /// Count of local MatDokumente rows for this Aufgabe, refreshed on every call to
        /// CalculateDokumenteSum.
        /// </summary>
        private int _numberLokaleDokumente;
        /// <summary>
        /// Text typed in this session that is sent as "text" on save; Update resets it to an empty
        /// string after each load.
        /// </summary>
        private string _TextExtension;
        private bool _KalendereintragErstellen;
        private bool _EditMode;
        private int _anzahlDokumente;

        public LegacyAufgabeDetailsModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Aufgabe";
        }

        public Aufgabe Aufgabe { get; protected set; }
        public List<Personal> Personalliste { get; set; }
        public List<Farbe> Farben { get; protected set; }
        public List<Taetigkeit> Taetigkeiten { get; set; }

        public string TextExtension
        {
            get { return _TextExtension; }
            set
            {
                _TextExtension = value;
                NotifyPropertyChanged("TextExtension");
            }
        }

        public bool KalendereintragErstellen
        {
            get { return _KalendereintragErstellen; }
            set
            {
                _KalendereintragErstellen = value;
                NotifyPropertyChanged("KalendereintragErstellen");
            }
        }

        public bool SelectingAdresse { get; set; }
        public bool SelectingObjektAdresse { get; set; }

        /// <summary>
        /// Turning edit mode on hides the back button, but turning it off leaves ShowBackButton
        /// unchanged, so any code that ends editing has to restore the button itself.
        /// </summary>
        public bool EditMode
        {
            get => _EditMode;
            set
            {
                _EditMode = value;
                NotifyPropertyChanged("EditMode");
                if (EditMode)
                {
                    ShowBackButton = false;
                }
            }
        }

        public int AnzahlFotos { get; protected set; }

        public int AnzahlDokumente
        {
            get { return _anzahlDokumente; }
            set
            {
                _anzahlDokumente = value;
                NotifyPropertyChanged("AnzahlDokumente");
            }
        }
        
        /// <summary>
        /// Sends the current Aufgabe to the server and returns an empty string on success, or else
        /// the error text from the request or from updating the local images. An Aufgabe with
        /// LabelId 0 is sent as new, and the number the server assigns is written back into
        /// Aufgabe.LabelId.
        /// </summary>
        private async Task<string> SaveAufgabe()
        {
            IDictionary<string, string> parameter = new Dictionary<string, string>
            {
                {"id", Aufgabe.LabelId.ToString()},
                {"thema", Aufgabe.Thema}
            };

            // The due date is sent as day.month.year with zero padding, so day 5 and month 3 give
            // "05.03." followed by the four-digit year. Without a due date, an empty string is
            // sent.
            string tDatum;
            if (Aufgabe.FaelligDatum.HasValue)
            {
                var faelligDatum = (DateTime)Aufgabe.FaelligDatum;
                tDatum = faelligDatum.Day.ToString().PadLeft(2, '0') + "." + faelligDatum.Month.ToString().PadLeft(2, '0') +
                         "." + faelligDatum.Year.ToString().PadLeft(4, '0');
            }
            else
            {
                tDatum = "";
            }

            // The done flag travels as "1" or "0", not as a boolean literal.
            string erledigt = "0";
            if (Aufgabe.Erledigt) erledigt = "1";


            // The text sent is TextExtension, not Aufgabe.Text. Because Update clears
            // TextExtension after loading, only what was entered since the last load is sent.
            parameter.Add("text", TextExtension);
            parameter.Add("ansprname", Aufgabe.Anrufer);
            parameter.Add("ansprtel", Aufgabe.Telefonnummer);
            parameter.Add("taetigkeit", Aufgabe.Taetigkeit.LabelId.ToString());
            parameter.Add("farbe", Aufgabe.Farbe.LabelId.ToString());
            parameter.Add("tdatum", tDatum);
            // Times use the TimeSpan's default text form, e.g. 8 hours 30 minutes is sent as
            // "08:30:00".
            parameter.Add("vzeit", Aufgabe.VonZeit.ToString());
            parameter.Add("bzeit", Aufgabe.BisZeit.ToString());
            parameter.Add("erledigt", erledigt);


            // PrepareRequestXml builds the request document from the flat parameters. The steps
            // below then add the elements that need attributes or a fixed place, so they must run
            // after this call and before the send.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AufgabeSpeichern, parameter);

            var xml = RequestHandler.Instance.RequestXml;
            // Adds an apiv element with the value 2 directly under the labelmobile root, next to
            // the data element.
            var apiVersion = xml.CreateElement("apiv");
            apiVersion.InnerXml = "2";
            xml.SelectSingleNode("labelmobile").AppendChild(apiVersion);
            var parent = xml.SelectSingleNode("labelmobile/data");


            // When a team is assigned, the person id is set to 0 before building the pers element,
            // so the server receives only the team id. This changes the Personal object held by
            // the Aufgabe, which Update may have taken straight from Personalliste.
            if (Aufgabe.Personal.LabelTeamId > 0)
            {
                Aufgabe.Personal.LabelId = 0;
            }

            var xmlPersonalNode = xml.CreateElement("pers");
            xmlPersonalNode.Attributes.Append(xml.CreateAttribute("id")).Value = Aufgabe.Personal.LabelId.ToString();
            xmlPersonalNode.Attributes.Append(xml.CreateAttribute("teamid")).Value =
                Aufgabe.Personal.LabelTeamId.ToString();

            var xmlAdresseNode = xml.CreateElement("adr");
            xmlAdresseNode.Attributes.Append(xml.CreateAttribute("id")).Value = Aufgabe.Adresse.LabelId.ToString();

            var xmlObjAdresseNode = xml.CreateElement("objadr");
            xmlObjAdresseNode.Attributes.Append(xml.CreateAttribute("id")).Value =
                Aufgabe.ObjektAdresse.LabelId.ToString();

            // The calendar-entry choice is sent as "1" or "0" inside its own element under data.
            var xmlKalenderEintragErstellenNode = xml.CreateElement("kalendereintrag");
            xmlKalenderEintragErstellenNode.InnerText = KalendereintragErstellen ? "1" : "0";

            parent.AppendChild(xmlKalenderEintragErstellenNode);
            parent.AppendChild(xmlPersonalNode);
            parent.AppendChild(xmlAdresseNode);
            parent.AppendChild(xmlObjAdresseNode);


            Console.WriteLine("");
            Console.WriteLine(RequestHandler.Instance.RequestXml.InnerXml);
            Console.WriteLine("");

            // Any non-empty string returned here is an error and is passed on unchanged; the
            // response is only read when the string is empty.
            var error = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (error != "")
            {
                return error;
            }

            // For a new Aufgabe, the number the server assigns is read from the response header.
            // That number must be in place before the local images are updated, so they are tied
            // to the saved Aufgabe.
            if (Aufgabe.LabelId == 0)
            {
                Aufgabe.LabelId = int.Parse(RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/header/aufgabelfdnr")
                    .InnerText);
                error = await LocalFile.UpdateNewlyCreatedAufgabeImages(Aufgabe.LabelId, true);
            }
            else
            {
                error = await LocalFile.UpdateNewlyCreatedAufgabeImages(Aufgabe.LabelId, false);
            }


            if (error != string.Empty) return error;

            return "";
        }

        /// <summary>
        /// Returns an empty string on success or the error text. With Save set, it only saves and
        /// reloads nothing. Otherwise it requests the details for LabelId and rebuilds Aufgabe, the
        /// lookup lists and the document count from a single response.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            var aufgabenParameters = (AufgabeDetailsParameters) updateParameters;

            if (aufgabenParameters.Save)
            {
                return await SaveAufgabe();
            }

            IDictionary<string, string> parameter = new Dictionary<string, string>
            {
                {"id", aufgabenParameters.LabelId.ToString()}
            };

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AufgabeDetails, parameter);

            var error = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (error != "")
            {
                return error;
            }

            // Starts from a fresh Aufgabe whose sub-objects are all created empty, so the code
            // below and the page bindings can set their fields even when the response lacks the
            // matching elements.
            Aufgabe = new Aufgabe
            {
                Personal = new Personal(),
                AnlagePersonal = new Personal(),
                Adresse = new Adresse(),
                ObjektAdresse = new Adresse(),
                Farbe = new Farbe(),
                Taetigkeit = new Taetigkeit()
            };

            // These ids are kept aside until the lookup lists are parsed, so that the matching
            // list entries become the Aufgabe's own objects. The person id defaults to the stored
            // Identnr setting, so a response without a pers element preselects that person. Team,
            // colour and activity default to 0.
            int xmlPersonalId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
            int xmlPersonalTeamId = 0;
            int xmlFarbeId = 0;
            int xmlTaetigkeitId = 0;

            // When the aufg element is missing, none of the Aufgabe's fields are filled, it keeps
            // LabelId 0, and it is treated as new below.
            var aufgabenNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/aufg");
            if (aufgabenNode != null)
            {
                Aufgabe.LabelId = int.Parse(aufgabenNode.Attributes.GetNamedItem("id").InnerText);
                Aufgabe.Thema = aufgabenNode.SelectSingleNode("thema").InnerText;
                Aufgabe.Text = aufgabenNode.SelectSingleNode("text").InnerText;
                Aufgabe.Anrufer = aufgabenNode.SelectSingleNode("ansprname").InnerText;
                Aufgabe.Telefonnummer = aufgabenNode.SelectSingleNode("ansprtel").InnerText;

                // The erfasser attribute is optional, and Erfasser stays unset without it.
                var erfasserNode = aufgabenNode.Attributes.GetNamedItem("erfasser");
                if (erfasserNode != null)
                {
                    Aufgabe.Erfasser = erfasserNode.InnerText;
                }

                // The ansprechpartner element, with its tel, tel2 and tel3 attributes, is read
                // only when the server version check passes.
                if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 8, 23)))
                {
                    var ansprechpartnerNode = aufgabenNode.SelectSingleNode("ansprechpartner");
                    Aufgabe.Ansprechpartner = new Adtel()
                    {
                        Name = ansprechpartnerNode.InnerText,
                        Tel1 = ansprechpartnerNode.Attributes.GetNamedItem("tel").Value,
                        Tel2 = ansprechpartnerNode.Attributes.GetNamedItem("tel2").Value,
                        Tel3 = ansprechpartnerNode.Attributes.GetNamedItem("tel3").Value,
                    };
                }

                // Only a statuszahl of exactly 1 counts as done; every other number gives false.
                Aufgabe.Erledigt = int.Parse(aufgabenNode.SelectSingleNode("statuszahl").InnerText) == 1;

                if (aufgabenNode.SelectSingleNode("kalendereintrag") != null)
                {
                    Aufgabe.KalendereintragLabelID = int.Parse(aufgabenNode.SelectSingleNode("kalendereintrag").InnerText);
                }


                // An empty adatum leaves AnlageDatum unset. Otherwise it is parsed with German
                // culture, so day.month.year order is expected.
                var anlagedatum = aufgabenNode.SelectSingleNode("adatum").InnerText;
                if (anlagedatum != "")
                {
                    Aufgabe.AnlageDatum = DateTime.Parse(anlagedatum,
                        new CultureInfo("de-DE"));
                }

                // Start and end times are read only when a due date is present. Without one,
                // VonZeit and BisZeit keep the values of the fresh Aufgabe.
                var faelligDatum = aufgabenNode.SelectSingleNode("tdatum");
                if (faelligDatum != null && faelligDatum.InnerText != "")
                {
                    Aufgabe.FaelligDatum =
                        DateTime.Parse(faelligDatum.InnerText, new CultureInfo("de-DE"));

                    var vonZeitNode = aufgabenNode.SelectSingleNode("vzeit");
                    if (vonZeitNode != null && vonZeitNode.InnerText != "")
                    {
                        // Splits at the colons and uses only the first two parts, e.g. "14:05"
                        // gives 14 hours, 5 minutes and 0 seconds, and any seconds part is
                        // dropped.
                        var timeSpanString = vonZeitNode.InnerText.Split(':');
                        Aufgabe.VonZeit = new TimeSpan(int.Parse(timeSpanString[0]), int.Parse(timeSpanString[1]), 0);
                    }
                    else
                    {
                        // A missing or empty time becomes a zero TimeSpan.
                        Aufgabe.VonZeit = new TimeSpan();
                    }

                    var bisZeitNode = aufgabenNode.SelectSingleNode("bzeit");
                    if (bisZeitNode != null && bisZeitNode.InnerText != "")
                    {
                        var timeSpanString = bisZeitNode.InnerText.Split(':');
                        Aufgabe.BisZeit = new TimeSpan(int.Parse(timeSpanString[0]), int.Parse(timeSpanString[1]), 0);
                    }
                    else
                    {
                        Aufgabe.BisZeit = new TimeSpan();
                    }
                }

                // The id and sw are required once adr is present. The remaining fields become null
                // when their elements are missing.
                var adresseNode = aufgabenNode.SelectSingleNode("adr");
                if (adresseNode != null)
                {
                    Aufgabe.Adresse.LabelId = int.Parse(adresseNode.Attributes.GetNamedItem("id").InnerText);
                    Aufgabe.Adresse.Suchwort = adresseNode.SelectSingleNode("sw").InnerText;
                    Aufgabe.Adresse.Name = adresseNode.SelectSingleNode("name")?.InnerText;
                    Aufgabe.Adresse.Name2 = adresseNode.SelectSingleNode("name2")?.InnerText;
                    Aufgabe.Adresse.Strasse = adresseNode.SelectSingleNode("str")?.InnerText;
                    Aufgabe.Adresse.PLZ = adresseNode.SelectSingleNode("plz")?.InnerText;
                    Aufgabe.Adresse.Ort = adresseNode.SelectSingleNode("ort")?.InnerText;
                }

                var objektAdresseNode = aufgabenNode.SelectSingleNode("objadr");
                if (objektAdresseNode != null)
                {
                    Aufgabe.ObjektAdresse.LabelId = int.Parse(objektAdresseNode.Attributes.GetNamedItem("id").InnerText);
                    Aufgabe.ObjektAdresse.Suchwort = objektAdresseNode.SelectSingleNode("sw").InnerText;
                    Aufgabe.ObjektAdresse.Name = objektAdresseNode.SelectSingleNode("name")?.InnerText;
                    Aufgabe.ObjektAdresse.Name2 = objektAdresseNode.SelectSingleNode("name2")?.InnerText;
                    Aufgabe.ObjektAdresse.Strasse = objektAdresseNode.SelectSingleNode("str")?.InnerText;
                    Aufgabe.ObjektAdresse.PLZ = objektAdresseNode.SelectSingleNode("plz")?.InnerText;
                    Aufgabe.ObjektAdresse.Ort = objektAdresseNode.SelectSingleNode("ort")?.InnerText;
                }

                // For the person who created the Aufgabe only a name is sent, so this Personal
                // carries no ids.
                var auftragPersonalNode = aufgabenNode.SelectSingleNode("apers");
                if (auftragPersonalNode != null)
                {
                    Aufgabe.AnlagePersonal = new Personal()
                    {
                        Name = auftragPersonalNode.InnerText
                    };
                }

                // A pers element replaces the default person id with the assigned person and team
                // ids. The name fills the placeholder Personal in case no list entry matches
                // below.
                var aufgabenPersonalNode = aufgabenNode.SelectSingleNode("pers");
                if (aufgabenPersonalNode != null)
                {
                    xmlPersonalId = int.Parse(aufgabenPersonalNode.Attributes.GetNamedItem("id").InnerText);
                    xmlPersonalTeamId = int.Parse(aufgabenPersonalNode.Attributes.GetNamedItem("teamid").InnerText);
                    Aufgabe.Personal.Name = aufgabenPersonalNode.InnerText;
                }

                var farbeNode = aufgabenNode.SelectSingleNode("farbe");
                if (farbeNode != null)
                {
                    xmlFarbeId = int.Parse(farbeNode.Attributes.GetNamedItem("id").InnerText);
                    // The colour value arrives as hex text and is turned into a Xamarin.Forms
                    // Color.
                    Aufgabe.Farbe.Wert = Color.FromHex(farbeNode.InnerText);
                }

                var taetigkeitNode = aufgabenNode.SelectSingleNode("taetigkeit");
                if (taetigkeitNode != null)
                {
                    xmlTaetigkeitId = int.Parse(taetigkeitNode.Attributes.GetNamedItem("id").InnerText);
                    Aufgabe.Taetigkeit.Name = taetigkeitNode.InnerText;
                }

                // Both counts are required elements. CalculateDokumenteSum relies on
                // Aufgabe.LabelId, which is set above.
                AnzahlFotos = int.Parse(aufgabenNode.SelectSingleNode("anzbilder").InnerText);
                _numberServerDokumente = int.Parse(aufgabenNode.SelectSingleNode("anzdoks").InnerText);
                CalculateDokumenteSum();
            }

            if (Aufgabe.LabelId == 0)
            {
                // Eine neu Erfasste Aufgabe
                EditMode = true;
            }

            // Every entry is added to Personalliste. The Aufgabe's Personal is replaced by the
            // list entry that matches, so the picker and the Aufgabe share the same object.
            XmlNodeList personalNodeList =
                RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/personal/pers");
            if (personalNodeList != null)
            {
                Personalliste = new List<Personal>();

                foreach (XmlNode item in personalNodeList)
                {
                    var person = new Personal
                    {
                        LabelId = int.Parse(item.Attributes.GetNamedItem("id").InnerText),
                        LabelTeamId = int.Parse(item.Attributes.GetNamedItem("teamid").InnerText),
                        Name = item.InnerText
                    };

                    // A person is chosen by its own positive id, or else by a positive team id
                    // equal to the assigned team. Each later match overwrites an earlier one, so
                    // with several matches the last one in the list wins.
                    if (person.LabelId > 0 && xmlPersonalId == person.LabelId)
                    {
                        Aufgabe.Personal = person;
                    }
                    else if (person.LabelTeamId > 0 && xmlPersonalTeamId == person.LabelTeamId)
                    {
                        Aufgabe.Personal = person;
                    }

                    Personalliste.Add(person);
                }
            }

            // The matching colour becomes the Aufgabe's Farbe. Because xmlFarbeId stays 0 without
            // a farbe element, a list colour with LabelId 0 would be chosen in that case.
            XmlNodeList farbenNodeList = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/farben/farbe");
            if (farbenNodeList != null)
            {
                Farben = new List<Farbe>();

                foreach (XmlNode item in farbenNodeList)
                {
                    var farbe = new Farbe
                    {
                        LabelId = int.Parse(item.Attributes.GetNamedItem("id").InnerText),
                        Wert = Color.FromHex(item.InnerText)
                    };

                    if (xmlFarbeId == farbe.LabelId)
                    {
                        Aufgabe.Farbe = farbe;
                    }

                    Farben.Add(farbe);
                }
            }

            XmlNodeList taetigkeitenNodeList =
                RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/taetigkeiten/taetigkeit");
            if (taetigkeitenNodeList != null)
            {
                Taetigkeiten = new List<Taetigkeit>();

                foreach (XmlNode taetigkeitNode in taetigkeitenNodeList)
                {
                    // Each Taetigkeit takes its colour from the Farben list built just above,
                    // matched by the id in its farbe child, so that list must be parsed first.
                    // Find gives null when no colour has that id.
                    var taetigkeit = new Taetigkeit
                    {
                        LabelId = int.Parse(taetigkeitNode.Attributes.GetNamedItem("id").InnerText),
                        Name = taetigkeitNode.SelectSingleNode("name").InnerText,
                        Thema = taetigkeitNode.SelectSingleNode("thema").InnerText,
                        Text = taetigkeitNode.SelectSingleNode("text").InnerText,
                        Farbe = Farben.Find(f => f.LabelId == int.Parse(taetigkeitNode.SelectSingleNode("farbe").InnerText))
                    };

                    if (xmlTaetigkeitId == taetigkeit.LabelId)
                    {
                        Aufgabe.Taetigkeit = taetigkeit;
                    }

                    Taetigkeiten.Add(taetigkeit);
                }
            }

            // Clears the text from any earlier session, so a reload does not send old input with
            // the next save.
            TextExtension = "";

            // Aufgabe and the lists are plain auto-properties, so the page only learns of the new
            // objects through these notifications.
            NotifyPropertyChanged("Aufgabe");
            NotifyPropertyChanged("Personalliste");
            NotifyPropertyChanged("Farben");
            NotifyPropertyChanged("Taetigkeiten");
            NotifyPropertyChanged("TextExtension");
            return "";
        }

        /// <summary>
        /// Replaces the Farbe reference with the chosen list entry and notifies, so the page
        /// redraws the colour.
        /// </summary>
        public void SelectFarbe(Farbe farbe)
        {
            Aufgabe.Farbe = farbe;
            NotifyPropertyChanged("Aufgabe");
        }

        /// <summary>
        /// Copies each field into the existing Adresse object rather than replacing it, then clears
        /// the flag that was set so a later callback cannot overwrite the same address.
        /// SelectingAdresse takes priority if both flags are set, and nothing changes if neither is
        /// set.
        /// </summary>
        public void SelectAdresse(Adresse adresse)
        {
            if (SelectingAdresse)
            {
                Aufgabe.Adresse.LabelId = adresse.LabelId;
                Aufgabe.Adresse.Suchwort = adresse.Suchwort;
                Aufgabe.Adresse.Name = adresse.Name;
                Aufgabe.Adresse.Name2 = adresse.Name2;
                Aufgabe.Adresse.Strasse = adresse.Strasse;
                Aufgabe.Adresse.PLZ = adresse.PLZ;
                Aufgabe.Adresse.Ort = adresse.Ort;
                SelectingAdresse = false;
                NotifyPropertyChanged("Aufgabe");
            }
            else if (SelectingObjektAdresse)
            {
                Aufgabe.ObjektAdresse.LabelId = adresse.LabelId;
                Aufgabe.ObjektAdresse.Suchwort = adresse.Suchwort;
                Aufgabe.ObjektAdresse.Name = adresse.Name;
                Aufgabe.ObjektAdresse.Name2 = adresse.Name2;
                Aufgabe.ObjektAdresse.Strasse = adresse.Strasse;
                Aufgabe.ObjektAdresse.PLZ = adresse.PLZ;
                Aufgabe.ObjektAdresse.Ort = adresse.Ort;

                SelectingObjektAdresse = false;
                NotifyPropertyChanged("Aufgabe");
            }
        }

        /// <summary>
        /// Counts local MatDokumente rows with Quelle equal to 1, of type AnderesDokument, that
        /// belong to this Aufgabe, and adds the server count, e.g. 3 from the server and 2 local
        /// gives AnzahlDokumente 5. The database is opened per call and disposed at the end of the
        /// using block.
        /// </summary>
        public void CalculateDokumenteSum()
        {
            using (var db = new SqliteDB())
            {
                _numberLokaleDokumente = db.MatDokumente.Where(d => d.Quelle == 1 &&
                                                                    d.DokTyp == DokumentTyp.AnderesDokument &&
                                                                    d.AufgabeLabelId == Aufgabe.LabelId).Count();
            }

            AnzahlDokumente = _numberServerDokumente + _numberLokaleDokumente;
        }

        /// <summary>
        /// Parameters for Update: LabelId selects the Aufgabe to load, and Save switches Update to
        /// saving the current Aufgabe, in which case LabelId is not used.
        /// </summary>
        public class AufgabeDetailsParameters : UpdateParameters
        {
            public int LabelId { get; set; }
            public bool Save { get; set; }
        }
    }
}
