/*
 * Supplies per-file request data for a FilesUploader run labelled "Bild". Upload first drops files
 * that are missing on disk or already Done. If any remain, it hands the list, the loader and
 * itself as the IFilesUploaderDelegate to FilesUploader and returns that uploader's list of
 * strings. PrepareUploadFile builds the labelmobile request XML for one file, chosen by its index
 * in the filtered list, and passes it to HttpHandler.PrepareRequest.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Data {
  public class ImageFilesUploader : IFilesUploaderDelegate {
    private List<LocalFile> Files { get; set; }
    private Interfaces.ILoader Loader { get; set; }

    public ImageFilesUploader(
      IEnumerable<LocalFile> files,
      Interfaces.ILoader loader) {
      // ToList gives this class its own list, so the filtering in Upload does not change the
      // caller's collection.
      Files = files.ToList();
      Loader = loader;
    }

    public ImageFilesUploader(
      LocalFile file,
      Interfaces.ILoader loader) {
      Files = new List<LocalFile> { file };
      Loader = loader;
    }

    public async Task<List<string>> Upload() {
      if (Files == null) {
        return new List<string>();
      }

      // Walks backwards so RemoveAt never shifts an entry that has not been checked yet. With
      // three files, removing index 2 leaves indices 1 and 0 unchanged.
      for (int index = Files.Count - 1; index >= 0; index--) {
        if (!File.Exists(Files[index].Path)) {
          Files.RemoveAt(index);
        } else {
          if (Files[index].UploadStatus == FileUploadStatus.Done) {
            Files.RemoveAt(index);
          }
        }
      }

      // When nothing is left, returns an empty list without creating a FilesUploader.
      if (Files.Count == 0) {
        return new List<string>();
      }

      // The uploader is disposed only after its awaited Upload has finished.
      using (var filesUploader = new FilesUploader<LocalFile>(
        Files,
        Loader,
        "Bild",
        this
      )) {

        return await filesUploader.Upload();
      }
    }

    /// <summary>
    /// fileIndex refers to the Files list after Upload's filtering. numberChunks is written with
    /// double.ToString, so 3.0 becomes "3".
    /// </summary>
    public void PrepareUploadFile(
      HttpHandler httpHandler,
      int fileIndex,
      double numberChunks) {

      LocalFile file = Files[fileIndex];

      XmlDocument document = httpHandler.GetRequestXml(HttpHandler.Request.UploadFiles);
      var data = document.SelectSingleNode("labelmobile/data");

      var photosNode = document.CreateElement("fotos");
      var filesNode = document.CreateElement("files");

      XmlAttribute xmlAttr = document.CreateAttribute("number_chunks");
      xmlAttr.Value = numberChunks.ToString();
      data.Attributes.Append(xmlAttr);

      xmlAttr = document.CreateAttribute("quality");
      // The image quality setting is sent as-is with every file request.
      xmlAttr.Value = Einstellung.Lesen(Einstellung.Keys.Bildqualitaet);
      data.Attributes.Append(xmlAttr);

      data.AppendChild(photosNode);
      data.AppendChild(filesNode);

      // Files whose content type contains "image/" go under fotos; all others go under files.
      bool isImage = file.ContentType.Contains("image/");

      XmlNode fileNode;
      if (isImage) {
        fileNode = document.CreateElement("foto");
      } else {
        fileNode = document.CreateElement("file");
      }
      xmlAttr = document.CreateAttribute("guid");
      xmlAttr.Value = file.Guid;
      fileNode.Attributes.Append(xmlAttr);

      xmlAttr = document.CreateAttribute("timestampGuid");
      xmlAttr.Value = file.TimeStampGuid.ToString();
      fileNode.Attributes.Append(xmlAttr);

      // Falls back to the file's File property when there is no original name.
      if (!string.IsNullOrEmpty(file.OriginalName)) {
        fileNode.AppendChild(document.CreateElement("filename")).InnerText = file.OriginalName;
      } else {
        fileNode.AppendChild(document.CreateElement("filename")).InnerText = file.File;
      }
      fileNode.AppendChild(document.CreateElement("prj")).InnerText = file.ProjektLabelId.ToString();
      fileNode.AppendChild(document.CreateElement("kda")).InnerText = file.KdAuftragLabelId.ToString();
      fileNode.AppendChild(document.CreateElement("aufgabe")).InnerText = file.AufgabeLabelId.ToString();
      fileNode.AppendChild(document.CreateElement("buchung_arbeit")).InnerText = file.BuchungArbeitszeitLabelId.ToString();
      fileNode.AppendChild(document.CreateElement("anlage")).InnerText = file.AnlageLabelId.ToString();
      fileNode.AppendChild(document.CreateElement("adresse")).InnerText = file.AdresseLabelId.ToString();
      fileNode.AppendChild(document.CreateElement("bezeichnung")).InnerText = file.Title;
      fileNode.AppendChild(document.CreateElement("beschreibung")).InnerText = file.Description;
      if (isImage) {
        photosNode.AppendChild(fileNode);
      } else {
        filesNode.AppendChild(fileNode);
      }

      httpHandler.PrepareRequest(HttpHandler.Request.UploadFiles, document);
    }

    public void OnFileUploaded(int fileIndex) {
    }
  }
}
