using PrisaRo.Data;
using PrisaRo.Modules.QrCode;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using Tools = PrisaRo.Tools;

namespace PrisaRo.Models
{
    /// <summary>
    /// Represents the "Abhol-Ident" information for a specific customer order or project at a specific gross vendor.
    /// </summary>
    public class AbholIdentData : BaseNotifyPropertyChanged
    {
        /// <summary>
        /// Whether the currently installed version of solrira supports Abhol-Ident.
        /// </summary>
        public static bool IsAbholIdentSupportedBySolrira => LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 11, 6));

        /// <summary>
        /// Optional, can be set after object creation.
        /// If set, a named property is updated before each call to a delegate function.
        /// The properties that are set are documented for each function.
        /// </summary>
        public IQrCodeDelegate QrCodeDelegate { get; set; }

        /// <summary>
        /// Optional (but useful), can be set after object creation.
        /// Used when <see cref="UpdateFromSolrira"/> called.
        /// </summary>
        public IAbholIdentDelegate AbholIdentDelegate { get; set; }

        /// <summary>
        /// Every setter raises a change notification even when the value is unchanged, so bound
        /// views refresh on each assignment.
        /// </summary>
        int _AdresseLabelId;
        /// <summary>
        /// Das Label-Ident des Großhändlers.
        /// </summary>
        public int AdresseLabelId
        {
            get { return _AdresseLabelId; }
            set
            {
                _AdresseLabelId = value; NotifyPropertyChanged(nameof(AdresseLabelId));
            }
        }

        int _AuftragLabelId;
        /// <summary>
        /// Das Label-Ident für den Auftrag.
        /// </summary>
        public int AuftragLabelId
        {
            get { return _AuftragLabelId; }
            set { _AuftragLabelId = value; NotifyPropertyChanged(nameof(AuftragLabelId)); }
        }

        string _ProjektNr;
        /// <summary>
        /// Die Projektnummer.
        /// If a non-null is value, the <see cref="AuftragLabelId"/> is ignored.
        /// </summary>
        public string ProjektNr
        {
            get { return _ProjektNr; }
            set { _ProjektNr = value; NotifyPropertyChanged(nameof(ProjektNr)); }
        }

        bool _NeueBestellung;
        /// <summary>
        /// "true" if a new order should be created in the gross vendor office.
        /// Otherwise, a previously created order is updated with the shipping status.
        /// </summary>
        public bool NeueBestellung
        {
            get { return _NeueBestellung; }
            set { _NeueBestellung = value; NotifyPropertyChanged(nameof(NeueBestellung)); }
        }

        string _Bestellanmerkung;
        /// <summary>
        /// Audience: gross vendor
        /// </summary>
        public string Bestellanmerkung
        {
            get { return _Bestellanmerkung; }
            set { _Bestellanmerkung = value; NotifyPropertyChanged(nameof(Bestellanmerkung)); }
        }

        int _BestellNr;
        /// <summary>
        /// BestellNr, DO NOT CONFUSE with <see cref="ProjektNr"/>.
        /// </summary>
        public int BestellNr
        {
            get { return _BestellNr; }
            set { _BestellNr = value; NotifyPropertyChanged(nameof(BestellNr)); }
        }

        /// <summary>
        /// On each successful update this is set from the response, or to empty when the response
        /// has no xmlfehlertext node.
        /// </summary>
        string _FehlerText;
        public string FehlerText
        {
            get { return _FehlerText; }
            set { _FehlerText = value; NotifyPropertyChanged(nameof(FehlerText)); }
        }

        /// <summary>
        /// Private constructor forces usage of factory functions.
        /// </summary>
        AbholIdentData()
        {
        }

        /// <summary>
        /// Create a new <see cref="AbholIdentData"/> based on a customer order.
        /// </summary>
        /// <param name="adresseLabelId"><see cref="AdresseLabelId"/></param>
        /// <param name="auftragLabelId"><see cref="AuftragLabelId"/></param>
        /// <param name="neueBestellung"><see cref="NeueBestellung"/></param>
        /// <param name="bestellanmerkung"><see cref="Bestellanmerkung"/></param>
        public static AbholIdentData CreateAbholIdentDataByAuftragLabelId(int adresseLabelId, int auftragLabelId, bool neueBestellung, string bestellanmerkung = "")
        {
            // ProjektNr stays null here, so AuftragLabelId alone selects the order in
            // UpdateFromSolrira.
            return new AbholIdentData
            {
                AdresseLabelId = adresseLabelId,
                AuftragLabelId = auftragLabelId,
                NeueBestellung = neueBestellung,
                Bestellanmerkung = bestellanmerkung,
            };
        }

        /// <summary>
        /// Create a new <see cref="AbholIdentData"/> based on a project.
        /// </summary>
        /// <param name="adresseLabelId"><see cref="AdresseLabelId"/></param>
        /// <param name="projektNr"><see cref="ProjektNr"/></param>
        /// <param name="neueBestellung"><see cref="NeueBestellung"/></param>
        /// <param name="bestellanmerkung"><see cref="Bestellanmerkung"/></param>
        public static AbholIdentData CreateAbholIdentDataByProjektNr(int adresseLabelId, string projektNr, bool neueBestellung, string bestellanmerkung = "")
        {
            // AuftragLabelId stays 0 here, so UpdateFromSolrira falls through to ProjektNr.
            return new AbholIdentData
            {
                AdresseLabelId = adresseLabelId,
                ProjektNr = projektNr,
                NeueBestellung = neueBestellung,
                Bestellanmerkung = bestellanmerkung,
            };
        }

        /// <summary>
        /// Update date from the server, including the QR-Code-content.
        /// Make sure that properties used as filter are set before calling this function.
        /// They are propagated to the web server and this function relies on them.
        /// </summary>
        /// <returns>Empty string on success, otherwise a user-readable error string.</returns>
        public async Task<string> UpdateFromSolrira()
        {
            // With neither filter set, this returns success without a request and without touching
            // IsLoading or either delegate.
            if (AuftragLabelId <= 0 && string.IsNullOrEmpty(ProjektNr))
            {
                return "";
            }

            if (QrCodeDelegate != null)
            {
                // Set before the request; every later exit path resets it to false.
                QrCodeDelegate.IsLoading = true;
            }

            // The factories default bestellanmerkung to empty; NeueBestellung is sent as 1 or 0.
            var parameters = new Dictionary<string, string>
            {
                { "adnr", AdresseLabelId.ToString() },
                { "neuebestellung", NeueBestellung ? "1" : "0" },
                { "bestellanmerkung", Bestellanmerkung },
            };

            // A positive AuftragLabelId takes precedence; ProjektNr is sent only when
            // AuftragLabelId is 0 or less.
            if (AuftragLabelId > 0)
            {
                parameters.Add("kdlfdnr", AuftragLabelId.ToString());
            }
            else if (!string.IsNullOrEmpty(ProjektNr))
            {
                parameters.Add("projektnr", ProjektNr);
            }

            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AbholIdent, parameters);
            // Because of ConfigureAwait(false), the rest of this method, including the delegate
            // calls, may run on a worker thread.
            var errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true).ConfigureAwait(false);
            // Any non-empty message means failure; it is returned as is, and BestellNr, FehlerText
            // and the QR content keep their previous values.
            if (errorMessage != "")
            {
                if (QrCodeDelegate != null) { QrCodeDelegate.IsLoading = false; }
                return errorMessage;
            }

            var qrCodeContentNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/abholxml");

            // A missing bestellnummer node becomes empty text before the int conversion.
            var bestellnummerText = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/bestellnummer")?.InnerText ?? "";
            BestellNr = Tools.Obj2Int(bestellnummerText);

            var abholzeilenNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/abholzeilen");
            var qrCodeTextsOptional = GetAbholIdentTextRowsFromXml(abholzeilenNode);

            var fehlertextNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/xmlfehlertext");
            // Resetting to empty when the node is absent keeps an error from a previous update
            // from persisting.
            if (fehlertextNode != null)
            {
                FehlerText = fehlertextNode.InnerText;
            }
            else
            {
                FehlerText = "";
            }

            // InnerXml keeps the nested markup of abholxml; a missing node passes an empty string.
            QrCodeDelegate?.SetContent(qrCodeContentNode?.InnerXml ?? "", qrCodeTextsOptional);

            if (QrCodeDelegate != null) { QrCodeDelegate.IsLoading = false; }

            // Notified last, after all properties and the QR content have been updated.
            AbholIdentDelegate?.OnDataChangedBySolrira(this);

            // An empty string signals success to the caller.
            return "";
        }

        /// <summary>
        /// Returns an empty list, never null, when the node is absent. Each zeile yields one row
        /// from its text and wert attributes, e.g. &lt;zeile text="A" wert="1"/&gt; gives the row
        /// (A, 1).
        /// </summary>
        List<QrTextRow> GetAbholIdentTextRowsFromXml(XmlNode abholzeilenNode)
        {
            var result = new List<QrTextRow>();
            if (abholzeilenNode == null)
            {
                return result;
            }

            foreach (XmlNode zeileNode in abholzeilenNode.SelectNodes("zeile"))
            {
                result.Add(new QrTextRow(zeileNode.Attributes.GetNamedItem("text").InnerText, zeileNode.Attributes.GetNamedItem("wert").InnerText));
            }

            return result;
        }

        /// <summary>
        /// Tell solrira that the shipping was executed or canceled.
        /// <see cref="BestellNr"/> must have been set before.
        /// </summary>
        /// <param name="abgeholt">
        /// "true" if was successful, "false" otherwise.
        /// In the latter case, a local message should be displayed.
        /// </param>
        public async Task AbholIdentConfirm(bool abgeholt)
        {
            // BestellNr comes from the last UpdateFromSolrira; if that never ran, it is still 0.
            var parameters = new Dictionary<string, string>
            {
                { "bestellnummer", BestellNr.ToString() },
                { "ok", abgeholt ? "1" : "0" }
            };
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.AbholIdentConfirm, parameters);
            var errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

            // An error is shown only when abgeholt is false; when abgeholt is true, the returned
            // message is not used.
            if (!abgeholt && !string.IsNullOrEmpty(errorMessage))
            {
                // The popup is UI work, so it is marshalled to the main thread.
                Tools.RunOnMainThread(() => Overlays.Popup.Show(errorMessage));
            }
        }
    }
}
