/// <summary>
/// Kinds of time stamp; BitteWaehlen is zero, so an unset value equals it.
/// </summary>
public enum StampType
{
    BitteWaehlen = 0,
    ProjektAuftragsarbeit = 1,
    RegiezeitProjektAuftragsarbeit = 2,
    FahrzeitProjektAuftragsarbeit = 3,
    ProjektAusStundenart = 4,
    FahrzeitProjektAusStundenart = 5,
    Pause = 6,
    Arbeitsende = 7,
    VerknüpfungAufFolgemeldung = 8
}
