namespace PrisaRo
{
    /// <summary>
    /// Values are set explicitly and 5 is unassigned. Code comparing or storing the integer relies
    /// on these numbers.
    /// </summary>
    public enum TransferStatus
    {
        NotTriedToUpload = 0,  // noch nie ein Versuch, zu laden. Wird nur beim allerersten Laden einer Datei aus abholident genutzt
        Synced = 1,   // synchronisiert
        Failed = 2,    // letzter Versuch einer Synchronisation fehlgeschlagen --> Bild nochmal in Fotos zur Uebertragung markieren
        PartsUploaded = 3, // Datei ist in Teilen auf dem Server, muss aber noch zusammengefuegt werden. Mobile muss aber selbst nichts mehr tun!!!
        PartsDownloaded = 4, // Datei wurde vom Server geholt und muss auf der mobilen Seite aus den Teilen noch zusammengesetzt werden. Mobile muss aber selbst nichts mehr tun!!!
        DownloadFailed = 6,   // letzter Versuch, die Datei zu laden, ist gescheitert --> Bild nochmal in Fotos zur Uebertragung markieren
        NotTriedToDownload = 7,  // noch nicht versucht, die Datei zu laden
    }
}
