/*
 * Keeps a customer order in the local SQLite database and syncs it with the server through XML
 * requests. UpdateFromSolrira fetches the order and copies the response into this object; fields
 * the user can edit go through ChangePropertySolriraSide, so pending local edits held in
 * EntityBackup decide whether the server value is applied. User edits go through
 * ChangePropertyUserSide, which records changed property names in EntityBackup;
 * UploadChangesToSolrira later sends only those names and then drops the backup. New orders reach
 * the server through UploadAsNewOrder or the static SaveAndUploadNeuerAuftrag, which read the
 * server-assigned id from the kd_speichern reply. Most requests share RequestHandler.Instance, so
 * each one must be prepared, filled, sent and its ResponseXml read before the next request is
 * prepared on that instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;
using PrisaRo.Data.FileSystem;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.Logbuch;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration.TizenSpecific;
using Xamarin.Forms.Xaml;
using System.Data.Common;

namespace PrisaRo.Data
{
    /// <summary>
    /// Order entity whose stored properties come from KDAuftrProperties; this class adds
    /// persistence, server sync, filtering and the tracking of user edits against server values.
    /// </summary>
    public class KDAuftr : KDAuftrProperties
    {
        //Konstruktoren
        public KDAuftr(int labelId = 0) //Referenztyp
        {

            // Statusnummer stays Unknown until a status is read from the server or set by the
            // caller.
            this.LabelId = labelId;
            this.Statusnummer = Statusnummern.Unknown;
            // A positive LabelId means the server already knows the order, so nothing waits to be
            // uploaded; 0 or a negative id marks a locally created order that is Outstanding.
            if (labelId > 0)
            {
                UploadStatus = OrderUploadStatus.Done;
            }
            else
            {
                UploadStatus = OrderUploadStatus.Outstanding;
            }
        }
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so reference-typed properties such as AdrBau,
        /// AdrRg or EntityBackup are shared between the copy and this object.
        /// </summary>
        public KDAuftr Copy()
        {
            return ((KDAuftr)this.MemberwiseClone());
        }

        /// <summary>
        /// Saves the related building address, billing address and priority first, each only when
        /// set, and then writes the order row itself in a new context.
        /// </summary>
        public void SaveToDb()
        {
            this.AdrBau?.SaveToDb();
            this.AdrRg?.SaveToDb();
            this.Prioritaet?.SaveToDb();

            using (SqliteDB dbContext = new SqliteDB())
            {
                // For an order the server knows, the stored row with the same LabelId supplies its
                // local Id, so that Update applies to that row and not to a new one; without a
                // stored row the current Id is kept.
                if (this.LabelId > 0)
                {
                    KDAuftr kDAuftr = GetFromDb(LabelId);
                    if (kDAuftr != null)
                        this.Id = kDAuftr.Id;
                }
                // Save failures are not rethrown from this block; they are passed to
                // Tools.OnlineLog together with the identifying values below.
                try
                {
                    dbContext.Update<KDAuftr>(this);
                    dbContext.SaveChanges();
                }
                catch (Exception ex)
                {
                    // The logged values identify the order by server id and order number, plus the
                    // ids of both addresses; a missing address is logged as 0.
                    string hintTitle = "KDAuftrSaveToDb";
                    var hintValues = new Dictionary<string, string>
                    {
                        { "Exc", ex.Message },
                        { "KdLfdNr", this.LabelId.ToString() },
                        { "KdAuftrNr", this.Auftrnr },
                        { "AdrBauLfdNr", (this.AdrBau?.LabelId ?? 0).ToString() },
                        { "AdrRgLfdNr", (this.AdrRg?.LabelId ?? 0).ToString() }
                    };
                    Tools.OnlineLog(hintTitle, hintValues, throwExceptionLog: true);
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success or when nothing is pending, otherwise the error text
        /// from the server; the local backup is only removed after a successful send.
        /// </summary>
        public async Task<string> UploadChangesToSolrira()
        {
            // No backup means the user has changed nothing since the last sync.
            if (this.EntityBackup == null)
                return "";

            // A backup that records no changed property is discarded locally without contacting
            // the server.
            if (this.EntityBackup.ChangedProperties.Count == 0) // keine Änderungen -> erfolgreich
            {
                this.EntityBackup.DeleteFromDb();
                using (SqliteDB dbContext = new SqliteDB())
                {
                    // The order is attached before EntityBackup is cleared, so that SaveChanges
                    // stores the cleared reference.
                    dbContext.KDAuftraege.Attach(this);
                    this.EntityBackup = null;
                    dbContext.SaveChanges();
                }
                return "";
            }
            // Builds a KdUpdate request on the shared handler; the following elements are added
            // below its labelmobile/data node.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.KdUpdate);
            XmlNode dataNode = RequestHandler.Instance.RequestXml.SelectSingleNode("labelmobile/data");
            var xmlDoc = RequestHandler.Instance.RequestXml;

            // The order is identified by its server LabelId; this element is written before any of
            // the changed fields.
            var node1 = xmlDoc.CreateElement("lfdnr");
            node1.InnerText = LabelId.ToString();
            dataNode.AppendChild(node1);
            // Each block from here adds an element only when its property name is a key of
            // ChangedProperties, so the key strings must match the names passed to
            // ChangePropertyUserSide exactly.
            if (this.EntityBackup.ChangedProperties.ContainsKey("Statusnummer"))
            {
                XmlNode nodeStatusneu = xmlDoc.CreateElement("statusneu");
                nodeStatusneu.InnerText = Statusnummer.ToString();
                dataNode.AppendChild(nodeStatusneu);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("PrioritaetNummer"))
            {
                XmlNode nodePrioritaet = xmlDoc.CreateElement("prioritaet");
                nodePrioritaet.InnerText = PrioritaetNummer.ToString();
                dataNode.AppendChild(nodePrioritaet);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("MonteurLabelId"))
            {
                XmlNode nodeMonteur = xmlDoc.CreateElement("monteur");
                nodeMonteur.InnerText = MonteurLabelId.ToString();
                dataNode.AppendChild(nodeMonteur);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Auftragtext"))
            {
                XmlNode nodeAuftragstext = xmlDoc.CreateElement("auftragstext");
                nodeAuftragstext.InnerText = Auftragtext;
                dataNode.AppendChild(nodeAuftragstext);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Anmerkung"))
            {
                XmlNode nodeAnmerkung = xmlDoc.CreateElement("anmerkung");
                nodeAnmerkung.InnerText = Anmerkung;
                dataNode.AppendChild(nodeAnmerkung);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Terminanmerkung"))
            {
                XmlNode nodeTerminanmerkung = xmlDoc.CreateElement("terminanmerkung");
                nodeTerminanmerkung.InnerText = Terminanmerkung;
                dataNode.AppendChild(nodeTerminanmerkung);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Anrufer"))
            {
                XmlNode nodeAnrufer = xmlDoc.CreateElement("anrufer");
                nodeAnrufer.InnerText = Anrufer;
                dataNode.AppendChild(nodeAnrufer);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Fremdnummer1"))
            {
                XmlNode nodeFremdnummer1 = xmlDoc.CreateElement("fremdnummer1");
                nodeFremdnummer1.InnerText = Fremdnummer1;
                dataNode.AppendChild(nodeFremdnummer1);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Fremdnummer2"))
            {
                XmlNode nodeFremdnummer2 = xmlDoc.CreateElement("fremdnummer2");
                nodeFremdnummer2.InnerText = Fremdnummer2;
                dataNode.AppendChild(nodeFremdnummer2);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("Fremdnummer3"))
            {
                XmlNode nodeFremdnummer3 = xmlDoc.CreateElement("fremdnummer3");
                nodeFremdnummer3.InnerText = Fremdnummer3;
                dataNode.AppendChild(nodeFremdnummer3);
            }
            
            if (this.EntityBackup.ChangedProperties.ContainsKey("AdrBauLabelId"))
            {
                XmlNode nodeAdrBau = xmlDoc.CreateElement("adrbau");
                nodeAdrBau.InnerText = AdrBauLabelId.ToString();
                dataNode.AppendChild(nodeAdrBau);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("AdrRgLabelId"))
            {
                XmlNode nodeAdrRg = xmlDoc.CreateElement("adrrg");
                nodeAdrRg.InnerText = AdrRgLabelId.ToString();
                dataNode.AppendChild(nodeAdrRg);
            }

            if (this.EntityBackup.ChangedProperties.ContainsKey("AnlageLabelId"))
            {
                XmlNode nodeAnlage = xmlDoc.CreateElement("anlagennr");
                nodeAnlage.InnerText = AnlageLabelId.ToString();
                dataNode.AppendChild(nodeAnlage);
            }

            // A change to any one of the five schedule properties resends the schedule as a whole:
            // the exact interval when both TerminVon and TerminBis are set, otherwise year and
            // month when TerminMonat is positive, otherwise year and week when TerminWoche is
            // positive. For example TerminVon null, TerminMonat 0 and TerminWoche 12 sends
            // terminjahr and terminwoche 12; when none of these cases applies no schedule element
            // is sent.
            if (this.EntityBackup.ChangedProperties.ContainsKey("TerminVon") || this.EntityBackup.ChangedProperties.ContainsKey("TerminBis") ||
                this.EntityBackup.ChangedProperties.ContainsKey("TerminJahr") || this.EntityBackup.ChangedProperties.ContainsKey("TerminMonat") ||
                this.EntityBackup.ChangedProperties.ContainsKey("TerminWoche"))
            {
                if (TerminVon != null && TerminBis != null)
                {
                    XmlNode nodeTerminVon = xmlDoc.CreateElement("terminvon");
                    // The "g" pattern of de-DE gives the short date and short time, in the form
                    // day.month.year hours:minutes.
                    nodeTerminVon.InnerText = TerminVon.Value.ToString("g", CultureInfo.CreateSpecificCulture("de-DE"));
                    dataNode.AppendChild(nodeTerminVon);

                    XmlNode nodeTerminBis = xmlDoc.CreateElement("terminbis");
                    nodeTerminBis.InnerText = TerminBis.Value.ToString("g", CultureInfo.CreateSpecificCulture("de-DE"));
                    dataNode.AppendChild(nodeTerminBis);
                }
                else
                {
                    if (TerminMonat > 0)
                    {
                        XmlNode nodeTerminJahr = xmlDoc.CreateElement("terminjahr");
                        nodeTerminJahr.InnerText = TerminJahr.ToString();
                        dataNode.AppendChild(nodeTerminJahr);

                        XmlNode nodeTerminMonat = xmlDoc.CreateElement("terminmonat");
                        nodeTerminMonat.InnerText = TerminMonat.ToString();
                        dataNode.AppendChild(nodeTerminMonat);
                    }
                    else if (TerminWoche > 0)
                    {
                        XmlNode nodeTerminJahr = xmlDoc.CreateElement("terminjahr");
                        nodeTerminJahr.InnerText = TerminJahr.ToString();
                        dataNode.AppendChild(nodeTerminJahr);

                        XmlNode nodeTerminWoche = xmlDoc.CreateElement("terminwoche");
                        nodeTerminWoche.InnerText = TerminWoche.ToString();
                        dataNode.AppendChild(nodeTerminWoche);
                    }
                }
            }

            // The duration in minutes is sent as zeitvorgabe in this request, whereas
            // UploadAsNewOrder sends it as dauer.
            if (this.EntityBackup.ChangedProperties.ContainsKey("TerminDauerMinutes"))
            {
                XmlNode nodeZeitvorgabe = xmlDoc.CreateElement("zeitvorgabe");
                nodeZeitvorgabe.InnerText = TerminDauerMinutes.ToString();
                dataNode.AppendChild(nodeZeitvorgabe);
            }
            
            //Pflichtfeld selbst wenn nicht verändert!
            XmlNode nodeDauer = xmlDoc.CreateElement("dauer");
            // The dauer element is appended empty on every update, whether or not anything related
            // changed.
            nodeDauer.InnerText = "";
            dataNode.AppendChild(nodeDauer);

            string fehler = (await RequestHandler.Instance.SendRequestAndValidateResponse(true));

            // On a server error the backup stays in place, so the same changes are sent again on
            // the next call.
            if (fehler != "")
                return fehler;

            // After a successful send the backup row is deleted and the reference cleared and
            // saved through a context that tracks this order.
            this.EntityBackup.DeleteFromDb();
            using (SqliteDB dbContext = new SqliteDB())
            {
                dbContext.Attach<KDAuftr>(this);
                this.EntityBackup = null;
                dbContext.SaveChanges();
            }
            return "";
        }

        /// <summary>
        /// Sends this locally created order to the server as a new order and records the outcome in
        /// UploadStatus; uses its own HttpHandler, not the shared RequestHandler, and disposes it
        /// at the end.
        /// </summary>
        public async Task<string> UploadAsNewOrder()
        {
            using (HttpHandler requestHandler = new HttpHandler())
            {
                requestHandler.PrepareRequestXml(HttpHandler.Request.KdSpeichern);
                XmlDocument xmlDoc = requestHandler.RequestXml;
                XmlNode dataNode = xmlDoc.SelectSingleNode("labelmobile/data");

                // lfdnr 0 asks the server to create a new order rather than update one.
                var node1 = xmlDoc.CreateElement("lfdnr");
                node1.InnerText = "0";
                dataNode.AppendChild(node1);

                // The early returns below leave before anything is sent and before UploadStatus is
                // touched, so the order stays in its previous upload state.
                if (this.AdrBauLabelId <= 0)
                    return "Der Auftrag kann ohne Einsatzort nicht hochgeladen werden.";

                var nodeAdrBau = xmlDoc.CreateElement("adrbau");
                nodeAdrBau.InnerText = this.AdrBauLabelId.ToString();
                dataNode.AppendChild(nodeAdrBau);

                // Only the billing address id is checked here; its adrrg element is appended
                // further down, after the status and priority elements.
                if (AdrRgLabelId <= 0)
                    return "Der Auftrag kann ohne Rechnungsadresse nicht hochgeladen werden.";

                var nodeHauptauftrag = xmlDoc.CreateElement("hauptauftragLfdnr");
                nodeHauptauftrag.InnerText = this.MainOrderLabelId.ToString();
                dataNode.AppendChild(nodeHauptauftrag);

                // Status is sent both in the old numbering, converted by
                // StatusnummerToOldStatusnummer, and in the current numbering with its texts;
                // Status and Status.Hauptstatus are dereferenced without a null check, so both
                // must be set.
                var node2 = xmlDoc.CreateElement("status");
                node2.InnerText = KDStatus.StatusnummerToOldStatusnummer(Status.Statusnummer).ToString();
                dataNode.AppendChild(node2);

                var node3 = xmlDoc.CreateElement("statusname");
                node3.InnerText = this.Status.Hauptstatus.Statustext;
                dataNode.AppendChild(node3);

                var node4 = xmlDoc.CreateElement("statusneu");
                node4.InnerText = this.Status.Statusnummer.ToString();
                dataNode.AppendChild(node4);

                var node5 = xmlDoc.CreateElement("statusneuname");
                node5.InnerText = this.Status.Statustext;
                dataNode.AppendChild(node5);

                var node6 = xmlDoc.CreateElement("prioritaet");
                node6.InnerText = this.PrioritaetNummer.ToString();
                dataNode.AppendChild(node6);

                var node7 = xmlDoc.CreateElement("adrrg");
                node7.InnerText = this.AdrRgLabelId.ToString();
                dataNode.AppendChild(node7);

                // The anlagennr element is always present but stays empty when no plant is linked
                // (AnlageLabelId of 0 or less).
                var node8 = xmlDoc.CreateElement("anlagennr");
                if (this.AnlageLabelId > 0)
                    node8.InnerText = this.AnlageLabelId.ToString();
                dataNode.AppendChild(node8);

                var node9 = xmlDoc.CreateElement("anrufer");
                node9.InnerText = this.Anrufer;
                dataNode.AppendChild(node9);

                var node10 = xmlDoc.CreateElement("personverantwortlich");
                node10.InnerText = this.VerantwortlicherLabelId.ToString();
                dataNode.AppendChild(node10);

                var node11 = xmlDoc.CreateElement("auftragstext");
                node11.InnerText = this.Auftragtext;
                dataNode.AppendChild(node11);

                var node12 = xmlDoc.CreateElement("persnr");
                node12.InnerText = this.MonteurLabelId.ToString();
                dataNode.AppendChild(node12);

                var node18 = xmlDoc.CreateElement("projektlfdnr");
                node18.InnerText = this.ProjektLabelId.ToString();
                dataNode.AppendChild(node18);

                // An unset order date (default DateTime) leaves auftragsdatum empty; otherwise it
                // is sent as day.month.year hours:minutes.
                var node19 = xmlDoc.CreateElement("auftragsdatum");
                if (this.Auftragsdatum != default(DateTime))
                    node19.InnerText = this.Auftragsdatum.ToString("dd.MM.yyyy HH:mm");
                dataNode.AppendChild(node19);

                // A Termineingrenzung must exist, but the values sent come from the individual
                // schedule properties, all five of which are written whichever kind of schedule is
                // set.
                if (Termineingrenzung == null)
                    return "Der Auftrag kann ohne Termineingrenzung nicht hochgeladen werden.";

                var nodeTermineingrenzungVon = xmlDoc.CreateElement("terminvon");
                nodeTermineingrenzungVon.InnerText = TerminVon?.ToString("g", CultureInfo.CreateSpecificCulture("de-DE"));
                dataNode.AppendChild(nodeTermineingrenzungVon);
                var nodeTermineingrenzungBis = xmlDoc.CreateElement("terminbis");
                nodeTermineingrenzungBis.InnerText = TerminBis?.ToString("g", CultureInfo.CreateSpecificCulture("de-DE"));
                dataNode.AppendChild(nodeTermineingrenzungBis);
                var nodeTerminJahr = xmlDoc.CreateElement("terminjahr");
                nodeTerminJahr.InnerText = TerminJahr.ToString();
                dataNode.AppendChild(nodeTerminJahr);
                var nodeTerminMonat = xmlDoc.CreateElement("terminmonat");
                nodeTerminMonat.InnerText = TerminMonat.ToString();
                dataNode.AppendChild(nodeTerminMonat);
                var nodeTerminWoche = xmlDoc.CreateElement("terminwoche");
                nodeTerminWoche.InnerText = TerminWoche.ToString();
                dataNode.AppendChild(nodeTerminWoche);

                // TerminDauerMinutes goes out as dauer for a new order.
                var nodeTerminDauer = xmlDoc.CreateElement("dauer");
                nodeTerminDauer.InnerText = TerminDauerMinutes.ToString();
                dataNode.AppendChild(nodeTerminDauer);
                
                var nodeAnmerkung = xmlDoc.CreateElement("anmerkung");
                nodeAnmerkung.InnerText = this.Anmerkung;
                dataNode.AppendChild(nodeAnmerkung);

                var node25 = xmlDoc.CreateElement("terminanmerkung");
                node25.InnerText = this.Terminanmerkung;
                dataNode.AppendChild(node25);
                var nodeNotdienstemail = xmlDoc.CreateElement("notdienstemail");
                // The notdienstemail flag is always sent as 0 from here.
                nodeNotdienstemail.InnerText = "0"; //0: nicht informieren, sonst 1
                dataNode.AppendChild(nodeNotdienstemail);

                string fehler = "";
                fehler = (await requestHandler.SendRequestAndValidateResponse(true));

                // The outcome is stored locally either way: Failed plus the error text on failure,
                // Done on success; the order is attached first so the status change is saved.
                using (SqliteDB dbContext = new SqliteDB())
                {
                    dbContext.KDAuftraege.Attach(this);
                    if (fehler != "")
                    {
                        this.UploadStatus = OrderUploadStatus.Failed;
                        dbContext.SaveChanges();
                        return fehler;
                    }

                    this.UploadStatus = OrderUploadStatus.Done;

                    // From a reply element such as kd id="1234" with text A-77, LabelId becomes
                    // 1234 and Auftrnr becomes A-77; an id that is not a positive integer keeps
                    // the current LabelId, empty text keeps the current number, and a missing kd
                    // element still leaves the status Done.
                    var kdNode = requestHandler.ResponseXml.SelectSingleNode("labelmobile/content/kd_speichern")?.SelectSingleNode("kd");
                    if (kdNode != null)
                    {
                        string idString = kdNode?.Attributes?.GetNamedItem("id")?.InnerText ?? "-1";
                        if (Int32.TryParse(idString, out var labelId) && labelId > 0)
                            LabelId = labelId;

                        if (!String.IsNullOrEmpty(kdNode.InnerText))
                            Auftrnr = kdNode.InnerText;
                    }
                    dbContext.SaveChanges();
                }

                return "";
            }
        }


        /// <summary>
        /// Speichert und Laden den neuen Auftrag hoch, der von der Indexpage aus angelegt wird.
        /// </summary>
        /// <param name="personalLabelId"></param>
        /// <param name="anrufer"></param>
        /// <param name="verantwortlicherLabelId"></param>
        /// <param name="auftragstext"></param>
        /// <param name="anmerkung"></param>
        /// <param name="rgAdresseLabelId"></param>
        /// <param name="objAdresseLabelId"></param>
        /// <param name="anlageLabelId"></param>
        /// <returns>returns die LabelId des neuen Auftrages. Hat er nach solrira hochgeladen, sonst -1.</returns>
        public static async Task<(int id, string error)> SaveAndUploadNeuerAuftrag(int personalLabelId, String anrufer, int verantwortlicherLabelId, string auftragstext, string anmerkung,
            int rgAdresseLabelId, int objAdresseLabelId = 0, int anlageLabelId = 0,
            DateTime auftragsDatum = default, DateTime? terminDatum = null, TimeSpan? vonZeit = null, TimeSpan? bisZeit = null, String terminanmerkung = "")
        {
            // Builds and sends a KdSpeichern request for a new order directly from the parameters,
            // on the shared RequestHandler; no KDAuftr object is created or saved here, and the
            // server id is handed back to the caller.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.KdSpeichern);
            XmlNode dataNode = RequestHandler.Instance.RequestXml.SelectSingleNode("labelmobile/data");
            var xmlDoc = RequestHandler.Instance.RequestXml;

            //0 -> neuen Auftrag speichern
            var nodeLfdnr = xmlDoc.CreateElement("lfdnr");
            nodeLfdnr.InnerText = "0";
            var nodeAdrBau = xmlDoc.CreateElement("adrbau");
            // Without an object address the billing address serves as the site address:
            // objAdresseLabelId 0 and rgAdresseLabelId 55 send adrbau 55 and adrrg 55.
            if (objAdresseLabelId > 0)
                nodeAdrBau.InnerText = objAdresseLabelId.ToString();
            else
                nodeAdrBau.InnerText = rgAdresseLabelId.ToString();
            var nodeAdrRg = xmlDoc.CreateElement("adrrg");
            // A billing address id of 0 or less leaves adrrg empty.
            if (rgAdresseLabelId > 0)
                nodeAdrRg.InnerText = rgAdresseLabelId.ToString();
            var nodeAnlage = xmlDoc.CreateElement("anlagennr");
            if (anlageLabelId > 0)
                nodeAnlage.InnerText = anlageLabelId.ToString();
            var nodeAnrufer = xmlDoc.CreateElement("anrufer");
            nodeAnrufer.InnerText = anrufer;
            var nodePersonverantwortlich = xmlDoc.CreateElement("personverantwortlich");
            nodePersonverantwortlich.InnerText = verantwortlicherLabelId.ToString();
            var nodeAuftragstext = xmlDoc.CreateElement("auftragstext");
            nodeAuftragstext.InnerText = auftragstext;
            var nodePersnr = xmlDoc.CreateElement("persnr");
            nodePersnr.InnerText = personalLabelId.ToString();
            var nodeAuftragsdatum = xmlDoc.CreateElement("auftragsdatum");
            // Here the order date is sent without time, unlike in UploadAsNewOrder.
            if (auftragsDatum != default(DateTime))
                nodeAuftragsdatum.InnerText = auftragsDatum.ToString("dd.MM.yyyy");
            var nodeTermin= xmlDoc.CreateElement("termin");
            // Date, start time and end time go out as separate elements, each left empty when its
            // argument is null; the "hh\:mm" pattern writes only the hours and minutes components,
            // so 8 hours 5 minutes becomes 08:05 and any whole days of the TimeSpan are dropped.
            if (terminDatum is DateTime termin)
                nodeTermin.InnerText = termin.ToString("dd.MM.yyyy");
            var nodeVonzeit= xmlDoc.CreateElement("vonzeit");
            if (vonZeit is TimeSpan vonzeit)
                nodeVonzeit.InnerText = vonzeit.ToString("hh\\:mm");
            var nodeBiszeit= xmlDoc.CreateElement("biszeit");
            if (bisZeit is TimeSpan biszeit)
                nodeBiszeit.InnerText = biszeit.ToString("hh\\:mm");
            var nodeDauer= xmlDoc.CreateElement("dauer");
            nodeDauer.InnerText = "";
            var nodeAnmerkung= xmlDoc.CreateElement("anmerkung");
            nodeAnmerkung.InnerText = anmerkung;
            var nodeTerminanmerkung = xmlDoc.CreateElement("terminanmerkung");
            nodeTerminanmerkung.InnerText = terminanmerkung;
            var nodeNotdienstemail = xmlDoc.CreateElement("notdienstemail");
            nodeNotdienstemail.InnerText = "0"; //0: nicht informieren, sonst 1

            // The elements are created first and appended here; the append order fixes their order
            // in the request, with terminanmerkung before anmerkung.
            dataNode.AppendChild(nodeLfdnr);
            dataNode.AppendChild(nodeAdrBau);
            dataNode.AppendChild(nodeAdrRg);
            dataNode.AppendChild(nodeAnlage);
            dataNode.AppendChild(nodeAnrufer);
            dataNode.AppendChild(nodePersonverantwortlich);
            dataNode.AppendChild(nodeAuftragstext);
            dataNode.AppendChild(nodePersnr);
            dataNode.AppendChild(nodeAuftragsdatum);
            dataNode.AppendChild(nodeTermin);
            dataNode.AppendChild(nodeVonzeit);
            dataNode.AppendChild(nodeBiszeit);
            dataNode.AppendChild(nodeDauer);
            dataNode.AppendChild(nodeTerminanmerkung);
            dataNode.AppendChild(nodeAnmerkung);
            dataNode.AppendChild(nodeNotdienstemail);
            
            // Writes the complete request XML to the console output.
            Console.WriteLine("Request:   " +  xmlDoc.InnerXml);
            string fehler = "";

            fehler = (await RequestHandler.Instance.SendRequestAndValidateResponse(true));

            // A server error yields id -1 together with the error text.
            if (fehler != "")
                return (-1, fehler);

            // A missing kd element or id attribute becomes "-1", so the caller can get -1 with an
            // empty error when the request succeeded but no usable id came back; any integer id,
            // even 0 or negative, is returned as is.
            var kdNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/kd_speichern")?.SelectSingleNode("kd");
            string idString = kdNode?.Attributes?.GetNamedItem("id")?.InnerText ?? "-1";
            if (Int32.TryParse(idString, out var auftragsId))
                return (auftragsId, "");

            return (-1, "");
        }

        /// <summary>
        /// Removes an order found by its local Id, together with its photos, both signatures and,
        /// for orders the server knows, the checklists, services and material documents stored
        /// under its LabelId; an unknown Id does nothing.
        /// </summary>
        public static void DeleteAuftrag(int id)
        {
            using (SqliteDB dbContext = new SqliteDB())
            {
                var auftrag = dbContext.KDAuftraege.FirstOrDefault(a => a.Id == id);
                if (auftrag == null)
                    return;

                // Photos and signatures are removed before the dependent rows; each signature
                // delete opens and saves its own context.
                Data.FileSystem.LocalFile.DeleteFotosByAuftragId(auftrag.Id);
                auftrag.DeleteUnterschriftTechniker();
                auftrag.DeleteUnterschriftKunde();
                // Dependent rows are keyed by the server LabelId, so for a locally created order
                // with LabelId 0 they are not searched.
                if (auftrag.LabelId > 0)
                {
                    dbContext.Checklisten.RemoveRange(dbContext.Checklisten.Where(c => c.KdAuftragId == auftrag.LabelId));
                    foreach (var leistung in dbContext.Leistungen.Where(l => l.KdLfdnr == auftrag.LabelId))
                        leistung.Delete();
                    // The documents are materialised first, so the same list can be walked for its
                    // articles and then passed to RemoveRange.
                    var matDokumente = dbContext.MatDokumente.Where(m => m.KdAuftragId == auftrag.LabelId).ToList();
                    foreach (var matDokument in matDokumente)
                    {
                        foreach (var matArtikel in dbContext.MatArtikel.Where(m => m.DokId == matDokument.Id))
                            matArtikel.Delete();
                    }
                    dbContext.MatDokumente.RemoveRange(matDokumente);
                }
                dbContext.Remove<KDAuftr>(auftrag);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// True only when the person is the main or an additional fitter, the order's schedule has
        /// the same kind as the filter (date range, month or week) and its Statusnummer is in the
        /// list; an order planned by date never matches a month or week filter.
        /// </summary>
        public bool Matches(int personalLabelId, CalendarInterval termineingrenzung, List<int> statusnumbers)
        {
            if (termineingrenzung.IsDatumtermin)
            {
                DatetimeInterval datetimeInterval = termineingrenzung.DatetimeInterval.Value;
                // Additional fitters are a comma-separated id string compared as text, so "4,9"
                // matches 9 but an empty string matches no one. The overlap test extends the
                // filter end to the last tick of its Ende day: filter day D from 00:00 to D 00:00
                // and an order from D 10:00 to D 11:00 give max start 10:00, which is not after
                // min end 11:00, so they overlap.
                if ((MonteurLabelId == personalLabelId || (WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString()))
                    && TerminVon != null && TerminBis != null
                    && Math.Max(TerminVon.Value.Ticks, datetimeInterval.Start.Ticks) <= Math.Min(TerminBis.Value.Ticks, datetimeInterval.Ende.AddDays(1).Ticks - 1))
                {
                    return statusnumbers.Contains(Statusnummer);
                }
                return false;
            }

            // Month and week schedules match only when both the number and the year are equal to
            // those of the filter.
            if (termineingrenzung.IsMonatstermin)
            {
                if ((MonteurLabelId == personalLabelId || (WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString()))
                    && TerminMonat == termineingrenzung.Monatszahl && TerminJahr == termineingrenzung.Jahr)
                {
                    return statusnumbers.Contains(Statusnummer);
                }
                return false;
            }

            if (termineingrenzung.IsWochentermin)
            {
                if ((MonteurLabelId == personalLabelId || (WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString()))
                    && TerminWoche == termineingrenzung.Woche && TerminJahr == termineingrenzung.Jahr)
                {
                    return statusnumbers.Contains(Statusnummer);
                }
                return false;
            }

            return false;
        }

        //ab 2022-02-11 können Aufträge mehrere Monteure haben; davor nur einen
        public bool Matches(int personalLabelId, DateTime vonDatum, DateTime bisDatum, bool nurOffene = false)
        {
            bool matches; 
            // The version check decides whether additional fitters count; otherwise only
            // MonteurLabelId is compared, with the same day-inclusive overlap test as above.
            if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 2, 11)))
            {
                matches = (MonteurLabelId == personalLabelId
                        || (WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString()))
                    && TerminVon != null && TerminBis != null
                    && Math.Max(TerminVon.Value.Ticks, vonDatum.Ticks) <= Math.Min(TerminBis.Value.Ticks, bisDatum.AddDays(1).Ticks - 1);
            }
            else
            {
                matches = MonteurLabelId == personalLabelId
                    && TerminVon != null && TerminBis != null
                    && Math.Max(TerminVon.Value.Ticks, vonDatum.Ticks) <= Math.Min(TerminBis.Value.Ticks, bisDatum.AddDays(1).Ticks - 1);
            }

            // With nurOffene, orders whose status has reached Erledigt or beyond are excluded.
            if (nurOffene)
                matches = matches && (Statusnummer < Statusnummern.Erledigt);

            return matches;
        }

        /// <summary>
        /// Holds fixed closing state codes as static readonly values; instances carry no state.
        /// </summary>
        public class AbschlussStati
        {
            public AbschlussStati()
            {
                // tue nichts
            }

            public static readonly int Offen = 0;
            public static readonly int Folgearbeiten = 2;
            public static readonly int Erledigt = 3;
            public static readonly int FolgeauftragAngelegt = 4;
        }

        /// <summary>
        /// Der Auftrag wird aus solrira geholt und mit den Daten in der lokalen Datenbank (neu) befüllt.
        /// Trennung in GetFromSolrira() und UpdateFromSolrira() um manuell bei Auftragssende (Netz ist da)
        /// Services etc. zu updaten. 
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>

        public static async Task<(KDAuftr result, string error)> GetFromSolrira(int labelId, string orderNumber = null)
        {
            // Creates a fresh order object, which counts as Done when labelId is positive, and
            // fills it from the server; with labelId 0 the order number is used for the lookup.
            // The object is returned even when the error text is not empty, and nothing is saved
            // here.
            var auftrag = new KDAuftr(labelId) { Auftrnr = orderNumber };
            string errors = await auftrag.UpdateFromSolrira();
            return (auftrag, errors);
        }

        /// <summary>
        /// Refreshes the order's own material document when one exists; otherwise it fetches the
        /// template document for this LabelId, passing 0 as the second argument.
        /// </summary>
        private async Task<string> UpdateMaterial()
        {
            MatDokument dok = MatDokument.GetOwnDokumentByKdLabelId(this.LabelId);
            if (dok != null)
            {
                string text = await dok.UpdateFromSolrira();
                return text;
            }
            return await MatDokument.UpdateTemplateDocumentFromSolrira(this.LabelId, 0);
        }

        /// <summary>
        /// Fetches the order by LabelId or, failing that, by order number and copies each field of
        /// the first kd element into this object; with updateDependencies the plant, checklist and
        /// logbook are refreshed too. Returns an empty string on success, otherwise an error text,
        /// and resets IsUpdating on every exit path.
        /// </summary>
        public async Task<string> UpdateFromSolrira(bool updateDependencies = false) //Auftrag aktualisieren
        {
            int debugStelle = 0;
            // A positive IsHochladbar returns an empty string without contacting the server, which
            // looks the same to the caller as a successful refresh.
            if (this.IsHochladbar > 0)
            {
                return "";
            }
            // A refresh already running on this object makes further calls return at once with an
            // empty string.
            if (this.IsUpdating)
            {
                return "";
            }
            this.IsUpdating = true;
            // Without a LabelId or an order number there is nothing to look the order up by.
            if (this.LabelId <= 0 && string.IsNullOrEmpty(this.Auftrnr))
            {
                this.IsUpdating = false;
                return "Der Auftrag ist Solrira unbekannt und kann daher nicht aktualisiert werden.";
            }
            List<string> errorMessages = new List<string>();
            try
            {
                IDictionary<string, string> parameters = new Dictionary<string, string>();
                // The LabelId is preferred; the order number is only used while LabelId is 0 or
                // negative.
                if (this.LabelId > 0)
                {
                    parameters.Add("ID_0", this.LabelId.ToString());
                }
                else
                {
                    parameters.Add("kdauftragnr", this.Auftrnr);
                }
                RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.KdDetails, parameters);
                // debugStelle records how far processing got and is written to the online log when
                // an exception ends the refresh.
                debugStelle = 1;
                // Asks the server to include checklist, plant and logbook details in the reply.
                if (updateDependencies)
                {
                    XmlNode dataNode = RequestHandler.Instance.RequestXml.SelectSingleNode("labelmobile/data");
                    XmlDocument xmlDoc = RequestHandler.Instance.RequestXml;
                    var detailsNode = xmlDoc.CreateElement("details");
                    XmlNode node1 = xmlDoc.CreateElement("checkliste");
                    node1.InnerText = "1";
                    XmlNode node2 = xmlDoc.CreateElement("anlage");
                    node2.InnerText = "1";
                    XmlNode node3 = xmlDoc.CreateElement("logbuch");
                    node3.InnerText = "1";
                    detailsNode.AppendChild(node1);
                    detailsNode.AppendChild(node2);
                    detailsNode.AppendChild(node3);
                    dataNode.AppendChild(detailsNode);
                }
                debugStelle = 2;
                var fehler = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
                debugStelle = 3;
                if (fehler != "")
                {
                    this.IsUpdating = false;
                    return fehler;
                }
                XmlNodeList kdNodes = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/kds/kd");
                // An empty reply for a known LabelId, or for a lookup without a number, gives a
                // generic message; a lookup by order number names the number that was not found.
                if (kdNodes.Count == 0)
                {
                    this.IsUpdating = false;
                    if (this.LabelId > 0 || string.IsNullOrEmpty(this.Auftrnr))
                        return "Der Auftrag konnte nicht empfangen werden.";
                    else
                        return $"Der Auftrag mit Auftragsnummer '{this.Auftrnr}' existiert nicht.";
                }
                debugStelle = 4;
                XmlNode kdNode = kdNodes.Item(0);
                // Int32.Parse and the unchecked SelectSingleNode(...).InnerText calls throw when
                // an element or attribute is missing or malformed; each such case ends in the
                // catch block with the last debugStelle value.
                this.LabelId = Int32.Parse(kdNode.Attributes.GetNamedItem("id").InnerText);
                this.Auftrnr = kdNode.SelectSingleNode("auftrnr").InnerText;
                this.UploadStatus = OrderUploadStatus.Done;
                // Fields the user can edit go through ChangePropertySolriraSide so that a pending
                // local edit can keep the server value from being applied; the other fields are
                // assigned directly.
                this.ChangePropertySolriraSide("Auftragtext", kdNode.SelectSingleNode("auftragstext").InnerText);
                this.ChangePropertySolriraSide("Anmerkung", kdNode.SelectSingleNode("anmerkung").InnerText);
                debugStelle = 5;
                int mandantNumber;
                // The client is only replaced when the mandant element parses to a positive
                // number.
                if (Int32.TryParse(kdNode.SelectSingleNode("mandant")?.InnerText, out mandantNumber) && mandantNumber > 0)
                    Mandant = Mandant.GetFromDbByNummer(mandantNumber);
                debugStelle = 6;
                var scannNode = kdNode.SelectSingleNode("scann");
                if (scannNode != null)
                {
                    this.Scann = scannNode.InnerText;
                }
                debugStelle = 7;
                var zeitvorgabeNode = kdNode.SelectSingleNode("zeitvorgabe");
                if (zeitvorgabeNode != null)
                {
                    this.Zeitvorgabe = zeitvorgabeNode.InnerText;
                }
                debugStelle = 8;
                // The change date falls back to now when the element is missing, while an element
                // that cannot be parsed leaves DateTime.MinValue; the value is only used at the
                // end as Zeitstempel.
                var aenderungsdatumNode = kdNode.SelectSingleNode("aenderungsdatum");
                DateTime aenderungsdatum;
                if (aenderungsdatumNode != null)
                {
                    DateTime.TryParse(aenderungsdatumNode.InnerText,
                        new CultureInfo("de-DE"), DateTimeStyles.None,
                        out aenderungsdatum);
                }
                else
                {
                    aenderungsdatum = DateTime.Now;
                }
                debugStelle = 9;
                var datumNode = kdNode.SelectSingleNode("datum");
                if (datumNode != null && DateTime.TryParse(datumNode.InnerText,
                    new CultureInfo("de-DE"), DateTimeStyles.None,
                    out DateTime auftragsDatum))
                {
                    this.Auftragsdatum = auftragsDatum;
                }
                debugStelle = 10;
                var terminNode = kdNode.SelectSingleNode("termin");
                if (terminNode != null)
                {
                    this.Termin = terminNode.InnerText;
                }
                debugStelle = 11;
                var terminvonNode = kdNode.SelectSingleNode("terminvon");
                var terminbisNode = kdNode.SelectSingleNode("terminbis");
                var terminjahrwochenode = kdNode.SelectSingleNode("terminjahrwoche");
                var terminjahrmonatnode = kdNode.SelectSingleNode("terminjahrmonat");
                // An exact interval wins when both ends parse, then a year.month element, then a
                // year.week element; the chosen kind sets the others to null or 0 so only one kind
                // remains, and when none applies the schedule stays as it was.
                if (terminvonNode != null && DateTime.TryParse(terminvonNode.InnerText,
                    new CultureInfo("de-DE"), DateTimeStyles.None,
                    out DateTime datumVon)
                    && terminbisNode != null && DateTime.TryParse(terminbisNode.InnerText,
                        new CultureInfo("de-DE"), DateTimeStyles.None,
                        out DateTime datumBis)
                    )
                {
                    this.ChangePropertySolriraSide("TerminVon", datumVon);
                    this.ChangePropertySolriraSide("TerminBis", datumBis);
                    this.ChangePropertySolriraSide("TerminJahr", 0);
                    this.ChangePropertySolriraSide("TerminMonat", 0);
                    this.ChangePropertySolriraSide("TerminWoche", 0);
                    this.Termineingrenzung = this.GetTermineingrenzung();
                }
                else if (terminjahrmonatnode != null)
                {
                    //JJJJ.MM
                    var bestandteile = terminjahrmonatnode.InnerText.Split(new[] { '.' });
                    // The text is split at the dot and used only when it has exactly two integer
                    // parts; any other text leaves the schedule unchanged.
                    if (bestandteile.Length == 2
                        && Int32.TryParse(bestandteile[0], out int jahr)
                        && Int32.TryParse(bestandteile[1], out int monat))
                    {
                        this.ChangePropertySolriraSide("TerminVon", null);
                        this.ChangePropertySolriraSide("TerminBis", null);
                        this.ChangePropertySolriraSide("TerminJahr", jahr);
                        this.ChangePropertySolriraSide("TerminMonat", monat);
                        this.ChangePropertySolriraSide("TerminWoche", 0);
                        this.Termineingrenzung = this.GetTermineingrenzung();
                    }
                }
                else if (terminjahrwochenode != null)
                {
                    //JJJJ.KW
                    var bestandteile = terminjahrwochenode.InnerText.Split(new[] { '.' });
                    if (bestandteile.Length == 2
                        && Int32.TryParse(bestandteile[0], out int jahr)
                        && Int32.TryParse(bestandteile[1], out int wochennummer))
                    {
                        this.ChangePropertySolriraSide("TerminVon", null);
                        this.ChangePropertySolriraSide("TerminBis", null);
                        this.ChangePropertySolriraSide("TerminJahr", jahr);
                        this.ChangePropertySolriraSide("TerminMonat", 0);
                        this.ChangePropertySolriraSide("TerminWoche", wochennummer);
                        this.Termineingrenzung = this.GetTermineingrenzung();
                    }
                }
                debugStelle = 12;

                debugStelle = 13;
                // The note is trimmed, and a missing element passes null.
                ChangePropertySolriraSide("Terminanmerkung", kdNode.SelectSingleNode("terminanmerkung")?.InnerText.Trim());

                debugStelle = 14;
                // The project is looked up locally by its id attribute when that is not 0,
                // otherwise built from the element, then given its name when present and saved on
                // every refresh.
                var nodeProjektnr = kdNode.SelectSingleNode("projektnr");
                if (nodeProjektnr != null)
                {
                    var labelId = Int32.Parse(nodeProjektnr.Attributes.GetNamedItem("id").InnerText);
                    // An id of 0 skips the lookup, so a project already linked to this order stays
                    // in place and is updated.
                    if (labelId != 0)
                        this.Projekt = Projekt.GetFromDb(labelId);

                    if (this.Projekt == null)
                    {
                        this.Projekt = new Projekt
                        {
                            LabelId = Int32.Parse(nodeProjektnr.Attributes.GetNamedItem("id").InnerText),
                            Projektnr = nodeProjektnr.InnerText
                        };
                    }

                    var nodeProjektname = kdNode.SelectSingleNode("projektname");
                    if (nodeProjektname != null)
                    {
                        this.Projekt.Name = nodeProjektname.InnerText;
                    }
                    this.Projekt.SaveToDb();
                }
                debugStelle = 15;
                // The caller label comes from the bez attribute, which must be present when the
                // element is.
                var anrufer = kdNode.SelectSingleNode("anrufer");
                if (anrufer != null)
                {
                    this.BezeichnerAnrufer = anrufer.Attributes.GetNamedItem("bez").InnerText;
                    this.Anrufer = anrufer.InnerText;
                }
                var nodeVerantwortlicher = kdNode.SelectSingleNode("personverantwortlich");
                if (nodeVerantwortlicher != null && Int32.TryParse(nodeVerantwortlicher.InnerText, out int verantwortlicherId))
                {
                    this.VerantwortlicherLabelId = verantwortlicherId;
                }
                debugStelle = 16;
                // A missing external number clears both its label and its value, as for the second
                // and third numbers below.
                var fremdNummer1 = kdNode.SelectSingleNode("fremdnummer1");
                if (fremdNummer1 != null)
                {
                    this.BezeichnerFremdnummer1 = fremdNummer1.Attributes.GetNamedItem("bez").InnerText;
                    this.Fremdnummer1 = fremdNummer1.InnerText;
                }
                else
                {
                    this.BezeichnerFremdnummer1 = "";
                    this.Fremdnummer1 = "";
                }
                debugStelle = 17;
                var fremdNummer2 = kdNode.SelectSingleNode("fremdnummer2");
                if (fremdNummer2 != null)
                {
                    this.BezeichnerFremdnummer2 = fremdNummer2.Attributes.GetNamedItem("bez").InnerText;
                    this.Fremdnummer2 = fremdNummer2.InnerText;
                }
                else
                {
                    this.BezeichnerFremdnummer2 = "";
                    this.Fremdnummer2 = "";
                }
                debugStelle = 18;
                var fremdNummer3 = kdNode.SelectSingleNode("fremdnummer3");
                if (fremdNummer3 != null)
                {
                    this.BezeichnerFremdnummer3 = fremdNummer3.Attributes.GetNamedItem("bez").InnerText;
                    this.Fremdnummer3 = fremdNummer3.InnerText;
                }
                else
                {
                    this.BezeichnerFremdnummer3 = "";
                    this.Fremdnummer3 = "";
                }

                // Convert.ToInt32 throws on text that is not a number; the same element is read
                // again below for Mattext without a null check.
                var nodeMattextlfdnr = kdNode.SelectSingleNode("mattextlfdnr");
                if (nodeMattextlfdnr != null)
                {
                    this.MatLabelId = Convert.ToInt32(nodeMattextlfdnr.InnerText);
                }
                debugStelle = 19;
                // With a text attribute the value becomes value, two spaces, text: value 3 with
                // text Wartung gives "3  Wartung"; a missing element clears label and value.
                var nodeZusatzcombo = kdNode.SelectSingleNode("zusatzcombo");
                if (nodeZusatzcombo != null)
                {
                    this.BezeichnerZusatzcombo = nodeZusatzcombo.Attributes.GetNamedItem("bez").InnerText;
                    string neuerZusatzcomboWert = nodeZusatzcombo.InnerText;
                    if (nodeZusatzcombo.Attributes.GetNamedItem("text") != null)
                        neuerZusatzcomboWert = $"{neuerZusatzcomboWert}  {nodeZusatzcombo.Attributes.GetNamedItem("text").InnerText}";
                    this.Zusatzcombo = neuerZusatzcomboWert;
                }
                else
                {
                    this.BezeichnerZusatzcombo = "";
                    this.Zusatzcombo = "";
                }

                debugStelle = 191;
                //AbschlussCheckliste Importieren
                var checkeintraegeNode = kdNode.SelectSingleNode(@"abschlusscheckliste/checkeintraege");
                if (checkeintraegeNode != null)
                {
                    var checkeintraege = checkeintraegeNode.SelectNodes("zeile");
                    bool abschlusscheckvorhanden = false;
                    using (SqliteDB dbContext = new SqliteDB())
                    {
                        foreach (XmlNode zeile in checkeintraege)
                        {
                            int kdchecklabelID = Tools.Obj2Int(zeile.Attributes.GetNamedItem("id").InnerText);
                            int reihenfolge = Tools.Obj2Int(zeile["reihenfolge"].InnerText);
                            int zeilenart = Tools.Obj2Int(zeile["zeilentyp"].InnerText);

                            // A row is matched by its server id first, then by position (order,
                            // row type, this order's LabelId and the closing checklist kind), and
                            // otherwise created new.
                            KDCheck kdcheck = dbContext.Checklisten.FirstOrDefault(c => c.LabelId == kdchecklabelID);
                            if (kdcheck == null)
                                kdcheck = dbContext.Checklisten.FirstOrDefault(c => c.Reihenfolge == reihenfolge && c.Zeilenart == zeilenart && c.KdAuftragId == this.LabelId && c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS);

                            if (kdcheck == null)
                                kdcheck = new KDCheck();

                            // Rows marked as edited locally are skipped entirely, so user input is
                            // never overwritten by server data.
                            if (kdcheck.Bearbeitet == false)
                            {
                                kdcheck.LabelId = kdchecklabelID;
                                kdcheck.Aktiv = true;
                                kdcheck.Art = KDCheck.ChecklisteArt.KDABSCHLUSS;
                                kdcheck.KdAuftragId = this.LabelId;
                                kdcheck.Reihenfolge = reihenfolge;
                                kdcheck.Zeilenart = zeilenart;
                                kdcheck.Anzahl = Tools.Obj2Dbl(zeile["anzahl"].InnerText);
                                kdcheck.Merkmal = zeile["merkmal"].InnerText;
                                kdcheck.Eingabetext = zeile["eingabetext"].InnerText;
                                kdcheck.OK = zeile["ok"].InnerText == "1";
                                kdcheck.Leistungstext = zeile["beschriftung"].InnerText;
                                kdcheck.Bemerkung = zeile["bemerkung"].InnerText;
                                kdcheck.Artikelnr = zeile["artnr"].InnerText;
                                kdcheck.Katnr = Tools.Obj2Int(zeile["katalognr"].InnerText);
                                if (zeile["unsichtbar"] != null)
                                {
                                    kdcheck.Unsichtbar = zeile["unsichtbar"].InnerText == "1";
                                }
                                // Only rows that are new (Id 0) are added; rows loaded through
                                // this context are already tracked and saved with their new
                                // values.
                                if (kdcheck.Id == 0)
                                    dbContext.Checklisten.Add(kdcheck);

                                abschlusscheckvorhanden = true;
                            }
                        }
                        // SaveChanges runs only when at least one row was written.
                        if (abschlusscheckvorhanden)
                            dbContext.SaveChanges();
                    }

                }

                debugStelle = 20;
                var personal = kdNode.SelectSingleNode("personal");
                if (personal != null)
                {
                    // The fitter object is only reloaded when the server id was applied; the
                    // comment notes the fitter must already exist locally.
                    var personalid = Int32.Parse(personal.Attributes.GetNamedItem("id").InnerText);
                    if (this.ChangePropertySolriraSide("MonteurLabelId", personalid))
                        this.Monteur = Personal.GetPersonalByLabelId(personalid); //zugehöriges Personal muss in der Datenbank vorhanden sein!
                }
                debugStelle = 21;
                // Additional fitter ids are joined with commas and the trailing comma removed, so
                // ids 4 and 9 give "4,9"; a missing element passes an empty string and clears the
                // list.
                string weitereMonteureLabelIdsString = "";
                var weitereMonteureNode = kdNode.SelectSingleNode("weiteremonteure");
                if (weitereMonteureNode != null)
                {
                    var personalNodes = weitereMonteureNode.SelectNodes("personal");
                    if (personalNodes.Count > 0)
                    {
                        foreach (XmlNode node in personalNodes)
                        {
                            weitereMonteureLabelIdsString += node.Attributes.GetNamedItem("id").Value + ",";
                        }

                        // Substring drops the last character, which is the comma after the final
                        // id.
                        weitereMonteureLabelIdsString =
                            weitereMonteureLabelIdsString.Substring(0, weitereMonteureLabelIdsString.Length - 1);
                    }
                }
                this.ChangePropertySolriraSide("WeitereMonteureLabelIdsString", weitereMonteureLabelIdsString);
                debugStelle = 22;
                // The flags are true only for the value 1; the three inner elements read with
                // Parse are required once anfahrt is present.
                var anfahrt = kdNode.SelectSingleNode("anfahrt");
                if (anfahrt != null)
                {
                    this.FahrtzeitenAnzeigen = Int32.Parse(anfahrt.SelectSingleNode("fahrtzeitanzeigen").InnerText) == 1;
                    this.AnfahrtVorgabeAnzeigen = Int32.Parse(anfahrt.SelectSingleNode("vorgabeanzeigen").InnerText) == 1;
                    this.Anfahrt = anfahrt.SelectSingleNode("vorgabetext").InnerText;
                    
                    this.AnfahrtArt = (PrisaRo.Enums.KDAnfahrtArt)Int32.Parse(anfahrt.SelectSingleNode("anfahrtart")?.InnerText ?? "0");
                    // Missing kind or distance default to 0; Double.Parse uses the current culture
                    // for the decimal separator.
                    this.AnfahrtKm = Double.Parse(anfahrt.SelectSingleNode("anfahrtkm")?.InnerText ?? "0");
                }
                debugStelle = 23;
                // A missing element clears the participants.
                var beteiligte = "";
                var beteiligteNode = kdNode.SelectSingleNode("beteiligte");
                if (beteiligteNode != null)
                {
                    beteiligte = beteiligteNode.InnerText;
                }
                this.Beteiligte = beteiligte;

                debugStelle = 24;
                var adrBauNode = kdNode.SelectSingleNode("adrbau");
                if (adrBauNode != null)
                {
                    //Es wird nur die Adresse aktualisiert wenn sich die LfdNr ändert. Nur dann ändert sich die mit den Telefonnummerzeichenfolgen angereicherte
                    //Suchwortstruktur.
                    int adrBauId = Convert.ToInt32(adrBauNode.Attributes.GetNamedItem("id").Value);
                    // Whether the id changed is taken before ChangePropertySolriraSide, since that
                    // call may overwrite AdrBauLabelId.
                    bool adrBauIdChanged = adrBauId != this.AdrBauLabelId;
                    // The address is only rebuilt when the server value was applied; id 0 removes
                    // the site address.
                    if (this.ChangePropertySolriraSide("AdrBauLabelId", adrBauId))
                    {
                        if (AdrBauLabelId == 0)
                        {
                            this.AdrBau = null;
                        }
                        else
                        {
                            Adresse adresse;
                            // With the same id the existing address object is refreshed in place;
                            // a new id gets a fresh Adresse so the old record is not overwritten.
                            if (!adrBauIdChanged && AdrBau != null)
                                adresse = AdrBau;
                            else
                                adresse = new Adresse();
                            adresse.LabelId = adrBauId;
                            adresse.Anrede = adrBauNode.Attributes.GetNamedItem("anrede").InnerText;
                            adresse.Name = adrBauNode.Attributes.GetNamedItem("name").InnerText;
                            adresse.Name2 = adrBauNode.Attributes.GetNamedItem("name1").InnerText;
                            adresse.Strasse = adrBauNode.Attributes.GetNamedItem("strasse").InnerText;
                            adresse.PLZ = adrBauNode.Attributes.GetNamedItem("plz").InnerText;
                            adresse.Ort = adrBauNode.Attributes.GetNamedItem("ort").InnerText;
                            adresse.Suchwort = adrBauNode.InnerText;
                            adresse.Tel1 = adrBauNode.Attributes.GetNamedItem("tel1").InnerText;
                            adresse.Tel2 = adrBauNode.Attributes.GetNamedItem("tel2").InnerText;
                            adresse.Tel3 = adrBauNode.Attributes.GetNamedItem("tel3").InnerText;
                            adresse.Anmerkung = adrBauNode.Attributes.GetNamedItem("anmerk")?.InnerText;
                            adresse.KdAnmerkung = adrBauNode.Attributes.GetNamedItem("kdanmerk")?.InnerText;

                            debugStelle = 25;
                            var marketingSchluesselNummer = adrBauNode.Attributes.GetNamedItem("marketingnr");
                            var marketingSchluesselName = adrBauNode.Attributes.GetNamedItem("marketingname");
                            var marketingSchluesselWert = adrBauNode.Attributes.GetNamedItem("marketingtext");
                            // A parsable marketing number is always written to the settings; the
                            // key is added and saved on the address only when both address and key
                            // ids are positive, and then the name and text attributes must be
                            // present.
                            if(marketingSchluesselNummer != null && Int32.TryParse(marketingSchluesselNummer.InnerText, out int marketingSchluesselNr))
                            {
                                Einstellung.Schreiben(Einstellung.Keys.KdMarketingschluesselNummer, marketingSchluesselNr.ToString());
                                if (adresse.LabelId > 0 && marketingSchluesselNr > 0)
                                {
                                    adresse.MarketingSchluesselCollection.Add(new MarketingSchluessel(adresse.LabelId, marketingSchluesselNr)
                                    {
                                        Name = marketingSchluesselName.InnerText, //falls sich die Bezeichnung ändert
                                        Wert = marketingSchluesselWert.InnerText
                                    });
                                    adresse.MarketingSchluesselCollection.SaveToDb();
                                }
                                else
                                {
                                    adresse.MarketingSchluesselCollection.UpdateAndNotifyKdMarketingSchluessel();
                                }
                            }
                            this.AdrBau = adresse;
                        }
                   }
                }
                debugStelle = 26;
                var adrRgNode = kdNode.SelectSingleNode("adrrg");
                // The billing address is applied directly, not through ChangePropertySolriraSide;
                // an existing AdrRg object receives all new values including its LabelId.
                if (adrRgNode != null)
                {
                    int adrRgId = Convert.ToInt32(adrRgNode.Attributes.GetNamedItem("id").Value);
                    Adresse adresse;
                    // A fresh Adresse is only created when the order has no billing address yet.
                    if (this.AdrRg != null)
                        adresse = this.AdrRg;
                    else
                        adresse = new Adresse();

                    adresse.LabelId = adrRgId;
                    adresse.Anrede = adrRgNode.Attributes.GetNamedItem("anrede").InnerText;
                    adresse.Name = adrRgNode.Attributes.GetNamedItem("name").InnerText;
                    adresse.Name2 = adrRgNode.Attributes.GetNamedItem("name1").InnerText;
                    adresse.Strasse = adrRgNode.Attributes.GetNamedItem("strasse").InnerText;
                    adresse.PLZ = adrRgNode.Attributes.GetNamedItem("plz").InnerText;
                    adresse.Ort = adrRgNode.Attributes.GetNamedItem("ort").InnerText;
                    adresse.Suchwort = adrRgNode.InnerText;
                    adresse.Tel1 = adrRgNode.Attributes.GetNamedItem("tel1").InnerText;
                    adresse.Tel2 = adrRgNode.Attributes.GetNamedItem("tel2").InnerText;
                    adresse.Tel3 = adrRgNode.Attributes.GetNamedItem("tel3").InnerText;

                    this.AdrRg = adresse;
                }
                debugStelle = 27;
                // The contact is loaded or created by its adtellfdnr, filled from the element,
                // tied to the site address and saved, and the order keeps its local Id; a missing
                // element clears the contact.
                var ansprechpartnerNode = kdNode.SelectSingleNode("ansprechpartner");
                if (ansprechpartnerNode != null)
                {
                    int ansprechpartnerId = Tools.Obj2Int(ansprechpartnerNode.Attributes.GetNamedItem("adtellfdnr").InnerText);
                    var ansprechpartner = Adtel.GetFromDbByLabelId(ansprechpartnerId);
                    if (ansprechpartner == null)
                        ansprechpartner = new Adtel();
                    ansprechpartner.LabelId = ansprechpartnerId;
                    ansprechpartner.Name = ansprechpartnerNode.InnerText;
                    ansprechpartner.Name2 = ansprechpartnerNode.Attributes.GetNamedItem("name2").InnerText;
                    ansprechpartner.Tel1 = ansprechpartnerNode.Attributes.GetNamedItem("tel").InnerText;
                    ansprechpartner.Tel2 = ansprechpartnerNode.Attributes.GetNamedItem("tel2").InnerText;
                    ansprechpartner.Tel3 = ansprechpartnerNode.Attributes.GetNamedItem("tel3").InnerText;
                    // AdrBauLabelId has already been set from the reply above, so the contact
                    // points to the current site address.
                    ansprechpartner.AddressLabelId = this.AdrBauLabelId;
                    if (ansprechpartnerNode.Attributes.GetNamedItem("email") != null)
                    {
                        ansprechpartner.EMail = ansprechpartnerNode.Attributes.GetNamedItem("email").InnerText;
                    }
                    ansprechpartner.SaveToDb();
                    // The local Id is known only after SaveToDb, which is why the link is set
                    // afterwards.
                    this.AdTelId = ansprechpartner.Id;
                }
                else
                    this.Ansprechpartner = null;
                debugStelle = 28;
                var anlageNode = kdNode.SelectSingleNode("anlage");
                // The plant is only changed when the server id was applied: id 0 removes it, a
                // different id loads the stored plant or creates one from the element, and the key
                // number is refreshed for a stored plant.
                if (anlageNode != null)
                {
                    int anlageId = Int32.Parse(anlageNode.Attributes.GetNamedItem("id").Value);
                    string schluesselNummerAnlage = anlageNode.Attributes?.GetNamedItem("schluesselnr")?.InnerText;
                    // The key number is read before the change check; with the same id as before
                    // the plant object is left as it is.
                    if (this.ChangePropertySolriraSide("AnlageLabelId", anlageId))
                    {
                        if (anlageId == 0)
                        {
                            this.Anlage = null;
                        }
                        else if (this.Anlage == null || this.Anlage.LabelId != anlageId)
                        {
                            // A plant loaded here is not saved; it is saved later only by the
                            // dependency refresh.
                            this.Anlage = Anlage.GetFromDb(anlageId);

                            if (this.Anlage == null)
                            {
                                this.Anlage = new Anlage
                                {
                                    LabelId = anlageId,
                                    Anlagename = anlageNode.InnerText,
                                    SchluesselNr = schluesselNummerAnlage
                                };
                            }
                            else
                            {
                                this.Anlage.SchluesselNr = schluesselNummerAnlage;
                            }
                        }
                    }
                }
                debugStelle = 29;
                //StatusNeu
                var shouldUseStatusKdNode = true;
                // The statusneu element is required; when its id attribute is missing or not a
                // number, the old status element is used instead.
                var statusNeuNode = kdNode.SelectSingleNode("statusneu");
                var statusNeuNodeId = statusNeuNode.Attributes.GetNamedItem("id");
                // A status found locally is reused; otherwise a new status is built from the
                // number and the element text.
                if (statusNeuNodeId != null && Int32.TryParse(statusNeuNodeId.InnerText, out int statusneu))
                {
                    shouldUseStatusKdNode = false;
                    if (this.ChangePropertySolriraSide("Statusnummer", statusneu))
                    {
                        var status = KDStatus.GetFromDbByStatusnummer(statusneu);
                        if (status != null)
                        {
                            this.Status = status;
                        }
                        else
                        {
                            string statustext = statusNeuNode.InnerText;
                            this.Status = new KDStatus { Statusnummer = statusneu, Statustext = statustext };
                        }
                    }
                }
                //Status
                if (shouldUseStatusKdNode)
                {
                    // The old numbering is converted with OldStatusnummerToStatusnummer before it
                    // is applied, so both paths store current status numbers.
                    var statusNode = kdNode.SelectSingleNode("status");
                    if (statusNode != null)
                    {
                        // The id attribute of the old status element is required and must parse,
                        // otherwise the refresh ends in the catch block.
                        statusneu = KDStatus.OldStatusnummerToStatusnummer(Int32.Parse(statusNode.Attributes.GetNamedItem("id").InnerText));
                        if (this.ChangePropertySolriraSide("Statusnummer", statusneu))
                        {
                            var status = KDStatus.GetFromDbByStatusnummer(statusneu);
                            if (status != null)
                            {
                                this.Status = status;
                            }
                            else
                            {
                                string statustext =  statusNode.InnerText;
                                this.Status = new KDStatus { Statusnummer = statusneu, Statustext = statustext };
                            }
                        }
                    }
                }
                debugStelle = 30;
                var prioritaetNode = kdNode.SelectSingleNode("prioritaet");
                if (prioritaetNode != null)
                {
                    int prioritaetNummer = Int32.Parse(prioritaetNode.Attributes.GetNamedItem("id").InnerText);
                    // The priority object is only replaced when the server number was applied; a
                    // stored priority gets the server text only when that text is non-empty and
                    // different.
                    if (ChangePropertySolriraSide("PrioritaetNummer", prioritaetNummer))
                    {
                        Prioritaet prioritaet = Prioritaet.GetFromDbByNummer(prioritaetNummer);
                        if (prioritaet == null)
                        {
                            prioritaet = new Prioritaet { Nummer = prioritaetNummer, Text = prioritaetNode.InnerText };
                        }
                        else if (!String.IsNullOrEmpty(prioritaetNode.InnerText) && prioritaetNode.InnerText != prioritaet.Text)
                        {
                            prioritaet.Text = prioritaetNode.InnerText;
                        }
                        // The colour is compared case-insensitively with the stored hex value and
                        // converted only when it differs.
                        var solriraColorNode = prioritaetNode.Attributes.GetNamedItem("farbe");
                        if (solriraColorNode != null)
                        {
                            string solriraHexColor = solriraColorNode.InnerText;
                            if (solriraHexColor.ToLower() != prioritaet.Color.ToLower())
                            {
                                prioritaet.SetColorData(Tools.ConvertHexColorToWinColor(solriraHexColor));
                            }
                        }
                        this.Prioritaet = prioritaet;
                    }
                }
                debugStelle = 31;
                // anzbilder and anzdoks are required, whereas a missing checklist count becomes 0.
                this.AnzBilder = Int32.Parse(kdNode.SelectSingleNode("anzbilder").InnerText);
                this.AnzDoks = Int32.Parse(kdNode.SelectSingleNode("anzdoks").InnerText);
                // Only the first anz_listen element below kdcheckinfo is read.
                this.AnzChecklisten = Int32.Parse(kdNode.SelectSingleNode("kdcheckinfo/anz_listen")?.InnerText ?? "0");
                // A customer email already stored locally is kept; the server value only fills an
                // empty one.
                if (String.IsNullOrEmpty(this.KundenEmail))
                {
                    this.KundenEmail = kdNode.SelectSingleNode("kundenemail").InnerText;
                }
                this.Mattext = kdNode.SelectSingleNode("mattextlfdnr").InnerText;
                debugStelle = 32;
                // Only the value 0 means the customer may sign; any other value means no
                // signature, and a missing element means the customer may sign.
                var keineUnterschriftNode = kdNode.SelectSingleNode("keineUnterschrift");
                if (keineUnterschriftNode != null)
                {
                    IsSignableByCustomer = keineUnterschriftNode.InnerText == "0";
                }
                else IsSignableByCustomer = true;
                // A missing element keeps the current option id, whereas text that is not a number
                // resets it to 0.
                var lmOptionNode = kdNode.SelectSingleNode("lmoptionlfdnr");
                if (lmOptionNode != null)
                {
                    if (Int32.TryParse(lmOptionNode.InnerText, out int lmOptionLabel))
                    {
                        this.LMOptionLabelId = lmOptionLabel;
                    }
                    else
                    {
                        this.LMOptionLabelId = 0;
                    }
                }

                // Material errors are collected and do not end the refresh.
                if (this.MatLabelId > 0)
                {
                    string matError = await this.UpdateMaterial();
                    if (!String.IsNullOrEmpty(matError))
                        errorMessages.Add(matError);
                }
                // Refreshes the plant, then the order's checklist, then the logbook of the site
                // address, collecting error texts instead of stopping at the first one.
                if (updateDependencies)
                {

                    await UpdateAnlageAndItsDependencies(errorMessages).ConfigureAwait(false);
                    debugStelle = 33;
                    // The checklist is only fetched when no check item groups are stored locally,
                    // so existing local checklists are kept.
                    var checkliste = PrisaRo.Models.Checkliste.GetFromDbByAuftrag(this);
                    if (checkliste.CheckItemGroups.Count < 1)
                    {
                        fehler = await checkliste.UpdateFromSolrira();
                        if (fehler != "")
                        {
                            errorMessages.Add("Fehler beim Abgleich der Checkliste: " + fehler);
                        }
                    }
                    debugStelle = 34;
                    var logbuch = new LogbuchModel("", "");
                    // Requests up to 10 logbook entries for the site address and saves them
                    // locally.
                    LogbuchModel.LogbuchParameters logbuchParameters = new LogbuchModel.LogbuchParameters()
                    {
                        AdresseId = this.AdrBauLabelId,
                        LimitIfOnline = 10,
                        SaveToDb = true
                    };
                    debugStelle = 35;
                    fehler = await logbuch.Update(logbuchParameters);
                    if (fehler != "")
                    {
                        errorMessages.Add("Fehler beim Abgleich des Logbuches: " + fehler);
                    }
                    debugStelle = 36;
                    // Collected errors are joined under one header line, one message per line, for
                    // example the header for order A-77 followed by the plant and logbook
                    // messages.
                    if (errorMessages.Count > 0)
                    {
                        this.IsUpdating = false;
                        return errorMessages.Aggregate($"Fehler beim Abgleich des Auftrages {Auftrnr}: {Environment.NewLine}", (string result, string entry) => $"{result}{entry}{Environment.NewLine}");
                    }
                    // The change time from the reply is stored only when the dependency refresh
                    // finished without errors.
                    this.Zeitstempel = aenderungsdatum;
                }
            }
            catch (Exception ex)
            {
                // The log entry carries the exception message, order ids and the step reached; the
                // flag is reset and the exception message becomes the return value.
                string hintTitle = "KDAuftrUpdateFromSolrira";
                var hintValues = new Dictionary<string, string>
                {
                   { "Exc", ex.Message },
                   { "KdLfdNr", this.LabelId.ToString() },
                   { "KdAuftrNr", this.Auftrnr },
                   { "DebugStelle", debugStelle.ToString() }
                };
                Tools.OnlineLog(hintTitle, hintValues, throwExceptionLog: true);
                this.IsUpdating = false;
                return ex.Message;
            }

            this.IsUpdating = false;
            return "";
        }


        /// <summary>
        /// Refreshes the linked plant from the server and saves it; the first error is added to
        /// errorMessages and ends the method.
        /// </summary>
        private async Task UpdateAnlageAndItsDependencies(List<string> errorMessages)
        {
            bool updateAnlageAktiv = true;
            // Runs only when the order has both a non-zero plant id and a loaded plant object.
            if (this.AnlageLabelId != 0 && this.Anlage != null && updateAnlageAktiv)
            {
                string fehler = await this.Anlage.UpdateFromSolrira().ConfigureAwait(false);
                if (fehler != "")
                {
                    errorMessages.Add("Fehler beim Abgleich der Anlage: " + fehler);
                    return;
                }

                // The plant is saved only after a successful refresh.
                this.Anlage.SaveToDb();
                bool updateGeraeteChecklisteAktiv = false;

                if (this.Anlage.IsGeraet || !updateGeraeteChecklisteAktiv)
                {
                    return;
                }

                await UpdateGeraet(errorMessages);
            }
        }
        
        /// <summary>
        /// Fetches the checklist of a device only when none is stored locally, adding any error
        /// behind the given prefix.
        /// </summary>
        private async Task UpdateDeviceCheckliste(Anlage anlage, string errorMessage, List<string> errorMessages)
        {
            var deviceCheckliste = PrisaRo.Models.Checkliste.GetFromDbByAnlage(anlage);
            // Existing local check item groups keep the server from being asked again.
            if (deviceCheckliste.CheckItemGroups.Count < 1)
            {
                string deviceErrorMessage = await deviceCheckliste.UpdateFromSolrira().ConfigureAwait(false);
                if (deviceErrorMessage != "")
                {
                    errorMessages.Add(errorMessage + deviceErrorMessage);
                }
            }
        }

        /// <summary>
        /// Fetches the ids of devices below the plant, then refreshes and saves each one in turn;
        /// the first failure adds a message and stops the loop, leaving later devices as they were.
        /// </summary>
        private async Task UpdateGeraet(List<string> errorMessages)
        {
            var subdevicesResult = await GetLabelIdsOfSubDevices(Anlage.LabelId).ConfigureAwait(false);
            var fehler = subdevicesResult.Item1;
            var labelIdsOfSubDevices = subdevicesResult.Item2;
            // An error while listing devices ends here with no device touched.
            if (fehler != string.Empty)
            {
                errorMessages.Add("Fehler beim Abgleich der Geräte: " + fehler);
                return;
            }

            bool updateGerateChecklist = false;

            foreach (int subdeviceId in labelIdsOfSubDevices)
            {
                // A device unknown locally starts as a new plant with only its id and is filled by
                // its own refresh.
                var subdevice = Anlage.GetFromDb(subdeviceId) ?? new Anlage() { LabelId = subdeviceId };
                var subErrorMessage = await subdevice.UpdateFromSolrira().ConfigureAwait(false);
                if (subErrorMessage != string.Empty)
                {
                    errorMessages.Add("Fehler beim Abgleich der Geräte: " + subErrorMessage);
                    return;
                }
                subdevice.SaveToDb();
                if (updateGerateChecklist) 
                {
                    await UpdateDeviceCheckliste(subdevice, "Fehler beim Abgleich der Checkliste eines Gerätes: ", errorMessages)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Asks for all plants whose main number is the given plant and returns the error text with
        /// their ids; on error the list is empty.
        /// </summary>
        private async Task<(string, List<int>)> GetLabelIdsOfSubDevices(int anlageId)
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("hauptnummer", anlageId.ToString());
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Anlagen, parameters);
            string fehler = await RequestHandler.Instance.SendRequestAndValidateResponse(true).ConfigureAwait(false);
            // ResponseXml is read before the error check, but its nodes are only parsed when the
            // request succeeded.
            XmlNodeList anlageNodes = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/anlagen/anlage");
            List<int> subLabelIds = new List<int>();
            if (fehler == string.Empty)
            {
                subLabelIds = anlageNodes.Cast<XmlNode>().Select(x => Int32.Parse(x.Attributes.GetNamedItem("id").InnerText)).ToList();
            }
            return (fehler, subLabelIds);
        }

        /// <summary>
        /// Reassigns the order to another fitter on the server first; the local record only changes
        /// after the server accepted the change.
        /// </summary>
        public async Task<string> ChangeMitarbeiter(Personal personal)
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "kdlfdnr", this.LabelId.ToString() },
                { "montnr", personal.LabelId.ToString() }
            };
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.KdChangeMonteur, parameters);
            string fehler = (await RequestHandler.Instance.SendRequestAndValidateResponse(true));
            if (fehler != "")
            {
                return fehler;
            }
            // The order is attached before the fitter is set, so SaveChanges stores the new
            // assignment.
            using (SqliteDB dbContext = new SqliteDB())
            {
                dbContext.KDAuftraege.Attach(this);
                this.Monteur = personal;
                dbContext.SaveChanges();
            }
            return "";
        }

        /// <summary>
        /// Deletes the customer signature record and clears the reference on the order in a new
        /// context.
        /// </summary>
        public void DeleteUnterschriftKunde()
        {
            Data.Database.Unterschrift.DeleteUnterschrift(this.UnterschriftKunde);
            using (SqliteDB dbContext = new SqliteDB())
            {
                dbContext.Attach<KDAuftr>(this);
                this.UnterschriftKunde = null;
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes the technician signature record and clears the reference on the order in a new
        /// context.
        /// </summary>
        public void DeleteUnterschriftTechniker()
        {
            Data.Database.Unterschrift.DeleteUnterschrift(this.UnterschriftTechniker);
            using (SqliteDB dbContext = new SqliteDB())
            {
                dbContext.Attach<KDAuftr>(this);
                this.UnterschriftTechniker = null;
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Removes this order from the database, optionally with its already uploaded data; a
        /// passed context is used and left open, while a context created here is disposed in the
        /// finally block even when saving fails.
        /// </summary>
        public void DeleteFromDb(bool deleteDependencies, SqliteDB dbContext = null)
        {
            bool mustDispose = false;
            if (dbContext == null)
            {
                dbContext = new SqliteDB();
                mustDispose = true;
            }

            try
            {
                // Only services marked Uploaded and signatures marked Done are removed; data still
                // waiting for upload stays in the database.
                if (deleteDependencies)
                {
                    //Wenn Auftrag erfolgreich nach Solrira gesendet wurde und Sende-Flag entsprechend gesetzt ist in der App ist der Auftrag nicht mehr aufrufar. Daher nicht mehr benötigt bzw. hochladbar.
                    dbContext.RemoveRange(dbContext.Leistungen.Where(l => l.KdLfdnr == this.LabelId && l.UploadStatus == PrisaRo.UploadStatus.Uploaded));
                    if (UnterschriftTechniker != null && UnterschriftTechniker.UploadStatus == Database.SignatureUploadStatus.Done)
                    {
                        DeleteUnterschriftTechniker();
                    }
                    if (UnterschriftKunde != null && UnterschriftKunde.UploadStatus == Database.SignatureUploadStatus.Done)
                    {
                        DeleteUnterschriftKunde();
                    }
                }
                // The order row is removed in every case, after any dependent data.
                dbContext.KDAuftraege.Remove(this);
                dbContext.SaveChanges();
            }
            finally
            {
                if (mustDispose)
                    dbContext.Dispose();
            }
        }
        
        /// <summary>
        /// Uploads the material document that belongs to this order; without such a document there
        /// is nothing to send and an empty string is returned.
        /// </summary>
        public async Task<string> UploadMaterial(ILoader loader)
        {
            // The upload needs the server LabelId, so an order the server does not know yet gets a
            // message instead.
            if (this.LabelId == 0)
                return "Das Material kann erst hochgeladen werden, wenn Solrira den Auftrag kennt.";

            MatDokument dok = MatDokument.GetOwnDokumentByKdLabelId(this.LabelId);
            if (dok == null)
                return "";

            loader?.SetMessage("Material zum Auftrag " + Auftrnr + " wird hochgeladen.");
            // The upload runs on a dedicated HttpHandler that is disposed afterwards; its result
            // text is returned unchanged.
            using (HttpHandler httpHandler = new HttpHandler())
            {
                return await httpHandler.UploadMaterial(dok.Id);
            }
        }

        /// <summary>
        /// Uploads only the signatures that are not yet marked Done; when none are pending, every
        /// local signature record stored under this order's LabelId is deleted and an empty string
        /// is returned.
        /// </summary>
        public async Task<string> UploadSignatures(ILoader loader = null)
        {
            PrisaRo.Data.Database.Unterschrift unterschriftKunde = null;
            if (this.UnterschriftKunde != null && this.UnterschriftKunde.UploadStatus != PrisaRo.Data.Database.SignatureUploadStatus.Done)
            {
                unterschriftKunde = this.UnterschriftKunde;
            }

            PrisaRo.Data.Database.Unterschrift unterschriftTechniker = null;
            if(this.UnterschriftTechniker != null && this.UnterschriftTechniker.UploadStatus != PrisaRo.Data.Database.SignatureUploadStatus.Done)
            {
                unterschriftTechniker = this.UnterschriftTechniker;
            }

            // With both signatures either absent or already uploaded, the stored signature records
            // of this order are no longer needed.
            if(unterschriftKunde == null && unterschriftTechniker == null)
            {
                using (SqliteDB dbContext = new SqliteDB())
                {
                    foreach (PrisaRo.Data.Database.Unterschrift unterschrift in dbContext.Unterschriften.Where(u => u.KdLabelId == this.LabelId))
                        PrisaRo.Data.Database.Unterschrift.DeleteUnterschrift(unterschrift);
                }

                return "";
            }

            // The screen is kept on while the signatures are sent and released once the handler
            // returns.
            DeviceDisplay.KeepScreenOn = true;
            loader?.SetMessage("Unterschriften zum Auftrag " + Auftrnr + " werden hochgeladen.");
            string resultString;
            using (HttpHandler requestHandler = new HttpHandler())
            {
                resultString = await requestHandler.UploadUnterschriften(unterschriftTechniker, unterschriftKunde);
            }

            DeviceDisplay.KeepScreenOn = false;
            return resultString;
        }

        #region "Property changing functions"

        /// <summary>
        /// Applies a server value to a property named by a string. Without a backup the value is
        /// set directly and true is returned; with a backup the backup decides. Callers use true to
        /// refresh objects that depend on the property.
        /// </summary>
        public bool ChangePropertySolriraSide(string propertyname, object solriraValue)
        {
            // An unknown property name throws ArgumentException, so every name passed in must
            // match a public property exactly.
            System.Reflection.PropertyInfo propertyInfo = this.GetType().GetProperty(propertyname);
            if (propertyInfo == null)
            {
                throw new ArgumentException($"Es existiert keine Property '{propertyname}' in der Auftragstabelle.");
            }
            // Without pending user edits the server value always wins.
            if (EntityBackup == null)
            {
                propertyInfo.SetValue(this, solriraValue);
                return true;
            }
            // When the backup reports BackupDeleted it no longer holds this property, and an empty
            // backup is deleted and cleared; the method then returns true.
            PropertyStateSolriraSide state = EntityBackup.ChangePropertySolriraSide(propertyname, solriraValue);
            if (state == PropertyStateSolriraSide.BackupDeleted)
            {
                if (this.EntityBackup.IsEmpty)
                {
                    this.EntityBackup.DeleteFromDb();
                    this.EntityBackup = null;
                }
                return true;
            }
            // Any other state returns true only when the backup reports that the new value was
            // assigned.
            return (state == PropertyStateSolriraSide.NewValueAssigned);
        }

        /// <summary>
        /// Records a user edit of a property named by a string; the first edit creates the backup
        /// from this object, later ones update it, and an edit that leaves the backup empty removes
        /// it.
        /// </summary>
        public void ChangePropertyUserSide(string propertyname, object newValue)
        {
            System.Reflection.PropertyInfo propertyInfo = this.GetType().GetProperty(propertyname);
            if (propertyInfo == null)
            {
                throw new ArgumentException($"Es existiert keine Property '{propertyname}' in der Auftragstabelle.");
            }
            object oldValue = propertyInfo.GetValue(this);
            // Values are compared with Equals on the boxed objects, so setting the value already
            // held does nothing and creates no backup.
            if (oldValue != null ? oldValue.Equals(newValue) : newValue == null)
            {
                return;
            }

            // The backup is created from this object before the change is recorded, and the
            // property name becomes a ChangedProperties key for the next upload.
            if (this.EntityBackup == null)
            {
                var backup = EntityBackup.CreateEntityBackupByLabelObject(this);
                backup.ChangePropertyUserSide(propertyname, newValue);
                this.EntityBackup = backup;
            }
            else
            {
                // When a change leaves the backup empty, the backup is deleted and cleared, so no
                // upload is pending anymore.
                PropertyStateUserSide state = this.EntityBackup.ChangePropertyUserSide(propertyname, newValue);
                if (state == PropertyStateUserSide.BackupDeletedAndNewValueAssigned && this.EntityBackup.IsEmpty)
                {
                    this.EntityBackup.DeleteFromDb();
                    this.EntityBackup = null;
                }
            }
        }

        /// <summary>
        /// Attaches the order to a new context, applies the new schedule as user edits and saves,
        /// so both the properties and the backup reference are stored.
        /// </summary>
        public void ChangeAndSaveTermineingrenzungUserSide(PrisaRo.Models.CalendarInterval termineingrenzung)
        {
            using (SqliteDB dbContext = new SqliteDB())
            {
                dbContext.KDAuftraege.Attach(this);
                SetTermineingrenzungUserSide(termineingrenzung);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Writes a schedule as user edits, setting one kind and resetting the others; the
        /// durations are whole minutes cut toward zero, so 90.5 minutes are stored as 90.
        /// </summary>
        private void SetTermineingrenzungUserSide(PrisaRo.Models.CalendarInterval termineingrenzung)
        {
            // A null schedule resets all five schedule values and the duration, then stores null
            // in the backing field and raises the change notification.
            if (termineingrenzung == null)
            {
                this.ChangePropertyUserSide("TerminVon", null);
                this.ChangePropertyUserSide("TerminBis", null);
                this.ChangePropertyUserSide("TerminJahr", 0);
                this.ChangePropertyUserSide("TerminMonat", 0);
                this.ChangePropertyUserSide("TerminWoche", 0);
                this.ChangePropertyUserSide("TerminDauerMinutes", 0);
                _Termineingrenzung = termineingrenzung;
                NotifyPropertyChanged("Termineingrenzung");
                return;
            }

            // A date range sets start and end and resets year, month and week; a schedule that is
            // none of the three kinds changes nothing.
            if (termineingrenzung.IsDatumtermin)
            {
                DatetimeInterval datetimeInterval = termineingrenzung.DatetimeInterval.Value;
                this.ChangePropertyUserSide("TerminVon", datetimeInterval.Start);
                this.ChangePropertyUserSide("TerminBis", datetimeInterval.Ende);
                this.ChangePropertyUserSide("TerminJahr", 0);
                this.ChangePropertyUserSide("TerminMonat", 0);
                this.ChangePropertyUserSide("TerminWoche", 0);
                // The backing field is assigned directly and the notification raised by hand, as
                // in the month and week branches below.
                this.ChangePropertyUserSide("TerminDauerMinutes", (int)termineingrenzung.Dauer.TotalMinutes);
                _Termineingrenzung = termineingrenzung;
                NotifyPropertyChanged("Termineingrenzung");
            }
            else if (termineingrenzung.CalendarMonth is CalendarMonth calendarMonth)
            {
                this.ChangePropertyUserSide("TerminVon", null);
                this.ChangePropertyUserSide("TerminBis", null);
                this.ChangePropertyUserSide("TerminJahr", calendarMonth.Jahr);
                this.ChangePropertyUserSide("TerminMonat", calendarMonth.Monatszahl);
                this.ChangePropertyUserSide("TerminWoche", 0);
                this.ChangePropertyUserSide("TerminDauerMinutes", (int)termineingrenzung.Dauer.TotalMinutes);
                _Termineingrenzung = termineingrenzung;
                NotifyPropertyChanged("Termineingrenzung");
            }
            else if (termineingrenzung.Kalenderwoche is Kalenderwoche kalenderwoche)
            {
                this.ChangePropertyUserSide("TerminVon", null);
                this.ChangePropertyUserSide("TerminBis", null);
                this.ChangePropertyUserSide("TerminJahr", kalenderwoche.Jahr);
                this.ChangePropertyUserSide("TerminMonat", 0);
                this.ChangePropertyUserSide("TerminWoche", kalenderwoche.Woche);
                this.ChangePropertyUserSide("TerminDauerMinutes", (int)termineingrenzung.Dauer.TotalMinutes);
                _Termineingrenzung = termineingrenzung;
                NotifyPropertyChanged("Termineingrenzung");
            }
        }

        /// <summary>
        /// Shows the order by its order number, which is null or empty while none has been
        /// assigned.
        /// </summary>
        public override string ToString()
        {
            return Auftrnr;
        }
        #endregion

    }
}
