/*
 * Kinds of link target: Undefiniert 0, Auftrag 1, Projekt 2.
 */
namespace PrisaRo.Data.Database
{
    public enum LinkedLabelTypes
    {
        Undefiniert = 0,
        Auftrag = 1,
        Projekt = 2
    }
}
