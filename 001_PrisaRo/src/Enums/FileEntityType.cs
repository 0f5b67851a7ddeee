/*
 * Entity kinds a file can belong to; Keine, value zero, means none.
 */
namespace PrisaRo.Enums {
    public enum FileEntityType
    {
        Keine,
        Projekt,
        Projektleistung,
        KD,
        KDLeistung,
        Aufgabe,
        Anlage,
        Wartungsvertrag,
        Material,
        Adresse
    }
}
