/*
 * Carries the outcome of a file download: success with an output path and optional title and
 * description, an error message, or a cancellation. The private constructor lets the factory
 * methods set only the error or canceled fields.
 */
namespace PrisaRo.Data.RestClient {
  public class FileDownloadResult {
    public string ErrorMessage { get; private set; }
    public bool WasDownloadCanceled { get; private set; }
    public string OutputPath { get; private set; }
    public string Title { get; private set; }
    public string Description { get; private set; }

    private FileDownloadResult() {
    }

    public FileDownloadResult(
      string outputPath,
      string title = "",
      string description = "") {

      // An empty ErrorMessage marks the result as successful.
      ErrorMessage = "";
      OutputPath = outputPath;
      Title = title;
      Description = description;
    }

    /// <summary>
    /// An error result leaves OutputPath, Title and Description null.
    /// </summary>
    public static FileDownloadResult CreateErrorResult(string errorMessage) {
      return new FileDownloadResult { ErrorMessage = errorMessage };
    }

    public static FileDownloadResult CreateCanceledResult() {
      // ErrorMessage is empty here too, so callers can tell a cancellation apart only by
      // WasDownloadCanceled.
      return new FileDownloadResult { ErrorMessage = "", WasDownloadCanceled = true };
    }
  }
}
