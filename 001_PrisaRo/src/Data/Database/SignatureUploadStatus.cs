namespace PrisaRo.Data.Database
{
    /// <summary>
    /// Outstanding is 0, so a default value means the file is still to be uploaded.
    /// </summary>
    public enum SignatureUploadStatus
    {
        Outstanding = 0,    // Datei muss noch hochgeladen werden
        Done = 1,         // Datei wurde bereits hochgeladen
        Failed = 2,       // Verschiedene Fehler k√∂nnen hier vorliegen, bspw. dass Bilder fehlen
    }
}
