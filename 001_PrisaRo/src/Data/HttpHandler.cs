/*
 * Exchanges data with a backend over HTTP. It builds XML requests, posts them to a request
 * endpoint whose domain and port come from an admin server and are cached in settings, and parses
 * the XML replies. Most methods return "" on success and a German error message otherwise. Uploads
 * follow one order: PrepareRequestXml sets the request type and document, helpers append elements
 * under labelmobile/data, then SendRequestAndValidateResponse sends the request and retries once
 * where allowed. File payloads travel as ZIP archives, either chunked in base64 to the request
 * endpoint or posted whole to a files API.
 */
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Dependencies;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.Login;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Data
{
    /// <summary>
    /// One instance holds one shared HttpClient plus the current request and reply documents.
    /// Methods overwrite RequestXml, ResponseXml, RequestApi, Port and MatFotos, so two calls
    /// running at once on the same instance would replace each other's request state. Dispose
    /// releases only the shared client.
    /// </summary>
    public class HttpHandler : IDisposable
    {
        #region Fields

        /// <summary>
        /// Returned unchanged by SendRequestAndValidateResponse when the connectivity check fails;
        /// it is public so callers can compare returned messages against it.
        /// </summary>
        public const string OfflineErrorMessage = "Sie sind offline. Derzeit können keine Daten mit Solrira ausgetauscht werden.";
        /// <summary>
        /// Endpoint for the get_socket lookup in ReceiveSocket. The environment variable overrides
        /// the built-in default, and because the field is static it is read once per process.
        /// </summary>
        private static readonly string AdminApi = System.Environment.GetEnvironmentVariable("PRISARO_ADMIN_URL") ?? "https://admin.example/api/index.php";
        /// <summary>
        /// Base address of the files API. Methods append script names such as app_material_api.php
        /// and app_download_api.php by plain concatenation, so the value has to end with a slash.
        /// </summary>
        internal static readonly string FilesApi = System.Environment.GetEnvironmentVariable("PRISARO_FILES_URL") ?? "https://files.example/file_api/";
        /// <summary>
        /// Request descriptor set by PrepareRequestXml or PrepareRequest.
        /// SendRequestAndValidateResponse reads its IsSecondTryAllowed and Name, so one of those
        /// methods must run before a request is sent.
        /// </summary>
        private Request RequestObject;
        /// <summary>
        /// Shared client for the request endpoint, with the 12-second timeout set in the
        /// constructor. AwaitDownloadConfirmation, ReceiveSocket and the files-API methods create
        /// their own clients with other timeouts.
        /// </summary>
        private readonly HttpClient Client;
        /// <summary>
        /// Assigned and disposed within each UploadMaterialBilder call; between calls it holds an
        /// already disposed object.
        /// </summary>
        private MultipartFormDataContent FilesContent;
        /// <summary>
        /// Customer number sent as kdnr with every request; SendAuthorizeAndValidateResponse
        /// replaces it.
        /// </summary>
        private string Kdnr = "";
        /// <summary>
        /// Checksum sent with requests: the first 10 characters of the lowercase hex MD5 of Kdnr,
        /// or empty while no customer number is stored.
        /// </summary>
        private string Key = "";
        /// <summary>
        /// Written into the auth element of each request XML. It is cleared before an authorize
        /// request and filled from that request's reply.
        /// </summary>
        private string Authkey = "";
        /// <summary>
        /// Request endpoint URL. It stays empty until it is read from settings or set by
        /// ReceiveSocket or SetDummySocket.
        /// </summary>
        private string RequestApi = "";
        /// <summary>
        /// Port sent with each request. Together with RequestApi it forms the socket that
        /// SocketInformationAvailable checks.
        /// </summary>
        private string Port = "";
        /// <summary>
        /// Photos zipped by PrepareUploadMaterial. UploadMaterial deletes these files and their
        /// database rows only after the server accepts the material upload.
        /// </summary>
        private List<LocalFile> MatFotos = new List<LocalFile>();
        #endregion

        #region Properties

        /// <summary>
        /// Client number written into the mand element of each request. It defaults to "1" and is
        /// replaced by the last client reported in an authorize reply.
        /// </summary>
        public string Mandant { get; set; }
        /// <summary>
        /// Rebuilt by PrepareRequestXml or replaced by PrepareRequest; the PrepareUpload helpers
        /// append their elements to its labelmobile/data node.
        /// </summary>
        public XmlDocument RequestXml { get; private set; }
        /// <summary>
        /// Parsed reply of the last request sent through SendRequestAndValidateResponse; the
        /// catalog download also stores its loaded XML here.
        /// </summary>
        public XmlDocument ResponseXml { get; set; }
        /// <summary>
        /// Optional progress display. It is only called through ?., so null is allowed.
        /// </summary>
        public ILoader Loader { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Loads the credentials and the socket from settings. A handler created before login
        /// therefore starts with empty Kdnr, Key and Authkey, and may get its socket later from
        /// ReceiveSocket.
        /// </summary>
        public HttpHandler()
        {
            Client = new HttpClient();
            Kdnr = Einstellung.Lesen(Einstellung.Keys.Kdnr);
            Mandant = Einstellung.Lesen(Einstellung.Keys.Mandant);

            // An empty stored client number is replaced by "1" and written back, so later
            // instances read "1" directly.
            if (Mandant == "")
            {
                Einstellung.Schreiben(Einstellung.Keys.Mandant, "1");
                Mandant = "1";
            }

            // The blank test uses the trimmed value, but the hash is computed over Kdnr as stored,
            // including any surrounding spaces.
            if (Kdnr.Trim() != "")
            {
                Key = GetMd5Hash(Kdnr).Substring(0, 10);
            }

            Authkey = Einstellung.Lesen(Einstellung.Keys.Authkey);
            RequestApi = Einstellung.Lesen(Einstellung.Keys.AnfrageDomain);
            Port = Einstellung.Lesen(Einstellung.Keys.AnfragePort);

            // Applies to every PostAsync on the shared client. Slower replies throw
            // TaskCanceledException, which the callers turn into a timeout message.
            Client.Timeout = TimeSpan.FromSeconds(12);

            //used to prevent android.net.ConnectivityManager$TooManyRequestsException: Flood limit reached for requests of same UID
            Client.DefaultRequestHeaders.ConnectionClose = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fetches one stored block named "&lt;guid&gt;_&lt;block&gt;" and returns the raw reply
        /// text; for example, guid "a1" with block 3 requests "a1_3". Unlike the other methods it
        /// catches nothing: a non-success status throws HttpRequestException to the caller, and so
        /// does cancellation through the token.
        /// </summary>
        public async Task<string> DownloadBlock(
            string guid,
            int block,
            CancellationToken cancellationToken
        )
        {
            var requestData = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("cmd", "download_file"),
                new KeyValuePair<string, string>("kdnr", Kdnr),
                new KeyValuePair<string, string>("port", Port),
                new KeyValuePair<string, string>("checksum", Key),
                new KeyValuePair<string, string>("filename", $"{guid}_{block}"),
            });

            // Posts to RequestApi as stored. No socket lookup happens here, so the socket must
            // already be set.
            var response = await Client.PostAsync(RequestApi, requestData, cancellationToken);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// An empty result means success and is returned at once. Any error leads to exactly one
        /// more attempt, and that attempt's result is returned even if it fails again.
        /// </summary>
        public async Task<string> UploadChunkWithRetry(
            string base64Chunk,
            int nummer,
            string guid
        )
        {
            string result = await UploadChunk(base64Chunk, nummer, guid);
            if (string.IsNullOrEmpty(result))
                return result;
            // try a second time
            return await UploadChunk(base64Chunk, nummer, guid);
        }

        /// <summary>
        /// Sends one base64 chunk as multipart form data. It returns "" on success, the server's
        /// errortext when the reply header's error is not "0", or a German message for transport
        /// and parsing failures. Every exception is caught, so this method does not throw for any
        /// of these cases.
        /// </summary>
        public async Task<string> UploadChunk(
            string base64Chunk,
            int nummer,
            string guid
        )
        {
            // Disposing the multipart content also disposes the StringContent parts added to it.
            using (var requestData = new MultipartFormDataContent())
            {
                requestData.Add(new StringContent("send_file"), "cmd");
                requestData.Add(new StringContent(Kdnr), "kdnr");
                requestData.Add(new StringContent(Port), "port");
                requestData.Add(new StringContent(Key), "checksum");
                requestData.Add(new StringContent("app"), "client");
                requestData.Add(new StringContent(base64Chunk), "base64");
                requestData.Add(new StringContent(guid), "guid");
                // Chunk numbers are 1-based, as UploadFileInChunks produces them.
                requestData.Add(new StringContent($"{nummer}"), "nummer");

                string errorMessage = "";

                try
                {
                    var response = await Client.PostAsync(RequestApi, requestData);

                    response.EnsureSuccessStatusCode();

                    string responseText = await response.Content.ReadAsStringAsync();

                    // XmlResolver is set to null so the parser does not fetch external resources
                    // that the reply refers to.
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    xmlDoc.LoadXml(responseText);

                    Console.WriteLine($"ResponseText: {responseText}");

                    // If the header or error node is missing, SelectSingleNode returns null, the
                    // InnerText access throws NullReferenceException, and the generic catch below
                    // reports it.
                    if (xmlDoc.SelectSingleNode("labelmobile/header/error").InnerText != "0")
                    {
                        errorMessage = xmlDoc.SelectSingleNode("labelmobile/header/errortext").InnerText;
                        return errorMessage;
                    }
                }
                catch (HttpRequestException httpRequestException)
                {
                    // The message includes RequestApi, showing which endpoint was contacted.
                    errorMessage = $"Beim Hochladen des {nummer}. Paketes ist ein Verbindungsfehler aufgetreten (Host={RequestApi}): {httpRequestException.Message}";
                }
                catch (Exception ex)
                {
                    // Types are matched by exact name, not by inheritance. Timeouts of the shared
                    // client arrive as TaskCanceledException and therefore get the timeout
                    // message.
                    if (ex.GetType().Name == "SocketException" || ex.GetType().Name == "TaskCanceledException" || ex.GetType().Name == "OperationCanceledException")
                    {
                        errorMessage = "In der vorgegebenen Zeit konnten keine Daten empfangen werden.";
                    }
                    else
                    {
                        errorMessage = $"Bei der Anfrage ist ein Fehler aufgetreten: {ex.Message}";
                    }
                }
                // Still "" here when the request succeeded and the header reported error "0".
                return errorMessage;
            }
        }

        /// <summary>
        /// Counts the chunks of at most 1,000,000 bytes needed for the file. For 2,500,000 bytes
        /// the floor gives 2 and the remainder of 500,000 adds one, so 3; exactly 1,000,000 bytes
        /// gives 1. An empty file returns 0, and so does any exception such as a missing file.
        /// Callers treat 0 as an error.
        /// </summary>
        private double GetNumberChunks(
            string path
        )
        {
            try
            {
                var fileInfo = new FileInfo(path);
                double totalNumberBytes = fileInfo.Length;
                double maxBytesPerChunk = 1000000;
                double numberChunks = Math.Floor(totalNumberBytes / maxBytesPerChunk);

                if (totalNumberBytes % maxBytesPerChunk > 0)
                {
                    numberChunks++;
                }

                return numberChunks;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the file in order and uploads each piece through UploadChunk, stopping at the
        /// first error message; it returns "" when every piece went through. The piece size is the
        /// total divided by numberChunks, rounded up. For 2,500,000 bytes in 3 chunks, pieces 1 and
        /// 2 take 833,334 bytes each and the last takes the remaining 833,332. numberChunks is
        /// expected to come from GetNumberChunks for the same file.
        /// </summary>
        public async Task<string> UploadFileInChunks
        (
            string path,
            double numberChunks,
            string guid
        )
        {
            var fileInfo = new FileInfo(path);
            double totalNumberBytes = fileInfo.Length;
            double maxBytesPerChunk = Math.Ceiling(totalNumberBytes / numberChunks);
            double totalNumberBytesRead = 0;

            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                int chunkCounter = 1;
                while (chunkCounter <= numberChunks)
                {
                    double numberBytesToRead;

                    // The last chunk reads whatever is left, which absorbs the rounding of
                    // maxBytesPerChunk.
                    if (chunkCounter == numberChunks)
                    {
                        numberBytesToRead = totalNumberBytes - totalNumberBytesRead;
                    }
                    else
                    {
                        numberBytesToRead = maxBytesPerChunk;

                    }
                    byte[] chunk = new byte[(int)numberBytesToRead];
                    // A single Stream.Read may return fewer bytes than requested. Any shortfall is
                    // reported as a read error for that block and is not read again.
                    int numberBytesRead = fileStream.Read(chunk, 0, (int)numberBytesToRead);

                    if (numberBytesRead != numberBytesToRead)
                    {
                        return $"Fehler beim Lesen des {chunkCounter}. Blockes.";
                    }

                    totalNumberBytesRead += numberBytesRead;

                    string base64Chunk = Convert.ToBase64String(chunk);
                    Console.WriteLine("base64 chunk length: " + base64Chunk.Length);

                    // Uses the single-attempt UploadChunk, so one failed chunk ends the whole
                    // upload.
                    string result = await UploadChunk(base64Chunk, chunkCounter, guid);

                    if (result != "")
                        return result;

                    chunkCounter++;
                }
            }
            return "";
        }

        /// <summary>
        /// Adds the signature metadata to RequestXml: a number_chunks attribute on
        /// labelmobile/data, then an unterschriften_monteur and/or unterschriften_kunde group
        /// holding one entry each. A signature is described only when its object is non-null and
        /// its file exists, which matches the check UploadUnterschriften used when filling the ZIP.
        /// PrepareRequestXml must have run first, because this method reads the data node.
        /// </summary>
        private void PrepareUploadUnterschriften
        (
            double numberChunks,
            Unterschrift unterschriftMonteur = null,
            Unterschrift unterschriftKunde = null
        )
        {
            var xmlData = RequestXml.SelectSingleNode("labelmobile/data");

            var numberChunksAttr = RequestXml.CreateAttribute("number_chunks");
            // Formatted with the current culture; whole values such as 3 print without a decimal
            // part.
            numberChunksAttr.Value = numberChunks.ToString();
            xmlData.Attributes.Append(numberChunksAttr);

            // Monteurunterschrift
            string pathMonteur = "";
            if (unterschriftMonteur != null)
                pathMonteur = BaseFile.GetFullPath(unterschriftMonteur.RelativatePath);

            if (pathMonteur != "" && File.Exists(pathMonteur))
            {
                // The number attribute is fixed at "1" because each group holds exactly one
                // signature.
                XmlNode xmlFilesMonteur = RequestXml.CreateElement("unterschriften_monteur");

                var numberFilesAttr = RequestXml.CreateAttribute("number");
                numberFilesAttr.Value = "1";
                xmlFilesMonteur.Attributes.Append(numberFilesAttr);

                xmlData.AppendChild(xmlFilesMonteur);

                // Monteureinzelinfo
                XmlNode xmlFile = RequestXml.CreateElement("unterschrift_monteur");

                var xmlBerichtPflichtAttr = RequestXml.CreateAttribute("bericht");
                xmlBerichtPflichtAttr.Value = "0";
                xmlFile.Attributes.Append(xmlBerichtPflichtAttr);

                var xmlKundenEmailAttr = RequestXml.CreateAttribute("kundenemail");
                xmlKundenEmailAttr.Value = "";
                xmlFile.Attributes.Append(xmlKundenEmailAttr);

                var imageMonteur = new LocalFile(pathMonteur);
                // The guid attribute is taken from LocalFile.Filename for the signature's full
                // path.
                var guid = imageMonteur.Filename;

                var guidAttr = RequestXml.CreateAttribute("guid");
                guidAttr.Value = guid + "";
                xmlFile.Attributes.Append(guidAttr);

                var buchungArbeitAttr = RequestXml.CreateAttribute("buchung_arbeit");
                buchungArbeitAttr.Value = unterschriftMonteur.BuchungArbeitszeitLabelId + "";
                xmlFile.Attributes.Append(buchungArbeitAttr);

                var buchungFahrtAttr = RequestXml.CreateAttribute("buchung_fahrt");
                buchungFahrtAttr.Value = unterschriftMonteur.BuchungFahrtzeitLabelId + "";
                xmlFile.Attributes.Append(buchungFahrtAttr);

                var kdLfdNrAttr = RequestXml.CreateAttribute("kdlfdnr");
                kdLfdNrAttr.Value = unterschriftMonteur.KdLabelId + "";
                xmlFile.Attributes.Append(kdLfdNrAttr);

                xmlFilesMonteur.AppendChild(xmlFile);
            }

            // Kundenunterschrift
            // einzelne Information im XML
            string pathKunde = "";
            if (unterschriftKunde != null)
                pathKunde = BaseFile.GetFullPath(unterschriftKunde.RelativatePath);
            if (pathKunde != "" && File.Exists(pathKunde))
            {
                XmlNode xmlFilesKunde = RequestXml.CreateElement("unterschriften_kunde");
                // Unlike the employee branch, this group element is attached before its attribute
                // and child are added; the resulting XML has the same shape.
                xmlData.AppendChild(xmlFilesKunde);

                var numberFilesAttr = RequestXml.CreateAttribute("number");
                numberFilesAttr.Value = "1";
                xmlFilesKunde.Attributes.Append(numberFilesAttr);

                // Kundenunterschrift
                XmlNode xmlFile = RequestXml.CreateElement("unterschrift_kunde");

                var xmlBerichtPflichtAttr = RequestXml.CreateAttribute("bericht");
                xmlBerichtPflichtAttr.Value = "0";
                xmlFile.Attributes.Append(xmlBerichtPflichtAttr);

                var xmlKundenTextAttr = RequestXml.CreateAttribute("text");
                // The customer entry carries the signature's Text as an attribute; the employee
                // entry has no such attribute.
                xmlKundenTextAttr.Value = unterschriftKunde.Text;
                xmlFile.Attributes.Append(xmlKundenTextAttr);

                var xmlKundenEmailAttr = RequestXml.CreateAttribute("kundenemail");
                xmlKundenEmailAttr.Value = "";
                xmlFile.Attributes.Append(xmlKundenEmailAttr);

                xmlFilesKunde.AppendChild(xmlFile);

                var imageKunde = new LocalFile(pathKunde);
                var guid = imageKunde.Filename;

                var guidAttr = RequestXml.CreateAttribute("guid");
                guidAttr.Value = guid + "";
                xmlFile.Attributes.Append(guidAttr);

                var buchungArbeitAttr = RequestXml.CreateAttribute("buchung_arbeit");
                buchungArbeitAttr.Value = unterschriftKunde.BuchungArbeitszeitLabelId + "";
                xmlFile.Attributes.Append(buchungArbeitAttr);

                var buchungFahrtAttr = RequestXml.CreateAttribute("buchung_fahrt");
                buchungFahrtAttr.Value = unterschriftKunde.BuchungFahrtzeitLabelId + "";
                xmlFile.Attributes.Append(buchungFahrtAttr);

                var kdLfdNrAttr = RequestXml.CreateAttribute("kdlfdnr");
                kdLfdNrAttr.Value = unterschriftKunde.KdLabelId + "";
                xmlFile.Attributes.Append(kdLfdNrAttr);
            }
        }

        /// <summary>
        /// Describes a list of LocalFile items under labelmobile/data and sorts each one into fotos
        /// or files depending on whether its ContentType contains "image/". Items whose Path does
        /// not exist are skipped, but both container elements are appended even when they end up
        /// empty. Like the signature variant, it needs a prepared RequestXml and sets
        /// number_chunks.
        /// </summary>
        private void PrepareUploadFotos(List<LocalFile> fotos, double numberChunks)
        {
            // Umschließendes Element.
            var xmlData = RequestXml.SelectSingleNode("labelmobile/data");

            // Fotos, Dateien
            XmlNode fotosNode = RequestXml.CreateElement("fotos");
            XmlNode filesNode = RequestXml.CreateElement("files");

            // Attribute.
            var numberChunksAttr = RequestXml.CreateAttribute("number_chunks");
            numberChunksAttr.Value = numberChunks.ToString();
            xmlData.Attributes.Append(numberChunksAttr);

            // Elemnt Unterelement Fotos/ Dateien.
            xmlData.AppendChild(fotosNode);
            xmlData.AppendChild(filesNode);

            foreach (var foto in fotos)
            {
                if (File.Exists(foto.Path))
                {
                    // Any content type containing "image/", such as image/png, counts as a photo;
                    // every other type goes to files.
                    bool isImage = foto.ContentType.Contains("image/");
                    XmlNode xmlFile; // die Info die denn so mitgeschickt werden soll.

                    if (isImage)
                    {
                        xmlFile = RequestXml.CreateElement("foto");
                    }
                    else
                    {
                        xmlFile = RequestXml.CreateElement("file");
                    }


                    var guidAttr = RequestXml.CreateAttribute("guid");
                    guidAttr.Value = foto.Guid;
                    xmlFile.Attributes.Append(guidAttr);

                    var timestampGuidAttr = RequestXml.CreateAttribute("timestampGuid");
                    // TimeStampGuid is sent in its ToString form.
                    timestampGuidAttr.Value = foto.TimeStampGuid.ToString();
                    xmlFile.Attributes.Append(timestampGuidAttr);


                    xmlFile.AppendChild(RequestXml.CreateElement("filename")).InnerText = foto.File;
                    xmlFile.AppendChild(RequestXml.CreateElement("prj")).InnerText = foto.ProjektLabelId.ToString();
                    xmlFile.AppendChild(RequestXml.CreateElement("kda")).InnerText = foto.KdAuftragLabelId.ToString();
                    xmlFile.AppendChild(RequestXml.CreateElement("aufgabe")).InnerText = foto.AufgabeLabelId.ToString();
                    xmlFile.AppendChild(RequestXml.CreateElement("buchung_arbeit")).InnerText = foto.BuchungArbeitszeitLabelId.ToString();
                    xmlFile.AppendChild(RequestXml.CreateElement("beschreibung")).InnerText = foto.Description;

                    if (isImage)
                    {
                        fotosNode.AppendChild(xmlFile);
                    }
                    else
                    {
                        filesNode.AppendChild(xmlFile);
                    }
                }
            }
        }

        /// <summary>
        /// Collects material documents and their positions into a dokumente element under
        /// labelmobile/data, and zips the photos linked to those positions into a temporary
        /// archive. With dokID 0 every uploadable document is taken; otherwise only that document
        /// is taken, if the database has it. Returns false when no document is found, before
        /// anything is appended. Otherwise it always appends a fotozip element naming the archive,
        /// and leaves that element empty when no photo was added.
        /// </summary>
        private bool PrepareUploadMaterial(int dokID)
        {
            List<MatDokument> dokumenteMitArtikeln;
            // A fresh GUID name keeps archives from different calls apart in the temp media
            // directory.
            var zipPath = Path.Combine(LocalFile.GetTempMediaDirectoryPath(), (Guid.NewGuid() + ".zip").ToString());
            string beschriftungInZip;
            XmlDocument infoXmlDoc = new XmlDocument();
            XmlNode infoXmlFotosNode = infoXmlDoc.CreateElement("fotos");
            var xmlData = RequestXml.SelectSingleNode("labelmobile/data");
            XmlNode dokumenteNode = RequestXml.CreateElement("dokumente");
            bool hatFoto = false;
            // Cleared here so that MatFotos holds only the photos zipped by this call.
            MatFotos.Clear();

            if (dokID != 0)
            {
                dokumenteMitArtikeln = new List<MatDokument>();
                var doc = MatDokument.GetFromDbById(dokID);
                if (doc != null)
                    dokumenteMitArtikeln.Add(doc);
            }
            else
            {
                dokumenteMitArtikeln =
                    new UploaderDocumentCollector().GetUploadablePositionDocuments();
            }

            if (dokumenteMitArtikeln.Count == 0)
                return false;
            // The archive is written while the XML is being built. Disposing it at the end of the
            // using block completes the ZIP file before it is uploaded or deleted.
            using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
            using (var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                xmlData.AppendChild(dokumenteNode);
                XmlNode dokumentNode;
                XmlNode artikelNode;
                XmlNode bildNode;

                foreach (MatDokument dokument in dokumenteMitArtikeln)
                {
                    var artikeln = dokument.GetArtikel();

                    dokumentNode = RequestXml.CreateElement("dokument");
                    artikelNode = RequestXml.CreateElement("positionen");

                    var dokumentTypAttr = RequestXml.CreateAttribute("typ");
                    // The document type enum is sent as its integer value.
                    dokumentTypAttr.Value = ((int)dokument.DokTyp).ToString();
                    dokumentNode.Attributes.Append(dokumentTypAttr);

                    var appDokIdAttr = RequestXml.CreateAttribute("appdokid");
                    appDokIdAttr.Value = dokument.Id.ToString();
                    dokumentNode.Attributes.Append(appDokIdAttr);

                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("projektlfdnr"))
                        .InnerText =
                        dokument.ProjektId.ToString();
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("kdlfdnr"))
                        .InnerText =
                        dokument.KdAuftragId.ToString();
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("aufgabelfdnr"))
                        .InnerText =
                        dokument.AufgabeLabelId.ToString();
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("persnr"))
                        .InnerText =
                        dokument.MonteurId.ToString();
                    // Dates are sent as dd.MM.yyyy, with a two-digit day and month and a
                    // four-digit year.
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("datum"))
                        .InnerText =
                        dokument.Datum.ToString("dd.MM.yyyy");
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("bemerkung"))
                        .InnerText =
                        dokument.Bemerkung;
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("vorbem"))
                        .InnerText =
                        dokument.Vorbemerkung;
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("lagerid"))
                        .InnerText =
                        dokument.LagerLabelId.ToString();

                    // zuordnungsziel is written only when a free-text reference exists, so the
                    // server sees no element at all rather than an empty one.
                    if (!string.IsNullOrEmpty(dokument.FreeTextLabelReference))
                    {
                        dokumentNode
                            .AppendChild(RequestXml.CreateElement("zuordnungsziel"))
                            .InnerText = dokument.FreeTextLabelReference;
                    }

                    // Booleans are sent as "1" or "0".
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("negativmenge"))
                        .InnerText = dokument.Ruecknahme ? "1" : "0";
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("inkdmat"))
                        .InnerText = dokument.InKDMat ? "1" : "0";

                    // Einzelne Nachrichten
                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("bericht"))
                        .InnerText = "0";

                    dokumentNode
                        .AppendChild(RequestXml.CreateElement("kundenemail"))
                        .InnerText = "";

                    foreach (MatArt artikel in artikeln)
                    {
                        // Positions of the kinds TITELPOS, BAUABPOS and DR_LS are left out,
                        // together with any photos attached to them.
                        if (artikel.Artikelart != Artikelart.TITELPOS
                            && artikel.Artikelart != Artikelart.BAUABPOS
                            && artikel.Artikelart != Artikelart.DR_LS)
                        {
                            XmlNode positionNode = RequestXml.CreateElement("position");
                            var artIdAttr = RequestXml.CreateAttribute("artid");
                            artIdAttr.Value = artikel.Id.ToString();
                            positionNode.Attributes.Append(artIdAttr);

                            positionNode
                                .AppendChild(RequestXml.CreateElement("artikel1lfdnr"))
                                .InnerText =
                                artikel.Artikel1LabelId.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("art"))
                                .InnerText =
                                ((int)artikel.Artikelart).ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("posnr"))
                                .InnerText =
                                artikel.Posnr;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("formel"))
                                .InnerText =
                                artikel.Formel;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("menge"))
                                .InnerText =
                                artikel.MengeFormatiert;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("artnr"))
                                .InnerText =
                                artikel.Artnr;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("katnr"))
                                .InnerText =
                                artikel.Katnr.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("ean"))
                                .InnerText =
                                artikel.Ean;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("lme"))
                                .InnerText =
                                artikel.Lme;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("kurztext"))
                                .InnerText =
                                artikel.Kurztext;
                            positionNode
                                .AppendChild(RequestXml.CreateElement("ep"))
                                .InnerText =
                                artikel.Einzelpreis.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("gp"))
                                .InnerText =
                                artikel.Gesamtpreis.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("pe"))
                                .InnerText =
                                artikel.Preiseinheit.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("ek"))
                                .InnerText =
                                artikel.EK.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("reihenfolge"))
                                .InnerText =
                                artikel.Reihenfolge.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("vorlagelfdnr"))
                                .InnerText =
                                artikel.VorlageLabelId.ToString();
                            positionNode
                                .AppendChild(RequestXml.CreateElement("sollmenge"))
                                .InnerText =
                                artikel.SollmengeFormatiert;
                            // autolager is "1" exactly when Lagerkennzeichen is 0, and "0" for
                            // every other value.
                            positionNode
                                .AppendChild(RequestXml.CreateElement("autolager"))
                                .InnerText =
                                artikel.Lagerkennzeichen == 0 ? "1" : "0";

                            artikelNode.AppendChild(positionNode);

                            // A database context is opened for each position to load the local
                            // files whose ArtikelId matches it. Files missing on disk are skipped
                            // silently.
                            using (var db = new SqliteDB())
                            {
                                foreach (var foto in db.LocalFiles.Where(f => f.ArtikelId == artikel.Id).ToList())
                                {
                                    var matPath = BaseFile.GetFullPath(foto.RelativePath);
                                    if (File.Exists(matPath))
                                    {
                                        beschriftungInZip =
                                            $"{foto.Id}{Path.GetExtension(matPath)}";

                                        // Each zipped photo gets a foto element in the separate
                                        // info document. The element ties the archive entry name
                                        // to the position id and carries the description as its
                                        // text.
                                        bildNode = infoXmlDoc.CreateElement("foto");
                                        var attribut1 = infoXmlDoc.CreateAttribute("artid");
                                        var attribut2 = infoXmlDoc.CreateAttribute("file");
                                        attribut1.Value = artikel.Id.ToString();
                                        attribut2.Value = beschriftungInZip;
                                        bildNode.Attributes.Append(attribut2);
                                        bildNode.Attributes.Append(attribut1);
                                        bildNode.InnerText = foto.Description;

                                        archive.CreateEntryFromFile(matPath, beschriftungInZip);
                                        hatFoto = true;
                                        infoXmlFotosNode.AppendChild(bildNode);

                                        // Recorded so that UploadMaterial can delete the file and
                                        // its row after a successful upload.
                                        MatFotos.Add(foto);
                                    }
                                }
                            }
                        }
                    }

                    dokumentNode.AppendChild(artikelNode);
                    dokumenteNode.AppendChild(dokumentNode);
                }

                // schickt die paar XML-Daten für die Bildzuordnung mit (es gibt keine Solrira-DB-Verknüpfung, weil Bilder noch nicht hochgeladen sind).
                if (hatFoto)
                {
                    // Written only when at least one photo was added. It is staged under a fixed
                    // name in the temp directory and removed again once copied into the archive.
                    infoXmlDoc.AppendChild(infoXmlFotosNode);
                    var infoPath = Path.Combine(LocalFile.GetTempMediaDirectoryPath(), "info.xml");
                    infoXmlDoc.Save(infoPath);
                    archive.CreateEntryFromFile(infoPath, "info.xml");
                    File.Delete(infoPath);
                }
            }

            // Name des ZIP-Archivs.
            XmlNode zipFileNode = RequestXml.CreateElement("fotozip");
            // An archive without photos is removed, and the empty fotozip text tells
            // UploadMaterial to skip the files API.
            if (!hatFoto)
                File.Delete(zipPath);
            else
                zipFileNode.InnerText = Path.GetFileName(zipPath);
            xmlData.AppendChild(zipFileNode);

            return true;
        }

        /// <summary>
        /// Reads the whole archive into memory and posts it to app_material_api.php on the files
        /// API, together with kdnr, mandant and the command. Returns the reply body on success and
        /// the exception message on failure. UploadMaterial treats any non-empty text as an error,
        /// so a successful reply must have an empty body.
        /// </summary>
        private async Task<string> UploadMaterialBilder(string zipDatei)
        {
            FilesContent = new MultipartFormDataContent();

            var imageStreamContent = new StreamContent(new MemoryStream(File.ReadAllBytes(zipDatei)));
            imageStreamContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
            {
                Name = "file",
                FileName = Path.GetFileName(zipDatei)
            };
            imageStreamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            FilesContent.Add(new StringContent(Kdnr), "kdnr");
            FilesContent.Add(new StringContent(Mandant), "mandant");
            FilesContent.Add(new StringContent("upload_material_bilder"), "cmd");
            FilesContent.Add(imageStreamContent);

            try
            {
                using (var httpClient = new HttpClient())
                {
                    var ResponseMessage = await httpClient.PostAsync(
                        FilesApi + "app_material_api.php",
                        FilesContent
                    );
                    _ = ResponseMessage.StatusCode.ToString();
                    ResponseMessage.EnsureSuccessStatusCode();
                    return await ResponseMessage.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Disposing the multipart content also disposes the stream content inside it and,
                // with it, the memory stream.
                FilesContent.Dispose();
            }
        }

        /// <summary>
        /// Uploads material documents. It prepares a material_upload request, collects the
        /// documents (all of them when dokId is 0), uploads the photo archive if there is one, and
        /// then sends the request. Only when the server accepts the request are the sent documents,
        /// their positions and the zipped photos removed locally. Returns "" both when there was
        /// nothing to upload and on success.
        /// </summary>
        public async Task<string> UploadMaterial(int dokId = 0)
        {
            // Has to come first, because PrepareUploadMaterial appends to the new RequestXml and
            // reads its data node.
            PrepareRequestXml(Request.MaterialUpload);
            if (!PrepareUploadMaterial(dokId))
            {
                return "";
            }
            Loader?.SetMessage("Material und sonst. Dokumente werden hochgeladen");
            // The screen stays on during the upload and is switched off again before each return
            // statement below.
            DeviceDisplay.KeepScreenOn = true;

            // Index 0 always exists here, because PrepareUploadMaterial appends fotozip whenever
            // it returns true.
            string zipDatei = RequestXml.GetElementsByTagName("fotozip")[0].InnerText;
            string result;
            if (!string.IsNullOrEmpty(zipDatei))
            {
                zipDatei = Path.Combine(LocalFile.GetTempMediaDirectoryPath(), zipDatei);
                result = await UploadMaterialBilder(zipDatei);
                // A failed photo upload returns before the request is sent, so nothing is deleted
                // and the archive stays in the temp directory.
                if (result != "")
                {
                    DeviceDisplay.KeepScreenOn = false;
                    return result;
                }
            }

            result = await SendRequestAndValidateResponse();
            if (result == "")
            {
                // Löschen der Artikel und Dokumente
                using (var db = new SqliteDB())
                {
                    // The appdokid attributes written by PrepareUploadMaterial identify the local
                    // documents that were part of this request. Positions are removed by DokId and
                    // documents by Id.
                    foreach (XmlElement dokument in RequestXml.GetElementsByTagName("dokument"))
                    {
                        var dokId2 = Tools.Obj2Int(dokument.GetAttribute("appdokid"));

                        db.MatArtikel.RemoveRange(db.MatArtikel.Where(a => a.DokId == dokId2));
                        db.MatDokumente.RemoveRange(db.MatDokumente.Where(a => a.Id == dokId2));
                    }

                    //mit den Fotos geht analog verfahren, wenn welche da sind
                    if (!string.IsNullOrEmpty(zipDatei))
                    {
                        // The archive and the photos are removed only when an archive existed,
                        // which is also the only case in which MatFotos has entries.
                        File.Delete(zipDatei);
                        foreach (var foto in MatFotos)
                        {
                            File.Delete(BaseFile.GetFullPath(foto.RelativePath));
                            db.LocalFiles.Remove(foto);
                        }
                    }


                    // One SaveChanges call commits all the removals together.
                    db.SaveChanges();
                }
            }

            DeviceDisplay.KeepScreenOn = false;
            return result;
        }

        /// <summary>
        /// Asks the request endpoint whether the transfer with this guid has completed. It uses its
        /// own client with a 30-second timeout instead of the shared 12-second one. Returns "" when
        /// the reply header's error is 0, the server's errortext otherwise, and a German message
        /// for connection, XML, stream-end and timeout failures.
        /// </summary>
        public async Task<string> AwaitDownloadConfirmation(string guid)
        {
            var requestData = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>(
                    "cmd",
                    "check_transfer"
                ),
                new KeyValuePair<string, string>(
                    "kdnr",
                    Kdnr
                ),
                new KeyValuePair<string, string>(
                    "port",
                    Port
                ),
                new KeyValuePair<string, string>(
                    "client",
                    "app"
                ),
                new KeyValuePair<string, string>(
                    "checksum",
                    Key
                ),
                new KeyValuePair<string, string>(
                    "guid",
                    guid
                ),
            });

            try
            {
                using (var confirmationClient = new HttpClient())
                {
                    int seconds = 30;
                    confirmationClient.Timeout = TimeSpan.FromSeconds(seconds);

                    var response = await confirmationClient.PostAsync(RequestApi, requestData);
                    _ = response.StatusCode.ToString();
                    response.EnsureSuccessStatusCode();

                    string responseText = await response.Content.ReadAsStringAsync();
                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    doc.LoadXml(responseText);

                    // Header
                    int errorCode = int.Parse(doc.SelectSingleNode("labelmobile/header/error").InnerText);

                    if (errorCode != 0)
                    {
                        return doc.SelectSingleNode("labelmobile/header/errortext").InnerText;
                    }

                    Console.WriteLine($"ResponseText: {responseText}");
                    return "";
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                return $"Verbindungsfehler beim Warten auf die Download-Bestätigung (Host={RequestApi}): {httpRequestException.Message}";
            }
            catch (XmlException xmlException)
            {
                return $"Invalide Daten beim Warten auf die Downloadbestätigung empfangen: {xmlException.Message}";
            }
            catch (Exception ex)
            {
                // The message is lowered before comparing, so this test ignores case.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.ToLower().StartsWith("unexpected end of stream"))
                {
                    return "Beim Warten auf die Downloadbestätigung wurde die Verbindung unerwartet beendet.";
                }
                if (ex.GetType().Name == "SocketException" || ex.GetType().Name == "TaskCanceledException" || ex.GetType().Name == "OperationCanceledException")
                {
                    return "In der vorgegebenen Zeit wurde keine Download-Bestätigung erhalten.";
                }

                return $"Fehler beim Warten auf die Downloadbestätigung: {ex.Message}";
            }
        }

        //entweder muss die monteurunterschrift, die kundenunterschrift oder beide Werte übergeben werden
        public async Task<string> UploadUnterschriften
        (
            Unterschrift unterschriftMonteur = null,
            Unterschrift unterschriftKunde = null
        )
        {
            // Runs the signature upload in this order: zip the existing signature files, count the
            // chunks, send an upload_files request that describes them, read the guid from its
            // reply, upload the chunks, delete the archive, wait for the download confirmation,
            // and mark the signatures Done. Every return after the zip step is prefixed with
            // pathErrors. With neither signature given there is nothing to do, and "" is returned.
            if (unterschriftMonteur == null && unterschriftKunde == null)
            {
                return "";
            }
            string pathErrors = "";

            bool hasZipMonteurError = false;
            bool hasZipKundeError = false;

            var zipPath = Path.Combine(LocalDirectory.DataDirectoryPath, Tools.GenerateGuid() + ".zip");
            using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
            using (var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                if (unterschriftMonteur != null)
                {
                    string pathMonteur = BaseFile.GetFullPath(unterschriftMonteur.RelativatePath);
                    var imageMonteur = new LocalFile(pathMonteur);

                    if (File.Exists(pathMonteur))
                    {
                        // The entry name inside the archive is LocalFile.File for the signature
                        // path.
                        archive.CreateEntryFromFile(
                            pathMonteur,
                            imageMonteur.File
                        );
                    }
                    else
                    {
                        pathErrors += "Die Unterschrift des Mitarbeiters konnte nicht gefunden werden." + Environment.NewLine;
                        hasZipMonteurError = true;
                    }
                }

                if (unterschriftKunde != null)
                {
                    string pathKunde = BaseFile.GetFullPath(unterschriftKunde.RelativatePath);
                    var imageKunde = new LocalFile(pathKunde);

                    if (File.Exists(pathKunde))
                    {
                        archive.CreateEntryFromFile(
                            pathKunde,
                            imageKunde.File
                        );
                    }
                    else
                    {
                        pathErrors += "Die Unterschrift des Kunden konnte nicht gefunden werden." + Environment.NewLine;
                        hasZipKundeError = true;
                    }
                }
            }

            // Returns early only when both flags are set, which requires both signatures to be
            // passed and both files to be missing. In every other case the upload continues, and
            // the missing-file messages stay in pathErrors.
            if (hasZipMonteurError && hasZipKundeError)
            {
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                return pathErrors;
            }

            if (!File.Exists(zipPath))
            {
                return pathErrors + "Die Unterschriften konnten nicht für den Transport bereitgestellt werden.";
            }

            // A count of 0 comes from a zero-length file or from a failure while reading its size.
            double numberChunks = GetNumberChunks(zipPath);

            if (numberChunks == 0)
            {
                return pathErrors + "Beim Berechnen der Anzahl der Pakete ist ein Fehler aufgetreten.";
            }

            // Anfrage
            PrepareRequestXml(Request.UploadFiles);
            // PrepareUploadUnterschriften checks file existence again, so the XML lists the same
            // signatures that went into the archive.
            PrepareUploadUnterschriften(numberChunks, unterschriftMonteur, unterschriftKunde);

            string result = await SendRequestAndValidateResponse();

            if (result != "")
            {
                File.Delete(zipPath);
                return pathErrors + result;
            }

            // GUID auslesen.
            string guid = ResponseXml.SelectSingleNode("labelmobile/header/guid").InnerText;

            // The guid returned for the accepted request ties the chunks to it; each piece is sent
            // by UploadChunk with cmd send_file.
            result = await UploadFileInChunks(
                zipPath,
                numberChunks,
                guid
            );

            File.Delete(zipPath);

            // Failure status is recorded only for chunk and confirmation errors. If the initial
            // request failed, the signatures keep their earlier status.
            if (result != "")
            {
                unterschriftMonteur?.UpdateUploadStatus(SignatureUploadStatus.Failed);
                unterschriftKunde?.UpdateUploadStatus(SignatureUploadStatus.Failed);
                return pathErrors + result;
            }

            result = await AwaitDownloadConfirmation(guid);
            if (result != "")
            {
                unterschriftMonteur?.UpdateUploadStatus(SignatureUploadStatus.Failed);
                unterschriftKunde?.UpdateUploadStatus(SignatureUploadStatus.Failed);
                return pathErrors + result;
            }

            // Done is set only for signatures whose file still exists, mirroring the check that
            // put them into the archive.
            if (unterschriftMonteur != null && File.Exists(BaseFile.GetFullPath(unterschriftMonteur.RelativatePath)))
            {
                unterschriftMonteur.UpdateUploadStatus(SignatureUploadStatus.Done);
            }

            if (unterschriftKunde != null && File.Exists(BaseFile.GetFullPath(unterschriftKunde.RelativatePath)))
            {
                unterschriftKunde.UpdateUploadStatus(SignatureUploadStatus.Done);
            }

            return pathErrors;
        }

        /// <summary>
        /// Checks connectivity first, then posts kdnr, mandant and the command to
        /// app_material_api.php. An empty body means no catalog is stored. Otherwise the expected
        /// XML entry is extracted from the returned ZIP into the data path and loaded into
        /// ResponseXml. Returns "" only when that file exists after extraction.
        /// </summary>
        public async Task<string> DownloadDalveliaKatalog()
        {
            if (!DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                return "Sie sind offline. Derzeit kann der mobile Katalog nicht heruntergeladen werden.";
            }

            using (MultipartFormDataContent content = new MultipartFormDataContent())
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    content.Add(new StringContent(Kdnr), "kdnr");
                    content.Add(new StringContent(Mandant), "mandant");
                    content.Add(new StringContent("download_dalvelia_katalog"), "cmd");

                    var ResponseMessage = await httpClient.PostAsync(
                        FilesApi + "app_material_api.php",
                        content
                    );

                    _ = ResponseMessage.StatusCode.ToString();
                    ResponseMessage.EnsureSuccessStatusCode();

                    // PostAsync buffers the body by default, so reading it here as a string and
                    // below as a stream both see the full content.
                    if (await ResponseMessage.Content.ReadAsStringAsync() == "")
                    {
                        return "Es ist kein mobiler Katalog hinterlegt!";
                    }

                    using (var zipStream = await ResponseMessage.Content.ReadAsStreamAsync())
                    using (var zipArchive = new System.IO.Compression.ZipArchive(zipStream))
                    {
                        // GetEntry returns null when the entry is absent; the following Name
                        // access then throws, and the generic catch reports a download error.
                        var entry = zipArchive.GetEntry("dalvelia.xml");
                        var dalveliaPath = BaseFile.GetFullPath(entry.Name);
                        // Overwrites any earlier copy of the file at the same path.
                        entry.ExtractToFile(dalveliaPath, true);
                        if (File.Exists(dalveliaPath))
                        {
                            ResponseXml = new XmlDocument { XmlResolver = null };
                            ResponseXml.LoadXml(File.ReadAllText(dalveliaPath));
                            return "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    return "Es ist ein Fehler beim Herunterladen des mobilen Kataloges aufgetreten: " + ex.Message;
                }
            }
            return "Es ist ein Fehler beim Herunterladen des mobilen Kataloges aufgetreten!";
        }

        /// <summary>
        /// Requests the given files by label id from the files API, which answers with a ZIP of the
        /// files plus an info.xml. The entries are extracted into the data path, and info.xml is
        /// used to update each LocalFile in the list: path, Guid, ProjektLabelId, Projektnummer,
        /// KdAuftragLabelId, AnlageLabelId and AufgabeLabelId. Returns "" on success or a German
        /// error message; every exception is caught.
        /// </summary>
        public async Task<string> DownloadFotos(List<LocalFile> fotos)
        {
            using (HttpClient httpClient = new HttpClient())
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                try
                {
                    // The foto_download request XML is not sent through
                    // SendRequestAndValidateResponse. It goes in the xml form field, next to the
                    // socket and the credentials.
                    PrepareRequestXml(Request.FotoDownload);

                    // Umschließendes Element.
                    var xmlData = RequestXml.SelectSingleNode("labelmobile/data");

                    // Fotos
                    XmlNode filesNode = RequestXml.CreateElement("files");

                    foreach (var file in fotos)
                    {
                        XmlNode foto = RequestXml.CreateElement("file");
                        // Only LabelId is sent for each file, and the reply is matched back to the
                        // list by this id.
                        foto.Attributes.Append(RequestXml.CreateAttribute("label_id")).Value = file.LabelId + "";
                        filesNode.AppendChild(foto);
                    }

                    xmlData.AppendChild(filesNode);

                    content.Add(new StringContent(Kdnr), "kdnr");
                    content.Add(new StringContent(Mandant), "mandant");
                    content.Add(new StringContent(RequestApi), "request_api");
                    content.Add(new StringContent(Key), "request_api_key");
                    content.Add(new StringContent(Port), "port");
                    content.Add(new StringContent(Authkey), "authkey");
                    content.Add(new StringContent(RequestXml.InnerXml), "xml");

                    // POST-Request senden.
                    var ResponseMessage = await httpClient.PostAsync(
                        FilesApi + "app_download_api.php",
                        content
                    );

                    _ = ResponseMessage.StatusCode.ToString();

                    ResponseMessage.EnsureSuccessStatusCode();

                    // A leftover info.xml from an earlier download is removed first, so the
                    // File.Exists check below only finds one extracted from this archive.
                    string infoXmlPath = BaseFile.GetFullPath("info.xml");
                    if (File.Exists(infoXmlPath))
                    {
                        File.Delete(infoXmlPath);
                    }

                    using (var zipStream = await ResponseMessage.Content.ReadAsStreamAsync())
                    using (var zipArchive = new System.IO.Compression.ZipArchive(zipStream))
                    {
                        // Extract ZIP-Archive
                        foreach (var entry in zipArchive.Entries)
                        {
                            // Entries are written flat under their file name, overwriting existing
                            // files with the same name.
                            string path = BaseFile.GetFullPath(entry.Name);
                            entry.ExtractToFile(path, true);
                        }

                        // Load the info.xml and set the paths to the saved fotos.
                        if (File.Exists(infoXmlPath))
                        {
                            var xmlDoc = new XmlDocument { XmlResolver = null };
                            xmlDoc.Load(infoXmlPath);
                            var filesList = xmlDoc.GetElementsByTagName("file");
                            foreach (XmlNode file in filesList)
                            {
                                var guid = file.Attributes.GetNamedItem("guid").Value;
                                var labelId = int.Parse(file.Attributes.GetNamedItem("label_id").Value);
                                // Find returns null for a label id that is not in the passed list;
                                // the next line then throws, and the generic catch reports it.
                                var dbFile = fotos.Find(f => f.LabelId == labelId);
                                // The new path is "<guid>.<typ>" in the data path; for example,
                                // guid "ab12" with typ "jpg" gives ab12.jpg.
                                dbFile.UpdatePath(BaseFile.GetFullPath(guid + "." + file.Attributes.GetNamedItem("typ").Value));
                                dbFile.Guid = guid;
                                dbFile.Description = dbFile.Description;

                                // Each optional child element falls back to 0 when absent, or to
                                // "" for projekt. int.Parse throws for non-numeric text.
                                var projektLabelIdNode = file.SelectSingleNode("projektid");
                                if (projektLabelIdNode == null)
                                    dbFile.ProjektLabelId = 0;
                                else
                                    dbFile.ProjektLabelId = int.Parse(projektLabelIdNode.InnerText);

                                var projektnummerNode = file.SelectSingleNode("projekt");
                                if (projektnummerNode == null)
                                    dbFile.Projektnummer = "";
                                else
                                    dbFile.Projektnummer = projektnummerNode.InnerText;

                                var kdAuftragLabelIdNode = file.SelectSingleNode("kd");
                                if (kdAuftragLabelIdNode == null)
                                    dbFile.KdAuftragLabelId = 0;
                                else
                                    dbFile.KdAuftragLabelId = int.Parse(kdAuftragLabelIdNode.InnerText);

                                var anlageLabelIdNode = file.SelectSingleNode("anlage");
                                if (anlageLabelIdNode == null)
                                    dbFile.AnlageLabelId = 0;
                                else
                                    dbFile.AnlageLabelId = int.Parse(anlageLabelIdNode.InnerText);

                                var aufgabeLabelIdNode = file.SelectSingleNode("aufgabe");
                                if (aufgabeLabelIdNode == null)
                                    dbFile.AufgabeLabelId = 0;
                                else
                                    dbFile.AufgabeLabelId = int.Parse(aufgabeLabelIdNode.InnerText);
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException authEx)
                {
                    return $"Zugriffsverletzung beim Download: {authEx.Message}";
                }
                catch (HttpRequestException httpRequestException)
                {
                    return $"Fehler beim Herunterladen von Medien vom Datei-Server: {httpRequestException.Message}";
                }
                catch (Exception ex)
                {
                    if (ex.GetType().Name == "SocketException" || ex.GetType().Name == "TaskCanceledException" || ex.GetType().Name == "OperationCanceledException")
                    {
                        return "Die Dateien konnten in der vorgegebenen Zeit nicht heruntergeladen werden.";
                    }

                    return $"Fehler beim Download: {ex.Message}";
                }
            }
            return "";
        }

        /// <summary>
        /// Logs in with the given customer number. The checksum key is derived from it and the
        /// authkey is cleared before PrepareRequestXml copies both, so the authorize request
        /// carries an empty auth element. On success the new authkey and the last client number
        /// from the reply are persisted, features are read from the reply and the current user is
        /// updated. Kdnr itself is not written to settings here.
        /// </summary>
        public async Task<string> SendAuthorizeAndValidateResponse
        (
            string kdnr,
            IDictionary<string, string> xmlKeyValuePairs
        )
        {
            // Anfrage.
            Kdnr = kdnr;
            Key = GetMd5Hash(Kdnr).Substring(0, 10);
            Authkey = "";
            PrepareRequestXml(Request.Authorize, xmlKeyValuePairs);
            var result = await SendRequestAndValidateResponse();
            if (result != "")
            {
                return result;
            }

            // Authkey auslesen.
            Authkey = ResponseXml.SelectSingleNode("labelmobile/content/auth").InnerText;
            Einstellung.Schreiben(Einstellung.Keys.Authkey, Authkey);

            // Reads the last attribute of the mandanten element. A missing element or attribute
            // throws NullReferenceException to the caller, since nothing here catches it.
            Mandant = ResponseXml.SelectSingleNode("labelmobile/content/mandanten").Attributes.GetNamedItem("last").InnerText;
            Einstellung.Schreiben(Einstellung.Keys.Mandant, Mandant);

            Models.Feature.ReadFeaturesFromResponse(ResponseXml, true);
            AttendanceRecorder.CreateOrUpdateCurrentUser();

            return "";
        }

        /// <summary>
        /// Both the domain and the port must be non-empty before a first attempt can go out without
        /// asking the admin server.
        /// </summary>
        private bool SocketInformationAvailable()
        {
            return RequestApi != "" && Port != "";
        }

        /// <summary>
        /// Cancellable variant; it always requires a socket change before a second attempt is sent.
        /// </summary>
        public async Task<string> SendRequestAndValidateResponse(
            CancellationToken cancellationToken
        )
        {
            return await SendRequestAndValidateResponse(cancellationToken, true);
        }

        /// <summary>
        /// Variant without a token. Passing false lets the second attempt be sent even when the
        /// socket has not changed.
        /// </summary>
        public async Task<string> SendRequestAndValidateResponse(
            bool requireSocketChangeOnSecondTry = true
        )
        {
            return await SendRequestAndValidateResponse(CancellationToken.None, requireSocketChangeOnSecondTry);
        }

        /// <summary>
        /// Sends RequestXml to the request endpoint and maps the reply to "" or an error message,
        /// retrying at most once. previousErrorMessage doubles as the retry flag: non-empty means
        /// this is the second attempt, which always refreshes the socket through ReceiveSocket.
        /// RequestXml and RequestObject must be set by a prepare method beforehand.
        /// </summary>
        private async Task<string> SendRequestAndValidateResponse(
            CancellationToken cancellationToken,
            bool requireSocketChangeOnSecondTry,
            string previousErrorMessage = ""
        )
        {
            bool isSecondTry = previousErrorMessage != "";

            bool isOnline;
            if (isSecondTry)
            {
                isOnline = await DependencyService.Get<ConnectionStatus>().IsConnectedAsync();
            }
            else
            {
                isOnline = DependencyService.Get<ConnectionStatus>().IsConnected();
            }

            if (!isOnline)
            {
                return OfflineErrorMessage;
            }

            string errorMessage = "";

            // On the first attempt the admin server is asked only when no socket is cached. On the
            // second attempt it is always asked, so a moved endpoint is picked up.
            if (isSecondTry || !SocketInformationAvailable())
            {
                var requestApiBefore = RequestApi;
                var portBefore = Port;
                var confirmationResult = await ReceiveSocket();
                errorMessage = confirmationResult;

                if (!SocketInformationAvailable())
                {
                    return errorMessage != "" ? errorMessage : "Label Mobile fehlen Informationen, um die Anfrage an Solrira weiterzuleiten. Möglicherweise konnte der Admin-Server nicht erreicht werden. Bitte überprüfen Sie auch Ihre Internetverbindung.";
                }

                var hasSocketChanged = requestApiBefore != RequestApi || portBefore != Port;

                // Example: a timeout on the first attempt leads here with
                // requireSocketChangeOnSecondTry true. If the admin server returns the same domain
                // and port, the timeout message is returned and the request is not sent again.
                if (isSecondTry && requireSocketChangeOnSecondTry && !hasSocketChanged)
                {
                    return errorMessage != "" ? errorMessage : previousErrorMessage;
                }
            }

            if (!isSecondTry)
            {
                // Runs only on the first attempt, because the second attempt reuses the RequestXml
                // already adjusted here.
                RequestXml.InnerXml = Tools.ValidateCrLf(RequestXml.InnerXml);
            }

            var keyValues = new[]
            {
                new KeyValuePair<string, string>(
                    "cmd",
                    "send_request"
                ),
                new KeyValuePair<string, string>(
                    "kdnr",
                    Kdnr
                ),
                new KeyValuePair<string, string>(
                    "port",
                    Port
                ),
                new KeyValuePair<string, string>(
                    "checksum",
                    Key
                ),
                new KeyValuePair<string, string>(
                    "xml",
                    RequestXml.InnerXml
                ),
            };

            // Each key and value is percent-encoded with WebUtility.UrlEncode and the pairs are
            // joined with "&" into a single form-encoded body.
            var urlEncodedKeyValues = keyValues.Select(i => WebUtility.UrlEncode(i.Key) + "=" + WebUtility.UrlEncode(i.Value));
            var requestData = new StringContent(
                string.Join("&", urlEncodedKeyValues),
                null,
                "application/x-www-form-urlencoded"
            );

            try
            {
                // The token cancels the HTTP call. A cancelled call ends in the generic catch and
                // is reported like a timeout.
                var response = await Client.PostAsync(RequestApi, requestData, cancellationToken);

                _ = response.StatusCode.ToString();

                response.EnsureSuccessStatusCode();

                string responseText = await response.Content.ReadAsStringAsync();

                ResponseXml = new XmlDocument { XmlResolver = null };
                ResponseXml.LoadXml(responseText);

                var headerNode = ResponseXml.SelectSingleNode("labelmobile/header");

                // Header
                var errorCodeNode = headerNode.SelectSingleNode("error");
                var errorCode = errorCodeNode.InnerText;

                // Codes are compared as strings taken from the reply header. Ok, InvalidAuthkey
                // and ApiError have their own branches; every other code goes to default.
                switch (errorCode)
                {
                    case StatusCodes.Ok:
                        return "";
                    case StatusCodes.InvalidAuthkey:
                        // The page switch goes through BeginInvokeOnMainThread so it runs on the
                        // UI thread, and the errortext is still returned to the caller.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Xamarin.Forms.Application.Current.MainPage = new ModuleNavigationPage(
                                new LoginPage(
                                    "Ihre Authentifizierung ist abgelaufen. Bitte melden Sie sich mit Ihren Zugangsdaten erneut an."
                                )
                            );
                        });
                        return headerNode.SelectSingleNode("errortext").InnerText;
                    case StatusCodes.ApiError:
                        if (!isSecondTry && RequestObject.IsSecondTryAllowed)
                        {
                            // The server's errortext becomes previousErrorMessage. The retry
                            // therefore refreshes the socket, and if a change is required but the
                            // socket is unchanged, it returns this text.
                            return await SendRequestAndValidateResponse(cancellationToken, requireSocketChangeOnSecondTry, headerNode.SelectSingleNode("errortext").InnerText);
                        }
                        return headerNode.SelectSingleNode("errortext").InnerText;
                    default:
                        // Example: errortext "X" with code 13 for the projekte request yields a
                        // message containing the request name, a line break, X and "(13)".
                        return "Solrira-Meldung in " + RequestObject.Name + ":\n" + headerNode.SelectSingleNode("errortext").InnerText + " (" + errorCode + ")";
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                errorMessage = "Beim Verbinden zum Server " + RequestApi + " ist der folgende Fehler aufgetreten: " + httpRequestException.Message;
            }
            catch (XmlException xmlException)
            {
                errorMessage = "Invalide Daten empfangen: " + xmlException.Message;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.ToLower().StartsWith("unexpected end of stream"))
                {
                    errorMessage = "Die Verbindung zu Solrira wurde unerwartet beendet. Möglicherweise haben Sie oder Solrira momentan eine instabile Internetverbindung. Bitte versuchen Sie es erneut.";
                    // This retry passes false, so the request is resent even when the admin server
                    // returns the same socket. If no retry happens, the type check below replaces
                    // this message.
                    if (!isSecondTry && RequestObject.IsSecondTryAllowed)
                    {
                        return await SendRequestAndValidateResponse(
                            cancellationToken,
                            false,
                            errorMessage
                        );
                    }
                }

                if (ex.GetType().Name == "SocketException" || ex.GetType().Name == "TaskCanceledException" || ex.GetType().Name == "OperationCanceledException")
                {
                    errorMessage = "In der vorgegebenen Zeit konnten keine Daten empfangen werden.";
                }
                else
                {
                    errorMessage = $"Bei der Anfrage ist ein Fehler aufgetreten: {ex.Message}";

                }
            }
            finally
            {
                // Each attempt builds its own body, so the content disposed here is never reused.
                requestData.Dispose();
            }

            // Reached after any caught exception. It retries once when allowed and otherwise
            // returns the last message. Recursion stops after one level, because the nested call
            // has isSecondTry set.
            if (!isSecondTry && RequestObject.IsSecondTryAllowed)
            {
                return await SendRequestAndValidateResponse(cancellationToken, requireSocketChangeOnSecondTry, errorMessage);
            }

            return errorMessage;
        }

        /// <summary>
        /// Asks the admin server for the request endpoint, sending kdnr, key and client. A reply
        /// starting with "Error " returns the rest as the message. Any other reply must split on
        /// ';' into exactly two parts, domain and port, which are stored in the fields and in
        /// settings. Returns "" when the socket was updated, or an error message with the old
        /// socket left in place.
        /// </summary>
        private async Task<string> ReceiveSocket()
        {
            using (HttpClient adminHttpClient = new HttpClient())
            {
                adminHttpClient.Timeout = TimeSpan.FromSeconds(20);

                var credentials = new FormUrlEncodedContent(new[]
                    {
                    new KeyValuePair<string, string>("cmd", "get_socket"),
                    new KeyValuePair<string, string>("kdnr", Kdnr),
                    new KeyValuePair<string, string>("key", Key),
                    new KeyValuePair<string, string>("client", "app"),
                });

                try
                {
                    string responseText = string.Empty;

                    var response = await adminHttpClient.PostAsync(AdminApi, credentials);

                    _ = response.StatusCode.ToString();

                    response.EnsureSuccessStatusCode();

                    responseText = await response.Content.ReadAsStringAsync();

                    string fehlerString = @"Error ";

                    // A reply shorter than the six-character "Error " prefix cannot be compared
                    // with Substring, so it is rejected first; an empty reply ends here.
                    if (responseText.Length < fehlerString.Length)
                    {
                        return "Die Antwort des Admin-Servers konnte nicht interpretiert werden!";
                    }

                    // The prefix test is case-sensitive: "error x" does not match and goes on to
                    // the split check.
                    if (responseText.Substring(0, fehlerString.Length) == fehlerString)
                    {
                        return responseText.Substring(fehlerString.Length);
                    }

                    const int sollAnzahl = 2;
                    var teile = responseText.Split(';');
                    // Example: "host;port" splits into two parts and is accepted, while a reply
                    // containing two semicolons gives three parts and is rejected.
                    if (teile.Length != sollAnzahl)
                    {
                        return "Die Antwort des Admin-Servers konnte nicht interpretiert werden: " + responseText;
                    }

                    RequestApi = teile[0];
                    Port = teile[1];
                    Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>
                    {
                        {
                            Einstellung.Keys.AnfrageDomain,
                            RequestApi
                        },
                        {
                            Einstellung.Keys.AnfragePort,
                            Port
                        },
                    });
                }
                catch (HttpRequestException httpRequestException)
                {
                    return $"Verbindungsfehler zum Admin-Server (Host={AdminApi}): {httpRequestException.Message}";
                }
                catch (Exception ex)
                {
                    if (ex.GetType().Name == "SocketException" || ex.GetType().Name == "TaskCanceledException" || ex.GetType().Name == "OperationCanceledException")
                    {
                        return "Der Admin-Server konnte nicht erreicht werden.";
                    }

                    return $"Bei der Anfrage an den Admin-Server ist ein Fehler aufgetreten: {ex.Message}";
                }
                finally
                {
                    credentials.Dispose();
                }
            }
            return "";
        }

        /// <summary>
        /// Sets and persists a socket without asking the admin server. SocketInformationAvailable
        /// is then true, so first attempts use this socket directly.
        /// </summary>
        public void SetDummySocket(string requestApi, string port)
        {
            RequestApi = requestApi;
            Port = port;
            Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>
            {
                {
                    Einstellung.Keys.AnfrageDomain,
                    RequestApi
                },
                {
                    Einstellung.Keys.AnfragePort,
                    Port
                },
            });
        }

        /// <summary>
        /// Must run before SendRequestAndValidateResponse and before any helper that appends to
        /// labelmobile/data. It replaces both the request descriptor and the document.
        /// </summary>
        public void PrepareRequestXml(
            Request request,
            IDictionary<string, string> dataDict = null
        )
        {
            RequestObject = request;
            RequestXml = GetRequestXml(request, dataDict);
        }

        /// <summary>
        /// Takes a document built elsewhere as it is. The send path posts its InnerXml unchanged
        /// apart from the CR/LF adjustment.
        /// </summary>
        public void PrepareRequest(Request request, XmlDocument requestXml)
        {
            RequestObject = request;
            RequestXml = requestXml;
        }

        /// <summary>
        /// Builds a fresh request skeleton from the current Kdnr, Mandant and Authkey, the fixed
        /// API version "3", the app version and build, and the request name. It does not touch
        /// RequestXml. Each dataDict pair becomes a child of data; the value is HTML-encoded before
        /// being assigned to InnerXml, so for example "a&lt;b" ends up as text instead of being
        /// parsed as markup.
        /// </summary>
        public XmlDocument GetRequestXml(
            Request request,
            IDictionary<string, string> dataDict = null
        )
        {
            XmlDocument requestXml = new XmlDocument();
            requestXml.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<labelmobile>" +
                               "<kdnr/>" +
                               "<auth/>" +
                               "<request/>" +
                               "<mand>1</mand>" +
                               "<data/>" +
                               "<apiv></apiv>" +
                               "<appver></appver>" +
                               "<buildnum></buildnum>" +
                               "</labelmobile>");
            // These values are assigned through InnerXml without encoding, so any markup
            // characters in them are parsed as XML.
            requestXml.SelectSingleNode("labelmobile/kdnr").InnerXml = Kdnr;
            requestXml.SelectSingleNode("labelmobile/mand").InnerXml = Mandant;
            requestXml.SelectSingleNode("labelmobile/auth").InnerXml = Authkey;
            requestXml.SelectSingleNode("labelmobile/apiv").InnerXml = "3";
            requestXml.SelectSingleNode("labelmobile/appver").InnerXml = DependencyService.Get<IAppVersion>().GetAppVersion();
            requestXml.SelectSingleNode("labelmobile/buildnum").InnerXml = DependencyService.Get<IAppVersion>().GetAppBuild();
            requestXml.SelectSingleNode("labelmobile/request").InnerXml = request.Name;

            if (dataDict == null)
            {
                return requestXml;
            }

            XmlNode dataNode = requestXml.SelectSingleNode("labelmobile/data");
            foreach (var keyValuePair in dataDict)
            {
                dataNode.AppendChild(requestXml.CreateElement(keyValuePair.Key)).InnerXml = HttpUtility.HtmlEncode(keyValuePair.Value);
            }

            return requestXml;
        }

        /// <summary>
        /// Generates a md5-Hash which is the default algo in Solrira
        /// </summary>
        /// <param name="baseString"></param>
        /// <returns></returns>
        public static string GetMd5Hash(
            string baseString
        )
        {
            // An empty string returns "" rather than a hash. Callers that take Substring(0, 10) of
            // the result therefore need non-empty input.
            if (baseString == "")
            {
                return "";
            }

            // GetBytes emits no byte-order mark even though the encoding was created with one, so
            // the hashed bytes are plain UTF-8.
            var utf8Bytes = new UTF8Encoding(true).GetBytes(baseString);

            var md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            byte[] hash = md5CryptoServiceProvider.ComputeHash(utf8Bytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Two lowercase hex digits per byte give a 32-character string.
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Erzeugt einen md5-Hash aus den ASCII-Bytes (es kommt dadurch der gleiche md5-Hash raus wie in Solrira).
        /// </summary>
        /// <param name="baseString"></param>
        /// <returns></returns>
        public static string GetMd5AsciiHash(
            string baseString
        )
        {
            if (baseString == "")
            {
                return "";
            }

            // Characters outside ASCII become '?'. For pure ASCII input both hash methods return
            // the same value; they differ only for other input.
            var asciiBytes = new ASCIIEncoding().GetBytes(baseString);

            var md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            byte[] hash = md5CryptoServiceProvider.ComputeHash(asciiBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only the shared client is disposed here; clients created inside methods are disposed by
        /// their own using blocks.
        /// </summary>
        public void Dispose()
        {
            if (Client != null)
            {
                Client.Dispose();
            }
        }

        #endregion

        #region SubClasses

        /// <summary>
        /// Describes one request type: its name goes into the request element and decides equality,
        /// and its flag decides whether SendRequestAndValidateResponse may send it a second time.
        /// The constructor is private, so the static fields below are the only instances.
        /// </summary>
        public class Request
        {
            public string Name { get; private set; }
            public bool IsSecondTryAllowed { get; private set; }
            public int Timeout { get; private set; }

            /// <summary>
            /// isSecondTryAllowed defaults to false, so requests created without it are sent only
            /// once. Timeout is 15 for every instance.
            /// </summary>
            private Request(string name, bool isSecondTryAllowed = false)
            {
                Name = name;
                IsSecondTryAllowed = isSecondTryAllowed;
                Timeout = 15;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as Request);
            }

            /// <summary>
            /// After the null, reference and exact-type checks, equality rests on Name alone, so
            /// two instances with the same name compare equal.
            /// </summary>
            public bool Equals(Request other)
            {
                // Widerspricht den Konventionen, ist im Interesse des Überschreibens von == und != allerdings unerlässlich.
                // https://stackoverflow.com/questions/1698237/is-calling-equals-with-null-as-argument-inevitably-an-error/1704302#1704302
                // https://stackoverflow.com/questions/6802803/why-must-object-equalsnull-return-false
                if (other is null)
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                if (this.GetType() != other.GetType())
                {
                    return false;
                }

                return this.Name == other.Name;
            }

            /// <summary>
            /// Hashes Name, which keeps it consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }

            /// <summary>
            /// Two nulls are equal, and a null left side is unequal to any instance. Otherwise
            /// Equals decides, and it returns false for a null right side.
            /// </summary>
            public static bool operator ==(Request request1, Request request2)
            {
                // https://stackoverflow.com/questions/1698237/is-calling-equals-with-null-as-argument-inevitably-an-error/1704302#1704302
                if (request1 is null)
                {
                    if (request2 is null)
                    {
                        return true;
                    }
                    return false;
                }

                return request1.Equals(request2);
            }

            public static bool operator !=(Request request1, Request request2)
            {
                return !(request1 == request2);
            }

            /// <summary>
            /// Requests created with true may be sent again after an ApiError, a transport failure
            /// or a timeout. Those without it, such as material_upload or upload_files, return
            /// their first error.
            /// </summary>
            public static Request Authorize = new Request("authorize", true);
            public static Request Grunddaten = new Request("grunddaten", true);
            public static Request Ping = new Request("ping", true);
            public static Request Projekte = new Request("projekte", true);
            public static Request Adressen = new Request("adressen", true);
            public static Request Favoriten = new Request("favoriten", true);
            public static Request AbholIdent = new Request("abhol_ident", true);
            public static Request AbholIdentConfirm = new Request("abhol_ident_confirm", true);
            public static Request ProjektDetails = new Request("projekt_details", true);
            public static Request AdresseDetails = new Request("adresse_details", true);
            public static Request AnlageDetails = new Request("anlage_details", true);
            public static Request AufgabeDetails = new Request("aufgabe_details", true);
            public static Request TerminDetails = new Request("termin_details", true);
            public static Request DokumentDetails = new Request("dokument_details", true);
            public static Request DokumentPositionen = new Request("dokument_positionen", true);

            public static Request AufgabeSpeichern = new Request("aufgabe_speichern"); // Anfrage ist nicht beliebig oft möglich
            public static Request Aufgaben = new Request("aufgaben", true);
            public static Request Personalliste = new Request("personalliste", true);
            public static Request Termine = new Request("termine", true);
            public static Request Anlagen = new Request("anlagen", true);
            public static Request Dokumente = new Request("dokumente", true);

            public static Request Kds = new Request("kds", true);
            public static Request KdDetails = new Request("kd_details", true);
            public static Request KdChangeMonteur = new Request("kd_change_monteur", true);
            /// <summary>
            /// Schließt einen Anruf ab. Hier ist auch die Funktionalität der Anfrage wichtiger als
            /// die Tatsache, dass Informationen akualisiert werden. Aus dem Grunde wird die Anfrage
            /// nicht wiederholt.
            /// </summary>
            public static Request KdAbschluss = new Request("kd_abschluss");
            public static Request KdCheck = new Request("kd_check", true);

            public static Request Logout = new Request("logout", true);

            public static Request TerminSpeichern = new Request("termin_speichern");
            public static Request TerminLoeschen = new Request("termin_loeschen");
            public static Request DokumentDownload = new Request("dokument_download");
            public static Request BilderListe = new Request("bilder_liste", true);
            public static Request Thumbnails = new Request("thumbnails", true);
            public static Request FotoUpload = new Request("foto_upload");
            public static Request FotoDownload = new Request("foto_download");
            public static Request UploadLeistung = new Request("upload_leistung");
            public static Request Materialvorlage = new Request("materialvorlage", true);
            public static Request KdSpeichern = new Request("kd_speichern");
            public static Request AdresseRgdetails = new Request("adresse_rgdetails", true);
            public static Request MaterialUpload = new Request("material_upload");
            public static Request EndOfTransmission = new Request("end_of_transmission", true);
            public static Request UploadAnlage = new Request("upload_anlage");
            public static Request Features = new Request("features", true);
            public static Request UploadKarteikarte = new Request("upload_karteikarte");
            public static Request UploadCheckliste = new Request("upload_checkliste");
            public static Request UploadFiles = new Request("upload_files");
            public static Request Buchungen = new Request("buchungen", true);
            public static Request QrZuweisen = new Request("qr_zuweisen");
            public static Request Artikel = new Request("artikel", true);
            public static Request UploadZeitmeldung = new Request("upload_zeitmeldung");
            public static Request KdUpdate = new Request("kd_update", true);
            public static Request NachrichtSenden = new Request("nachricht_senden");
            public static Request Karteikarte = new Request("karteikarte", true);
            /// <summary>
            /// Passing false explicitly has the same effect as leaving the argument out.
            /// </summary>
            public static Request KI = new Request("ki", false);
            public static Request Zuordnungsziel = new Request("zuordnungziel", true);
        }

        /// <summary>
        /// Values are compared as strings against the error text in the reply header.
        /// </summary>
        public class StatusCodes
        {
            public const string Ok = "0";
            public const string OkButInvalidAuthkey = "1";
            public const string InvalidAuthkey = "5";
            public const string InvalidPassword = "13";
            public const string WrongMandant = "21";
            public const string AppointmentDoesNotExist = "39";
            public const string MissingProjektApproval = "65";
            /// <summary>
            /// Triggers a second attempt for requests that allow one.
            /// </summary>
            public const string ApiError = "999";
            public const string FileApiError = "799";
        }
        #endregion
    }
}
