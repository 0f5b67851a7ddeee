/*
 * Sends data recorded on the device to the server, one kind of record at a time. UploadAll first
 * pings the server, then runs a fixed list of steps; each step returns error messages, and an
 * empty string or empty list means success. All requests of one instance share a single lazily
 * created HttpHandler: PrepareRequestXml builds a new request, the caller adds elements to
 * RequestXml, and SendRequestAndValidateResponse sends it, so two requests must never be built at
 * the same time. Local records are read from SQLite in short-lived contexts. After a successful
 * send, a record is marked as uploaded, its change mark is reset or it is deleted, so a later run
 * resends only what is still outstanding.
 */
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;

namespace PrisaRo.Models
{
    /// <summary>
    /// Lädt die auf dem Gerät erfassten Daten nach Solrira hoch: Leistungen, abgeschlossene Aufträge (mit Material, Checkliste,
    /// Fotos, Unterschriften), neue Aufträge, Material- und Dateidokumente, Anlagen, Karteikarten, Service-Sticker, Zeitmeldungen und Fotos.
    /// Gibt Fehlermeldungen zurück (leere Liste bzw. "" = alles hochgeladen) und zeigt den Fortschritt im LoadingOverlay.
    /// </summary>
    public class Uploader : IDisposable
    {
        /// <summary>
        /// Decimal numbers are formatted with a comma as the decimal separator, e.g. 1.5 is sent as
        /// "1,5".
        /// </summary>
        private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Null when the caller passes no overlay; most methods use it with ?., and the
        /// LoadingOverlay property creates it when first needed.
        /// </summary>
        private LoadingOverlay _LoadingOverlay;
        /// <summary>
        /// Created on first use through Handler and released by Dispose. Every request of this
        /// instance overwrites its request XML.
        /// </summary>
        private HttpHandler _Handler;

        /// <summary>
        /// Fortschrittsanzeige; wird erst beim ersten Zugriff erzeugt, wenn der Aufrufer keine mitgibt
        /// </summary>
        public LoadingOverlay LoadingOverlay => _LoadingOverlay ?? (_LoadingOverlay = new LoadingOverlay("", "Hochladen"));

        private HttpHandler Handler => _Handler ?? (_Handler = new HttpHandler());

        public Uploader(LoadingOverlay loadingOverlay = null)
        {
            _LoadingOverlay = loadingOverlay;
        }

        /// <summary>
        /// Only the handler is released; the overlay is closed by UploadAll and is not disposed
        /// here.
        /// </summary>
        public void Dispose()
        {
            _Handler?.Dispose();
            // Reset so that a later request through Handler creates a new handler instead of using
            // the disposed one.
            _Handler = null;
        }

        #region Alles

        /// <summary>
        /// Lädt alles Hochladbare hoch; zeigt dazu das LoadingOverlay (falls noch nicht sichtbar) und schließt es am Ende
        /// </summary>
        public async Task<List<string>> UploadAll()
        {
            // Collects the messages of all steps; the caller receives an empty list when
            // everything was uploaded.
            var fehler = new List<string>();
            // Avoids pushing the overlay a second time when the caller has already shown it; if no
            // overlay was given, reading LoadingOverlay creates one here, so _LoadingOverlay is
            // set before the finally block runs.
            if (!IsLoadingOverlayShown())
                await LoadingOverlay.Show();
            // The screen stays on during a long upload; the finally block switches this off again.
            DeviceDisplay.KeepScreenOn = true;
            try
            {
                Melden("Verbindung zu Solrira wird geprüft");
                // Without a connection no step is attempted; the ping message is returned alone,
                // and the finally block still closes the overlay.
                string pingFehler = await Ping();
                if (pingFehler != "")
                {
                    fehler.Add(pingFehler);
                    return fehler;
                }

                // Steps run in this order. Fotos come last so that photos released by earlier
                // steps (UploadLeistung sets IsUploadable) and still not uploaded are picked up by
                // the final pass.
                var schritte = new List<(string text, Func<Task<List<string>>> schritt)>
                {
                    ("Zeitmeldungen werden hochgeladen", UploadZeitmeldungen),
                    ("Neue Aufträge werden hochgeladen", () => KDAuftraege.UploadNewOrders(_LoadingOverlay)),
                    ("Abgeschlossene Aufträge werden hochgeladen", UploadAbgeschlosseneAuftraege),
                    ("Leistungen werden hochgeladen", () => UploadLeistungen()),
                    ("Material wird hochgeladen", UploadMaterialdokumente),
                    ("Dateidokumente werden hochgeladen", () => new FiledocumentsUploader(new UploaderDocumentCollector().GetUploadableFileDocuments(), _LoadingOverlay).Upload()),
                    ("Anlagen werden hochgeladen", UploadAnlagen),
                    ("Karteikarten werden hochgeladen", UploadKarteikarten),
                    ("Service Sticker werden hochgeladen", UploadQrVerweise),
                    ("Fotos werden hochgeladen", () => UploadFotos(GetHochladbareFotos(null)))
                };

                for (int i = 0; i < schritte.Count; i++)
                {
                    // Progress is the share of steps already started, e.g. the third of ten steps
                    // (i = 2) shows 0.2; the loop never reaches 1.
                    Melden(schritte[i].text, (double)i / schritte.Count);
                    try
                    {
                        // Steps return "" entries for success, e.g. UploadZeitmeldungen, so empty
                        // messages are filtered out here.
                        fehler.AddRange((await schritte[i].schritt()).Where(f => !string.IsNullOrEmpty(f)));
                    }
                    catch (Exception ex)
                    {
                        // An exception in one step is logged and turned into a message, so the
                        // remaining steps still run.
                        Tools.OnlineLog("UploaderFehler", new Dictionary<string, string> { ["Schritt"] = schritte[i].text, ["Exc"] = ex.Message }, throwExceptionLog: true);
                        fehler.Add($"{schritte[i].text}: Es ist ein Fehler aufgetreten: {ex.Message}");
                    }
                }

                // Sent without data after all steps, even when some of them failed; a failure here
                // is only logged.
                await SendEndOfTransmission(null);
                return fehler;
            }
            finally
            {
                DeviceDisplay.KeepScreenOn = false;
                // Progress is cleared and the overlay closed on every exit, including the early
                // return after a failed ping.
                _LoadingOverlay.SetProgress(null);
                await _LoadingOverlay.FadeOutAndPop();
            }
        }

