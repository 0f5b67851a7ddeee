using System;

namespace PrisaRo.Data
{
    /// <summary>
    /// Several members share a value: DR_RG and PROZARTLOHNPOS are both 2, and likewise 3, 6, 7, 16
    /// and 17. A stored number cannot tell them apart. A switch cannot list both names as cases.
    /// ToString or Enum.GetName may return either name. 19 is unused, and SETSUPOS jumps to 201.
    /// </summary>
    public enum Artikelart
    {
        LEISTPOS = 0,   // Leistungsposition (reiner Text)
        PROZARTKOMPLETTPOS = 1,              // prozentuale Komplettposition
        DR_RG = 2,
        PROZARTLOHNPOS = 2,     // Prozentuale Lohnposition"); Enum Â–gleiche Werte (!!)
        DR_ANG = 3,
        PROZARTMATPOS = 3,      // "Prozentuale Materialposition");   Enum Â–gleiche Werte (!!)
        TITELPOS = 4,           // "Titelposition");
        BAUABPOS = 5,           // "Bauabschnittsposition");
        DR_LS = 6,
        BAUTEILPOS = 6,         // "Bauteilposition");    Enum Â–gleiche Werte (!!)
        DR_BEST = 7,
        TEXTPOS = 7,            // "Textposition"); Enum Â–gleiche Werte (!!)
        SETLMULTIPOS = 8,       // "Set n mal");
        SET1MULTIPOS = 9,       // "Set mit Mengenfaktor 1");
        SETLADDIPOS = 10,       // "Set addieren");
        SET1ADDIPOS = 11,       // "Set addieren mit Faktor 1");
        STDPOS = 12,            // "Standardposition");
        ZWPOS = 13,             // "Zwischensummenposition");
        TEXTBREIT = 14,         // "Textposition (breit ohne EP, GP, RabG)");
        GEHEIMPOS = 15,         // "geheime Position");
        DR_ABSCHLAG = 16,
        WVPAUSCH = 16,          // "Wartungsvertragspauschale");   Enum Â–gleiche Werte (!!)
        DR_KASSE = 17,
        NEUESEITEPOS = 17,      // "neue Seite");   Enum Â–gleiche Werte (!!)
        SERIENARTIKEL = 18,
        TITELSUPOS = 20,        // "Titel-Summenposition");
        BAUABSUPOS = 21,        // "Bauabschnitt-Summenposition");
        BAUTEILSUPOS = 22,      // "Bauteil-Summenposition");
        DR_AB = 50,
        DR_BRIEF = 51,
        DR_NOTIZ = 52,
        DR_LV = 53,
        DR_BEDARF = 54,
        DR_PRANF = 55,
        DR_SONST = 100,
        SETSUPOS = 201,         // "Set-Summenposition");
    }
}
