/*
 * Loads the installations (Anlagen) for an address, or the devices under a main number. Update
 * chooses the request from the parameters and sends it through the shared RequestHandler
 * singleton. It then rebuilds Anlagen from the response XML and raises change notifications for
 * Anlagen, Count and Sent. When the device is offline and a main number is given, it reads the
 * devices locally and sends no request. A non-empty returned string is an error text for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks; // Task
using System.Xml; // XmlNodeList

using System.Collections.ObjectModel;
using PrisaRo.Modules.ModuleTemplate;

using PrisaRo.Data;
using PrisaRo.Data.RestClient;

using Xamarin.Forms;

namespace PrisaRo.Modules.Anlagen
{
    public class AnlagenModel : BaseModel
    {
        /// <summary>
        /// Replaced by a new instance on each update rather than cleared, so bindings only see new
        /// data through the Anlagen property notification.
        /// </summary>
        public ObservableCollection<Anlage> Anlagen { get; set; }

        /// <summary>
        /// Set by Update from whichever parameter was used; stays None until the first online
        /// update.
        /// </summary>
        public enum AnlagenMode { None, AnlagenZurAdresse, GeraeteZurAnlage }
        public AnlagenMode Mode { get; set; }

        public int Count { get; set; }
        public int Sent { get; set; }

        /***** Konstruktor ***************************************************/
        public AnlagenModel(string previousPageTitle) : base(previousPageTitle)
        {
            Anlagen = new ObservableCollection<Anlage>();
            Mode = AnlagenMode.None;
        }

        /***** Update ********************************************************/
        /* Update ist ein async TASK! Nach erfolgreichem Update wird ein leerer String zurückgegeben 
         */
        public async override Task<string> Update(UpdateParameters updateParameters)
        {
            // Throws InvalidCastException if the caller passes any other UpdateParameters subtype.
            AnlagenParameters p = (AnlagenParameters)updateParameters;

            // we are offline
            if (!DependencyService.Get<ConnectionStatus>().IsConnected() && p.Hauptnummer > 0)
            {
                // The offline path needs a main number; an address request with no connection
                // falls through to the online path below.
                var deviceSubdevices = Anlage.GetDeviceSubdevices(p.Hauptnummer);
                Anlagen = new ObservableCollection<Anlage>(deviceSubdevices);     
                 
                PageTitle = "Geräte";
                return string.Empty;
            }

            // send request to update parameter
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            // AdresseId wins when both are set: AdresseId 12 with Hauptnummer 5 sends only
            // adrobj=12 and sets mode AnlagenZurAdresse.
            if (p.AdresseId > 0)
            {
                parameters.Add("adrobj", p.AdresseId.ToString());
                PageTitle = "Anlagen";
                Mode = AnlagenMode.AnlagenZurAdresse;
            }
            else if (p.Hauptnummer > 0)
            {
                parameters.Add("hauptnummer", p.Hauptnummer.ToString());
                PageTitle = "Geräte";
                Mode = AnlagenMode.GeraeteZurAnlage;
            }
            else return "Die Geräte konnten nicht an die App übermittelt werden.";

            RequestHandler.Instance.PrepareRequestXml(Data.HttpHandler.Request.Anlagen, parameters);
            string response = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            // A non-empty string from validation is an error text and is returned as is, leaving
            // the previous list in place.
            if (response != "") return response;

            // parse XML
            XmlNode      datensatzNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/anlagen");
            XmlNodeList  anlagenNodes   = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/anlagen/anlage");

            Anlagen = new ObservableCollection<Anlage>();
            
            foreach (XmlNode anNode in anlagenNodes)
            {
                // A missing standortadr, name, standorttext or anlagenart element, or a
                // non-numeric id, throws and aborts the whole update; only deviceid and
                // hauptnummer are optional.
                Adresse standortAdr = new Adresse() { LabelId = int.Parse(anNode.SelectSingleNode("standortadr").Attributes.GetNamedItem("id").InnerText), Suchwort = anNode.SelectSingleNode("standortadr").InnerText };
                Anlage anlage = new Anlage()
                {
                    LabelId = int.Parse(anNode.Attributes.GetNamedItem("id").InnerText),
                    Anlagename = anNode.SelectSingleNode("name").InnerText,
                    Standorttext = anNode.SelectSingleNode("standorttext").InnerText,
                    Anlagenart = anNode.SelectSingleNode("anlagenart").InnerText,
                    StandortAdr = standortAdr,
                    DeviceId = anNode.SelectSingleNode("deviceid")?.InnerText
                };

                // A missing hauptnummer element parses as 0; a non-numeric one fails TryParse and
                // leaves HauptnummerLabelId at its default.
                if (Int32.TryParse(anNode.SelectSingleNode("hauptnummer")?.InnerText ?? "0", out int hauptnummer))
                {
                    anlage.HauptnummerLabelId = hauptnummer;
                }
    
                Anlagen.Add(anlage);
            }

            // Sent and Count both end up as the number of parsed nodes.
            Sent = Anlagen.Count;
            Count = Sent;

            Console.WriteLine("end anlagen update");

            NotifyPropertyChanged("Anlagen");
            NotifyPropertyChanged("Count");
            NotifyPropertyChanged("Sent"); 
            
            return "";
        }

        public class AnlagenParameters : UpdateParameters
        {
            public int AdresseId { get; set; }
            public int Hauptnummer { get; set; }
            public String FilterSuchwort { get; set; }
        }
    }
}