        /// <summary>
        /// Anzahl der hochladbaren Objekte (Item2 = false, wenn die Prüfung fehlgeschlagen ist)
        /// </summary>
        public (int, bool) GetNumberUploadableObjects()
        {
            // Mirrors the selections of the upload steps, so the number matches what UploadAll
            // would send.
            try
            {
                using (var db = new SqliteDB())
                {
                    // LabelIds of closed orders, each counted once; the Leistungen, material
                    // documents and files of these orders are excluded below because they belong
                    // to that order.
                    var abgeschlossen = db.KDAuftraege.Where(o => o.IsHochladbar == 1 && o.LabelId > 0).Select(o => o.LabelId).ToList();
                    int anzahl = abgeschlossen.Count;
                    // Orders not yet fully uploaded whose order entry is complete.
                    anzahl += db.KDAuftraege.Count(o => o.UploadStatus != OrderUploadStatus.Done && !o.IsOrderEntryIncomplete);
                    anzahl += db.Leistungen.Count(l => l.LabelId == 0 && l.IsFertig == 1 && l.UploadStatus != UploadStatus.Uploaded && l.KdLfdnr >= 0 && !abgeschlossen.Contains(l.KdLfdnr));
                    anzahl += db.MatDokumente.Count(d => d.IsUploadable && !abgeschlossen.Contains(d.KdAuftragId));
                    anzahl += db.Anlagen.Count(a => a.ModifiedInApp != 0);
                    // Counted per Anlage, because UploadKarteikarten sends one request for all
                    // changed entries of an Anlage.
                    anzahl += db.Karteieintraege.Where(k => k.ModifiedInApp != 0).Select(k => k.AnlageLabelId).Distinct().Count();
                    // Every stored reference is pending, since references are deleted once they
                    // are uploaded.
                    anzahl += db.QRVerweise.Count();
                    anzahl += db.Zeitmeldungen.Count(z => z.UploadStatus != UploadStatus.Uploaded);
                    anzahl += db.LocalFiles.Count(f => f.UploadStatus != FileUploadStatus.Done && f.IsUploadable && f.EntityTypeSource != FileEntityType.Material
                        && !abgeschlossen.Contains(f.KdAuftragLabelId));
                    return (anzahl, true);
                }
            }
            catch (Exception ex)
            {
                // (0, false) lets the caller tell a failed check from "nothing to upload".
                Tools.OnlineLog("UploaderAnzahl", new Dictionary<string, string> { ["Exc"] = ex.Message }, throwExceptionLog: true);
                return (0, false);
            }
        }

        /// <summary>
        /// Returns "" on success, otherwise the handler's error message.
        /// </summary>
        private async Task<string> Ping()
        {
            Handler.PrepareRequestXml(HttpHandler.Request.Ping);
            return await Handler.SendRequestAndValidateResponse();
        }

        /// <summary>
        /// Meldet Solrira das Ende einer Übertragung; ein Fehler dabei wird nur protokolliert, die Daten sind schon übertragen
        /// </summary>
        private async Task SendEndOfTransmission(IDictionary<string, string> daten)
        {
            // daten is null for the final message of UploadAll and carries lfdnr after a single
            // closed order.
            Handler.PrepareRequestXml(HttpHandler.Request.EndOfTransmission, daten);
            string fehler = await Handler.SendRequestAndValidateResponse();
            if (fehler != "")
                Tools.OnlineLog("EndOfTransmission", new Dictionary<string, string> { ["Fehler"] = fehler });
        }

        /// <summary>
        /// Without a current recorder there are no time reports, which counts as success.
        /// </summary>
        private async Task<List<string>> UploadZeitmeldungen()
        {
            var recorder = AttendanceRecorder.CurrentUser;
            if (recorder == null)
                return new List<string>();
            // The single message may be "", which UploadAll filters out.
            return new List<string> { await recorder.UploadTimeReports(true) };
        }

