/*
 * Builds one multipart foto_upload request that holds the chosen files plus optional technician
 * and customer signatures, then sends it through FileHandling.Send. UploadFiles creates a fresh
 * Content and RequestXml for each call. PrepareUploadFiles and then PrepareUploadUnterschriften
 * each add XML metadata under prisaro/data along with a matching "files[]" body part, counting the
 * parts in NumberFilesPrepared. That count is written as a number attribute on data just before
 * sending. The result is an empty string on success or an error text from preparation or from
 * Send.
 */
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Data.HttpHandling {

  public sealed class UploadHandling {
    /// <summary>
    /// Supplies both the RequestHandling that builds the request XML and the Send that posts it.
    /// </summary>
    private FileHandling FileHandler { get; set; }
    /// <summary>
    /// Recreated on every UploadFiles call, so parts from an earlier upload are never resent.
    /// </summary>
    private MultipartFormDataContent Content { get; set; }
    private XmlDocument RequestXml { get; set; }
    public List<LocalFile> Files { get; set; }
    public Unterschrift UnterschriftTechniker { get; set; }
    public Unterschrift UnterschriftKunde { get; set; }
    public string Bericht { get; set; }
    public string EmailKunde { get; set; }
    /// <summary>
    /// Counts the "files[]" parts actually added across files and signatures; this count is sent as
    /// data's number attribute.
    /// </summary>
    private int NumberFilesPrepared { get; set; }

    /// <summary>
    /// Uses a RequestHandling loaded from the stored settings.
    /// </summary>
    public UploadHandling() {
      FileHandler = new FileHandling(new RequestHandling());
    }

    public UploadHandling(RequestHandling requestHandling) {
      FileHandler = new FileHandling(requestHandling);
    }

    public UploadHandling(FileHandling fileHandler) {
      FileHandler = fileHandler;
    }

    /// <summary>
    /// Files must be set before calling, because PrepareUploadFiles enumerates it.
    /// </summary>
    public async Task<String> UploadFiles() {
      Content = new MultipartFormDataContent();

      RequestXml = FileHandler.RequestHandler.GetRequestXml(Requests.foto_upload);

      NumberFilesPrepared = 0;
      // A file that cannot be read stops the run before signatures are added and before anything
      // is posted.
      string error = PrepareUploadFiles();
      if (!string.IsNullOrEmpty(error)) {
        return error;
      }
      // Signatures are added after the files, so the body holds file parts first, then the
      // technician's, then the customer's.
      PrepareUploadUnterschriften();

      // add number
      var xmlAttr = RequestXml.CreateAttribute("number");
      // Two files plus both signatures, for example, give number="4".
      xmlAttr.Value = NumberFilesPrepared.ToString();
      RequestXml.SelectSingleNode("prisaro/data").Attributes.Append(xmlAttr);

      var result = await FileHandler.Send(Content, RequestXml);
      return result;
    }

    /// <summary>
    /// Adds each signature only when it is set and its file exists on disk; otherwise it is skipped
    /// silently. Each added signature gets a wrapper element with number="1" and one child carrying
    /// Bericht, EmailKunde, guid and the two booking IDs.
    /// </summary>
    private void PrepareUploadUnterschriften() {
      XmlNode data = RequestXml.SelectSingleNode("prisaro/data");

      // techniker unterschrift
      string path = "";
      if (UnterschriftTechniker != null) {
        path = BaseFile.GetFullPath(UnterschriftTechniker.RelativatePath);
      }
      if (path != "" && File.Exists(path)) {
        XmlNode unterschriften = RequestXml.CreateElement("unterschriften_monteur");
        XmlAttribute xmlAttr = RequestXml.CreateAttribute("number");
        xmlAttr.Value = "1";
        unterschriften.Attributes.Append(xmlAttr);
        data.AppendChild(unterschriften);

        XmlNode unterschrift = RequestXml.CreateElement("unterschrift_monteur");
        xmlAttr = RequestXml.CreateAttribute("bericht");
        xmlAttr.Value = Bericht;
        unterschrift.Attributes.Append(xmlAttr);
        xmlAttr = RequestXml.CreateAttribute("kundenemail");
        xmlAttr.Value = EmailKunde;
        unterschrift.Attributes.Append(xmlAttr);

        LocalFile file = new LocalFile(path);
        // The guid attribute takes the file's Filename property.
        string guid = file.Filename;
        xmlAttr = RequestXml.CreateAttribute("guid");
        xmlAttr.Value = guid.ToString();
        unterschrift.Attributes.Append(xmlAttr);

        xmlAttr = RequestXml.CreateAttribute("buchung_arbeit");
        xmlAttr.Value = UnterschriftTechniker.BuchungArbeitszeitLabelId.ToString();
        unterschrift.Attributes.Append(xmlAttr);
        xmlAttr = RequestXml.CreateAttribute("buchung_fahrt");
        xmlAttr.Value = UnterschriftTechniker.BuchungFahrtzeitLabelId.ToString();
        unterschrift.Attributes.Append(xmlAttr);

        unterschriften.AppendChild(unterschrift);

        // Reads the whole signature into memory. Read errors are not caught here; they propagate
        // out of UploadFiles to its caller.
        var content = new StreamContent(new MemoryStream(File.ReadAllBytes(file.Path)));
        // Quotes the part name "files[]" and the file name inside the Content-Disposition header.
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
          Name = "\"files[]\"",
          FileName = "\"" + file.File + "\"",
        };
        content.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
        Content.Add(content);
        NumberFilesPrepared++;
      }

      // kunde unterschrift
      path = "";
      if (UnterschriftKunde != null) {
        path = BaseFile.GetFullPath(UnterschriftKunde.RelativatePath);
      }
      if (path != "" && File.Exists(path)) {
        // The wrapper is attached to data before its attribute is set, which gives the same XML as
        // the technician branch.
        XmlNode unterschriften = RequestXml.CreateElement("unterschriften_kunde");
        data.AppendChild(unterschriften);
        XmlAttribute xmlAttr = RequestXml.CreateAttribute("number");
        xmlAttr.Value = "1";
        unterschriften.Attributes.Append(xmlAttr);

        XmlNode unterschrift = RequestXml.CreateElement("unterschrift_kunde");
        xmlAttr = RequestXml.CreateAttribute("bericht");
        xmlAttr.Value = Bericht;
        unterschrift.Attributes.Append(xmlAttr);
        xmlAttr = RequestXml.CreateAttribute("kundenemail");
        xmlAttr.Value = EmailKunde;
        unterschrift.Attributes.Append(xmlAttr);
        unterschriften.AppendChild(unterschrift);

        LocalFile file = new LocalFile(path);
        string guid = file.Filename;
        xmlAttr = RequestXml.CreateAttribute("guid");
        xmlAttr.Value = guid.ToString();
        unterschrift.Attributes.Append(xmlAttr);
        xmlAttr = RequestXml.CreateAttribute("buchung_arbeit");
        xmlAttr.Value = UnterschriftKunde.BuchungArbeitszeitLabelId.ToString();
        unterschrift.Attributes.Append(xmlAttr);
        xmlAttr = RequestXml.CreateAttribute("buchung_fahrt");
        xmlAttr.Value = UnterschriftKunde.BuchungFahrtzeitLabelId.ToString();
        unterschrift.Attributes.Append(xmlAttr);

        var content = new StreamContent(new MemoryStream(File.ReadAllBytes(file.Path)));
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
          Name = "\"files[]\"",
          FileName = "\"" + file.File + "\"",
        };
        content.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
        Content.Add(content);
        NumberFilesPrepared++;
      }
    }

    /// <summary>
    /// Always adds a fotos and a files container, even when Files is empty. Each file goes into one
    /// of them depending on whether its ContentType contains "image/".
    /// </summary>
    private string PrepareUploadFiles() {
      XmlNode data = RequestXml.SelectSingleNode("prisaro/data");

      XmlNode photosNode = RequestXml.CreateElement("fotos");
      XmlNode filesNode = RequestXml.CreateElement("files");

      data.AppendChild(photosNode);
      data.AppendChild(filesNode);

      foreach (LocalFile file in Files) {
        bool isImage = file.ContentType.Contains("image/");

        XmlNode fileNode;
        if (isImage) {
          fileNode = RequestXml.CreateElement("foto");
        } else {
          fileNode = RequestXml.CreateElement("file");
        }

        XmlAttribute xmlAttr = RequestXml.CreateAttribute("guid");
        xmlAttr.Value = file.Guid;
        fileNode.Attributes.Append(xmlAttr);

        // Falls back to Filename when there is no original name.
        if (!string.IsNullOrEmpty(file.OriginalName)) {
          fileNode.AppendChild(RequestXml.CreateElement("filename")).InnerText = file.OriginalName;
        } else {
          fileNode.AppendChild(RequestXml.CreateElement("filename")).InnerText = file.Filename;
        }
        fileNode.AppendChild(RequestXml.CreateElement("prj")).InnerText = file.ProjektLabelId.ToString();
        fileNode.AppendChild(RequestXml.CreateElement("kda")).InnerText = file.KdAuftragLabelId.ToString();
        fileNode.AppendChild(RequestXml.CreateElement("aufgabe")).InnerText = file.AufgabeLabelId.ToString();
        fileNode.AppendChild(RequestXml.CreateElement("buchung_arbeit")).InnerText = file.BuchungArbeitszeitLabelId.ToString();
        fileNode.AppendChild(RequestXml.CreateElement("beschreibung")).InnerText = file.Description;
        if (isImage) {
          photosNode.AppendChild(fileNode);
        } else {
          filesNode.AppendChild(fileNode);
        }

        // The file's XML node has already been appended, but the returned message makes
        // UploadFiles stop, so the request is never sent.
        try {
          var content = new StreamContent(new MemoryStream(File.ReadAllBytes(file.Path)));
          content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
            Name = "\"files[]\"",
            FileName = "\"" + file.File + "\"",
          };
          content.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
          Content.Add(content);
        } catch (IOException) {
          // An IOException here covers cases such as the file still being held open elsewhere.
          return "Die Datei konnte nicht hochgeladen werden. Möglicherweise haben Sie die Datei noch in Bearbeitung.";
        } catch (Exception ex) {
          return "Beim Hochladen der Datei ist folgender Fehler aufgetreten: " + ex.Message;
        }
        // Counted only after its part has been added successfully.
        NumberFilesPrepared++;
      }

      return "";
    }
  }
}
