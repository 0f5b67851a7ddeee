/*
 * Stores a material document and its article positions in the local SQLite database, and keeps
 * them in step with the Solrira server. The value of Quelle sets the kind of document: the
 * Own-named lookups return Quelle 1 documents, and the Vorlage (template) lookups return Quelle 2
 * documents. UpdateTemplateDocumentFromSolrira downloads a template and rewrites its positions.
 * UpdateFromSolrira then reconciles a Quelle 1 document's positions against the template positions
 * from before and after that download, using GetMatch. Every method opens its own short-lived
 * SqliteDB context, so the entities it returns are detached and later writes must attach them
 * again.
 */
using PrisaRo.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Xamarin.Forms;

namespace PrisaRo.Data
{
    public class MatDokument : ILabelObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no name is passed, CallerMemberName fills in the calling property's name.
        /// ConfirmLabelReferenceBySolrira passes nameof(IsLabelReferenceConfirmed) explicitly,
        /// because that computed property has no setter to raise the event.
        /// </summary>
        public virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [Key]
        public int Id { get; set; }

        public int LabelId { get; set; }

        public int Quelle { get; set; }

        public bool Abgeholt { get; set; }

        public DokumentTyp DokTyp { get; set; }

        public string ArtText { get; set; }

        public int ProjektId { get; set; }

        public int KdAuftragId { get; set; }

        public int AufgabeLabelId { get; set; }

        public int LagerLabelId { get; set; }

        [NotMapped]
        private Projekt _Lager;
        [NotMapped]
        public Projekt Lager
        {
            get
            {
                // Loads the project only when a positive id exists and nothing is cached yet. If
                // the lookup returns null, it is tried again on the next access.
                if (LagerLabelId > 0 && _Lager == null)
                {
                    _Lager = Projekt.GetFromDb(LagerLabelId);
                }
                return _Lager;
            }
            set
            {
                _Lager = value;
                // Clearing the warehouse stores 0, so the getter does not try a database lookup
                // afterwards.
                LagerLabelId = _Lager?.LabelId ?? 0;
                NotifyPropertyChanged();
            }
        }

        public int MonteurId { get; set; }

        public DateTime Datum { get; set; }

        public DateTime Aenderungsdatum { get; set; }

        private string _Vorbemerkung;
        public string Vorbemerkung
        {
            get
            {
                return _Vorbemerkung;
            }
            set
            {
                _Vorbemerkung = value;
                NotifyPropertyChanged();
            }
        }

        private string _Bemerkung;
        public string Bemerkung
        {
            get
            {
                return _Bemerkung;
            }
            set
            {
                _Bemerkung = value;
                NotifyPropertyChanged();
            }
        }

        public string FreeTextLabelReference { get; set; }

        [NotMapped]
        public bool IsLabelReferenceConfirmed => ProjektId > 0 || KdAuftragId > 0 || AufgabeLabelId > 0;

        public bool Ruecknahme { get; set; }

        public bool InKDMat { get; set; }

