/*
 * German weekday names; Unbekannt is zero, so Montag is 1 and Sonntag 7.
 */
namespace PrisaRo.Enums {
    public enum DayOfWeekGerman
    {
        Unbekannt, //Unbekannt f¸r -1
        Montag,
        Dienstag,
        Mittwoch,
        Donnerstag,
        Freitag,
        Samstag,
        Sonntag,
    }
}
