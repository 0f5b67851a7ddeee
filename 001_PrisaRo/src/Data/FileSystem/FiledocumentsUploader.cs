/*
 * Uploads a batch of MatDokument files and collects German user messages for documents that are
 * skipped or fail. Upload first filters the document list in place, then hands the remaining
 * DocumentFile objects to a FilesUploader and passes itself as the delegate. PrepareUploadFile
 * builds the XML request for one file, and OnFileUploaded runs after a file has been sent. Both
 * callbacks look up the MatDokument by fileIndex in Documents, so Documents and the list of files
 * given to FilesUploader must stay in the same order after filtering.
 */
using PrisaRo.Interfaces;
using PrisaRo.Modules.Dokumente;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Data
{
    public class FiledocumentsUploader : IFilesUploaderDelegate
    {
        /// <summary>
        /// Owned list of the documents. Upload removes entries from it, so a fileIndex seen by the
        /// callbacks refers to the filtered list, not to the constructor argument.
        /// </summary>
        private List<MatDokument> Documents { get; set; }
        DocumentCollector DocumentCollector { get; set; }
        ILoader Loader { get; set; }


        public FiledocumentsUploader(IEnumerable<MatDokument> documents, ILoader loader, DocumentCollector documentCollector = null)
        {
            // ToList creates a new list, so the removals done in Upload do not change the caller's
            // collection.
            Documents = documents.ToList();
            Loader = loader;
            DocumentCollector = documentCollector;
        }

        public async Task<List<string>> Upload()
        {
            List<string> errorMessages = new List<string>();

            #region Verify documents to be uploaded
            // Walking backwards lets RemoveAt run without shifting the entries still to be
            // visited. It also keeps i equal to the document's position in the list passed to the
            // constructor, and that position is the number shown in each message. Example: with
            // five documents, removing index 3 leaves indices 0 to 2 unchanged for the next
            // passes. The messages therefore end up in reverse order.
            for (int i = Documents.Count - 1; i >= 0; i--)
            {
                MatDokument document = Documents[i];

                // The checks run in this order, and only the first one that fails removes the
                // document and adds its message.
                if (!document.IsUploadable) // Dokument nicht uploadbar: aus Liste entfernen und Benutzer-Info anzeigen
                {
                    Documents.RemoveAt(i);
                    errorMessages.Add("Das Dokument " + i + " ist nicht hochladbar.");
                }
                else if (document.DocumentFile == null)
                {
                    Documents.RemoveAt(i);
                    errorMessages.Add("Das Dokument " + i + " hat keine hinterlegte Datei.");
                }
                else if (!System.IO.File.Exists(document.DocumentFile.Path))
                {
                    Documents.RemoveAt(i);
                    errorMessages.Add("Die Datei zu Dokument " + i + " konnte nicht gefunden werden.");
                }
                else if (document.DocumentFile.UploadStatus == FileUploadStatus.Done)
                {
                    Documents.RemoveAt(i);
                    errorMessages.Add("Das Dokument " + i + " ist bereits hochgeladen.");
                }
            }
            #endregion

            // When no document is left, no FilesUploader is created and only the validation
            // messages are returned.
            if (Documents.Count == 0)
            {
                return errorMessages;
            }

            // Built in the same order as Documents, so one fileIndex names the same document in
            // both lists.
            List<DocumentFile> documentFiles = new List<DocumentFile>();
            foreach (var document in Documents)
            {
                documentFiles.Add(document.DocumentFile);
            }

            // The using block disposes the uploader when the upload finishes and also when it
            // throws.
            using (FilesUploader<DocumentFile> documentFilesUploader = new FilesUploader<DocumentFile>(documentFiles, Loader, "Dateidokument", this))
            {
                var errors = await documentFilesUploader.Upload();

                if (errors.Count > 0)
                {
                    // Errors from the uploader are appended after the validation messages.
                    errorMessages.AddRange(errors);
                }
            }
            return errorMessages;
        }


        /// <summary>
        /// This function is called immediately after the file has been uploaded
        /// Deletes MatDokument after upload
        /// </summary>
        /// <param name="fileIndex"></param>
        public void OnFileUploaded(int fileIndex)
        {
            // fileIndex indexes the filtered Documents list.
            Documents[fileIndex].Delete();

            // Aktualisiere NumberLabelID in der Sidebar
            // Es läuft der Upload, deshalb musst du NumberSolriraDocuments auch von Hand hochsetzen
            // denn NumberSolriraDocuments in der Datenbank ist noch nicht das Aktuelle
            DocumentCollector?.UpdateNumberDocuments(DocumentCollector.NumberSolriraDocuments + 1);
        }

        /// <summary>
        /// Builds the request for one file. The node labelmobile/data gets a number_chunks
        /// attribute and a dateidokumente child. That child holds exactly one dateidokument
        /// element, which has a guid attribute and the document's fields. The finished XmlDocument
        /// is then handed back through PrepareRequest.
        /// </summary>
        public void PrepareUploadFile(HttpHandler httpHandler, int fileIndex, double numberChunks)
        {
            // Upload-Liste nur mit erfolgreichen MatDokumenten prüfen
            MatDokument document = Documents[fileIndex];

            // Create request for file upload
            XmlDocument doc = httpHandler.GetRequestXml(HttpHandler.Request.UploadFiles);
            XmlNode data = doc.SelectSingleNode("labelmobile/data");

            XmlNode documentFilesNode = doc.CreateElement("dateidokumente");
            XmlAttribute numberChuncksOfFile = doc.CreateAttribute("number_chunks"); // Attribut mit Anzahl der Chunks zu data hinzufügen
            numberChuncksOfFile.Value = numberChunks.ToString();
            data.Attributes.Append(numberChuncksOfFile);
            data.AppendChild(documentFilesNode);

            {
                XmlNode dateidokumentNode = doc.CreateElement("dateidokument");
                XmlAttribute guidOfFile = doc.CreateAttribute("guid"); // Attribut mit GUID zu dateidokument hinzufügen
                guidOfFile.Value = document.DocumentFile.Guid;
                dateidokumentNode.Attributes.Append(guidOfFile);

                // OriginalName is preferred. When it is null or empty, File is sent instead, which
                // is the name with extension taken from the local path.
                if (!String.IsNullOrEmpty(document.DocumentFile.OriginalName))
                {
                    dateidokumentNode.AppendChild(doc.CreateElement("dateiname")).InnerText = document.DocumentFile.OriginalName;
                }
                else
                {
                    dateidokumentNode.AppendChild(doc.CreateElement("dateiname")).InnerText = document.DocumentFile.File;
                }
                dateidokumentNode.AppendChild(doc.CreateElement("projektid")).InnerText = document.ProjektId.ToString();
                dateidokumentNode.AppendChild(doc.CreateElement("kdauftragid")).InnerText = document.KdAuftragId.ToString();
                dateidokumentNode.AppendChild(doc.CreateElement("aufgabeid")).InnerText = document.AufgabeLabelId.ToString();
                dateidokumentNode.AppendChild(doc.CreateElement("bemerkung")).InnerText = document.Bemerkung;
                dateidokumentNode.AppendChild(doc.CreateElement("vorbemerkung")).InnerText = document.Vorbemerkung;
                dateidokumentNode.AppendChild(doc.CreateElement("dateityp")).InnerText = document.ArtText;

                var dateNode = dateidokumentNode.AppendChild(doc.CreateElement("datum"));
                // Sends day, month and four-digit year separated by dots, with day and month
                // padded to two digits.
                dateNode.InnerText = document.Datum.ToString("dd.MM.yyyy");

                documentFilesNode.AppendChild(dateidokumentNode);
            }
            httpHandler.PrepareRequest(HttpHandler.Request.UploadFiles, doc);
        }
    }
}
