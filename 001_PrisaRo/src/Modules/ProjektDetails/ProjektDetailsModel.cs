/*
 * Loads one project's details for a detail page and toggles its favourite flag on the server,
 * returning an empty string on success or a user-facing message on failure. Update chooses the
 * path from the parameter flags: a favourite toggle goes to HandleToggleFavorit, and anything else
 * goes to GetProjektFromDbOrSolrira. Offline, the project comes from the local database. Online, a
 * ProjektDetails request goes through the shared RequestHandler singleton, whose ResponseXml is
 * read after validation. The response fields are merged into the stored project, or into a new
 * one, which is then saved with a sync timestamp. The document collector is created once per model
 * and gets its document count from each successful response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using static PrisaRo.Data.HttpHandler;

using PrisaRo.Overlays;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Projekte;
using PrisaRo.Modules.Dokumente;
using Xamarin.Forms;
using PrisaRo.Data.RestClient;

namespace PrisaRo.Modules.ProjektDetails
{
	public class ProjektDetailsModel : BaseModel
	{
		/// <summary>
		/// Backing field, so that the setter can raise a change notification for the photo count.
		/// </summary>
		private int _NumberFotos = 0;

		public ProjektDetailsModel(string previousPageTitle) : base(previousPageTitle)
		{
		}

        public Projekt Projekt { get; set; }

		public string FavoritToggleText { get; set; }

        public List<LocalFile> FotosToUpload { get; set; }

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
		/// Created on the first load with that load's label id; later loads on the same model reuse
		/// it.
		/// </summary>
		public ProjectDocumentCollector ProjectDocumentCollector { get; private set; }

		/// <summary>
		/// Sends add or del depending on the current Favorit value. On failure it returns the
		/// server message and leaves Projekt and the button text unchanged. It needs Projekt to be
		/// loaded already, because it reads Projekt.LabelId.
		/// </summary>
		private async Task<string> HandleToggleFavorit()
		{
			var paramDic = new Dictionary<string, string>
			{
				{ "module", "projekte" },
				{ "id", Projekt.LabelId.ToString() }
			};

			string newFavoritToggleText;
			// Favorit 1 means the project is currently a favourite, so the command is del and the
			// button then offers to add it again.
			if (Projekt.Favorit == 1)
			{
				paramDic.Add("cmd", "del");
				newFavoritToggleText = "Favorit hinzufügen";
			}
			else
			{
				paramDic.Add("cmd", "add");
				newFavoritToggleText = "Favorit entfernen";
			}

			// The singleton sends whatever was last prepared, so preparing and sending must stay
			// in this order.
			RequestHandler.Instance.PrepareRequestXml(Request.Favoriten, paramDic);
			var response = await RequestHandler.Instance.SendRequestAndValidateResponse();
			if (response != "")
			{
				return response;
			}
			else
			{
				// The flag is flipped only after the server accepted the change, e.g. 1 becomes 0,
				// so local state matches the server.
				Projekt.Favorit = Projekt.Favorit == 1 ? 0 : 1;
				FavoritToggleText = newFavoritToggleText;
				NotifyPropertyChanged(nameof(FavoritToggleText));
			}
			return "";
		}

		public override async Task<string> Update(UpdateParameters updateParameters)
		{
            // Any other parameter type throws InvalidCastException here.
            var param = (ProjektDetailsParameters)updateParameters;
			PageTitle = "Projekt";
			string returnMessage = "";

            if (param.UploadFotos)
            {
				if (returnMessage != "")
				{
					return returnMessage;
				}
                return "";
            }

			// A toggle takes precedence over reloading the project.
			if (param.ToggleFavorit)
			{
				return await HandleToggleFavorit();
			}

			return await GetProjektFromDbOrSolrira(param.LabelId);
		}

        public class ProjektDetailsParameters : BaseModel.UpdateParameters
        {
            public int LabelId { get; set; }
            public bool ToggleFavorit { get; set; }
            public bool UploadFotos { get; set; }
        }

		private async Task<string> GetProjektFromDbOrSolrira(int projektLabelId)
		{
			if (ProjectDocumentCollector == null)
			{
				ProjectDocumentCollector = new ProjectDocumentCollector(projektLabelId);
			}

			// Offline, only the cached copy is used and nothing is refreshed.
			if (!DependencyService.Get<ConnectionStatus>().IsConnected())
			{
				Projekt = Projekt.GetFromDb(projektLabelId);
				if (Projekt == null)
				{
					return "Sie sind offline und das gewählte Projekt konnte nicht in der Datenbank gefunden werden.";
				}
				return "";
			}

            RequestHandler.Instance.PrepareRequestXml(Request.ProjektDetails, new Dictionary<string, string>
            {
                { "id", projektLabelId.ToString() }
            });
			var response = await RequestHandler.Instance.SendRequestAndValidateResponse();

			// A non-empty response is the failure message from validation.
			if (response != "")
			{
				var error = "";
				// Without response XML, error stays empty and the else branch falls back to the
				// cache.
				if (RequestHandler.Instance.ResponseXml != null)
				{
					error = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/header/error").InnerText;
				}

				if (error == "65" || error == "21")
				{
					// 65: off im Projekt
					// 21: Projekt nicht gefunden
					int letztesProjektId;
					// If the stored setting is not a number, TryParse leaves letztesProjektId at
					// 0.
					int.TryParse(Einstellung.Lesen(PrisaRo.Data.Einstellung.Keys.LetztesProjektLabelId), out letztesProjektId);
					// The last-project setting is cleared only when it points to this project.
					if (letztesProjektId == projektLabelId)
					{
						Einstellung.Schreiben(PrisaRo.Data.Einstellung.Keys.LetztesProjektLabelId, "0");
					}
					// The project is no longer available on the server, so its local copy is
					// removed.
					Projekt.GetFromDb(projektLabelId)?.Delete();
					return response;
				}
				else
				{
					// For other errors a cached copy still counts as success, so the page shows
					// the cached data.
					Projekt = Projekt.GetFromDb(projektLabelId);
					return Projekt == null ? response : "";
				}
			}

			// Reusing the local record keeps values of fields that the response does not carry.
			Projekt = Projekt.GetFromDb(projektLabelId);
			if (Projekt == null)
			{
				Projekt = new Projekt
				{
					LabelId = projektLabelId
				};
			}

			// Required child nodes are read directly and throw if missing; optional ones go
			// through null checks or ?. below.
			var content = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content");

			Projekt.Projektnr = content.SelectSingleNode("projektnr").InnerText;
			Projekt.Name = content.SelectSingleNode("name").InnerText;
			Projekt.Ort = content.SelectSingleNode("ort").InnerText;
			Projekt.Suchwort = content.SelectSingleNode("sw").InnerText;
			Projekt.Schloss = content.SelectSingleNode("schloss").InnerText;
			Projekt.Status = content.SelectSingleNode("status").InnerText;
			// StatusId is overwritten only when the status id attribute parses as an integer.
			if (int.TryParse(content.SelectSingleNode("status").Attributes.GetNamedItem("id")?.InnerText, out var statusId))
			{
				Projekt.StatusId = statusId;
			}
			Projekt.Beschreibung = content.SelectSingleNode("beschreibung").InnerText;
			Projekt.Bemerkung = content.SelectSingleNode("bemerkung").InnerText;
			Projekt.Favorit = int.Parse(content.SelectSingleNode("fav").InnerText);
			if (int.TryParse(content.SelectSingleNode("verantwortlich")?.InnerText, out var verantwortlichId))
			{
				Projekt.VerantwortlicherLabelId = verantwortlichId;
			}

			// A mandant of 0 or below, or a missing one, leaves Projekt.Mandant unchanged.
			if (int.TryParse(content.SelectSingleNode("mandant")?.InnerText, out var mandantNr) && mandantNr > 0)
			{
				Projekt.Mandant = Mandant.GetFromDbByNummer(mandantNr);
			}

			var xmlNode = content.SelectSingleNode("anzfotos");
			if (xmlNode != null)
			{
				NumberFotos = int.Parse(xmlNode.InnerText);
			}

			var zeitbuchNode = content.SelectSingleNode("zeitbuchen");
			if (zeitbuchNode != null && int.TryParse(zeitbuchNode.InnerText, out var buchungen))
			{
				// A value of 0 forbids time booking; for example, "1" sets IsZeitenBuchenVerboten
				// to false.
				Projekt.IsZeitenBuchenVerboten = buchungen == 0;
			}

			var anzdoksNode = content.SelectSingleNode("anzdoks");
			if (anzdoksNode != null)
			{
				var numberDocuments = int.Parse(anzdoksNode.InnerText);
				ProjectDocumentCollector.UpdateNumberDocuments(numberDocuments);
			}

			//Auftraggeber
			var auftraggeberNode = content.SelectSingleNode("auftraggeber");
			if (auftraggeberNode != null)
			{
				Projekt.Auftraggeber = new Adresse
				{
					LabelId = int.Parse(auftraggeberNode.Attributes.GetNamedItem("id").InnerText),
					Suchwort = auftraggeberNode.SelectSingleNode("sw").InnerText
				};

				var adtelNode = auftraggeberNode.SelectSingleNode("adtel");
				if (adtelNode != null)
				{
					// A missing id attribute becomes "0", so no contact person is set.
					var labelId = int.Parse(adtelNode.Attributes.GetNamedItem("id")?.InnerText ?? "0");
					if (labelId > 0)
					{
						// An existing local contact is updated in place; otherwise a new one is
						// created, and it is saved before being attached to the project.
						var contactPerson = Adtel.GetFromDbByLabelId(labelId);
						if (contactPerson == null)
						{
							contactPerson = new Adtel();
						}

						contactPerson.LabelId = labelId;
						contactPerson.AddressLabelId = Projekt.Auftraggeber.LabelId;
						contactPerson.Suchwort = adtelNode.InnerText;

						contactPerson.Name = adtelNode.Attributes.GetNamedItem("name2")?.InnerText ?? "";
						contactPerson.EMail = adtelNode.Attributes.GetNamedItem("email")?.InnerText ?? "";
						contactPerson.Tel1 = adtelNode.Attributes.GetNamedItem("tel")?.InnerText ?? "";
						contactPerson.Tel2 = adtelNode.Attributes.GetNamedItem("tel2")?.InnerText ?? "";
						contactPerson.Tel3 = adtelNode.Attributes.GetNamedItem("tel3")?.InnerText ?? "";

						contactPerson.SaveToDb();
						Projekt.AnsprechpartnerAuftraggeber = contactPerson;
					}
				}
			}

			//Objektadresse laden
			var objektadrNode = content.SelectSingleNode("objektadr");
			if (objektadrNode != null)
			{
				Projekt.ObjektAdresse = new Adresse
				{
					LabelId = int.Parse(objektadrNode.Attributes.GetNamedItem("id")?.InnerText),
					Suchwort = objektadrNode.SelectSingleNode("sw")?.InnerText,
					Anrede = objektadrNode.SelectSingleNode("anr")?.InnerText,
					Name = objektadrNode.SelectSingleNode("name")?.InnerText,
					Name2 = objektadrNode.SelectSingleNode("name2")?.InnerText,
					Strasse = objektadrNode.SelectSingleNode("str")?.InnerText,
					PLZ = objektadrNode.SelectSingleNode("plz")?.InnerText,
					Ort = objektadrNode.SelectSingleNode("ort")?.InnerText
				};
			}

			//sonstige Adressen laden
			var adressenNode = content.SelectNodes("adressen/adresse");
			// SelectNodes returns an empty list when nothing matches, so Adressen is then replaced
			// by an empty list.
			if (adressenNode != null)
			{
				Projekt.Adressen = new List<Adresse>();
				foreach (var adresseNode in adressenNode.Cast<XmlNode>())
				{
					// This temporary Adresse only holds the contact list that is handed to the
					// Adresse added below.
					var contacts = new Adresse
					{
						Contacts = new List<Adtel>()
					};

					// SelectSingleNode takes the first adtel child, so each address gets at most
					// one contact.
					var contact = adresseNode.SelectSingleNode("adtel");
					var adresseId = int.Parse(adresseNode.Attributes.GetNamedItem("id").InnerText);
					if (contact != null)
					{
						contacts.Contacts.Add(new Adtel()
						{
							LabelId = int.Parse(contact.Attributes.GetNamedItem("id").InnerText),
							Name = contact.InnerText,
							AddressLabelId = adresseId
						});
					}

					Projekt.Adressen.Add(new Adresse()
					{
						LabelId = adresseId,
						Name = adresseNode.SelectSingleNode("bez").InnerText,
						Suchwort = adresseNode.SelectSingleNode("sw").InnerText,
						Contacts = contacts.Contacts
					});
				}
			}

			// Records when this project was last synced from the server.
			Projekt.AbgleichDatum = DateTime.Now;
			Projekt.SaveToDb();
			// Remembers this project as the last one opened; the error path above clears the same
			// setting.
			Einstellung.Schreiben(PrisaRo.Data.Einstellung.Keys.LetztesProjektLabelId, Projekt.LabelId.ToString());
			return "";
		}
	}
}
