/*
 * Opens a document from a local directory, file name and MIME type; returns a string.
 */
namespace PrisaRo.Dependencies
{
    public interface IDocumentViewer
    {
        string ShowDocumentFile(string localDirectoryPath, string filename, string mimeType);
    }
}