        #endregion

        #region Leistungen

        /// <summary>
        /// Fertige, noch nicht hochgeladene Leistungen eines Auftrags, eines Projekts (ohne Auftrag) oder (ohne Angabe) alle
        /// </summary>
        public List<Leistung> GetFertigeLeistungen(int auftragID = 0, int projektID = 0)
        {
            // Base filter: Leistungen without a LabelId, finished, and not yet uploaded; Failed
            // ones are included again and retried.
            using (var db = new SqliteDB())
            {
                var leistungen = db.Leistungen.Where(l => l.LabelId == 0 && l.IsFertig == 1 && l.UploadStatus != UploadStatus.Uploaded);
                // auftragID takes precedence: (5, 7) selects only Leistungen with KdLfdnr 5, and
                // the project filter is ignored.
                if (auftragID != 0)
                    leistungen = leistungen.Where(l => l.KdLfdnr == auftragID);
                else if (projektID != 0)
                    leistungen = leistungen.Where(l => l.ProjektLabelId == projektID && l.KdLfdnr == 0);
                else
                    leistungen = leistungen.Where(l => l.KdLfdnr >= 0); // Leistungen zu Entwürfen warten auf ihren Auftrag
                // Sent in the order of their local Id.
                return leistungen.OrderBy(l => l.Id).ToList();
            }
        }

        /// <summary>
        /// Lädt die fertigen Leistungen hoch (upload_leistung, je Leistung eine Anfrage); ihre Fotos werden danach hochladbar
        /// und mit uploadFotos gleich hochgeladen
        /// </summary>
        public async Task<List<string>> UploadLeistungen(int auftragID = 0, int projektID = 0, bool uploadFotos = true)
        {
            var fehler = new List<string>();
            var leistungen = GetFertigeLeistungen(auftragID, projektID);
            var hochgeladen = new List<int>();
            // Leistungen are sent one after another; a failed one is reported, and the rest are
            // still sent.
            for (int i = 0; i < leistungen.Count; i++)
            {
                Melden($"Leistung {i + 1} von {leistungen.Count} wird hochgeladen", (double)i / leistungen.Count);
                string meldung = await UploadLeistung(leistungen[i]);
                if (meldung != "")
                    fehler.Add($"Leistung vom {leistungen[i].Datum:dd.MM.yyyy}: {meldung}");
                else
                    hochgeladen.Add(leistungen[i].Id);
            }

            // Photos are uploaded only for Leistungen sent successfully in this run.
            // UploadKdAuftrag passes false and uploads the order's photos in its own photo step.
            if (uploadFotos && hochgeladen.Count > 0)
            {
                List<LocalFile> fotos;
                using (var db = new SqliteDB())
                {
                    // Picks up the photos that UploadLeistung has just marked as uploadable.
                    fotos = db.LocalFiles.Where(f => hochgeladen.Contains(f.LeistungId) && f.UploadStatus != FileUploadStatus.Done && f.IsUploadable).ToList();
                }
                fehler.AddRange(await UploadFotos(fotos));
            }
            return fehler;
        }

