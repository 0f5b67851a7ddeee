/*
 * Document kinds with fixed, non-contiguous codes; Undefiniert is -1, so the default value zero is
 * Angebot, not unset.
 */
namespace PrisaRo.Data
{
    public enum DokumentTyp
    {
        Undefiniert = -1,
        Angebot = 0,
        Rechnung  = 1,
        Bestellung = 7,
        Lieferschein = 8,
        Bedarfsanforderung = 12,
        KDMat = 14,
        Stückliste = 17,
        Lagerentnahme = 18,
        AnderesDokument = 20
    }
}
