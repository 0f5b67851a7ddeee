/*
 * Callbacks keyed by file index: one prepares an upload given a chunk count, one reports the file
 * uploaded.
 */
namespace PrisaRo.Data
{
    public interface IFilesUploaderDelegate
    {
        void PrepareUploadFile(HttpHandler httpHandler, int fileIndex, double numberChunks);
        void OnFileUploaded(int fileIndex);
    }
}
