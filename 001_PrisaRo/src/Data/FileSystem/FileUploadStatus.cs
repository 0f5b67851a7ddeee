namespace PrisaRo.Data
{
    /// <summary>
    /// Status des Uploads von Bildern und Dokumenten.
    /// </summary>
    public enum FileUploadStatus
    {
        /// <summary>
        /// Outstanding is 0, so default-initialized entries count as not yet uploaded.
        /// </summary>
        Outstanding = 0,    // Datei muss noch hochgeladen werden
        Done = 1,         // Datei wurde bereits hochgeladen
        Failed = 2,       // Verschiedene Fehler k√∂nnen hier vorliegen, bspw. dass Bilder fehlen
    }
}
