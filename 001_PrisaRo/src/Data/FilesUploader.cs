/*
 * Zips each file of the batch into its own temporary archive, then uploads the archives one after
 * another through one HttpHandler. For each file the delegate prepares a first request, and the
 * server's reply either marks the file as already present, reports it as busy, or gives a guid.
 * With that guid the archive is sent in base64 chunks of about 1 MB at most, and the code then
 * waits for a download confirmation. Progress is counted in steps: each file's chunk count plus
 * two. Failures are collected as messages, not thrown, and the temporary archives are deleted
 * after the loop or on cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PrisaRo.Interfaces;
using PrisaRo.Data.FileSystem;
using PrisaRo.Models;
using Xamarin.Essentials;

namespace PrisaRo.Data
{
    public class FilesUploader<T> : IDisposable where T : BaseFile
    {
        /// <summary>
        /// Copied once in the constructor; index i here matches index i in ZipFiles and
        /// ListOfNumberChunks.
        /// </summary>
        private List<T> Files { get; set; }
        private string[] ZipFiles { get; set; }
        private HttpHandler HttpHandler { get; set; }
        private ILoader Loader { get; set; }
        /// <summary>
        /// Filled in Upload from each zip's size; it sets both the progress weight of a file and
        /// the size of its chunks.
        /// </summary>
        private double[] ListOfNumberChunks { get; set; }
        /// <summary>
        /// Added to each file's chunk count in the step total. One of these steps is added after
        /// the server returns a guid, and SetProgressToBeginOfFile moves progress to the next
        /// file's start in any case.
        /// </summary>
        private const double NumberOfExtraProgressSteps = 2; // Extra steps for each uploaded file
        /// <summary>
        /// Sum over all files of chunk count plus the extra steps; it stays 0 until Upload computes
        /// it.
        /// </summary>
        private double TotalNumberOfProgressSteps { get; set; }
        private string FileReferenceName { get; set; }
        private readonly IFilesUploaderDelegate FilesUploaderDelegate;

        public FilesUploader(IEnumerable<T> files, ILoader loader, string fileReferenceName, IFilesUploaderDelegate filesUploaderDelegate)
        {
            Files = files.ToList();
            Loader = loader;
            FileReferenceName = fileReferenceName;
            FilesUploaderDelegate = filesUploaderDelegate;
            HttpHandler = new HttpHandler();
        }

        /// <summary>
        /// Returns the collected error messages, so an empty list means no file reported an error;
        /// it also returns an empty list when there are no files.
        /// </summary>
        public async Task<List<string>> Upload()
        {
            if (Files == null || Files.Count == 0)
            {
                return new List<string>();
            }

            DeviceDisplay.KeepScreenOn = true;
            // The zips must exist before the loop below, because chunk counts come from the zip
            // sizes and not the source files.
            CreateZipFiles();

            ListOfNumberChunks = new double[Files.Count];

            for (int i = 0; i < Files.Count; i++)
            {
                ListOfNumberChunks[i] = GetNumberChunks(ZipFiles[i]);
                // Example: a zip of 2,500,000 bytes gives 3 chunks, so it adds 5 steps to the
                // total.
                TotalNumberOfProgressSteps += ListOfNumberChunks[i] + NumberOfExtraProgressSteps; // +2 for start and finish
            }

            List<string> errorMessages = new List<string>();

            for (int i = 0; i < Files.Count; i++)
            {
                // Setting progress from the step totals at each file's start keeps the bar
                // consistent even when an earlier file was skipped or failed partway.
                SetProgressToBeginOfFile(i);

                // Cancellation is only checked between files, so a file that has started is not
                // interrupted.
                if (IsCanceled())
                {
                    DeleteZipFiles();
                    DeviceDisplay.KeepScreenOn = false;

                    return errorMessages;
                }

                UpdateProgressMessage($"{FileReferenceName} {i + 1} von {Files.Count} wird hochgeladen");

                BaseFile file = Files[i];

                double numberChunks = ListOfNumberChunks[i];
                string zipPath = ZipFiles[i];

                FilesUploaderDelegate.PrepareUploadFile(HttpHandler, i, numberChunks);

                // An empty string means success; on this failure the file's stored upload status
                // is left unchanged.
                string errorMessage = await HttpHandler.SendRequestAndValidateResponse(true);

                if (errorMessage != "")
                {
                    errorMessages.Add(errorMessage);
                    continue;
                }

                System.Xml.XmlDocument responseXml = HttpHandler.ResponseXml;

                System.Xml.XmlNode xmlNodeInfo = responseXml.SelectSingleNode("labelmobile/header/info");

                if (xmlNodeInfo != null)
                {
                    // The server already has this file, so it is marked Done without sending any
                    // chunks.
                    if (xmlNodeInfo.InnerText == "vorhanden")
                    {
                        file.ChangeUploadStatusAndSaveToDb(FileUploadStatus.Done);
                        FilesUploaderDelegate.OnFileUploaded(i);

                        continue;
                    }
                    else if (xmlNodeInfo.InnerText == "verarbeitend")
                    {
                        // The server is still processing this file; only a message is recorded and
                        // the status stays unchanged.
                        errorMessages.Add("Die Datei wird bereits von Solrira verarbeitet. Bitte versuchen Sie es später erneut.");

                        continue;
                    }
                }

                AddStepToProgress(); // Hinzufügen eines ProgressStep

                // The guid names this upload for both the chunk requests and the confirmation
                // wait.
                string guid = responseXml.SelectSingleNode("labelmobile/header/guid").InnerText;

                errorMessage = await UploadFileInChunks(zipPath, numberChunks, guid);

                if (errorMessage != "")
                {
                    file.ChangeUploadStatusAndSaveToDb(FileUploadStatus.Failed);
                    errorMessages.Add(errorMessage);

                    continue;
                }

                // A file is marked Done only after the server confirms it, not after the last
                // chunk is sent.
                errorMessage = await HttpHandler.AwaitDownloadConfirmation(guid);

                if (errorMessage != "")
                {
                    file.ChangeUploadStatusAndSaveToDb(FileUploadStatus.Failed);
                    errorMessages.Add(errorMessage);

                    continue;
                }

                file.ChangeUploadStatusAndSaveToDb(FileUploadStatus.Done);
                FilesUploaderDelegate.OnFileUploaded(i);
            }

            // Progress is set to full when the loop ends, whatever the per-file results.
            UpdateProgress(1);
            DeleteZipFiles();
            DeviceDisplay.KeepScreenOn = false;

            return errorMessages;
        }

        /// <summary>
        /// Progress becomes the steps of all earlier files divided by the total. Example: with
        /// chunk counts 3 and 1 the total is 5 + 3 = 8, so index 1 starts at 5/8 = 0.625.
        /// </summary>
        private void SetProgressToBeginOfFile(int index) // 1st index is 0
        {
            if (Loader == null)
            {
                return;
            }

            double totalSteps = 0;

            for (int i = 0; i < index; i++)
            {
                totalSteps += ListOfNumberChunks[i] + NumberOfExtraProgressSteps;
            }

            Loader.SetProgress(totalSteps / TotalNumberOfProgressSteps);
        }

        private void AddStepToProgress()
        {
            if (Loader == null)
            {
                return;
            }

            // Adds one step as a fraction of the total; with a total of 8, each call adds 0.125.
            Loader.SetProgress(Loader.GetProgress() + 1 / TotalNumberOfProgressSteps);
        }

        private void UpdateProgress(double? progress)
        {
            if (Loader == null)
            {
                return;
            }

            Loader.SetProgress(progress);
        }

        private void UpdateProgressMessage(string message)
        {
            if (Loader == null)
            {
                return;
            }

            Loader.SetMessage(message);
        }

        private bool IsCanceled()
        {
            if (Loader == null)
            {
                return false;
            }

            return Loader.GetIsCanceled();
        }

        /// <summary>
        /// One temporary zip per file, stored at the same index as its file.
        /// </summary>
        private void CreateZipFiles()
        {
            ZipFiles = new string[Files.Count];

            for (int i = 0; i < Files.Count; i++)
            {
                ZipFiles[i] = CreateZipFile(Files[i]);
            }
        }

        private string CreateZipFile(BaseFile file) // Erstelle ZIP-Datei
        {
            // A generated guid as the file name keeps the archives of one batch apart in the
            // shared temp media directory.
            string tempFilePath = Path.Combine(LocalFile.GetTempMediaDirectoryPath(), $"{Tools.GenerateGuid()}.zip");

            using (FileStream zipToOpen = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write))
            {
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                {
                    // The archive entry is named by the file's guid and extension, not by its name
                    // on disk.
                    string destFilename = $"{file.Guid}.{file.Extension}";
                    ZipFileExtensions.CreateEntryFromFile(archive, file.Path, destFilename);
                }
            }

            return tempFilePath;
        }

        private void DeleteZipFiles()
        {
            foreach (var zipFile in ZipFiles)
            {
                System.IO.File.Delete(zipFile);
            }
        }

        /// <summary>
        /// Counts chunks of up to 1,000,000 bytes, rounding up: 2,500,000 bytes gives floor 2 plus
        /// 1 for the remainder, which is 3. An empty file gives 0, and any exception while reading
        /// the size also gives 0.
        /// </summary>
        private double GetNumberChunks(string path)
        {
            var maxBytesPerChunk = 1000000.0; // 1 MB

            try
            {
                FileInfo info = new FileInfo(path);
                double totalNumberBytes = info.Length;
                double numberChunks = Math.Floor(totalNumberBytes / maxBytesPerChunk);

                if (totalNumberBytes % maxBytesPerChunk > 0)
                {
                    numberChunks++;
                }

                return numberChunks;
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        private async Task<string> UploadFileInChunks(string path, double numberChunks, string guid)
        {
            FileInfo info = new FileInfo(path);
            double totalNumberBytes = info.Length;
            // Spreads the bytes evenly over the precomputed chunk count: 2,500,000 bytes over 3
            // chunks gives 833,334 per chunk, and the last chunk reads the remaining 833,332.
            double maxBytesPerChunk = Math.Ceiling(totalNumberBytes / numberChunks);
            double totalNumberBytesRead = 0;

            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                int chunkCounter = 1;

                while (chunkCounter <= numberChunks)
                {
                    double maxBytesToBeRead;

                    // The last chunk reads exactly the bytes left over, so rounding up the chunk
                    // size never reads past the end.
                    if (chunkCounter == numberChunks)
                    {
                        maxBytesToBeRead = totalNumberBytes - totalNumberBytesRead;
                    }
                    else
                    {
                        maxBytesToBeRead = maxBytesPerChunk;
                    }

                    byte[] buffer = new byte[(int)maxBytesToBeRead];

                    int numberBytesRead = fileStream.Read(buffer, 0, (int)maxBytesToBeRead);

                    totalNumberBytesRead += numberBytesRead;

                    string chunk = Convert.ToBase64String(buffer);

                    // The chunk number passed to the server starts at 1; a failure ends this
                    // file's upload at once with the returned message.
                    string errorMessage = await HttpHandler.UploadChunkWithRetry(chunk, chunkCounter, guid);

                    if (errorMessage != "")
                    {
                        return errorMessage;
                    }

                    // Each chunk sent counts as one progress step.
                    AddStepToProgress(); // Hinzufügen eines ProgressStep
                    chunkCounter++;
                }
            }

            return "";
        }

        /// <summary>
        /// Releases the HttpHandler shared by every request of this uploader, so it belongs after
        /// Upload has finished.
        /// </summary>
        public void Dispose()
        {
            HttpHandler.Dispose();
        }
    }

    /// <summary>
    /// Holds a single static HttpHandler, and the private constructor stops anyone creating
    /// instances of this class.
    /// </summary>
    internal sealed class RequestHandler
    {
        private RequestHandler() { }

        public static readonly HttpHandler Instance = new HttpHandler();
    }
}
