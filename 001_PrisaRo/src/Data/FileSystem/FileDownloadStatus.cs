namespace PrisaRo.Data.FileSystem
{
    /// <summary>
    /// Status des Uploads von Bildern und Dokumenten.
    /// </summary>
    public enum FileDownloadStatus
    {
        /// <summary>
        /// There are only two states here; unlike FileUploadStatus, there is no failure value.
        /// </summary>
        Outstanding = 0,    // Liegt zum Download auf dem Server noch vor
        Done = 1,         // Wurde heruntergeladen.
    }
}
