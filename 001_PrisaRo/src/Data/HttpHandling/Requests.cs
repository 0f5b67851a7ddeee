namespace PrisaRo.Data.HttpHandling
{
    /// <summary>
    /// Die nachfolgenden Strings sind f¸r jede Anfrage an die API bekannt und sind wie Konstante im Nativ-Frontend schon
    /// definiert. Ein Austausch ist oder w‰re mit dem Nativ-Frontend nach meinem Kenntnisstand nur durch echte Programmierung
    /// seitens label.win m÷glich, nicht irgendwie durch Manipulieren des Nativfrontends.
    /// </summary>
    public enum Requests
    {
        /// <summary>
        /// The summary treats these names as request strings fixed in the native frontend, so do
        /// not rename them. Values count up implicitly from 0 in declaration order, so inserting or
        /// reordering members shifts every later number.
        /// </summary>
        none,
        authorize,
        projekte,
        adressen,
        favoriten,
        projekt_details,
        adresse_details,
        anlage_details,
        aufgabe_details,
        termin_details,
        dokument_details,
        dokument_positionen,
        aufgabe_speichern,
        aufgaben,
        personalliste,
        termine,
        anlagen,
        dokumente,
        kds,
        kd_details,
        kd_change_monteur,
        kd_check,
        logout,
        termin_speichern,
        dokument_download,
        bilder_liste,
        foto_upload,
        foto_download,
        upload_leistung,
        materialvorlage,
        kd_speichern,
        adresse_rgdetails,
        material_upload,
        end_of_transmission,
        upload_anlage,
        features,
        upload_karteikarte,
        upload_checkliste,
    }
}
