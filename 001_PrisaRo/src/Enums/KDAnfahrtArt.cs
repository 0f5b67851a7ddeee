/*
 * Three options with explicit values: KeineVorgabe 0, KmVorgabe 1, AnfahrtsZone 2.
 */
namespace PrisaRo.Enums
{
    public enum KDAnfahrtArt
    {
        KeineVorgabe    = 0,
        KmVorgabe       = 1,
        AnfahrtsZone    = 2
    }
}