        /// <summary>
        /// Returns "" on success, otherwise the error message; the Leistung is saved as Uploaded or
        /// Failed either way.
        /// </summary>
        private async Task<string> UploadLeistung(Leistung leistung)
        {
            using (var db = new SqliteDB())
            {
                // The Leistung comes from another context; attaching it lets SaveChanges store the
                // Guid and MonteurId before anything is sent, so a retry uses the same Guid.
                db.Leistungen.Attach(leistung);
                if (leistung.Guid == 0)
                    leistung.Guid = Tools.GetTimestampGuid(); // damit Solrira eine wiederholte Übertragung erkennt
                // When no technician is set, the Leistung is booked for the current one.
                if (leistung.MonteurId == 0)
                    leistung.MonteurId = Personal.AktuelleMonteurIdentNr;
                db.SaveChanges();
            }

            Handler.PrepareRequestXml(HttpHandler.Request.UploadLeistung);
            XmlDocument doc = Handler.RequestXml;
            // PrepareRequestXml has created a new request; the Leistung becomes an element under
            // labelmobile/data.
            XmlElement node = (XmlElement)doc.SelectSingleNode("labelmobile/data").AppendChild(doc.CreateElement("leistung"));
            node.SetAttribute("guid", leistung.Guid.ToString());
            node.SetAttribute("appid", leistung.Id.ToString());
            // Kind writes null values as empty elements, so every child element is always present.
            Kind(node, "kdlfdnr", leistung.KdLfdnr);
            Kind(node, "projektlfdnr", leistung.ProjektLabelId);
            Kind(node, "persnr", leistung.MonteurId);
            Kind(node, "team", leistung.Team);
            Kind(node, "datum", leistung.Datum?.ToString("dd.MM.yyyy"));
            // Times use 24-hour hh:mm, e.g. 7:05 becomes "07:05".
            Kind(node, "vonzeit", leistung.VonZeit?.ToString(@"hh\:mm"));
            Kind(node, "biszeit", leistung.BisZeit?.ToString(@"hh\:mm"));
            // Whole minutes, e.g. a pause of 0:45 becomes "45".
            Kind(node, "pause", Minuten(leistung.Pause));
            TimeSpan? dauer = leistung.GetCalculatedDauer();
            Kind(node, "dauer", Minuten(dauer));
            // The same duration in hours with at most two decimals, e.g. 7:30 gives "7,5".
            Kind(node, "stunden", dauer?.TotalHours.ToString("0.##", Deutsch));
            Kind(node, "arbeitswerte", leistung.Arbeitswerte?.ToString(Deutsch));
            Kind(node, "fahrtzeit", Minuten(leistung.FahrtZeit));
            Kind(node, "fahrtzeitarbeitswerte", leistung.FahrtZeitArbeitswerte?.ToString(Deutsch));
            Kind(node, "inrechnung", Minuten(leistung.InRechnungZeit));
            Kind(node, "stundenart", leistung.StundenartLabelId);
            Kind(node, "arbeitsbereich", leistung.ArbeitsbereichLabelId);
            Kind(node, "arbeit", leistung.Arbeitstext);
            Kind(node, "ort", leistung.Ort);
            Kind(node, "anfahrtkm", leistung.AnfahrtKm.ToString(Deutsch));
            Kind(node, "ohneberechnung", leistung.OhneBerechnung);
            Kind(node, "zusatzarbeit", leistung.IsZusatzarbeit ? 1 : 0);
            Kind(node, "anmerkung", leistung.Buchungshinweis);
            XmlNode zulagenNode = node.AppendChild(doc.CreateElement("zulagen"));
            // Each surcharge with its quantity becomes a zulage element with id and menge
            // attributes.
            foreach (var (zulage, menge) in leistung.GetZulagenMitMengen(false))
            {
                XmlElement zulageNode = (XmlElement)zulagenNode.AppendChild(doc.CreateElement("zulage"));
                zulageNode.SetAttribute("id", zulage.LabelId.ToString());
                zulageNode.SetAttribute("menge", menge.ToString(Deutsch));
            }

            string fehler = await Handler.SendRequestAndValidateResponse();

            // A new context is used after the request; the Leistung is attached again to store its
            // result.
            using (var db = new SqliteDB())
            {
                db.Leistungen.Attach(leistung);
                if (fehler != "")
                {
                    // Failed keeps the Leistung selectable by GetFertigeLeistungen, so the next
                    // run sends it again.
                    leistung.UploadStatus = UploadStatus.Failed;
                    db.SaveChanges();
                    return fehler;
                }

                leistung.UploadStatus = UploadStatus.Uploaded;
                // The server's booking ids are read from the response and stored so they can be
                // passed on to photos and signatures.
                leistung.BuchungArbeitszeitLabelId = Tools.Obj2Int(Handler.ResponseXml.SelectSingleNode("labelmobile/content//buchung_arbeit")?.InnerText);
                leistung.BuchungFahrtzeitLabelId = Tools.Obj2Int(Handler.ResponseXml.SelectSingleNode("labelmobile/content//buchung_fahrt")?.InnerText);

                // Fotos der Leistung gehören jetzt zur Buchung und dürfen hochgeladen werden
                foreach (var foto in db.LocalFiles.Where(f => f.LeistungId == leistung.Id && f.UploadStatus != FileUploadStatus.Done).ToList())
                {
                    foto.IsUploadable = true;
                    // A photo keeps its own booking id when the response gives no positive one.
                    if (leistung.BuchungArbeitszeitLabelId > 0)
                        foto.BuchungArbeitszeitLabelId = leistung.BuchungArbeitszeitLabelId;
                }
                // The status, the booking ids and the photo changes are saved together.
                db.SaveChanges();
            }
            return "";
        }

        #endregion

        #region Aufträge

        /// <summary>
        /// Only closed orders that are already known to the server (LabelId &gt; 0) are uploaded.
        /// </summary>
        private async Task<List<string>> UploadAbgeschlosseneAuftraege()
        {
            List<KDAuftr> auftraege;
            using (var db = new SqliteDB())
            {
                auftraege = db.KDAuftraege.Where(o => o.IsHochladbar == 1 && o.LabelId > 0).ToList();
            }

            var fehler = new List<string>();
            foreach (var auftrag in auftraege)
            {
                // The order number prefixes the messages of all nested steps and is cleared after
                // the loop.
                _LoadingOverlay?.SetMessagePrefix($"Auftrag {auftrag.Auftrnr}: ");
                fehler.AddRange((await UploadKdAuftrag(auftrag)).Select(f => $"Auftrag {auftrag.Auftrnr}: {f}"));
            }
            _LoadingOverlay?.SetMessagePrefix("");
            return fehler;
        }

