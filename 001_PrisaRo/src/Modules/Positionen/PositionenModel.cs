/*
 * Loads the positions of one document from the server and keeps them twice: as a plain list and as
 * an observable list for binding. Update sends a request with the label id and returns the
 * server's error text, or an empty string on success. On success it reads each position node into
 * a Position, using empty strings or zero for missing child elements, and adds it to both lists,
 * which are rebuilt on every call. A running hidden flag marks the positions between a start
 * marker and an end marker.
 */
using PrisaRo.Data;
using PrisaRo.Modules.AdresseDetails;
using PrisaRo.Modules.ModuleTemplate;
using System.Collections.Generic;
using PrisaRo.Models;
using System.Collections.ObjectModel;
using System;
using System.Xml;

namespace PrisaRo.Modules.Positionen
{
	 public class PositionenModel : BaseModel
	 {
		 /// <summary>
		 /// Stays null until an Update gets past the response check and assigns a new collection.
		 /// </summary>
		 private ObservableCollection<Position> _FilteredPositionen;

		 public List<Position> Positionen { get; set; } // Ganze Liste neu laden
		 /// <summary>
		 /// Assigning a new collection raises a change notification, so replacing the whole list
		 /// rebinds the view.
		 /// </summary>
		 public ObservableCollection<Position> FilteredPositionen
		{
			get => _FilteredPositionen;
			set
			{
				_FilteredPositionen = value;
				NotifyPropertyChanged(nameof(FilteredPositionen));
			}
		}

		 public int Count { get; set; } // Summe der Positionen
		 public int Sent { get; set; } // Anzahl hochgeladen positionen

		 public PositionenModel(string previousPageTitle) : base(previousPageTitle)
		 {
			 PageTitle = "Positionen";
			 Positionen = new List<Position>();

		 }

		 public class PositionenParameters : UpdateParameters
		 {
			 public int LabelId { get; set; } // Offen Adresse
			 public string Suchwort { get; set; } // Filterung
		 }

		 /// <summary>
		 /// Expects a PositionenParameters instance, and any other UpdateParameters type makes the
		 /// cast fail.
		 /// </summary>
		 public override async System.Threading.Tasks.Task<string> Update(UpdateParameters updateParameters)
		 {
			PositionenParameters parameters = (PositionenParameters)updateParameters;

			 // Requestxml aufbauen
			 IDictionary<string, string> parameterPairs = new Dictionary<string, string>();
			 parameterPairs.Add("id", parameters.LabelId.ToString());

			 RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.DokumentPositionen, parameterPairs);

			 string response = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

			 // Rückmeldung ist nicht "" --> da ist wohl ein error aufgetaucht
			 if (!response.Equals(""))
			 {
				 return response;
			 }




			 // Both lists are replaced only after a successful response, so an error keeps the
			 // previous positions.
			 XmlNodeList positionenXml = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/positionen/position");
			 Positionen = new List<Position>();

			 // Filter Positionen setzen
			 FilteredPositionen = new ObservableCollection<Position>();

			 // Neue Positionen einlesen

			 bool verborgen = false;

			 foreach (XmlNode positionXml in positionenXml)
			 {
				// A position with no id attribute, or with an id that is not a number, throws here
				// and stops the whole update.
				int id = int.Parse(positionXml.Attributes.GetNamedItem("id").InnerText);

				 string art = "";
				 if ( positionXml.SelectSingleNode("art") != null)
				 {
					art = positionXml.SelectSingleNode("art").InnerText;

					// Art 9 or 11 turns on hiding for this position and for every one after it,
					// until a position with art 201 has been added.
					if (art == "9" || art == "11")
					{
						verborgen = true;
					}
				}


				 string posnr = "";
				 if (positionXml.SelectSingleNode("posnr") != null)
				 {
					 posnr = positionXml.SelectSingleNode("posnr").InnerText;
				 }

				 string artnr = "";
				 if (positionXml.SelectSingleNode("artnr") != null)
				 {
					 artnr = positionXml.SelectSingleNode("artnr").InnerText;
				 }

				 double menge = 0;
				 if (positionXml.SelectSingleNode("menge") != null)
				 {
					 menge = Tools.Obj2Dbl(positionXml.SelectSingleNode("menge").InnerText);
				 }

				 string gp = "";
				 if (positionXml.SelectSingleNode("gp") != null)
				 {
					 gp = positionXml.SelectSingleNode("gp").InnerText;
				 }

				 string ep = "";
				 if (positionXml.SelectSingleNode("ep") != null)
				 {
					 ep = positionXml.SelectSingleNode("ep").InnerText;
				 }

				 string kurztext = "";
				 if (positionXml.SelectSingleNode("kurztext") != null)
				 {
					 kurztext = positionXml.SelectSingleNode("kurztext").InnerText;
				 }

				 string einheit = "";
				 if (positionXml.SelectSingleNode("einheit") != null)
				 {
					 einheit = positionXml.SelectSingleNode("einheit").InnerText;
				 }

				Position position = new Position()
				{
					LabelId = id,
					Positionsnummer = posnr,
					Artikelnummer = artnr,
					Menge = menge,
					Gesamtpreis = gp,
					Einzelpreis = ep,
					Kurztext = kurztext,
					Einheit = einheit,
					Verborgen = verborgen
				};

				//neue liste füllen für alle einträge
				 Positionen.Add(position);

				//und eine gefilterte Liste
				 FilteredPositionen.Add(position);


				 // The flag is reset after the position is added, so the art 201 position is still
				 // hidden. For example, arts 1, 9, 3, 201, 4 give hidden false, true, true, true,
				 // false.
				 if (art == "201")
				{
					verborgen = false;
				}
			}

			 // Positionen has no notifying setter, so the change is announced here once the list
			 // is complete.
			 NotifyPropertyChanged(nameof(Positionen));

			 return "";
		 }
	 }
}