        private bool _IsUploadable;
        public bool IsUploadable
        {
            get
            {
                return _IsUploadable;
            }
            set
            {
                _IsUploadable = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        private string _AdRgSw;
        public string AdRgSw
        {
            get
            {
                return _AdRgSw;
            }
            set
            {
                _AdRgSw = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        private DocumentFile _DocumentFile;
        [NotMapped]
        public DocumentFile DocumentFile
        {
            get
            {
                // The file is loaded only for documents of type AnderesDokument that already have
                // a database Id. For any other document this stays null unless UpdateDocumentFile
                // sets it.
                if (_DocumentFile == null && DokTyp == DokumentTyp.AnderesDokument && Id > 0)
                {
                    _DocumentFile = DocumentFile.GetByDocumentIdFromDb(Id);
                }
                return _DocumentFile;
            }
            private set
            {
                _DocumentFile = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Works through the backing field, so an earlier file is deleted only if it was already
        /// loaded or set. A file that is stored but was never loaded is left in place.
        /// </summary>
        public void UpdateDocumentFile(DocumentFile documentFile)
        {
            _DocumentFile?.Delete();
            DocumentFile = documentFile;
        }

        public void Delete()
        {
            // This reads the lazy getter, so a stored file is loaded here and then deleted even if
            // it was never accessed before.
            if (DocumentFile != null)
            {
                DocumentFile.Delete();
            }

            // An unsaved document (Id 0) has no rows, so only its file is handled.
            if (Id > 0)
            {
                using (var db = new SqliteDB())
                {
                    var artOfDocument = db.MatArtikel.Where(a => a.DokId == Id);
                    if (artOfDocument.Count() > 0)
                    {
                        db.RemoveRange(artOfDocument);
                    }
                    // This context did not load the document, so Remove attaches it and marks it
                    // deleted. The articles and the document are then removed in a single
                    // SaveChanges.
                    db.MatDokumente.Remove(this);
                    db.SaveChanges();
                }
            }
        }

        public static MatDokument GetOwnDokumentByKdLabelId(int kdLabelId)
        {
            using (var db = new SqliteDB())
            {
                return db.MatDokumente.FirstOrDefault(d => d.KdAuftragId == kdLabelId && d.Quelle == 1 && d.DokTyp == DokumentTyp.KDMat);
            }
        }

        public static MatDokument GetOwnDokumentByProjectLabelId(int projectLabelId)
        {
            using (var db = new SqliteDB())
            {
                // Matches on the project alone, so it can return a Quelle 1 document that is also
                // tied to a customer order.
                return db.MatDokumente.FirstOrDefault(d => d.ProjektId == projectLabelId && d.Quelle == 1);
            }
        }

        public static MatDokument GetVorlageDokumentFromDb(int projectLabelId, int kdLabelId)
        {
            using (var db = new SqliteDB())
            {
                // Both ids must match. UpdateTemplateDocumentFromSolrira stores both ids exactly
                // as they were passed, so a template for a project carries KdAuftragId 0, and the
                // reverse holds for a customer order.
                return db.MatDokumente.FirstOrDefault(d => d.ProjektId == projectLabelId && d.KdAuftragId == kdLabelId && d.Quelle == 2);
            }
        }

        public static MatDokument GetOrCreateDokumentForAuftrag(KDAuftr auftrag)
        {
            var document = GetOwnDokumentByKdLabelId(auftrag.LabelId);
            if (document == null)
            {
                document = CreateKdMaterialDocument(auftrag);
            }
            return document;
        }
        
        /// <summary>
        /// Saves right away so the returned document has its generated Id. The order's Monteur must
        /// be non-null.
        /// </summary>
        public static MatDokument CreateKdMaterialDocument(KDAuftr customerOrder)
        {
            using (var db = new SqliteDB())
            {
                MatDokument doc = new MatDokument
                {
                    Datum = DateTime.Today,
                    Quelle = 1,
                    KdAuftragId = customerOrder.LabelId,
                    MonteurId = customerOrder.Monteur.LabelId,
                    DokTyp = DokumentTyp.KDMat
                };

                db.MatDokumente.Add(doc);

                db.SaveChanges();
                return doc;
            }
        }

        public MatDokument CloneToOwnDocument()
        {
            // The shallow copy also carries the cached _Lager and _DocumentFile references. The
            // copy's DocumentFile getter therefore returns the original's file object until it is
            // replaced.
            var copiedDokument = (MatDokument)this.MemberwiseClone();
            int copiedId;

            using (var db = new SqliteDB())
            {
                // Resetting Id to 0 makes EF insert a new row. The document must be saved first so
                // that copiedId exists before the articles reference it.
                copiedDokument.Id = 0;
                copiedDokument.Quelle = 1;
                copiedDokument.MonteurId = Personal.AktuelleMonteurIdentNr;
                db.Add(copiedDokument);
                db.SaveChanges();
            }

            copiedId = copiedDokument.Id;
            // The articles are read by this document's Id, not the copy's.
            var originalArticles = GetArtikel();

            if (originalArticles.Count > 0)
            {
                using (var db = new SqliteDB())
                {
                    foreach (MatArt item in originalArticles)
                    {
                        MatArt copiedArt = item.Clone();
                        // Each cloned article is re-keyed so that it is inserted as a new row
                        // belonging to the copy.
                        copiedArt.Id = 0;
                        copiedArt.DokId = copiedId;
                        db.Add(copiedArt);
                    }

                    db.SaveChanges();
                }
            }

            return copiedDokument;
        }

        public static List<MatDokument> GetOwnProjektDokumente()
        {
            using (var db = new SqliteDB())
            {
                // Returns Quelle 1 project documents that are not tied to any customer order.
                return db.MatDokumente.Where(d => d.Quelle == 1 && d.ProjektId > 0 && d.KdAuftragId == 0).ToList();
            }
        }

        public static MatDokument GetFromDbById(int id)
        {
            using (var db = new SqliteDB())
            {
                return db.MatDokumente.FirstOrDefault(d => d.Id == id);
            }
        }

        public static MatDokument GetFromDbByLabelId(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.MatDokumente.FirstOrDefault(d => d.LabelId == labelId);
            }
        }

        public List<MatArt> GetArtikel()
        {
            using (var db = new SqliteDB())
            {
                // Position numbers are sorted as strings within each Reihenfolge, so for example
                // "10" comes before "9".
                return db.MatArtikel.Where(a => a.DokId == Id).OrderBy(a => a.Reihenfolge).ThenBy(a => a.Posnr).ToList();
            }
        }

        public DocumentFile GetDocumentFileFromDb()
        {
            using (var db = new SqliteDB())
            {
                return db.DocumentFiles.FirstOrDefault(a => a.DocumentId == Id);
            }
        }

        private List<MatArt> GetSolriraArtikelOrderedByLabelId()
        {
            using (var db = new SqliteDB())
            {
                // Returns only positions that carry a server article id. These are the positions
                // that the template reconciliation compares.
                return db.MatArtikel.Where(a => a.DokId == Id && a.Artikel1LabelId > 0).OrderBy(a => a.Artikel1LabelId).ToList();
            }
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // A document that came from the server without a local Id adopts the Id of the
                // stored row with the same LabelId. Otherwise Update would treat it as new,
                // because its key is unset, and insert a duplicate.
                if(Id == 0 && LabelId > 0)
                {
                    MatDokument savedDocument = GetFromDbByLabelId(LabelId);
                    if (savedDocument != null)
                    {
                        Id = savedDocument.Id;
                    }
                }
                db.Update<MatDokument>(this);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// A template document just refreshes itself. For any other document, the old template
        /// positions are captured first, because the refresh overwrites those rows and the
        /// comparison needs the state from before it.
        /// </summary>
        public async Task<string> UpdateFromSolrira() //Kann bei allen Typen von Dokumenten gemacht werden
        {
            if (Quelle == 2)
            {
                return await UpdateTemplateDocumentFromSolrira(KdAuftragId, ProjektId);
            }

            MatDokument oldTemplateDocument = GetVorlageDokumentFromDb(ProjektId, KdAuftragId);
            List<MatArt> oldTemplatePositions = oldTemplateDocument?.GetSolriraArtikelOrderedByLabelId() ?? new List<MatArt>();

            string errorMessage = await UpdateTemplateDocumentFromSolrira(KdAuftragId, ProjektId);

            // If the download fails, the document's own positions are left unchanged and the error
            // text is returned.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                return errorMessage;
            }

            List<MatArt> newTemplatePositions = GetVorlageDokumentFromDb(ProjektId, KdAuftragId)?.GetSolriraArtikelOrderedByLabelId() ?? new List<MatArt>();

            List<MatArt> ownPositions = GetSolriraArtikelOrderedByLabelId();
            // This copy shrinks as positions are matched; whatever is left afterwards is treated
            // as no longer in the template.
            var positionsToDelete = ownPositions.ToList();

            using (var db = new SqliteDB())
            {
                foreach (var referenceTemplatePosition in newTemplatePositions)
                {
                    // This is called on the template document, so GetMatch compares Menge against
                    // the reference Menge there.
                    var oldReferenceTemplatePosition = oldTemplateDocument?.GetMatch(oldTemplatePositions, referenceTemplatePosition);

                    // This is called on this document, so GetMatch compares the own Sollmenge
                    // against the template Menge.
                    var ownPosition = GetMatch(ownPositions, referenceTemplatePosition);
                    if (ownPosition == null)
                    {
                        // A template position that existed before but has no own counterpart is
                        // not added again. Its old entry is consumed so it cannot match a second
                        // time.
                        if (oldReferenceTemplatePosition != null)
                        {
                            oldTemplatePositions.Remove(oldReferenceTemplatePosition);
                            continue;
                        }

                        // A position new in the template is added with Menge 0, and the template
                        // quantity is stored as Sollmenge. Example: a template position with Menge
                        // 5 becomes an own position with Menge 0 and Sollmenge 5.
                        ownPosition = referenceTemplatePosition.Clone();
                        ownPosition.Id = 0;
                        ownPosition.DokId = Id;
                        ownPosition.VorlageLabelId = 0;
                        ownPosition.Lagerkennzeichen = 1;
                        ownPosition.Menge = 0;
                        ownPosition.Sollmenge = referenceTemplatePosition.Menge;
                        db.MatArtikel.Add(ownPosition);
                    }
                    else
                    {
                        // A matched position is kept and only its Sollmenge is updated. Example:
                        // own Sollmenge 3 and Menge 2 against a template Menge of 5 becomes
                        // Sollmenge 5 and Menge 2. It is also removed from ownPositions so that no
                        // later template position can match it.
                        positionsToDelete.Remove(ownPosition);
                        db.MatArtikel.Attach(ownPosition);
                        ownPosition.Sollmenge = referenceTemplatePosition.Menge;
                        ownPositions.Remove(ownPosition);
                        if (oldReferenceTemplatePosition != null)
                        {
                            oldTemplatePositions.Remove(oldReferenceTemplatePosition);
                        }
                    }
                }

                //am Ende alle positionen die übrig sind aber vorlagelabelid sind löschen
                foreach (var position in positionsToDelete.Where(p => p.Artikel1LabelId > 0))
                {
                    // Leftover positions are attached so that the change or removal is written.
                    // Positions with a used quantity survive with Sollmenge 0; all others are
                    // deleted.
                    db.MatArtikel.Attach(position);
                    if (position.Menge > 0)
                    {
                        position.Sollmenge = 0;
                    }
                    else
                    {
                        db.MatArtikel.Remove(position);
                    }
                }

                // A single save commits the added, changed and removed positions together.
                db.SaveChanges();
            }

            // An empty string means success; callers test the result with IsNullOrEmpty.
            return "";
        }

        public async Task<string> ConfirmLabelReferenceBySolrira()
        {
            // The user's free-text reference is sent as the "eingabe" parameter.
            var postParameter = new Dictionary<string, string>
            {
                { "eingabe", FreeTextLabelReference }
            };

            XmlDocument xml;
            using (var httpHandler = new HttpHandler())
            {
                httpHandler.PrepareRequestXml(HttpHandler.Request.Zuordnungsziel, postParameter);
                string errorResponse = await httpHandler.SendRequestAndValidateResponse(true);
                if (!string.IsNullOrEmpty(errorResponse))
                {
                    return errorResponse;
                }
                xml = httpHandler.ResponseXml;
            }

            var zuordnungszielNode = xml.SelectSingleNode("labelmobile/content/zuordnungsziel");
            // A missing node or non-numeric text throws here instead of returning a message.
            int projectId = int.Parse(zuordnungszielNode.SelectSingleNode("projektlfdnr").InnerText);
            int kdLabelId = int.Parse(zuordnungszielNode.SelectSingleNode("kdlfdnr").InnerText);

            // When both ids are 0, the current ids stay unchanged and a user message is returned.
            if (kdLabelId == 0 && projectId == 0)
            {
                return "Das Dokument konnte weder einem Projekt, noch einem Auftrag zugeordnet werden. Überprüfen Sie Ihre Eingabe.";
            }

            // The ids are only set in memory; persisting them requires a separate SaveToDb.
            ProjektId = projectId;
            KdAuftragId = kdLabelId;
            NotifyPropertyChanged(nameof(IsLabelReferenceConfirmed));

            return "";
        }

        /// <summary>
        /// Tries the server article id first. Otherwise, with a catalog number it requires equal
        /// Artnr and Katnr; without one it requires equal Kurztext, Setkopftext, Lme and Ean. In
        /// every fallback the quantity must also match: a template document (Quelle 2) compares
        /// Menge, and any other document compares Sollmenge, because own positions hold the
        /// template quantity there. Quantities are compared as exact values.
        /// </summary>
        private MatArt GetMatch(List<MatArt> positions, MatArt referenceTemplatePosition)
        {
            MatArt ownPosition;
            ownPosition = positions.FirstOrDefault(p => p.Artikel1LabelId == referenceTemplatePosition.Artikel1LabelId);
            if (ownPosition != null)
            {
                return ownPosition;
            }

            bool isTemplateDocument = Quelle == 2;

            if (referenceTemplatePosition.Katnr > 0)
            {
                if (isTemplateDocument)
                {
                    ownPosition = positions.FirstOrDefault(p =>
                                                    p.Artnr == referenceTemplatePosition.Artnr &&
                                                    p.Katnr == referenceTemplatePosition.Katnr &&
                                                    p.Menge == referenceTemplatePosition.Menge);
                }
                else
                {
                    ownPosition = positions.FirstOrDefault(p =>
                                                    p.Artnr == referenceTemplatePosition.Artnr &&
                                                    p.Katnr == referenceTemplatePosition.Katnr &&
                                                    p.Sollmenge == referenceTemplatePosition.Menge);
                }
            }
            else
            {
                if (isTemplateDocument)
                {
                    ownPosition = positions.FirstOrDefault(p =>
                                            p.Kurztext == referenceTemplatePosition.Kurztext &&
                                            p.Setkopftext == referenceTemplatePosition.Setkopftext &&
                                            p.Lme == referenceTemplatePosition.Lme &&
                                            p.Ean == referenceTemplatePosition.Ean &&
                                            p.Menge == referenceTemplatePosition.Menge);
                }
                else
                {
                    ownPosition = positions.FirstOrDefault(p =>
                                            p.Kurztext == referenceTemplatePosition.Kurztext &&
                                            p.Setkopftext == referenceTemplatePosition.Setkopftext &&
                                            p.Lme == referenceTemplatePosition.Lme &&
                                            p.Ean == referenceTemplatePosition.Ean &&
                                            p.Sollmenge == referenceTemplatePosition.Menge);
                }
            }

            return ownPosition;
        }

        /// <summary>
        /// Fetches one template from the server and creates or updates the local Quelle 2 copy.
        /// Positions are matched by artikel1lfdnr, and local positions the server no longer sends
        /// are deleted.
        /// </summary>
        public static async Task<string> UpdateTemplateDocumentFromSolrira(int kdLabelId, int projectLabelId)
        {
            #region Connection and Server Request

            if (!DependencyService.Get<RestClient.ConnectionStatus>().IsConnected())
            {
                string offlineAnswer = (kdLabelId > 0) ? "Derzeit kann das Kundendienst-Material nicht heruntergeladen werden." : "Derzeit kann das Projekt-Material nicht heruntergeladen werden.";
                return $"Sie sind offline. {offlineAnswer}";
            }

            IDictionary<string, string> postParameter = new Dictionary<string, string>();
            // The customer order takes precedence: if both ids are given, only kdauftragid is
            // sent. If neither is given, the method throws instead of returning a message.
            if (kdLabelId > 0)
            {
                postParameter.Add("kdauftragid", kdLabelId.ToString());
            }
            else if (projectLabelId > 0)
            {
                postParameter.Add("projektid", projectLabelId.ToString());
            }
            else
            {
                throw new ArgumentException("Keine Referenz beim Abgleich des Vorlagedokumentes angegeben");
            }

            MatDokument documentToUpdate;
            XmlElement documentNode;
            using (var httpHandler = new HttpHandler())
            {
                httpHandler.PrepareRequestXml(HttpHandler.Request.Materialvorlage, postParameter);
                string errorResponse = await httpHandler.SendRequestAndValidateResponse(true);
                if (!string.IsNullOrEmpty(errorResponse))
                {
                    return errorResponse;
                }

                documentToUpdate = GetVorlageDokumentFromDb(projectLabelId, kdLabelId);

                var dokumentNodes = httpHandler.ResponseXml.GetElementsByTagName("dokument");
                // When the server returns no document, the local template is deleted and the call
                // still reports success.
                if (dokumentNodes.Count == 0)
                {
                    documentToUpdate?.Delete();
                    return "";
                }

                documentNode = (XmlElement)dokumentNodes[0];
            }
            #endregion

            #region Update Document in Database
            // This using declaration keeps the context open until the method returns, across all
            // of the saves below.
            using var db = new SqliteDB();

            List<MatArt> existingPositions;
            List<MatArt> notProcessedPosition;

            if (documentToUpdate == null)
            {
                documentToUpdate = new MatDokument();
                existingPositions = new List<MatArt>();
                notProcessedPosition = new List<MatArt>();
            }
            else
            {
                existingPositions = documentToUpdate.GetArtikel();
                notProcessedPosition = existingPositions.ToList();
            }

            // A new document has an unset key, so Attach marks it as added. The SaveChanges that
            // follows then inserts it and assigns the Id that the positions use as DokId.
            db.Attach(documentToUpdate);
            int labelId = Tools.Obj2Int(documentNode.GetAttribute("labelID"));

            documentToUpdate.LabelId = labelId;
            documentToUpdate.Quelle = 2;
            documentToUpdate.KdAuftragId = kdLabelId;
            documentToUpdate.ProjektId = projectLabelId;
            // The doktyp and datum elements are required here; if either is missing, the indexer
            // returns null and the access throws.
            documentToUpdate.DokTyp = (DokumentTyp)Tools.Obj2Int(documentNode["doktyp"].InnerText);
            documentToUpdate.ArtText = documentNode["arttext"]?.InnerText ?? "";
            documentToUpdate.AdRgSw = documentNode["adrgsw"]?.InnerText ?? "";
            // The date is parsed with German culture, so the day comes before the month.
            documentToUpdate.Datum = DateTime.Parse(documentNode["datum"].InnerText, new CultureInfo("de-DE"));
            documentToUpdate.Bemerkung = documentNode["bemerkung"]?.InnerText ?? "";
            documentToUpdate.Vorbemerkung = documentNode["vorbem"]?.InnerText ?? "";
            db.SaveChanges();

            if (documentNode.GetElementsByTagName("position").Count > 0)
            {
                foreach (XmlElement positionNode in documentNode.GetElementsByTagName("position"))
                {
                    int articleLabelId = Tools.Obj2Int(positionNode["artikel1lfdnr"].InnerText);

                    // Positions that share an article id map to the same row, so a later one
                    // overwrites an earlier one.
                    MatArt matArt = existingPositions.FirstOrDefault(p => p.Artikel1LabelId == articleLabelId);
                    if (matArt == null)
                    {
                        matArt = new MatArt();
                    }
                    else
                    {
                        notProcessedPosition.Remove(matArt);
                    }

                    // Attaching a new MatArt marks it as added. An existing one is tracked, so the
                    // changes below are saved.
                    db.Attach(matArt);

                    matArt.DokId = documentToUpdate.Id;
                    matArt.Reihenfolge = Tools.Obj2Int(positionNode.GetAttribute("r"));
                    matArt.Alternativ = Tools.Obj2Int(positionNode["alternativ"].InnerText);
                    matArt.Posnr = positionNode["pos"]?.InnerText ?? "";
                    matArt.Artikel1LabelId = articleLabelId;
                    // Each position records the template's server label id.
                    matArt.VorlageLabelId = labelId;
                    matArt.Kurztext = positionNode["kurztext"]?.InnerText ?? "";
                    matArt.Artnr = positionNode["artnr"]?.InnerText ?? "";
                    matArt.Artikelart = (Artikelart)Tools.Obj2Int(positionNode["artikelart"]?.InnerText);
                    matArt.Setkopftext = positionNode["setkopftext"]?.InnerText ?? "";

                    // Quantity, unit, catalog and price fields are set only for positions with art
                    // 1. Other positions keep the values they already had, or their defaults if
                    // they are new.
                    if (Tools.Obj2Int(positionNode["art"].InnerText) == 1)
                    {
                        matArt.Menge = Tools.Obj2Dbl(positionNode["menge"].InnerText);
                        matArt.Lme = positionNode["lme"]?.InnerText ?? "";
                        matArt.Katnr = Tools.Obj2Int(positionNode["katnr"].InnerText);
                        matArt.Ean = positionNode["ean"]?.InnerText ?? "";
                        matArt.Einzelpreis = Tools.Obj2Dbl(positionNode["ep"].InnerText);
                        matArt.Preiseinheit = Tools.Obj2Dbl(positionNode["pe"].InnerText);
                        matArt.Gesamtpreis = Tools.Obj2Dbl(positionNode["gp"].InnerText);

                        // The purchase price element is optional, so its presence is checked
                        // before it is read.
                        if (positionNode.InnerXml.Contains("<ek>"))
                        {
                            matArt.EK = Tools.Obj2Dbl(positionNode["ek"].InnerText);
                        }
                    }
                }
                db.SaveChanges();
            }

            // These are local template positions that the server response no longer contains.
            if (notProcessedPosition.Count > 0)
            {
                db.RemoveRange(notProcessedPosition);
                db.SaveChanges();
            }
            #endregion

            return "";
        }

        /// <summary>
        /// Collects customer orders whose Quelle 1 material document is not yet marked uploadable
        /// but has at least one article with a positive Menge. Orders that are missing or already
        /// have IsHochladbar 1 are skipped.
        /// </summary>
        public static List<KDAuftr> GetOrdersWithUnuploadedArticles()
        {
            using (var db = new SqliteDB())
            {
                List<KDAuftr> result = new List<KDAuftr>();
                foreach (MatDokument document in db.MatDokumente.Where(d => d.Quelle == 1 && d.DokTyp == DokumentTyp.KDMat && d.KdAuftragId > 0 && !d.IsUploadable).ToList())
                {
                    // GetArtikel opens a second context while this one is still open, once per
                    // document.
                    List<MatArt> articles = document.GetArtikel();
                    if (articles.Count == 0)
                    {
                        continue;
                    }
                    if (!articles.Any(a => a.Menge > 0))
                    {
                        continue;
                    }
                    KDAuftr order = db.KDAuftraege.FirstOrDefault(o => o.LabelId == document.KdAuftragId);
                    if (order == null || order.IsHochladbar == 1)
                    {
                        continue;
                    }
                    result.Add(order);
                }
                return result;
            }
        }

        /// <summary>
        /// Only Id, both remarks, DokTyp, ProjektId, Quelle and LagerLabelId are compared.
        /// Documents that differ only in KdAuftragId, dates or other fields count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var dokument = obj as MatDokument;
            if (dokument == null)
            {
                return false;
            }
            if (Id != dokument.Id)
            {
                return false;
            }
            if (Vorbemerkung != dokument.Vorbemerkung)
            {
                return false;
            }
            if (Bemerkung != dokument.Bemerkung)
            {
                return false;
            }
            if (DokTyp != dokument.DokTyp)
            {
                return false;
            }
            if (ProjektId != dokument.ProjektId)
            {
                return false;
            }
            if (Quelle != dokument.Quelle)
            {
                return false;
            }
            if (LagerLabelId != dokument.LagerLabelId)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Equal documents share an Id, so their hashes agree. A new document's hash changes
            // once its first save assigns an Id.
            return Id;
        }
    }
}