        /// <summary>
        /// Lädt einen abgeschlossenen Auftrag hoch: Leistungen, Material, Checkliste, Fotos, Unterschriften und zuletzt den Abschluss
        /// (kd_abschluss); danach wird der Auftrag vom Gerät entfernt. Bei Fehlern bleibt er für einen neuen Versuch erhalten.
        /// </summary>
        public async Task<List<string>> UploadKdAuftrag(KDAuftr auftrag)
        {
            // Messages are collected from every step; any message stops the order from being
            // closed.
            var fehler = new List<string>();
            if (auftrag == null)
            {
                fehler.Add("Der Auftrag konnte nicht zugeordnet werden.");
                return fehler;
            }
            // Without a server LabelId none of the following requests can name the order.
            if (auftrag.LabelId <= 0)
            {
                fehler.Add("Der Auftrag ist Solrira noch nicht bekannt und kann daher nicht abgeschlossen werden.");
                return fehler;
            }

            Melden("Leistungen werden hochgeladen");
            // Photos are not sent here; the photo step below sends all uploadable photos of the
            // order together.
            fehler.AddRange(await UploadLeistungen(auftrag.LabelId, 0, false));

            Melden("Material wird hochgeladen");
            // AddFehler ignores "", so only real messages count as errors.
            AddFehler(fehler, await auftrag.UploadMaterial(_LoadingOverlay));

            Melden("Checkliste wird hochgeladen");
            AddFehler(fehler, await UploadCheckliste(auftrag));

            Melden("Fotos werden hochgeladen");
            // Runs after the Leistungen so that the photos they have just released are included.
            fehler.AddRange(await UploadFotos(GetHochladbareFotos(auftrag.LabelId)));

            Melden("Unterschriften werden hochgeladen");
            // Must follow the Leistungen upload, because it copies the booking ids they have just
            // received.
            OrdneUnterschriftenBuchungenZu(auftrag);
            AddFehler(fehler, await auftrag.UploadSignatures(_LoadingOverlay));

            // On any error the order is neither closed nor deleted, so the next run repeats all
            // steps; Leistungen already marked as Uploaded are not sent again.
            if (fehler.Count > 0)
                return fehler;

            Melden("Auftrag wird abgeschlossen");
            string abschlussFehler = await SendKdAbschluss(auftrag);
            if (abschlussFehler != "")
            {
                fehler.Add(abschlussFehler);
                return fehler;
            }

            // The end of transmission for this order is sent only after a successful close, and
            // the order is removed from the device afterwards.
            await SendEndOfTransmission(new Dictionary<string, string> { ["lfdnr"] = auftrag.LabelId.ToString() });
            DeleteKdAuftragFromDevice(auftrag);
            return fehler;
        }

        /// <summary>
        /// Sends only rows marked as edited, grouped by Anlage and kept in their Reihenfolge within
        /// each Anlage.
        /// </summary>
        private async Task<string> UploadCheckliste(KDAuftr auftrag)
        {
            List<KDCheck> zeilen;
            using (var db = new SqliteDB())
            {
                zeilen = db.Checklisten.Where(c => c.KdAuftragId == auftrag.LabelId && c.Bearbeitet).OrderBy(c => c.AnlageId).ThenBy(c => c.Reihenfolge).ToList();
            }
            // An order without edited rows sends no request and counts as success.
            if (zeilen.Count == 0)
                return "";

            Handler.PrepareRequestXml(HttpHandler.Request.UploadCheckliste, new Dictionary<string, string> { ["kdlfdnr"] = auftrag.LabelId.ToString() });
            XmlDocument doc = Handler.RequestXml;
            XmlNode listeNode = doc.SelectSingleNode("labelmobile/data").AppendChild(doc.CreateElement("checkliste"));
            foreach (var zeile in zeilen)
            {
                // Attribute wie in kd_check; Kennzeichen sind gesetzt, wenn nicht leer
                XmlElement z = (XmlElement)listeNode.AppendChild(doc.CreateElement("zeile"));
                z.SetAttribute("lfdnr", zeile.LabelId.ToString());
                z.SetAttribute("kdlfdnr", zeile.KdAuftragId.ToString());
                z.SetAttribute("anlagelfdnr", zeile.AnlageId.ToString());
                z.SetAttribute("art", ((int)zeile.Art).ToString());
                // Flags are sent as "1" when set and as an empty string otherwise.
                z.SetAttribute("ok", zeile.OK ? "1" : "");
                z.SetAttribute("nichtok", zeile.NichtOK ? "1" : "");
                z.SetAttribute("korrigiert", zeile.Korrigiert ? "1" : "");
                z.SetAttribute("aktiv", zeile.Aktiv ? "1" : "");
                z.SetAttribute("anzahl", zeile.Anzahl.ToString(Deutsch));
                z.SetAttribute("ausführungsdatum", zeile.Ausgefuehrt.ToString("dd.MM.yyyy"));
                z.SetAttribute("karteilfdnr", zeile.KarteiLabelId.ToString());
                z.SetAttribute("bemerkung", zeile.Bemerkung ?? "");
                z.SetAttribute("eingabetext", zeile.Eingabetext ?? "");
            }
            return await Handler.SendRequestAndValidateResponse();
        }

