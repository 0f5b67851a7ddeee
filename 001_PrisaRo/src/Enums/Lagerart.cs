/*
 * Storage kinds; Hauptlager is 32000, far from the other values 0 and 1.
 */
namespace PrisaRo.Enums
{
    public enum Lagerart
    {
        KeinLager = 0,
        Lager = 1,
        Hauptlager = 32000
    }
}
