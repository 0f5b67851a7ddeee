namespace PrisaRo.Data
{
    /// <summary>
    /// This has the same numbers as FileUploadStatus but is a separate type, so converting between
    /// them needs explicit casts.
    /// </summary>
    public enum OrderUploadStatus
    {
        Outstanding = 0,    // Auftrag muss noch hochgeladen werden
        Done = 1,         // Auftrag wurde bereits hochgeladen
        Failed = 2,       // Verschiedene Fehler k√∂nnen hier vorliegen, bspw. dass Bilder fehlen
    }
}