        /// <summary>
        /// Unterschriften ohne Buchung erhalten die Buchung der zuletzt hochgeladenen Leistung des Auftrags
        /// </summary>
        private static void OrdneUnterschriftenBuchungenZu(KDAuftr auftrag)
        {
            // Latest Leistung of the order, by highest local Id, that has a booking id.
            Leistung letzte;
            using (var db = new SqliteDB())
            {
                letzte = db.Leistungen.Where(l => l.KdLfdnr == auftrag.LabelId && l.BuchungArbeitszeitLabelId > 0).OrderByDescending(l => l.Id).FirstOrDefault();
            }
            foreach (var unterschrift in new[] { auftrag.UnterschriftKunde, auftrag.UnterschriftTechniker })
            {
                // Missing signatures and signatures that are already uploaded are left unchanged.
                if (unterschrift == null || unterschrift.UploadStatus == SignatureUploadStatus.Done)
                    continue;
                unterschrift.KdLabelId = auftrag.LabelId;
                // An existing booking id is kept; a signature gets both booking ids of the latest
                // Leistung only when it has none.
                if (letzte != null && unterschrift.BuchungArbeitszeitLabelId == 0)
                {
                    unterschrift.BuchungArbeitszeitLabelId = letzte.BuchungArbeitszeitLabelId;
                    unterschrift.BuchungFahrtzeitLabelId = letzte.BuchungFahrtzeitLabelId;
                }
                // Only signatures with a local record are saved; the others are changed only in
                // memory.
                if (unterschrift.Id != 0)
                    unterschrift.SaveToDb();
            }
        }

