/*
 * Downloads one server-side file, identified by a document, image or customer order scan id, and
 * saves it in the matching local folder. A factory sets one id and the target folder. Download
 * sends a request for that id, reads the transfer guid, block count, extension and optional text
 * fields from the XML reply, fetches each block as Base64 text, and writes the decoded blocks in
 * order to a new file with a unique name. An optional ILoader receives status text and progress
 * and is polled for cancellation between steps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.IO;
using PrisaRo.Models;
using PrisaRo.Data.FileSystem;
using System.Net.Http;
using PrisaRo.Interfaces;

namespace PrisaRo.Data.RestClient
{
  public class FileDownloader : IDisposable
  {
    private int DocumentLabelId { get; set; }
    private int ImageLabelId { get; set; }
    private int CustomerOrderLabelId { get; set; }
    private ILoader Loader { get; set; }
    private HttpHandler HttpHandler { get; set; }
    private LocalDirectory OutputDirectory { get; set; }


    private FileDownloader()
    {
      HttpHandler = new HttpHandler();
    }


    public static FileDownloader CreateDocumentDownloader(int documentLabelId, ILoader loader = null)
    {
      return new FileDownloader
      {
        DocumentLabelId = documentLabelId,
        Loader = loader,
        OutputDirectory = LocalDirectory.GetDocumentDownloadDirectory()
      };
    }


    public static FileDownloader CreateImageDownloader(int imageLabelId, ILoader loader = null)
    {
      return new FileDownloader
      {
        ImageLabelId = imageLabelId,
        Loader = loader,
        OutputDirectory = LocalDirectory.GetImageDownloadDirectory()
      };
    }


    public static FileDownloader CreateCustomerOrderScanDownloader(int customerOrderLabelId, ILoader loader = null)
    {
      return new FileDownloader
      {
        CustomerOrderLabelId = customerOrderLabelId,
        Loader = loader,
        OutputDirectory = LocalDirectory.GetCustomerOrderScanDirectory()
      };
    }


    /// <summary>
    /// Only the first positive id is used, checked in the order document, image, customer order;
    /// with all ids zero or below, no request is sent.
    /// </summary>
    public async Task<FileDownloadResult> Download()
    {
      var parameters = new Dictionary<string, string>();
      int labelId;
      string response;

      if (DocumentLabelId > 0)
      {
        labelId = DocumentLabelId;
        parameters.Add("id", DocumentLabelId.ToString());
        Loader?.SetMessage("Dokument wird heruntergeladen");
      }
      else if (ImageLabelId > 0)
      {
        labelId = ImageLabelId;
        parameters.Add("bildid", ImageLabelId.ToString());
        Loader?.SetMessage("Bild wird heruntergeladen");
      }
      else if (CustomerOrderLabelId > 0)
      {
        labelId = CustomerOrderLabelId;
        parameters.Add("kdid", CustomerOrderLabelId.ToString());
        Loader?.SetMessage("Bericht wird heruntergeladen");
      }
      else
      {
        return FileDownloadResult.CreateErrorResult("Es wurde keine Download-Referenz angegeben.");
      }

      if (Loader != null && Loader.GetIsCanceled())
      {
        return FileDownloadResult.CreateCanceledResult();
      }
      Loader?.SetProgress(0);

      HttpHandler.PrepareRequestXml(HttpHandler.Request.DokumentDownload, parameters);
      response = await HttpHandler.SendRequestAndValidateResponse(true);
      // An empty string means success; any other text is the error message and is passed through
      // unchanged.
      if (response != "")
      {
        return FileDownloadResult.CreateErrorResult(response);
      }

      var responseXml = HttpHandler.ResponseXml;
      string guid = responseXml.SelectSingleNode("labelmobile/header/guid").InnerText;
      XmlNode responseContentNode = responseXml.SelectSingleNode("labelmobile/content");
      int numberBlocks = int.Parse(responseContentNode.SelectSingleNode("anzfiles").InnerText);
      if (numberBlocks == 0)
      {
        return FileDownloadResult.CreateErrorResult("Die Anzahl der Blöcke zum Herunterladen ist unbekannt.");
      }
      // Lowercased before being handed to LocalFile, e.g. "PDF" becomes "pdf".
      string extension = responseContentNode.SelectSingleNode("endung").InnerText.ToLower();
      if (extension == "")
      {
        return FileDownloadResult.CreateErrorResult("Der Typ des Bildes ist unbekannt.");
      }
      // Title, description and original name are optional and default to an empty string when
      // their node is missing.
      string title = "";
      XmlNode titleNode = responseContentNode.SelectSingleNode("titel");
      if (titleNode != null)
      {
        title = titleNode.InnerText;
      }
      string description = "";
      XmlNode descriptionNode = responseContentNode.SelectSingleNode("beschreibung");
      if (descriptionNode != null)
      {
        description = descriptionNode.InnerText;
      }
      string orgname = "";
      XmlNode orgnameNode = responseContentNode.SelectSingleNode("orgname");
      if (orgnameNode != null)
      {
        orgname = orgnameNode.InnerText;
      }

      if (Loader != null && Loader.GetIsCanceled())
      {
        return FileDownloadResult.CreateCanceledResult();
      }
      // Progress is split into numberBlocks + 1 equal steps, the first for the metadata request;
      // with 3 blocks the loader shows 0.25 here, then 0.5, 0.75 and 1.0 after each block.
      Loader?.SetProgress(1.0F / (numberBlocks + 1));

      // Decoded blocks are held in memory and written only after every block has arrived, so a
      // failed or canceled download creates no file.
      var byteBlocks = new List<byte[]>();
      for (int block = 1; block <= numberBlocks; block++)
      {
        // A new source per block gives each block its own 10-second limit (CancelAfter takes
        // milliseconds); the finally disposes it even when the loop returns early.
        var tokenSource = new System.Threading.CancellationTokenSource();
        tokenSource.CancelAfter(10000);

        try
        {
          var blockData = await HttpHandler.DownloadBlock(guid, block, tokenSource.Token);
          byte[] byteBlock = Convert.FromBase64String(blockData);
          byteBlocks.Add(byteBlock);

          if (Loader != null && Loader.GetIsCanceled())
          {
            return FileDownloadResult.CreateCanceledResult();
          }
          Loader?.SetProgress((block + 1.0F) / (numberBlocks + 1.0F));
        }
        catch (Exception ex)
        {
          return HandleError(ex, tokenSource);
        }
        finally
        {
          tokenSource.Dispose();
        }
      }

      // Save the file
      LocalFile file = LocalFile.CreateFromSolrira(labelId, Tools.GenerateGuid(), extension);
      file.Title = title;
      file.Description = description;
      file.OriginalName = orgname;
      string filename = file.GenerateShareFilename();
      if (DocumentLabelId > 0)
      {
        filename += GenerateFilenameRecognitionPattern(labelId);
      }
      // The unique path keeps an earlier download with the same name from being truncated by
      // FileMode.Create.
      string filePath = GetUniquePath(OutputDirectory.DirectoryPath, filename, file.Extension);
      using (FileStream stream = new FileStream(filePath, FileMode.Create))
      {
        try
        {
          foreach (var bytes in byteBlocks)
          {
            stream.Write(bytes, 0, bytes.Length);
          }
        }
        catch (Exception ex)
        {
          return FileDownloadResult.CreateErrorResult("Fehler beim Speichern der Datei: " + ex.Message);
        }
      }

      return new FileDownloadResult(filePath, title, description);
    }


    /// <summary>
    /// Makes a file path unique by adding a number to the filename if necessary.
    /// </summary>
    private static string GetUniquePath(string directoryPath, string filename, string extension)
    {
      // If "report.pdf" exists, "report_2.pdf", "report_3.pdf" and so on are tried, and the first
      // name not yet on disk is returned.
      string filePath = Path.Combine(directoryPath, filename + "." + extension);
      if (!File.Exists(filePath))
      {
        return filePath;
      }

      int nearlyUniqueIndex = 2;
      while (true)
      {
        string newFilename = filename + "_" + nearlyUniqueIndex;
        filePath = Path.Combine(directoryPath, newFilename + "." + extension);
        if (!File.Exists(filePath))
        {
          return filePath;
        }
        nearlyUniqueIndex++;
      }
    }


    /// <summary>
    /// Builds the tag appended to document file names: opening character, "DOK", the id, the first
    /// four characters of the hash of the id followed by the first five characters of the Kdnr
    /// setting (uppercased), and the closing character. For id 123 this gives the form
    /// "[DOK123XXXX]", or underscores instead of brackets when the version requirement is met.
    /// Substring requires the setting to hold at least five characters.
    /// </summary>
    private static string GenerateFilenameRecognitionPattern(int documentLabelId)
    {
      string kundenNummer = Einstellung.Lesen(Einstellung.Keys.Kdnr).Substring(0, 5);

      char openingCharacter = '[';
      char closingCharacter = ']';
      if (LabelVersion.IsSolriraVersionRequirementFulfilled(
        5, 100, new DateTime(2024, 7, 10)))
      {
        openingCharacter = '_';
        closingCharacter = '_';
      }

      return openingCharacter + "DOK" +
        documentLabelId +
        HttpHandler.GetMd5Hash(documentLabelId.ToString() + kundenNummer).Substring(0, 4).ToUpper() +
        closingCharacter;
    }


    /// <summary>
    /// HTTP failures are reported first. Then the per-block token source is checked, so any
    /// exception after the 10-second limit fired gets the timeout message whatever its type. The
    /// rest are matched by exact simple type name, so a subclass of a listed type, or a
    /// FormatException from invalid Base64, gets the generic message with ex.Message.
    /// </summary>
    private FileDownloadResult HandleError(Exception ex, System.Threading.CancellationTokenSource tokenSource)
    {
      if (ex is HttpRequestException)
      {
        return FileDownloadResult.CreateErrorResult("Verbindungsfehler beim Herunterladen von Dateien: " + ex.Message);
      }
      else if (tokenSource.IsCancellationRequested)
      {
        return FileDownloadResult.CreateErrorResult("Die Datei konnte nicht in der vorgegebenen Zeit heruntergeladen werden. Überprüfen Sie Ihre Internetverbindung.");
      }
      else
      {
        string message;
        if (ex.GetType().Name == "SocketException" ||
          ex.GetType().Name == "TaskCanceledException" ||
          ex.GetType().Name == "OperationCanceledException")
        {
          message = "In der vorgegebenen Zeit konnten keine Daten empfangen werden.";
        }
        else
        {
          message = "Bei der Anfrage ist ein Fehler aufgetreten: " + ex.Message;
        }
        return FileDownloadResult.CreateErrorResult(message);
      }
    }


    /// <summary>
    /// The HttpHandler serves every request of this instance, so dispose only after Download has
    /// finished, e.g. with a using block.
    /// </summary>
    public void Dispose()
    {
      HttpHandler.Dispose();
    }
  }
}
