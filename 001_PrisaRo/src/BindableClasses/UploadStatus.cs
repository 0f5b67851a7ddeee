namespace PrisaRo
{
    /// <summary>
    /// Values are explicit, so reordering members keeps their numbers. PartsUploaded stays 3
    /// wherever it is listed.
    /// </summary>
    public enum UploadStatus
    {
        NotTried = 0,   // noch nie ein Versuch, zu laden. Wird nur beim allerersten Laden einer Datei aus abholident genutzt
        Uploaded = 1,   // zur Uebertragung akzeptiert
        Failed = 2,     // letzter Versuch einer Uebertragung gescheitert --> Bild nochmal in Fotos zur Uebertragung markieren
        PartsUploaded = 3 // Datei ist in Teilen auf dem Server, muss aber noch zusammengefuegt werden. Mobile muss aber selbst nichts mehr tun!!!
    }
}