        private async Task<string> SendKdAbschluss(KDAuftr auftrag)
        {
            int folgeauftrag;
            using (var db = new SqliteDB())
            {
                // First follow-up order known to the server; FirstOrDefault gives 0 when there is
                // none.
                folgeauftrag = db.KDAuftraege.Where(o => o.MainOrderLabelId == auftrag.LabelId && o.LabelId > 0).Select(o => o.LabelId).FirstOrDefault();
            }

            // The close uses the current local time and sends bericht as "1" when
            // KundenEmailSenden is positive.
            Handler.PrepareRequestXml(HttpHandler.Request.KdAbschluss, new Dictionary<string, string>
            {
                ["lfdnr"] = auftrag.LabelId.ToString(),
                ["abschlussstatus"] = auftrag.AbschlussStatus.ToString(),
                ["persnr"] = Personal.AktuelleMonteurIdentNr.ToString(),
                ["datum"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                ["bericht"] = auftrag.KundenEmailSenden > 0 ? "1" : "0",
                ["kundenemail"] = auftrag.KundenEmail ?? "",
                ["bueroinfo"] = auftrag.Bueroinfo ?? "",
                ["ausgefarbeiten"] = auftrag.AusgefArbeiten ?? "",
                ["lmoptionlfdnr"] = auftrag.LMOptionLabelId.ToString(),
                ["folgeauftrag"] = folgeauftrag.ToString()
            });
            return await Handler.SendRequestAndValidateResponse();
        }

        /// <summary>
        /// Photos and the order record are removed by local Id, and checklist rows by LabelId; an
        /// order with local Id 0 only loses its checklist rows.
        /// </summary>
        private static void DeleteKdAuftragFromDevice(KDAuftr auftrag)
        {
            if (auftrag.Id != 0)
                LocalFile.DeleteFotosByAuftragId(auftrag.Id);
            using (var db = new SqliteDB())
            {
                db.Checklisten.RemoveRange(db.Checklisten.Where(c => c.KdAuftragId == auftrag.LabelId));
                db.SaveChanges();
            }
            if (auftrag.Id != 0)
                auftrag.DeleteFromDb(true);
        }

        #endregion

        #region Material

        /// <summary>
        /// Lädt ein Materialdokument (Positionen und ihre Fotos) hoch (material_upload); danach ist es vom Gerät entfernt
        /// </summary>
        public async Task<string> UploadMaterial(int dokumentId)
        {
            // Uses its own handler with the overlay attached and disposes it afterwards; the
            // shared handler is not used.
            using (var handler = new HttpHandler { Loader = _LoadingOverlay })
            {
                return await handler.UploadMaterial(dokumentId);
            }
        }

        private async Task<List<string>> UploadMaterialdokumente()
        {
            var fehler = new List<string>();
            var dokumente = new UploaderDocumentCollector().GetUploadablePositionDocuments();
            // Documents are sent one after another; a failed document does not stop the others.
            for (int i = 0; i < dokumente.Count; i++)
            {
                Melden($"Materialdokument {i + 1} von {dokumente.Count} wird hochgeladen");
                AddFehler(fehler, await UploadMaterial(dokumente[i].Id));
            }
            return fehler;
        }

        #endregion

        #region Anlagen und Karteikarten

        /// <summary>
        /// Lädt die geänderten Angaben einer Anlage hoch (upload_anlage) und nimmt die Änderungsmarke zurück
        /// </summary>
        public async Task<string> UploadAnlage(Anlage anlage)
        {
            // A missing Anlage sends nothing and counts as success.
            if (anlage == null)
                return "";

            Handler.PrepareRequestXml(HttpHandler.Request.UploadAnlage, new Dictionary<string, string>
            {
                ["id"] = anlage.LabelId.ToString(),
                ["name"] = anlage.Anlagename ?? "",
                ["standorttext"] = anlage.Standorttext ?? "",
                ["info"] = anlage.Info ?? "",
                ["anlagenart"] = anlage.Anlagenart ?? "",
                ["deviceid"] = anlage.DeviceId ?? "",
                ["zusatz1"] = anlage.Zusatz1 ?? "",
                ["zusatz2"] = anlage.Zusatz2 ?? "",
                ["zusatz3"] = anlage.Zusatz3 ?? "",
                ["adr_standort"] = anlage.AdrStandortId.ToString(),
                ["hauptnummer"] = anlage.HauptnummerLabelId.ToString()
            });
            string fehler = await Handler.SendRequestAndValidateResponse();
            if (fehler != "")
                return fehler;

            // The mark is reset both on the passed object and on the stored record.
            anlage.ModifiedInApp = 0;
            using (var db = new SqliteDB())
            {
                // Found by local Id, or by LabelId when the passed Anlage has no local Id, e.g. Id
                // 0 and LabelId 812 matches the stored record with LabelId 812.
                var gespeichert = db.Anlagen.FirstOrDefault(a => (anlage.Id != 0 && a.Id == anlage.Id) || (anlage.Id == 0 && a.LabelId == anlage.LabelId));
                if (gespeichert != null)
                {
                    gespeichert.ModifiedInApp = 0;
                    db.SaveChanges();
                }
            }
            return "";
        }

        /// <summary>
        /// Lädt die geänderten Einträge einer Karteikarte hoch (upload_karteikarte) und nimmt ihre Änderungsmarke zurück
        /// </summary>
        public async Task<string> UploadKarteikarte(Data.Karteikarte karteikarte)
        {
            // Only changed entries are sent; a null card or a card without changes sends no
            // request and counts as success.
            var eintraege = karteikarte?.Eintraege.Where(e => e.ModifiedInApp != 0).ToList() ?? new List<Karteieintrag>();
            if (eintraege.Count == 0)
                return "";

            Handler.PrepareRequestXml(HttpHandler.Request.UploadKarteikarte, new Dictionary<string, string> { ["anlageid"] = karteikarte.AnlageLabelId.ToString() });
            XmlDocument doc = Handler.RequestXml;
            XmlNode karteNode = doc.SelectSingleNode("labelmobile/data").AppendChild(doc.CreateElement("karteikarte"));
            foreach (var eintrag in eintraege)
            {
                // wie die Einträge der Antwort auf "karteikarte"; alterwert = Wert vor der Änderung
                XmlElement e = (XmlElement)karteNode.AppendChild(doc.CreateElement("eintrag"));
                e.SetAttribute("id", eintrag.LabelId.ToString());
                e.SetAttribute("bez", eintrag.Eintrag ?? "");
                e.SetAttribute("kz", eintrag.Kennzeichen ?? "");
                e.SetAttribute("pos", eintrag.Position.ToString());
                e.SetAttribute("combolfdnr", eintrag.ComboLabelId.ToString());
                e.SetAttribute("alterwert", eintrag.OldWert ?? "");
                // The current value is the element text, and the earlier value goes in alterwert.
                e.InnerText = eintrag.Wert ?? "";
            }
            string fehler = await Handler.SendRequestAndValidateResponse();
            if (fehler != "")
                return fehler;

            // Only the entries that were sent are reset, matched by Anlage and LabelId, in the
            // database and in memory.
            var labelIds = eintraege.Select(e => e.LabelId).ToList();
            using (var db = new SqliteDB())
            {
                foreach (var eintrag in db.Karteieintraege.Where(k => k.AnlageLabelId == karteikarte.AnlageLabelId && labelIds.Contains(k.LabelId)).ToList())
                {
                    eintrag.ModifiedInApp = 0;
                    eintrag.OldWert = "";
                }
                db.SaveChanges();
            }
            eintraege.ForEach(e => { e.ModifiedInApp = 0; e.OldWert = ""; });
            return "";
        }

        private async Task<List<string>> UploadAnlagen()
        {
            List<Anlage> anlagen;
            using (var db = new SqliteDB())
            {
                anlagen = db.Anlagen.Where(a => a.ModifiedInApp != 0).ToList();
            }
            var fehler = new List<string>();
            foreach (var anlage in anlagen)
            {
                // Each Anlage is sent separately, and a message names the Anlage.
                string meldung = await UploadAnlage(anlage);
                if (meldung != "")
                    fehler.Add($"Anlage {anlage.Anlagename}: {meldung}");
            }
            return fehler;
        }

        private async Task<List<string>> UploadKarteikarten()
        {
            List<Data.Karteikarte> karteikarten;
            using (var db = new SqliteDB())
            {
                // Grouping happens in memory after ToList. For example, three changed entries of
                // Anlage 10 and one of Anlage 12 give two cards and two requests.
                karteikarten = db.Karteieintraege.Where(k => k.ModifiedInApp != 0).ToList()
                    .GroupBy(k => k.AnlageLabelId)
                    .Select(g => new Data.Karteikarte { AnlageLabelId = g.Key, Eintraege = g.ToList() })
                    .ToList();
            }
            var fehler = new List<string>();
            foreach (var karteikarte in karteikarten)
            {
                string meldung = await UploadKarteikarte(karteikarte);
                if (meldung != "")
                    fehler.Add($"Karteikarte der Anlage {karteikarte.AnlageLabelId}: {meldung}");
            }
            return fehler;
        }

        /// <summary>
        /// Offline gespeicherte Zuweisungen von Service Stickern (qr_zuweisen)
        /// </summary>
        private async Task<List<string>> UploadQrVerweise()
        {
            List<QRVerweis> verweise;
            using (var db = new SqliteDB())
            {
                // Every stored reference is still pending and is sent.
                verweise = db.QRVerweise.ToList();
            }
            var fehler = new List<string>();
            foreach (var verweis in verweise)
            {
                var (fehlercode, meldung) = await verweis.UploadToSolrira(true);
                // der Fehlercode stammt nur dann aus dieser Antwort, wenn Solrira geantwortet hat
                bool bereitsZugewiesen = meldung.EndsWith("(64)");
                // && binds tighter than ||, so the reference is deleted when the upload succeeded
                // (empty message and Ok) or when the sticker is already assigned.
                if (meldung == "" && fehlercode == HttpHandler.StatusCodes.Ok || bereitsZugewiesen)
                {
                    using (var db = new SqliteDB())
                    {
                        db.QRVerweise.Remove(db.QRVerweise.First(q => q.Id == verweis.Id));
                        db.SaveChanges();
                    }
                }
                if (bereitsZugewiesen)
                    fehler.Add($"Der Service Sticker {verweis.QrNummer} wurde bereits anderweitig zugewiesen.");
                else if (meldung != "")
                    fehler.Add($"Service Sticker {verweis.QrNummer}: {meldung}");
            }
            return fehler;
        }

        #endregion

        #region Fotos

        /// <summary>
        /// Lokale, noch nicht hochgeladene Fotos eines Projekts (ohne die Fotos von Leistungen, die mit ihrer Buchung hochgeladen werden)
        /// </summary>
        public static List<LocalFile> GetProjektFotosToUpload(int projektLabelId)
        {
            // Only images that are not linked to a Leistung.
            using (var db = new SqliteDB())
            {
                return db.LocalFiles.Where(f => f.ProjektLabelId == projektLabelId && f.UploadStatus != FileUploadStatus.Done
                    && f.Type == MediaFileType.Image && f.LeistungId == 0 && f.IsUploadable).ToList();
            }
        }

        /// <summary>
        /// Hochladbare Fotos und Dateien eines Auftrags oder (null) aller Einträge; Materialfotos gehen mit ihrem Materialdokument
        /// </summary>
        private static List<LocalFile> GetHochladbareFotos(int? auftragLabelId)
        {
            // Null selects the photos of all orders, otherwise those of one order; the photos are
            // sorted by TimeStampGuid.
            using (var db = new SqliteDB())
            {
                var fotos = db.LocalFiles.Where(f => f.UploadStatus != FileUploadStatus.Done && f.IsUploadable && f.EntityTypeSource != FileEntityType.Material);
                if (auftragLabelId != null)
                    fotos = fotos.Where(f => f.KdAuftragLabelId == auftragLabelId.Value);
                return fotos.OrderBy(f => f.TimeStampGuid).ToList();
            }
        }

        private async Task<List<string>> UploadFotos(List<LocalFile> fotos)
        {
            // With no photos, no uploader is created.
            if (fotos.Count == 0)
                return new List<string>();
            return await new ImageFilesUploader(fotos, _LoadingOverlay).Upload();
        }

        #endregion

        #region Hilfen

        private bool IsLoadingOverlayShown()
        {
            // The null-safe chain gives false when there is no application, main page or
            // navigation yet.
            var modalStack = Xamarin.Forms.Application.Current?.MainPage?.Navigation?.ModalStack;
            return _LoadingOverlay != null && modalStack != null && modalStack.Contains(_LoadingOverlay);
        }

        private void Melden(string text, double? fortschritt = null)
        {
            // Does nothing without an overlay. Progress changes only when it is given, so earlier
            // progress stays visible.
            _LoadingOverlay?.SetMessage(text);
            if (fortschritt != null)
                _LoadingOverlay?.SetProgress(fortschritt);
        }

        private static void AddFehler(List<string> fehler, string meldung)
        {
            if (!string.IsNullOrEmpty(meldung))
                fehler.Add(meldung);
        }

        private static void Kind(XmlNode node, string name, object wert)
        {
            // Appends a child element with the value's text; null gives an empty element.
            node.AppendChild(node.OwnerDocument.CreateElement(name)).InnerText = wert?.ToString() ?? "";
        }

        private static string Minuten(TimeSpan? zeit)
        {
            // Rounded to whole minutes, e.g. 1:29:40 is 89.67 minutes and becomes "90"; an exact
            // half rounds to the even number, so 90.5 becomes "90".
            return zeit == null ? "" : ((int)Math.Round(zeit.Value.TotalMinutes)).ToString();
        }

        #endregion
    }
}
